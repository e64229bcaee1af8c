/*
 * Runs as a foreground service whose ongoing notification shows an indeterminate progress bar at
 * minimum priority while it is alive. Tapping the notification opens SplashActivity together with
 * its parent stack. On Android O and later it first creates the notification channel that the
 * notification needs. Binding returns a plain Binder with no methods of its own.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Util;
using iChat.Activities;

namespace iChat._UI
{
	[Service(Label = "LoadingService")]
	public class LoadingService : Service
	{
		public override IBinder OnBind(Intent intent)
		{
			return new Binder();
		}

		/// <summary>
		/// Kept static, so the color resource is read once and shared by later instances.
		/// </summary>
		static int? color;
		public override void OnCreate()
		{
			base.OnCreate();

			if (!color.HasValue)
				color = Resources.GetColor(Resource.Color.colorPrimary).ToArgb();
			
			// Notification channels exist only from API 26, so earlier versions use the channel id
			// without creating a channel.
			if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
			{
				NotificationManager notificationManager = NotificationManager.FromContext(this);
				var channel = new NotificationChannel("iChatDownloadNotificationChannel", "Передача данных", NotificationImportance.Min);
				channel.SetShowBadge(false);
				notificationManager.CreateNotificationChannel(channel);
			}

			Android.App.TaskStackBuilder stackBuilder = Android.App.TaskStackBuilder.Create(this);
			Intent resultIntent = new Intent(this, typeof(SplashActivity));
			stackBuilder.AddNextIntentWithParentStack(resultIntent);
			// Request code 0 with UpdateCurrent reuses the existing pending intent and replaces
			// its extras.
			PendingIntent pendIntent = stackBuilder.GetPendingIntent(0, PendingIntentFlags.UpdateCurrent);

			NotificationCompat.Builder mBuilder = new NotificationCompat.Builder(this, "iChatDownloadNotificationChannel")
				.SetContentIntent(pendIntent)
				.SetContentText("Передача данных")
				.SetContentTitle("myChat")
				.SetColor(color.Value)
				.SetPriority((int)NotificationPriority.Min)
				.SetSmallIcon(Resource.Drawable.ic_notif)
				.SetCategory(Notification.CategoryProgress)
				.SetProgress(0, 100, true)
				.SetAutoCancel(false);
			

			// Notification id 6 ties the service to this notification while it stays in the
			// foreground.
			StartForeground(6, mBuilder.Build());
		}
	}
}
