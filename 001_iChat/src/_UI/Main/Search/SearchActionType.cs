/*
 * Holds string constants naming search actions. Each value equals its field name, so it can be
 * passed and compared as plain text.
 */
namespace iChat._UI.Main.Search
{
	public static class SearchActionType
	{
		public const string ContactsDefault = "ContactsDefault";
		public const string CallsDefault = "CallsDefault";
		public const string ChatsDefault = "ChatsDefault";
		public const string CallsFromContactList = "CallsFromContactList";
		public const string Sharing = "Sharing";
		public const string Forward = "Forward";
	}
}
