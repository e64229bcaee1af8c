/*
 * Tracks load or upload progress, starting at Default, which is 0.
 */
namespace iChat.Utils
{
	internal enum LoadStatus
	{
		Default,
		Loading,
		Uploading,
		Loaded
	}
}
