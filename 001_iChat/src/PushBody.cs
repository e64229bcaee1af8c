namespace iChat
{
	/// <summary>
	/// Body of a push, read from the "Data" entry as JSON.
	/// </summary>
	public class PushBody
	{
		public enum Type
		{
			NewMessage,
			ConfirmCall,
			DeliveryStatus,
			DeleteNotification,
			Wakeup,
			ContactRequest
		}

		public Type MsgType { get; set; }
		public bool IsMissedCall { get; set; }
		public long ChatId { get; set; }
	}
}
