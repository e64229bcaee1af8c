/*
 * Classifies a call as missed, incoming or outgoing; Missed is 0.
 */
namespace iChat.ViewModels
{
	public enum CallType
	{
		Missed,
		Incoming,
		Outgoing
	}
}
