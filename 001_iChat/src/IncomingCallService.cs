/*
 * Both StartIncoming overloads go through Start, which packs the chat id (0 for an outside
 * number), the name or number and a silent flag into extras, then starts the service.
 * OnStartCommand turns those extras into an ongoing top-priority notification. Its content and
 * full-screen intent open IncomingCallActivity, and the service runs in the foreground under that
 * notification. OnDestroy removes the notification.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Support.V4.App;
using iChat.Activities;

namespace iChat
{
	/// <summary>
	/// An incoming call while the app is in the background: a ringing notification that opens
	/// IncomingCallActivity. The call screen stops the service when it closes.
	/// </summary>
	[Service]
	public class IncomingCallService : Service
	{
		public static void StartIncoming(Context context, long chatId, string name, bool silent)
		{
			Start(context, chatId, name, silent);
		}

		public static void StartIncoming(Context context, string number, bool silent)
		{
			// A chat id of 0 marks an outside number; the number travels in the Name extra and
			// becomes the notification text.
			Start(context, 0, number, silent);
		}

		static void Start(Context context, long chatId, string name, bool silent)
		{
			var intent = new Intent(context, typeof(IncomingCallService));
			intent.PutExtra("ChatId", chatId);
			intent.PutExtra("Name", name);
			intent.PutExtra("Silent", silent);
			context.StartService(intent);
		}

		public override IBinder OnBind(Intent intent)
		{
			return null;
		}

		public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
		{
			var chatId = intent.GetLongExtra("ChatId", 0);
			var name = intent.GetStringExtra("Name");
			var manager = (NotificationManager)GetSystemService(NotificationService);
			// Notification channels exist only from Android 8.0 (API 26); creating one that
			// already exists does not reset the user's settings for it.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
				manager.CreateNotificationChannel(new NotificationChannel(ChatApplication.IncomingCallRingingNotificationChannel, "Входящий звонок", NotificationImportance.Max));

			var open = new Intent(this, typeof(IncomingCallActivity));
			// Mirrors IncomingCallActivity.Read: a nonzero ChatId names a contact, otherwise
			// Number is shown.
			if (chatId != 0)
				open.PutExtra("ChatId", chatId);
			else
				open.PutExtra("Number", name);
			// NewTask is required to start an activity from a service context; SingleTop lets a
			// repeat tap reach the open screen through OnNewIntent.
			open.AddFlags(ActivityFlags.NewTask | ActivityFlags.SingleTop);
			// With request code 0 and UpdateCurrent, the existing pending intent has its extras
			// replaced, so a later call opens with the new caller.
			var pendingIntent = PendingIntent.GetActivity(this, 0, open, PendingIntentFlags.UpdateCurrent);

			var builder = new NotificationCompat.Builder(this, ChatApplication.IncomingCallRingingNotificationChannel)
				.SetContentTitle("Входящий звонок")
				.SetContentText(name)
				.SetSmallIcon(Resource.Drawable.notification_icon_call)
				.SetCategory("call")
				.SetPriority(NotificationCompat.PriorityMax)
				.SetContentIntent(pendingIntent)
				.SetFullScreenIntent(pendingIntent, true)
				.SetOngoing(true);
			// A silent start gets the notification without default sound and vibration.
			if (!intent.GetBooleanExtra("Silent", false))
				builder = builder.SetDefaults((int)(NotificationDefaults.Sound | NotificationDefaults.Vibrate));
			// The fixed notification id means a second start replaces the shown notification
			// instead of adding one.
			StartForeground(ChatApplication.IncomingCallNotificationId, builder.Build());
			// NotSticky: if the process is killed, the service is not recreated and the
			// notification does not come back.
			return StartCommandResult.NotSticky;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();
			// Passing true also removes the ringing notification.
			StopForeground(true);
		}
	}
}
