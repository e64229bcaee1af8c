/*
 * Sends each refreshed Firebase instance ID token to the chat server by queuing a push-token
 * message from a new thread. Nothing is sent while ChatApplication.Connection is null.
 */
using Android.App;
using Firebase.Iid;
using iChat.Activities;
using System.Threading;

namespace iChat
{
	[Service]
	[IntentFilter(new[] { "com.google.firebase.INSTANCE_ID_EVENT" })]
	public class FirebaseIIDService : FirebaseInstanceIdService
	{
		public override void OnTokenRefresh()
		{
			var refreshedToken = FirebaseInstanceId.Instance.Token;
			SendRegistrationToServer(refreshedToken);
		}
		void SendRegistrationToServer(string token)
		{
			new Thread(() =>
			{
				ChatApplication.Connection?.QueueMessage(MessageBuilder.PushToken(token));
			}).Start();
		}
	}
}
