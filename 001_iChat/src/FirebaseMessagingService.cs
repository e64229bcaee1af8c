/*
 * Turns Firebase data messages, whose "Data" entry holds PushBody JSON, into chat-server requests
 * chosen by push type. If the app has a live connection, the request is queued on it. Otherwise
 * ChatClient.DoRequests runs, and the code waits on it synchronously. Some types post a
 * notification first. Exceptions from parsing or from the worker thread are swallowed, so a
 * malformed push is dropped without a trace.
 */
using Android.App;
using Firebase.Messaging;
using iChat.Activities;
using Newtonsoft.Json;
using System.Threading;

namespace iChat
{
	[Service]
	[IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
	public class FirebaseMessagingService : Firebase.Messaging.FirebaseMessagingService
	{
		public override void OnMessageReceived(RemoteMessage message)
		{
			try
			{
				if (message.Data.ContainsKey("Data"))
				{
					var pushMsg = message.Data["Data"];
					var msg = JsonConvert.DeserializeObject<PushBody>(pushMsg);
					// OnMessageReceived returns at once while the blocking Wait calls tie up only
					// this thread. Because the thread is a background thread, it does not keep the
					// process alive.
					new Thread(() =>
					{
						try
						{
							switch (msg.MsgType)
							{
								case PushBody.Type.NewMessage:
									// For a missed call, the notification and call confirmation
									// are sent whether or not a connection exists. A plain message
									// gets a notification only when offline.
									if (msg.IsMissedCall)
									{
										ChatApplication.CurrentApp.AddMissedCallNotification();
										ChatApplication.SendConfirmCall();
										if (ChatApplication.HaveConnection)
										{
											ChatApplication.Connection?.QueueMessage(MessageBuilder.MessageRequest(new long()));
										}
										else
										{
											ChatClient.DoRequests(MessageBuilder.MessageRequest(new long())).Wait();
										}
									}
									else if (ChatApplication.HaveConnection)
									{
										ChatApplication.Connection?.QueueMessage(MessageBuilder.MessageRequest(new long()));
									}
									else
									{
										ChatApplication.CurrentApp.AddMessageNotification(msg.ChatId);
										ChatClient.DoRequests(MessageBuilder.MessageRequest(new long())).Wait();
									}
									break;
								case PushBody.Type.ConfirmCall:
									// Call info is requested both over the connection, if there is
									// one, and through DoRequests.
									ChatApplication.Connection?.QueueMessage(new Message { RequestCallInfo = new RequestCallInfo() });
									ChatClient.DoRequests(new Message { RequestCallInfo = new RequestCallInfo() }).Wait();
									break;
								case PushBody.Type.DeliveryStatus:
									if (ChatApplication.HaveConnection)
									{
										ChatApplication.Connection?.QueueMessage(MessageBuilder.RequestDeliveryStatus(0, 0));
									}
									else
									{
										ChatClient.DoRequests(MessageBuilder.RequestDeliveryStatus(0, 0)).Wait();
									}
									break;
								case PushBody.Type.DeleteNotification:
									if (ChatApplication.HaveConnection)
									{
										ChatApplication.Connection?.QueueMessage(MessageBuilder.ContactRequest());
									}
									else
									{
										ChatClient.DoRequests(MessageBuilder.ContactRequest()).Wait();
									}
									break;
								case PushBody.Type.Wakeup:
									ChatApplication.StartCheckTimer();
									// Messages and contacts changed since LastContactListTime are
									// fetched in one DoRequests call. Any SIP call is then ended
									// if neither call screen is current.
									ChatClient.DoRequests(MessageBuilder.MessageRequest(new long()), MessageBuilder.ContactRequest(ChatApplication.LastContactListTime)).Wait();
									if (CallActivity.CurrentActivity == null && IncomingCallActivity.Current == null)
										SipConnection.NullableConnection?.EndCall(true);
									break;
								case PushBody.Type.ContactRequest:
									ChatApplication.CurrentApp.AddContactRequestNotification();
									if (ChatApplication.HaveConnection)
									{
										ChatApplication.Connection?.QueueMessage(MessageBuilder.ContactRequest(ChatApplication.LastContactListTime));
									}
									else
									{
										ChatClient.DoRequests(MessageBuilder.ContactRequest(ChatApplication.LastContactListTime)).Wait();
									}
									break;
							}
						}
						catch { }
					})
					{ IsBackground = true }.Start();
				}
			}
			catch { }
		}
	}
}
