/*
 * Names four request modes, starting with UnlockRequest at value 0.
 */
namespace iChat.Activities
{
	public enum AppLockActivityMode
	{
		UnlockRequest,
		OldRequest,
		NewRequest,
		RepeatNewRequest
	}
}
