/*
 * Acts as the Android application object of the chat client and holds the process-wide static
 * state: persisted settings, the Contacts dictionary, known names, the group list, recent chats
 * and the call log. OnCreate registers handlers on ChatClient's static events. Each server event
 * (new messages, delivery statuses, contact lists, calls, user info) is passed to Storage first
 * and then mirrored into the in-memory state, the open chat adapter and notifications, mostly
 * under the shared locker. Connection opens the server link lazily and deals with unsent messages,
 * and DoInitialRequests asks for data newer than the stored marks. Initialize must run once before
 * the in-memory lists reflect storage, and many methods take a separate path until it has.
 * Activity callbacks and OnTrimMemory track UI visibility, which drives disconnects and app-lock
 * timing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.App.Job;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.Media;
using Android.OS;
using Android.Preferences;
using Android.Runtime;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Widget;
using Firebase;
using Firebase.Iid;
using Google.Protobuf;
using iChat.Activities;
using iChat.Activities.Auth;
using iChat.Adapters;
using iChat.Specifics;
using iChat.ViewModels;
using iChat._UI.Auth;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Org.Linphone.Core;
using Phoera.Binding;
using Phoera.Binding.Collections;
using Phoera.Binding.Object;

namespace iChat
{
	/// <summary>
	/// The attribute makes this class the process's Application with the given label, icon and
	/// theme, so Android creates it before any activity or service of the app.
	/// </summary>
	[Application(Label = "@string/app_name",Icon= "@drawable/ic_launcher",Theme= "@style/MainTheme.Default")]
    public class ChatApplication : Application, Application.IActivityLifecycleCallbacks
	{
		#region SETTINGS

		/// <summary>
		/// Caches behind the settings properties below. Null means the value has not been read from
		/// preferences yet. A setting whose stored value is null is read again on every access.
		/// </summary>
		private static string _iChatId = null;
		private static string _ownName = null;
		private static string _ownEmail = null;
		private static bool? _imageAutoLoadEnabled = null;

		/// <summary>
		/// Reads and writes default shared preferences, keyed by the calling member's name. When
		/// the SipServer property calls WriteSetting(value), CallerMemberName supplies "SipServer"
		/// as the key, so renaming a property changes its preference key. Each write commits
		/// synchronously. A missing key reads as null, 0 or false.
		/// </summary>
		private static class Settings
		{
			public static void WriteSetting(string data, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
			{
				var pref = PreferenceManager.GetDefaultSharedPreferences (ChatApplication.CurrentApp);
				var editor = pref.Edit ();
				editor.PutString (name, data);
				editor.Commit ();
			}
			public static void WriteSetting(bool data, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
			{
				var pref = PreferenceManager.GetDefaultSharedPreferences (ChatApplication.CurrentApp);
				var editor = pref.Edit ();
				editor.PutBoolean (name, data);
				editor.Commit ();
			}
			public static void WriteSetting(int data, [System.Runtime.CompilerServices.CallerMemberName] string name = null)
			{
				var pref = PreferenceManager.GetDefaultSharedPreferences (ChatApplication.CurrentApp);
				var editor = pref.Edit ();
				editor.PutInt (name, data);
				editor.Commit ();
			}


			public static string ReadSettingString([System.Runtime.CompilerServices.CallerMemberName] string name = null)
			{
				return PreferenceManager.GetDefaultSharedPreferences (ChatApplication.CurrentApp).GetString (name,null);
			}

			public static int ReadSettingInt([System.Runtime.CompilerServices.CallerMemberName] string name = null)
			{
				return PreferenceManager.GetDefaultSharedPreferences (ChatApplication.CurrentApp).GetInt (name,0);
			}

			public static bool ReadSettingBool([System.Runtime.CompilerServices.CallerMemberName] string name = null)
			{
				return PreferenceManager.GetDefaultSharedPreferences (ChatApplication.CurrentApp).GetBoolean (name,false);
			}
		}

		/// <summary>
		/// When set, ChatClient_DeleteData wipes all data without opening AuthActivity afterwards.
		/// </summary>
		public static bool justClear = false;
		/// <summary>
		/// Set only by ChatClient_Disconnected. The Connection getter reads it to decide whether it
		/// must schedule a retry of its own.
		/// </summary>
		private static bool needReconnect = false;
		public static bool FromOldVersion = false;
		private static object initLocker = new object();
		/// <summary>
		/// Count of sends still pending. SendMessage adds one, and AssignServerMessageId and
		/// ChatClient_OnErrorMessage each subtract one. While the UI is visible and the count is
		/// above zero, a disconnect schedules a reconnect.
		/// </summary>
		private static int unsendMessages = 0;
		/// <summary>
		/// Name of the latest internal caller, kept when an incoming call arrives before Initialize
		/// has run. The name lookups fall back to it for ids they cannot resolve otherwise.
		/// </summary>
		public static string lastName;
		private static bool initialized;
		/// <summary>
		/// The live client, or null. Connection replaces it under initLocker, and
		/// ChatClient_Disconnected swaps it to null atomically before disposing the old one.
		/// </summary>
		private static ChatClient connection;
		public bool IsForeground
		{
			get
			{
				// Fills a process-info object for this process and counts it as foreground when
				// its importance is Foreground or the raw importance value 200.
				// ChatClient_OnIncomingCall uses this to choose between an activity and a service.
				var myProcess = new ActivityManager.RunningAppProcessInfo();
				ActivityManager.GetMyMemoryState(myProcess);
				return myProcess.Importance == Importance.Foreground || (int)myProcess.Importance == 200;
			}
		}

		#endregion

		#region NOTIFICATIONS


		/// <summary>
		/// The unsent draft text is kept on the Contact object, so a chat id that is not in
		/// Contacts yields null on read, and a write to it is silently dropped.
		/// </summary>
		public static string GetContactUnsendMessage(long id)
		{
			Contact cnt;
			if (Contacts.TryGetValue (id, out cnt))
				return cnt.UnsendMessage;
			return null;
		}

		public static void SetContactUnsendMessage(long id,string msg)
		{
			Contact cnt;
			if (Contacts.TryGetValue (id, out cnt))
				cnt.UnsendMessage = msg;
		}

		/// <summary>
		/// Accent and LED colour for notifications. It starts as green, and the Add*Notification
		/// methods load the theme's primary colour only when this field is null.
		/// </summary>
		private int? color = Android.Graphics.Color.Green.ToArgb ();

		/// <summary>
		/// Incremented by AddMessageNotification and reset to zero by ClearMessageNotification.
		/// </summary>
		private int messageCounter = 0;

		/// <summary>
		/// Releases a MediaPlayer when playback completes, so a finished player does not keep its
		/// native resources.
		/// </summary>
		private void R_Completion (object sender, EventArgs e)
		{
			(sender as MediaPlayer)?.Release ();
		}

		/// <summary>
		/// Each notification kind has a fixed id, so posting a kind again replaces its earlier
		/// notification rather than stacking, and the Clear* methods cancel by the same id.
		/// Channels are only used on API 26 and above.
		/// </summary>
		private const int MessageNotificationId = 1;

		private const string MessageNotificationChannel = "iChatMessageNotificationChannel";

		private const int MissedCallNotificationId = 2;

		private const string MissedCallNotificationChannel = "iChatMissedCallNotificationChannel";

		private const int UpdateNotificationId = 3;

		private const string UpdateNotificationChannel = "iChatUpdateNotificationChannel";

		public const int CallNotificationId = 4;

		public const string CallNotificationChannel = "iChatCallNotificationChannel";

		private const int ContactRequestNotificationId = 5;

		private const string ContactRequestNotificationChannel = "iChatContactRequestNotificationChannel";

		public const int DownloadNotificationId = 6;

		public const string IncomingCallRingingNotificationChannel = "iChatIncomingCallRingingNotificationChannel";

		public const int IncomingCallNotificationId = 7;



		public const string DownloadNotificationChannel = "iChatDownloadNotificationChannel";

		public const string MissedCallAction = "MISSED_CALL";

		public const string MissedMessageAction = "MISSED_MESSAGE";

		public const string ReturnToCallAction = "RETURN_TO_CALL";

		#region android 29 &request permission
		/// <summary>
		/// Creates the low-importance channel for the ongoing call notification on Android O and
		/// above. Calling it again with the same id reuses the existing channel, so it is safe to
		/// call before every post.
		/// </summary>
		internal static void CreateActiveCallNotificationChannel(NotificationManager mNotificationManager)
		{
			if (Build.VERSION.SdkInt>= BuildVersionCodes.O)
			{
				mNotificationManager.CreateNotificationChannel(new NotificationChannel(CallNotificationChannel, "Активный звонок", NotificationImportance.Low));

			}
		}
		#endregion

		internal void ClearCallNotification()
		{
			var mNotificationManager = (NotificationManager)this.GetSystemService("notification");
			mNotificationManager.Cancel(CallNotificationId);
		}

		internal void ClearContactRequestNotification()
		{
			var mNotificationManager = (NotificationManager)this.GetSystemService("notification");
			mNotificationManager.Cancel(ContactRequestNotificationId);
		}
		/// <summary>
		/// Posts the contact-request notification. On API 26+ it first creates its channel with
		/// badge support, then builds a back stack ending in SplashActivity, so a tap opens the app
		/// through the splash screen.
		/// </summary>
		internal void AddContactRequestNotification()
		{
			if (color == null)
				color = Resources.GetColor(Resource.Color.colorPrimary).ToArgb ();
			var mNotificationManager = (NotificationManager)this.GetSystemService("notification");
			if ((int)Build.VERSION.SdkInt >= 26)
			{
				var channel = new NotificationChannel(ContactRequestNotificationChannel, "Запрос на добавление", NotificationImportance.Max);

				channel.SetShowBadge(true);
				mNotificationManager.CreateNotificationChannel(channel);
			}
			var builder1 = Android.App.TaskStackBuilder.Create(this);
			var intent1 = new Android.Content.Intent(this, typeof(iChat.Activities.SplashActivity));
			builder1.AddNextIntentWithParentStack(intent1);

			var pendingIntent = builder1.GetPendingIntent(0, PendingIntentFlags.UpdateCurrent);

			// Build the notification:
			var builder = new NotificationCompat.Builder(this, ContactRequestNotificationChannel)
				.SetContentIntent(pendingIntent)   
				.SetContentText("Запрос на добавление в контакт лист")
				.SetContentTitle("myChat")
				.SetColor(color.Value).SetLights(color.Value,1000,1000)
				.SetPriority(NotificationCompat.PriorityMax)
				.SetSmallIcon(Resource.Drawable.notification_icon)
				.SetCategory("event")
				.SetAutoCancel(true);
			// For two specific device brand/manufacturer values, sound and vibration are produced
			// directly instead of through notification defaults. The pattern {0,250,250,250,250}
			// with repeat -1 means: no initial wait, vibrate 250 ms, pause 250 ms, vibrate 250 ms,
			// pause 250 ms, played once. Any failure is swallowed so the notification is still
			// shown.
			if (string.Equals(Build.Brand, "highscreen", StringComparison.OrdinalIgnoreCase) || string.Equals(Build.Manufacturer, "vobis", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					if (IsVibrationEnabled)
					{
						var v = GetSystemService(VibratorService).JavaCast<Vibrator>();
						if (v.HasVibrator && IsVibrationEnabled)
							v.Vibrate(new long[] { 0, 250, 250, 250, 250 },-1);
					}
				}
				catch
				{

				}
				try
				{
					if (IsRingerEnabled)
					{
						var notification = RingtoneManager.GetRingtone(this, RingtoneManager.GetActualDefaultRingtoneUri(this, RingtoneType.Notification));
						notification.Play();
					}
				}
				catch { }
			}
			else
				builder = builder.SetDefaults((int)(NotificationDefaults.Sound | NotificationDefaults.Vibrate));

			// Show the notification:
			mNotificationManager.Notify(ContactRequestNotificationId,builder.Build());
		}

		/// <summary>
		/// Posts or replaces the ongoing call notification, whose tap brings the existing
		/// CallActivity to the front with ReturnToCallAction instead of starting a new call screen.
		/// </summary>
		internal void AddActiveCallNotification(string subtitle)
		{
			if (color == null)
				color = Resources.GetColor(Resource.Color.colorPrimary).ToArgb ();
			var mNotificationManager = (NotificationManager)this.GetSystemService("notification");

			
			CreateActiveCallNotificationChannel(mNotificationManager);

			var builder = new NotificationCompat.Builder(this, CallNotificationChannel);
			builder = builder.SetSmallIcon(Resource.Drawable.notification_icon_call)
				.SetCategory("call");
			builder = builder.SetContentTitle("myChat вызов").SetContentText(subtitle);
			builder.SetAutoCancel(false).SetOnlyAlertOnce(true).SetOngoing(true);
			
			var builder1 = Android.App.TaskStackBuilder.Create(this);
			var intent1 = new Android.Content.Intent(this, typeof(iChat.Activities.CallActivity));
			intent1.AddFlags(ActivityFlags.ReorderToFront);
			intent1.SetAction(ChatApplication.ReturnToCallAction);
			builder1.AddNextIntentWithParentStack(intent1);
			var pendingIntent = builder1.GetPendingIntent(0, PendingIntentFlags.UpdateCurrent);
			// This SetAutoCancel(true) is the later builder call, so it is the value that takes
			// effect over the earlier SetAutoCancel(false).
			builder = builder.SetContentIntent(pendingIntent).SetAutoCancel(true); // Dismiss the notification from the notification area when the user clicks on it
			mNotificationManager.Notify(ChatApplication.CallNotificationId,builder.Build());
		}

		/// <summary>
		/// Resetting firstUnread here means the next AddMessageNotification records its chat as the
		/// first unread one again.
		/// </summary>
		internal void ClearMessageNotification()
		{
			messageCounter=0;
			var mNotificationManager = (NotificationManager)this.GetSystemService("notification");
			mNotificationManager.Cancel(MessageNotificationId);
			firstUnread = null;
		}

		public void ClearMissedCallNotification()
		{
			var mNotificationManager = (NotificationManager)this.GetSystemService("notification");
			mNotificationManager.Cancel(MissedCallNotificationId);
			missedCallsCount = 0;
		}

		private int missedCallsCount = 0;

		private static DateTime lastOnlineCheck = new DateTime();

		/// <summary>
		/// Rate-limits last-online requests to one per OnlineCheckPeriod minutes. With the last
		/// check 2 minutes ago, nothing is sent. With 4 minutes, the time is stored and the request
		/// is queued on a new thread. The timestamp advances only when a connection exists, so an
		/// offline attempt does not delay the next one.
		/// </summary>
		public static void DoOnlineCheck()
		{
			var now = DateTime.UtcNow;
			if ((now - lastOnlineCheck).TotalMinutes > ChatApplication.OnlineCheckPeriod)
			{
				var cli = ChatApplication.connection;
				if (cli != null)
				{
					lastOnlineCheck = now;
					new Thread(()=> 
					{
						cli?.QueueMessage (MessageBuilder.RequestLastOnline ());
					}).Start ();
				}
			}
		}

		/// <summary>
		/// How long(in minutes) message status must be updated after last server checking
		/// </summary>
		public const double OnlineTimeout = 15;

		/// <summary>
		/// How often(in minutes) gathered last_online data
		/// </summary>
		public const double OnlineCheckPeriod = 3;

		/// <summary>
		/// Reports only whether a client object is held. Unlike Connection, it never opens one.
		/// </summary>
		public static bool HaveConnection
		{
			get
			{
				return connection != null;
			}
		}
		private ConnectBroadcast connectBroadcast;

		/// <summary>
		/// Posts the missed-call notification. Its tap intent targets SplashActivity with
		/// MissedCallAction, so the splash screen can route to the call log. The channel enables
		/// vibration on API 26+.
		/// </summary>
		internal void AddMissedCallNotification()
		{
			if (color == null)
				color = Resources.GetColor(Resource.Color.colorPrimary).ToArgb ();
			var mNotificationManager = (NotificationManager)this.GetSystemService("notification");

			// необходимо, т.к. в 26 Android нельзя указать задержку на начало вибрации
			if ((int)Build.VERSION.SdkInt >= 26)
			{
				var channel = new NotificationChannel(MissedCallNotificationChannel, "Пропущенный звонок", NotificationImportance.Max);
				channel.SetShowBadge(true);
				channel.EnableVibration(true);
				mNotificationManager.CreateNotificationChannel(channel);
			}

			// (также необходим фильтр в AndroidManifest.xml
			// если бы такого не требовалось, можно было бы MissedCallAction не указывать,
			// т.к. Intent от IncomingCallActivity выдаёт false для activity-на-вершине-стека--с-данным-именем,
			// а следовательно запустится очередная копия SplashActivity
			var builder1 = Android.App.TaskStackBuilder.Create(this);
			var intent1 = new Android.Content.Intent(this, typeof(iChat.Activities.SplashActivity));
			intent1.SetAction(ChatApplication.MissedCallAction);
			builder1.AddNextIntentWithParentStack(intent1);

			var pendingIntent = builder1.GetPendingIntent(0, PendingIntentFlags.UpdateCurrent);

			// Build the notification:
			var builder = new NotificationCompat.Builder(this, MissedCallNotificationChannel)
				.SetContentIntent(pendingIntent)    // Start up this activity when the user clicks the intent.
				.SetContentText("Пропущенный звонок")
				.SetContentTitle("myChat")
				.SetColor(color.Value).SetLights(color.Value, 1000, 1000)
				.SetPriority(NotificationCompat.PriorityMax)
				.SetSmallIcon(Resource.Drawable.call)
				.SetCategory("call")
				.SetAutoCancel(true);


			if (string.Equals(Build.Brand, "highscreen", StringComparison.OrdinalIgnoreCase) || string.Equals(Build.Manufacturer, "vobis", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					if (IsVibrationEnabled)
					{
						var v = GetSystemService(VibratorService).JavaCast<Vibrator>();
						if (v.HasVibrator && IsVibrationEnabled)
							v.Vibrate(new long[] { 0, 250, 250, 250, 250 }, -1);
					}
				}
				catch
				{

				}
				try
				{
					if (IsRingerEnabled)
					{
						var notification = RingtoneManager.GetRingtone(this, RingtoneManager.GetActualDefaultRingtoneUri(this, RingtoneType.Notification));
						notification.Play();
					}
				}
				catch { }
			}
			else
				builder = builder.SetDefaults((int)(NotificationDefaults.Sound | NotificationDefaults.Vibrate));

			// Show the notification:
			mNotificationManager.Notify(MissedCallNotificationId,builder.Build());
		}


		/// <summary>
		/// Chat id of the first message notified since the last clear. Later messages in other
		/// chats do not overwrite it.
		/// </summary>
		private long? firstUnread;

		/// <summary>
		/// Posts or replaces the single new-message notification. The tap intent carries the chat
		/// id as its type string, so chat 42 becomes type "42", together with MissedMessageAction.
		/// </summary>
		internal void AddMessageNotification(long chat)
		{
			if (firstUnread == null)
				firstUnread = chat;
			if (color == null)
				color = Resources.GetColor(Resource.Color.colorPrimary).ToArgb ();
			messageCounter++;
			var mNotificationManager = (NotificationManager)this.GetSystemService("notification");

			// Необходимо, т.к. в 26 и выше Android нельзя указать задержку на начало вибрации
			if ((int)Build.VERSION.SdkInt >= 26)
			{
				var channel = new NotificationChannel(MessageNotificationChannel, "Новое сообщение", NotificationImportance.Max);
				channel.SetShowBadge(true);
				channel.EnableVibration(true);
				mNotificationManager.CreateNotificationChannel(channel);
			}


			var builder1 = Android.App.TaskStackBuilder.Create(this);
			var intent1 = new Android.Content.Intent(this, typeof(iChat.Activities.SplashActivity));
			intent1.SetType(chat.ToString());
			intent1.SetAction(ChatApplication.MissedMessageAction);
			builder1.AddNextIntentWithParentStack(intent1);

			var pendingIntent = builder1.GetPendingIntent(0, PendingIntentFlags.UpdateCurrent);

			// Build the notification:
			var builder = new NotificationCompat.Builder(this, MessageNotificationChannel)
				.SetContentIntent(pendingIntent)
				.SetLights(color.Value, 1000, 1000)
				.SetContentText("Новое сообщение")
				.SetContentTitle("myChat")
				.SetAutoCancel(true)
				.SetColor(color.Value)
				.SetPriority(NotificationCompat.PriorityMax)
				.SetSmallIcon(Resource.Drawable.notification_icon)
				.SetCategory("msg");
			if (string.Equals(Build.Brand, "highscreen", StringComparison.OrdinalIgnoreCase) || string.Equals(Build.Manufacturer, "vobis", StringComparison.OrdinalIgnoreCase))
			{
				try
				{
					if (IsVibrationEnabled)
					{
						var v = GetSystemService(VibratorService).JavaCast<Vibrator>();
						if (v.HasVibrator && IsVibrationEnabled)
							v.Vibrate(new long[] { 0, 250, 250, 250, 250 }, -1);
					}
				}
				catch
				{

				}
				try
				{
					// While a SIP channel is set, that is, a call is in progress, no ringtone is
					// played here. The non-special branch below likewise keeps only vibration.
					if (IsRingerEnabled&& SipConnection.CurrentChannel==null)
					{
						var notification = RingtoneManager.GetRingtone(this, RingtoneManager.GetActualDefaultRingtoneUri(this, RingtoneType.Notification));
						notification.Play();
					}
				}
				catch { }
			}
			else
			{
				if (SipConnection.CurrentChannel != null)
					builder = builder.SetDefaults((int)NotificationDefaults.Vibrate);
				else
					builder = builder.SetDefaults((int)(NotificationDefaults.Sound | NotificationDefaults.Vibrate));
			}

			// Show the notification:
			mNotificationManager.Notify(MessageNotificationId,builder.Build());
		}

		/// <summary>
		/// Полностью без звука (0, вибрация тоже будет отключена)
		/// </summary>
		public bool IsRingerEnabled
		{
			// True only in Normal ringer mode. Both Vibrate and Silent count as no ringer.
			get
			{
				var am = GetSystemService(Context.AudioService).JavaCast<Android.Media.AudioManager>();
				return am.RingerMode == Android.Media.RingerMode.Normal;
			}
		}

		/// <summary>
		/// Отключена на 0(полно без звука)
		/// </summary>
		public bool IsVibrationEnabled
		{
			// True in Normal and Vibrate ringer modes, false only in Silent.
			get
			{
				var am = GetSystemService(Context.AudioService).JavaCast<Android.Media.AudioManager>();
				if (am.RingerMode == Android.Media.RingerMode.Silent)
					return false;
				return true;
			}
		}

		internal void AddUpdateNotification(string package)
		{
			var mNotificationManager = (NotificationManager)this.GetSystemService(NotificationService);

			if ((int)Build.VERSION.SdkInt >= 26)
			{
				var channel = new NotificationChannel(UpdateNotificationChannel, "Обновление", NotificationImportance.High);
				mNotificationManager.CreateNotificationChannel(channel);
			}
			var builder = new NotificationCompat.Builder(this, UpdateNotificationChannel);
			builder = builder.SetSmallIcon(Resource.Drawable.update);
			builder = builder.SetContentTitle("Доступно обновление").SetAutoCancel(true);
			builder = builder.SetOnlyAlertOnce(true);
			var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse("market://details?id=" + package));
			intent.AddFlags(ActivityFlags.ClearTop);
			builder = builder.SetContentIntent(Android.App.PendingIntent.GetActivity(this, 0, intent, PendingIntentFlags.UpdateCurrent));

			// Show the notification:
			mNotificationManager.Notify(UpdateNotificationId,builder.Build());
		}

		#endregion
		/// <summary>
		/// Xamarin.Android needs this JNI handle constructor to create the managed wrapper for the
		/// Java application object.
		/// </summary>
		public ChatApplication(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
		{

		}
		/// <summary>
		/// Sets up everything the static members depend on, so it must run before any of them are
		/// used.
		/// </summary>
		public override void OnCreate()
		{
			base.OnCreate();
			// CurrentApp must be assigned first, because every preference-backed property and the
			// Settings helpers read shared preferences through it.
			CurrentApp = this;
			RegisterActivityLifecycleCallbacks(this);
			FirebaseApp.InitializeApp(this);
			// The connectivity-change receiver is registered at runtime only on API 24 and above.
			// OnTerminate unregisters it only if it was created.
			if ((int)Build.VERSION.SdkInt >= 24)
			{
				connectBroadcast = new ConnectBroadcast();
				RegisterReceiver(connectBroadcast,new IntentFilter("android.net.conn.CONNECTIVITY_CHANGE"));
			}
			// The first delegate tells the dispatcher that work needs marshalling whenever the
			// caller is not on the main looper. The second posts that work to a Handler on the
			// main looper.
			UIThreadDispatcher.Init(() =>
			{
				return !Looper.MainLooper.IsCurrentThread;
			}, (a) =>
			{
				new Handler(Looper.MainLooper).Post(a);
			});
			Phoera.Binding.ModelDeterminer.Init(new AndroidModelDeterminer());
			// The native call libraries are loaded in this order: support libraries first,
			// linphone last.
			Java.Lang.JavaSystem.LoadLibrary("bctoolbox");
			Java.Lang.JavaSystem.LoadLibrary("ortp");
			Java.Lang.JavaSystem.LoadLibrary("mediastreamer_base");
			Java.Lang.JavaSystem.LoadLibrary("mediastreamer_voip");
			Java.Lang.JavaSystem.LoadLibrary("linphone");

			// Every ChatClient connection is opened through SslWrapper's socket for the given host
			// and port, wrapped into a client on a thread-pool task.
			ChatClient.SetCustomConnectionFactory(async (s, p) =>
			{
				return await Task.Run(()=>Client<object>.FromStream(SslWrapper.GetSocket(s,p)));
			});
			ChatClient.Host = GetString(Resource.String.server_host);
			// The port comes from a string resource, and int.Parse throws during startup if that
			// resource is not a number.
			ChatClient.Port = int.Parse(GetString(Resource.String.server_port));
			ChatClient.Type = ClientType.Android;
			// These are static events, so the handlers stay attached for the whole process and
			// each handler runs on whatever thread ChatClient raises it from.
			ChatClient.MessageDelivered += ChatClient_MessageDelivered;
			ChatClient.OnPushTokenRequested += ChatClient_OnPushTokenRequested;
			ChatClient.ContactListChanged += ContactListRecieved;
			ChatClient.DeleteData += ChatClient_DeleteData;
			ChatClient.OnDeliveryStatusChanged += ChatClient_OnDeliveryStatusChanged;
			ChatClient.OnNewMessages += ChatClient_OnNewMessages;
			ChatClient.OnSipDataReciever += ChatClient_OnSipDataReciever;
			ChatClient.OnIncomingCall += ChatClient_OnIncomingCall;
			ChatClient.OnUserInfo += ChatClient_OnUserInfo;
			ChatClient.OnCallCanceled += ChatClient_OnCallCanceled;
			ChatClient.OnContactRenamed += ChatClient_OnContactRenamed;
			ChatClient.OnContactLastOnlineData += ChatClient_OnContactLastOnlineData;
			ChatClient.OnErrorMessage += ChatClient_OnErrorMessage;
			ChatClient.OnCheckMessageResponce += ChatClient_OnCheckMessageResponce;
			// Starts App Center analytics and crash reporting. A stored non-zero OwnId is attached
			// as the user id right away; the OwnId setter keeps it current later.
			AppCenter.Start("<appcenter-app-secret>",
				typeof(Analytics), typeof(Crashes));
			if (OwnId != 0)
				AppCenter.SetUserId(OwnId.ToString());
		}

		/// <summary>
		/// The response holds parallel lists. ErrorIds go one by one to the error handler. For each
		/// index i, RecievedIds[i], ServerIds[i], ServerTime[i] and Status[i] describe one message,
		/// so those lists must have equal lengths. A Sent status needs no further update, because
		/// AssignServerMessageId already marks the message Sent.
		/// </summary>
		private void ChatClient_OnCheckMessageResponce(CheckMessageRecievedResponce obj)
		{
			for(int i=0;i<obj.ErrorIds.Count;i++)
				ChatClient_OnErrorMessage(obj.ErrorIds[i]);
			for(int i=0;i< obj.RecievedIds.Count;i++)
			{
				var serverId = obj.ServerIds[i];
				AssignServerMessageId(obj.RecievedIds[i], serverId, DateTime.FromFileTimeUtc(obj.ServerTime[i]));
				var status = obj.Status[i];
				if (status != DeliveryStatus.Sent)
					UpdateMessageStatus(serverId, status);
			}
		}

		/// <summary>
		/// Marks a local message as failed in storage, in the open chat adapter and in the
		/// contact's cached last messages, then releases its slot in unsendMessages.
		/// </summary>
		private void ChatClient_OnErrorMessage(long obj)
		{
			lock(ChatApplication.locker)
			{
				var chatID = Storage.SetErrorMessage (obj);
				if (Initialized)
				{
					ChatActivity.CurrentChat?.GetAdapter(chatID)?.data.SetErrorState(obj);
				}
				Contact cnt;
				if (Contacts.TryGetValue(chatID, out cnt))
				{
					lock (cnt.LastMessages)
					{
						var l = cnt.LastMessages.FirstOrDefault(c => c.Id == obj);
						if (l != null)
							l.DeliveryStatus = DeliveryStatus.Error;
					}
				}
				unsendMessages--;
			}
		}

		/// <summary>
		/// Runs on the UI thread and acts only when the cancel is for the current channel. An
		/// incoming-call screen is always closed. A call screen is closed only before the call has
		/// started or been answered. With neither screen open, the call is ended and
		/// IncomingCallService is stopped.
		/// </summary>
		private void ChatClient_OnCallCanceled(CancelCall obj)
		{
			UIThreadDispatcher.Dispatch(()=> 
			{
				if (obj.Channel == SipConnection.CurrentChannel)
				{
					var inc = IncomingCallActivity.Current;
					if (inc != null)
					{
						inc.FinishAndRemoveTask();
						SipConnection.CurrentChannel = null;
						SipConnection.NullableConnection?.EndCall();
					}
					var call = CallActivity.CurrentActivity;
					if (call != null && !call.started&&!SipConnection.IsAnswered)
					{
						call.FinishAndRemoveTask();
						SipConnection.CurrentChannel = null;
						SipConnection.NullableConnection?.EndCall();
					}
					if (call == null && inc == null)
					{
						SipConnection.CurrentChannel = null;
						SipConnection.NullableConnection?.EndCall(true);
						StopService(new Intent(this, typeof(IncomingCallService)));
					}
				}
			});
		}

		/// <summary>
		/// Each timestamp is a Windows file time in UTC. It is written to storage for every entry,
		/// and to the cached contact only when that contact is loaded.
		/// </summary>
		private void ChatClient_OnContactLastOnlineData(LastOnlineData.Types.LastOnlineEntry[] obj)
		{
			lock (locker)
			{
				foreach(var entry in obj)
				{
					var last = DateTime.FromFileTimeUtc(entry.Timestamp);
					Contact cnt;
					if (Contacts.TryGetValue (entry.Id, out cnt))
						cnt.LastOnline = last;
					Storage.UpdateLastOnline (entry.Id,last);
				}
			}
		}

		/// <summary>
		/// The in-memory name is changed only when storage reports the rename and Initialize has
		/// run. Before that, Initialize reads the new name from storage anyway.
		/// </summary>
		private void ChatClient_OnContactRenamed(RenameContact obj)
		{
			Contact cnt;
			if (Storage.UpdateContact (obj.ChatId, obj.NewName, null))
			{
				if (Initialized)
				{
					if (Contacts.TryGetValue(obj.ChatId, out cnt))
					{
						cnt.Name = obj.NewName;
					}
				}
			}
		}

		/// <summary>
		/// Handles the user profile sent by the server. After a migration flagged by Initialize, it
		/// stores the id, removes the old "Key" and "Cert" preferences and shows a toast on the UI
		/// thread. It then refreshes the stored profile fields.
		/// </summary>
		public void ChatClient_OnUserInfo(UserInfo obj)
		{
			if(FromOldVersion)
			{
				OwnId = obj.Id;
				FromOldVersion = false;
				var pref = PreferenceManager.GetDefaultSharedPreferences(this);
				var editor = pref.Edit();
				editor.Remove("Key");
				editor.Remove("Cert");
				editor.Commit();
				UIThreadDispatcher.Dispatch(()=> 
				{
					Toast.MakeText(this, "Обновление произведено успешно", ToastLength.Short).Show();
				});
			}
			CanMakeExtCalls = obj.HaveExternalCalls;
			var info = PackageManager.GetPackageInfo(PackageName, 0);
			int code = info.VersionCode;
			IChatId = obj.IChatId;
			OwnEmail = obj.Email;
			OwnName = obj.Name;
			OwnId = obj.Id;
			// The installed versionCode is compared with the server's AndroidVersion. If 10 is
			// installed and the server reports 11, an update notification is posted. Otherwise any
			// earlier update notification is cancelled.
			if (code < obj.AndroidVersion)
			{
				AddUpdateNotification(PackageName);
				return;
			}
			var mNotificationManager = (NotificationManager)this.GetSystemService("notification");
			mNotificationManager.Cancel(UpdateNotificationId);
		}

		/// <summary>
		/// Confirms the current call to the server. No confirmation is sent when there is no
		/// channel or when the channel is "local".
		/// </summary>
		public static void SendConfirmCall()
		{
			if (SipConnection.CurrentChannel != null && SipConnection.CurrentChannel != "local")
				ChatApplication.Connection?.QueueMessage(new Message() { ConfirmCall = new ConfirmCall() { Channel = SipConnection.CurrentChannel } });
		}

		/// <summary>
		/// Returns false without taking the call when a channel is already active, confirming the
		/// current one instead. Otherwise it marks the SIP core's network as reachable, records an
		/// internal caller's name, ends any SIP call, stores the new channel, and returns true.
		/// </summary>
		private bool ChatClient_OnIncomingCall(StartCall obj)
		{
			lock(locker)
			{
				if (SipConnection.CurrentChannel != null)
				{
					SendConfirmCall();
					return false;
				}
				var lc = SipConnection.Core;
				if (lc != null)
					lc.NetworkReachable = true;
				// When the app is not in the foreground, ringing goes through IncomingCallService.
				// In the foreground, IncomingCallActivity is started as a new single-top task.
				// Internal calls pass the chat id, external calls the number.
				if (!IsForeground)
				{
					if (obj.Internal)
					{
						lock (locker)
						{
							if (Initialized)
							{
								if (!Contacts.ContainsKey(obj.Id))
									AddKnownName(obj.Id,obj.Name);
							}
							else
								lastName = obj.Name;
						}
						SipConnection.Connection.EndCall(true);
						SipConnection.CurrentChannel = obj.Channel;
						IncomingCallService.StartIncoming (this, obj.Id, GetContactName (obj.Id), false);
					}
					else
					{
						SipConnection.Connection.EndCall(true);
						SipConnection.CurrentChannel = obj.Channel;
						IncomingCallService.StartIncoming (this, obj.Name, false);
					}
				}
				else
				{
					if (obj.Internal)
					{
						var intent = new Intent(this, typeof(IncomingCallActivity));

						lock (locker)
						{
							if (Initialized)
							{
								if (!Contacts.ContainsKey(obj.Id))
									AddKnownName(obj.Id, obj.Name);
							}
							else
								lastName = obj.Name;
						}
						intent.PutExtra("ChatId", obj.Id);
						intent.AddFlags(ActivityFlags.SingleTop | ActivityFlags.NewTask);
						SipConnection.Connection.EndCall(true);
						SipConnection.CurrentChannel = obj.Channel;
						StartActivity(intent);
					}
					else
					{
						var intent = new Intent(this, typeof(IncomingCallActivity));
						intent.PutExtra("Number", obj.Name);
						intent.AddFlags(ActivityFlags.SingleTop | ActivityFlags.NewTask);
						SipConnection.Connection.EndCall(true);
						SipConnection.CurrentChannel = obj.Channel;
						StartActivity(intent);
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Updates an existing holder in place, so current subscribers see the new name, or creates
		/// one. Storage is written only when writeToBase is true; Initialize passes false because
		/// its names come from storage.
		/// </summary>
		private static void AddKnownName(long id,string name,bool writeToBase=true)
		{
			BindableHolder<string> bh;
			if (knownNames.TryGetValue (id, out bh))
				bh.Value = name;
			else
			{
				knownNames[id] = new BindableHolder<string> (null, null, name, null, null);
			}
			if (writeToBase)
				Storage.AddKnownName (id, name);
		}

		/// <summary>
		/// Each Sip* setter persists only when the value changes, so a repeated identical SipData
		/// causes no preference writes.
		/// </summary>
		private void ChatClient_OnSipDataReciever(SipData obj)
		{
			SipServer = obj.Server;
			SipLogin = obj.Login;
			SipPassword = obj.Password;
			SipPort = obj.Port;
		}

		/// <summary>
		/// SipServer, SipLogin, SipPassword and the profile properties below share one pattern: the
		/// getter loads the preference named after the property once, and the setter writes it only
		/// on change.
		/// </summary>
		private static string sipServer;
		public static string SipServer
		{
			get
			{
				return sipServer ?? (sipServer= Settings.ReadSettingString());
			}
			set
			{
				if(sipServer != value)
				{
					sipServer = value;
					Settings.WriteSetting(value);
				}
			}
		}

		private static string _sipLogin;
		public static string SipLogin
		{
			get
			{
				return _sipLogin ?? (_sipLogin = Settings.ReadSettingString());
			}
			set
			{
				if (_sipLogin != value)
				{
					_sipLogin = value;
					Settings.WriteSetting(value);
				}
			}
		}

		private static string _sipPassword;
		public static string SipPassword
		{
			get
			{
				return _sipPassword ?? (_sipPassword = Settings.ReadSettingString());
			}
			set
			{
				if (_sipPassword != value)
				{
					_sipPassword = value;
					Settings.WriteSetting(value);
				}
			}
		}
		/// <summary>
		/// A never-stored port reads as 0 and is then cached, so it is not read again.
		/// </summary>
		private static int? _sipPort;
		public static int SipPort
		{
			get
			{
				return _sipPort ?? (_sipPort = Settings.ReadSettingInt()).Value;
			}
			set
			{
				if (_sipPort != value)
				{
					_sipPort = value;
					Settings.WriteSetting(value);
				}
			}
		}
		public static string IChatId
		{
			get =>_iChatId ?? (_iChatId = Settings.ReadSettingString());
			set
			{
				if(_iChatId!=value)
				{
					_iChatId = value;
					Settings.WriteSetting(value);
				}
			}
		}
		public static string OwnName
		{
			get=>_ownName ?? (_ownName = Settings.ReadSettingString());
			set
			{
				if (_ownName != value)
				{
					_ownName = value;
					Settings.WriteSetting(value);
				}
			}
		}
		public static string OwnEmail
		{
			get=>_ownEmail ?? (_ownEmail = Settings.ReadSettingString());
			set
			{
				if (_ownEmail != value)
				{
					_ownEmail = value;
					Settings.WriteSetting(value);
				}
			}
		}

		public static bool ImageAutoLoadEnabled
		{
			get=> _imageAutoLoadEnabled ?? (_imageAutoLoadEnabled = Settings.ReadSettingBool()).Value;
			set
			{
				if (_imageAutoLoadEnabled != value)
				{
					_imageAutoLoadEnabled = value;
					Settings.WriteSetting(value);
				}
			}
		}

		/// <summary>
		/// Stores each incoming message and sends its final delivery status back to the server.
		/// isMass means a batch reply: no notifications are raised, and LastKnownMessageId advances
		/// to the largest id in the batch.
		/// </summary>
		private void ChatClient_OnNewMessages(ChatMessage[] obj, bool isMass)
		{
			long maxId = -1;
			for (int i = 0; i < obj.Length; i++)
			{
				ChatMessage item = obj[i];
				maxId = Math.Max(item.Id, maxId);
				var status = item.Status;
				try
				{
					// Skipped items (missed calls placed by this user and typing signals) bypass
					// the status rewrite below. They keep their incoming status and are reported
					// back with it.
					if (item.Type == ChatMessageType.MissedCall && item.SenderId == OwnId)
						continue;
					if (item.Type == ChatMessageType.Typing)
						continue;

					lock (ChatApplication.locker)
					{
						if (!Contacts.ContainsKey(item.SenderId))
						{
							AddKnownName(item.SenderId, item.DefaultName);
						}
						if(item.QuoteData != null&& !string.IsNullOrWhiteSpace(item.QuoteData.SenderName) && ! Contacts.ContainsKey(item.QuoteData.Sender))
						{
							AddKnownName(item.QuoteData.Sender, item.QuoteData.SenderName);
						}
					}
					// Sender and quoted sender get known names when they are not contacts. An
					// empty binary payload is passed as null. AddMessage may turn status into Read
					// or Delivered through ref.
					AddMessage(item.SenderId, item.ChatId, item.Text, DateTime.FromFileTimeUtc(item.Timestamp), item.Id, ref status, item.CustomBinData.Length == 0 ? null : item.CustomBinData.ToByteArray(), item.CustomTextData, item.Type, !isMass, null, true, item.QuoteData, item.IsForwarded);
				}
				catch
				{
					try
					{
						status = Storage.GetMessageDeliveryStatus(item.Id);
					}
					catch
					{
						status = DeliveryStatus.Error;
					}
				}
				// If the status is unchanged, it is reported as Error, which keeps it out of the
				// reply. A foreign message with status Sent in a closed chat becomes Delivered and
				// is reported. A message from this user, which AddMessage does not touch, stays
				// Sent and becomes Error.
				if (item.Status == status)
					status = DeliveryStatus.Error;
				item.Status = status;
			}
			// Ids are grouped by final status, so three Delivered and one Read messages produce
			// two update requests. After Initialize they are queued on a new thread; before it,
			// the static ChatClient.UpdateDeliveryStatus is used.
			if (Initialized)
			{
				new Thread(new ThreadStart(()=> 
				{
					foreach (var dgr in obj.GroupBy(c=>c.Status))
					{
						if (dgr.Key != DeliveryStatus.Error)
							ChatApplication.Connection?.QueueMessage(MessageBuilder.UpdateDeliveryStatus(dgr.Key, dgr.Select(s=>s.Id).ToArray()));
					}
				})).Start();
			}
			else
			{
				foreach (var dgr in obj.GroupBy(c => c.Status))
				{
					if (dgr.Key != DeliveryStatus.Error)
						ChatClient.UpdateDeliveryStatus(dgr.Select(s => s.Id).ToArray(), dgr.Key);
				}
			}
			if (isMass&&maxId>=0)
			{
				lock (locker)
				{
					LastKnownMessageId = Math.Max(LastKnownMessageId, maxId);
				}
			}
		}

		/// <summary>
		/// Unknown statuses are ignored. Each id is updated under its own short lock instead of one
		/// lock around the whole batch.
		/// </summary>
		private void ChatClient_OnDeliveryStatusChanged(long[] ids, DeliveryStatus newStatus)
		{
			if (newStatus == DeliveryStatus.Unknown)
				return;
			foreach (var msgId in ids)
			{
				lock (ChatApplication.locker)
				{
					UpdateMessageStatus(msgId,newStatus);
				}
			}
		}
		/// <summary>
		/// Wipes the local account. The optional text is shown as a toast. Then come the push id,
		/// notifications, database, credentials, connection, sync marks, code lock and in-memory
		/// lists, and AuthActivity opens as a fresh task unless justClear is set. SIP state is
		/// reset last.
		/// </summary>
		public void ChatClient_DeleteData(string obj)
		{
			if (!string.IsNullOrWhiteSpace(obj))
			{
				UIThreadDispatcher.Dispatch(()=> 
				{
					Toast.MakeText(CurrentApp, obj, ToastLength.Long).Show();
				});
			}
			try
			{
				FirebaseInstanceId.Instance.DeleteInstanceId();
			}
			catch
			{

			}
			ClearCallNotification();
			ClearContactRequestNotification();
			ClearMessageNotification();
			ClearMissedCallNotification();
			Storage.ClearDatabase();
			OwnId = 0;
			ConnectionCertificate = null;
			ConnectionKey = null;
			connection?.Dispose();
			LastContactListTime = 0;
			LastKnownMessageId = -1;
			CodeLock = new Digit[] { };
			HaveShownCodeLockMessage = false;
			SslWrapper.RecreateFactory();
			Recent.Clear();
			ContactList.Clear();
			Contacts.Clear();
			Calls.Clear();
			if (!ChatApplication.justClear)
			{
				Android.Content.Intent myIntent = new Intent(this, typeof(AuthActivity));
				myIntent.SetFlags(ActivityFlags.NewTask | ActivityFlags.ClearTask);
				StartActivity(myIntent);
			}
			SipConnection.Reset();
		}

		/// <summary>
		/// Returns the Firebase token, or null when Firebase is unavailable or throws.
		/// </summary>
		private string ChatClient_OnPushTokenRequested()
		{
			try
			{
				return FirebaseInstanceId.Instance?.Token;
			}
			catch (System.Exception)
			{
			}
			return null;
		}

		private void ChatClient_MessageDelivered(long arg1, long arg2, DateTime time)
		{
			AssignServerMessageId(arg1,arg2,time);
		}

		/// <summary>
		/// Takes the client out atomically, so concurrent calls dispose it once. A reconnect is
		/// scheduled only while the UI is visible and sends are pending. With two pending messages,
		/// it waits 5000 ms and then forces initial requests, unless another caller has opened a
		/// connection meanwhile.
		/// </summary>
		private static void ChatClient_Disconnected()
		{
			var old = Interlocked.Exchange(ref connection, null);
			old?.Dispose();
			if (UiHidden)
				needReconnect = false;
			else
				needReconnect = unsendMessages > 0;
			if(needReconnect)
			{
				new Thread(() => 
				{
					Thread.Sleep(5000);
					if (connection != null)
						return;
					DoInitialRequests(true);
				}).Start();
			}
		}
		/// <summary>
		/// Stored as Base64 under a fixed key. A null value is stored as an empty string, so the
		/// getter then yields no bytes rather than null.
		/// </summary>
		public static byte[] ConnectionCertificate
		{
			get =>Convert.FromBase64String (PreferenceManager.GetDefaultSharedPreferences (CurrentApp).GetString ("ConnectionCertificate", ""));
			set
			{
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				var editor = pref.Edit();
				editor.PutString("ConnectionCertificate", value==null?"":Convert.ToBase64String (value));
				editor.Commit();
			}
		}
		public static byte[] ConnectionKey
		{
			get =>Convert.FromBase64String (PreferenceManager.GetDefaultSharedPreferences (CurrentApp).GetString ("ConnectionKey", ""));
			set
			{
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				var editor = pref.Edit();
				editor.PutString("ConnectionKey", value==null?"":Convert.ToBase64String (value));
				editor.Commit();
			}
		}
		/// <summary>
		/// Cached after the first read. The setter persists the id and sets the App Center user id
		/// to it, or to null when it is 0, which ChatClient_DeleteData uses to log out. App Center
		/// failures are ignored.
		/// </summary>
		public static long OwnId
		{
			get
			{
				if (!ownId.HasValue)
				{
					ownId = PreferenceManager.GetDefaultSharedPreferences (CurrentApp).GetLong ("OwnId", 0);
				}
				return ownId.Value;
			}
			set
			{
				ownId = value;
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				var editor = pref.Edit();
				editor.PutLong("OwnId", value);
				editor.Commit();
				try
				{
					if (ChatApplication.OwnId != 0)
						AppCenter.SetUserId (OwnId.ToString ());
					else
						AppCenter.SetUserId (null);
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// CanMakeExtCalls, HaveShownCodeLockMessage, LastKnownMessageId and HaveUtcDatabase cache
		/// the preference in a nullable field on first read, and their setters always write
		/// through.
		/// </summary>
		public static bool CanMakeExtCalls
		{
			get
			{
				if (!canMakeExtCalls.HasValue)
				{
					canMakeExtCalls = PreferenceManager.GetDefaultSharedPreferences (CurrentApp).GetBoolean ("CanMakeExtCalls", false);
				}
				return canMakeExtCalls.Value;
			}
			set
			{
				canMakeExtCalls = value;
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				var editor = pref.Edit();
				editor.PutBoolean("CanMakeExtCalls", value);
				editor.Commit();
			}
		}


		public static bool HaveShownCodeLockMessage
		{
			get
			{
				if (!haveShownCodeLockMessage.HasValue)
				{
					haveShownCodeLockMessage = PreferenceManager.GetDefaultSharedPreferences (CurrentApp).GetBoolean ("HaveShownCodeLockMessage", false);
				}
				return haveShownCodeLockMessage.Value;
			}
			set
			{
				haveShownCodeLockMessage = value;
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				var editor = pref.Edit();
				editor.PutBoolean("HaveShownCodeLockMessage", value);
				editor.Commit();
			}
		}

		/// <summary>
		/// The lock code is stored as Base64 of one byte per Digit and cast back element by
		/// element. An empty stored value gives an empty code, which ChatClient_DeleteData also
		/// writes.
		/// </summary>
		public static Digit[] CodeLock
		{
			get
			{
				if (codeLock == null)
				{
					codeLock = Convert.FromBase64String (PreferenceManager.GetDefaultSharedPreferences (CurrentApp).GetString ("CodeLock", "")).Cast<Digit> ().ToArray ();
				}
				return codeLock;
			}
			set
			{
				codeLock = value;
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				var editor = pref.Edit();
				editor.PutString("CodeLock", Convert.ToBase64String(value.Cast<byte>().ToArray()));
				editor.Commit();
			}
		}

		/// <summary>
		/// Preferences default to -1. In that case the largest server id in storage is used, so a
		/// message history that is already present is not requested again.
		/// </summary>
		public static long LastKnownMessageId
		{
			get
			{
				if (!lastKnownMessageId.HasValue)
				{
					lastKnownMessageId = PreferenceManager.GetDefaultSharedPreferences (CurrentApp).GetLong ("LastKnownMessageId", -1);
					if (lastKnownMessageId == -1) { lastKnownMessageId = Storage.GetMaxServerId(); }
				}
				return lastKnownMessageId.Value;
			}
			set
			{
				lastKnownMessageId = value;
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				var editor = pref.Edit();
				editor.PutLong("LastKnownMessageId", value);
				editor.Commit();
			}
		}
		/// <summary>
		/// Checked by Initialize, which runs Storage.FixDates once and then sets this flag so the
		/// conversion never repeats.
		/// </summary>
		public static bool HaveUtcDatabase
		{
			get
			{
				if (!haveUtcDatabase.HasValue)
				{
					haveUtcDatabase = PreferenceManager.GetDefaultSharedPreferences (CurrentApp).GetBoolean ("HaveUtcDatabase", false);
				}
				return haveUtcDatabase.Value;
			}
			set
			{
				haveUtcDatabase = value;
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				var editor = pref.Edit();
				editor.PutBoolean("HaveUtcDatabase", value);
				editor.Commit();
			}
		}

		public static MessagePartitionerAdapter CurrentChat { get;internal set; }

		public static ChatApplication CurrentApp { get; private set; }

		private static long? ownId;
		private static bool? canMakeExtCalls;
		private static bool? haveShownCodeLockMessage;
		private static Digit[] codeLock;
		private static long? lastKnownMessageId;
		private static bool? haveUtcDatabase;
		public static bool Initialized => initialized;

		/// <summary>
		/// Applies a server contact list under locker. Storage contacts are cleared and rebuilt:
		/// existing entries are updated, and new ones go through AddContact. Each entry is assigned
		/// to its group, created in storage when missing. After Initialize, new ContactGroup
		/// objects replace ContactList on the UI thread, and the update time is stored.
		/// </summary>
		private static void ContactListRecieved(ContactList cntList)
		{
			lock (ChatApplication.locker)
			{

				// Lists with no update time, or not newer than the stored one, are ignored. With
				// 500 stored, a list stamped 500 is dropped and one stamped 501 is applied.
				if (cntList == null || cntList.UpdateTime == 0 || cntList.UpdateTime <= LastContactListTime)
					return;
				Storage.ClearContacts();
				var __groups = new Dictionary<string, ContactGroup>();
				foreach (var cEntry in cntList.ContactList_)
				{
					Activities.ChatActivity chat;
					Contact ccnt = null;
					// When storage reports an existing contact, its cached copy takes the new name
					// and auth. If it is the open chat, that chat's system message is refreshed on
					// the UI thread.
					if (Storage.UpdateContact (cEntry.Id, cEntry.Name,cEntry.AuthType)) {
						if (Initialized) {
							if (Contacts.TryGetValue (cEntry.Id, out ccnt)) {
								ccnt.Name = cEntry.Name;
								ccnt.Auth = cEntry.AuthType;
								chat=ChatActivity.CurrentChat;
								if(chat?.ChatId== cEntry.Id)
									UIThreadDispatcher.Dispatch (()=>chat.InitSystemMessage(ccnt.Auth));
							}
						}
					} else {
                            try
                            {
                                ccnt = AddContact(cEntry.Name, new DateTime(), cEntry.Id, cEntry.Type, cEntry.AuthType);
                            }
							catch (Exception)
							{
                                
                            }

					}
					var grid = Storage.GetGroupId(cEntry.Group);
					if (grid == null)
						grid = Storage.AddGroup(cEntry.Group);
					if (Initialized && !__groups.ContainsKey(cEntry.Group))
					{
						var newGroup = __groups[cEntry.Group] = new ContactGroup() { Id = grid.Value, Name = cEntry.Group, IsExpanded = true };
						// A group's list is filled off the UI thread here, so the UI-thread
						// check is relaxed until the loop ends and turned back on after it.
						newGroup.Contacts.OnlyInUiThread = false;
					}
					Storage.AssignContactToGroup(grid.Value, cEntry.Id);
					// Every group of the list has its ContactGroup by now, new to storage or not.
					if (Initialized&&ccnt != null)
						__groups[cEntry.Group].Contacts.Add(ccnt);
				}
				// After the loop, each new group turns its UI-thread check back on, before the
				// lists are handed to the UI thread.
				foreach (var nval in __groups)
					nval.Value.Contacts.OnlyInUiThread = true;
				UIThreadDispatcher.Dispatch(()=> 
				{
					ContactList.Clear();
					ContactList.AddRange (__groups.Values);
				});
				LastContactListTime = cntList.UpdateTime;
			}
		}

		/// <summary>
		/// Does nothing for an unknown group name. The displayed group is found through the groups
		/// map filled by Initialize.
		/// </summary>
		public static void DeleteGroup(string name)
		{
			lock (ChatApplication.locker)
			{
				var grid = Storage.GetGroupId (name);
				if (grid == null)
					return;
				Storage.DeleteGroup (name);
				if (groups.TryGetValue (grid.Value, out var val))
					ContactList.Remove (val);
			}
		}

		/// <summary>
		/// Stores the call and, after Initialize, inserts it into Calls, keeping at most 30
		/// entries. Contact id 0 marks an external number. Exceptions are swallowed, so a failed
		/// write loses the entry silently.
		/// </summary>
		public static void AddCallEntry(long chatId,CallType type,DateTime time,string number)
		{
			try
			{
				var id=Storage.AddCallEntry(chatId,type,time, number);
				if(Initialized)
				{
					lock (locker)
					{
						Calls.InsertAndShrinkTo(new Call()
						{
							CallDate = time,
							CallType = type,
							Id = chatId,
							Internal = chatId != 0,
							Number = number,
							MessageId=id
						}, 30);
					}
				}
			}
			catch (Exception)
			{
            }
		}

		/// <summary>
		/// Loads storage into the static lists exactly once, guarded by locker and initialized.
		/// Contacts come first, then groups, calls, group memberships and known names. Old
		/// "Key"/"Cert" credentials are moved into ConnectionKey/ConnectionCertificate with
		/// FromOldVersion set, so ChatClient_OnUserInfo can finish the migration.
		/// </summary>
		public static void Initialize(bool fromSplash=true)
		{
			lock (locker)
			{
				if (initialized)
					return;
				if (!HaveUtcDatabase)
				{
					Storage.FixDates();
					HaveUtcDatabase = true;
				}

				if (fromSplash)
				{
					// Called from the splash screen, the sorted lists are filled off the UI
					// thread, so their UI-thread check is relaxed during the load and restored at
					// the end.
					Recent.OnlyInUiThread = ContactList.OnlyInUiThread = Calls.OnlyInUiThread =false;
				}
				var chatContacts = Storage.GetChatContacts();
				var knownContacts = Storage.GetContacts();
				foreach (var cnt in knownContacts)
				{
					Contact tar;
					if (!Contacts.TryGetValue(cnt.Key, out tar))
					{
						tar = Contacts[cnt.Key] = new Contact()
						{
							ContactType = cnt.Value.Type,
							Id = cnt.Value.Id,
							IsSelected = false,
							LastMessageDate = Storage.GetLastMessageDate(cnt.Value.Id).GetValueOrDefault(DateTime.MinValue),
							UnreadAmount = Storage.GetUnreadAmount(cnt.Value.Id),
							LastOnline=cnt.Value.LastOnline,
							Name = cnt.Value.Name,
							Auth=cnt.Value.Auth

						};
						lock(tar.LastMessages)
						{
							tar.LastMessages.AddRange(Storage.GetLastMessages(cnt.Key).Select(MessagePartitionerAdapter.Transform));
							tar.LastMessages.OnlyInUiThread = true;
						}
					}
					// A contact enters Recent when storage lists it among chats, or when it is
					// NotInList, so unlisted senders stay visible.
					if (Array.IndexOf(chatContacts, cnt.Key) >= 0 ||  tar.Auth==UserAuth.NotInList)
					{
						if (!Recent.Contains(tar))
							Recent.Add(tar);
					}
				}
				foreach (var grp in Storage.GetGroups())
				{
					ContactList.Add(groups[grp.Key] = new ContactGroup() { Name = grp.Value.Name, Id = grp.Key, IsExpanded = grp.Value.IsExpanded });
				}
				Calls.AddRange(Storage.GetCallMessages().Select(x => new Call() {CallDate = x.Date, CallType = x.Direction, Id = x.ChatId, Internal = x.ChatId != 0, Number = x.Number, MessageId = x.Id }));
				var cnt2grps = Storage.GetContacts2Groups();
				foreach (var pair in cnt2grps)
				{
					Contact cnt;
					if (Contacts.TryGetValue(pair.Key, out cnt))
					{
						foreach(var grp in pair.Value)
						{
							ContactGroup grpo;
							if (groups.TryGetValue(grp, out grpo))
							{
								grpo.Contacts.Add(cnt);
							}
						}
					}
				}
				foreach (var kn in Storage.GetKnownNames())
				{
					AddKnownName(kn.Id, kn.Name,false);
				}
				var pref= PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				if(pref.Contains("Key"))
				{

					ConnectionKey = Convert.FromBase64String(pref.GetString("Key", null));
					ConnectionCertificate = Convert.FromBase64String(pref.GetString("Cert", null));
					FromOldVersion = true;
				} 
				foreach (var grp in groups)
				{
					grp.Value.Contacts.OnlyInUiThread = true;
				}
				if (fromSplash)
				{
					Recent.OnlyInUiThread=ContactList.OnlyInUiThread=Calls.OnlyInUiThread = true;
				}
				initialized = true;
			}
		}

		/// <summary>
		/// The contact's name is kept as a known name first, so messages from the id still show a
		/// name after it leaves Contacts, groups and Recent.
		/// </summary>
		public static void DeleteContact(long id, string name)
		{
			lock (ChatApplication.locker)
			{
				Storage.DeleteContact (id);
				AddKnownName (id, name);
				if (Contacts.TryRemove (id, out var cnt)) {
					foreach(var grp in groups) {
						grp.Value.Contacts.Remove (cnt);
					}
					Recent.Remove (cnt);
				}
			}
		}

		static ChatClient requested;
		/// <summary>
		/// Queues the contact request since LastContactListTime and the message request since
		/// LastKnownMessageId, and schedules an online check on the UI thread. It opens a
		/// connection through Connection when needed; that getter takes initLocker again, which
		/// Monitor allows on the same thread.
		/// </summary>
		public static void DoInitialRequests(bool force = false)
		{
			lock (initLocker)
			{
				// Without force, requests are skipped when they were already sent on the current
				// connection; one opened by another caller of Connection has had none yet.
				if (!force && HaveConnection && requested == connection)
					return;
				var client = Connection;
				if (client != null)
				{
					requested = client;
					client.QueueMessage(MessageBuilder.ContactRequest(LastContactListTime));
					UIThreadDispatcher.Dispatch(DoOnlineCheck);
					client.QueueMessage(MessageBuilder.MessageRequest(LastKnownMessageId));
				}
			}
		}

		/// <summary>
		/// Schedules the periodic background job and unregisters callbacks and the connectivity
		/// receiver. Android does not call OnTerminate on production devices, so this cleanup is
		/// not guaranteed to run.
		/// </summary>
		public override void OnTerminate()
		{
			base.OnTerminate();
			UnregisterActivityLifecycleCallbacks(this);
			StartCheckTimer();
			if(connectBroadcast!=null)
				UnregisterReceiver(connectBroadcast);
		}

		/// <summary>
		/// Schedules job id 0 for BackgroundService every 5 * 60 * 1000 = 300000 ms (five minutes),
		/// on any network, persisted across reboots. Scheduling the same id again replaces the
		/// earlier job.
		/// </summary>
		public static void StartCheckTimer()
		{
			var scheduler = Android.App.Application.Context.GetSystemService(Android.App.Application.JobSchedulerService).JavaCast<JobScheduler>();
			scheduler.Schedule(new JobInfo.Builder(0, new Android.Content.ComponentName(CurrentApp, Java.Lang.Class.FromType(typeof(BackgroundService))))
				.SetRequiredNetworkType(NetworkType.Any)
				.SetPeriodic(5 * 60 * 1000)
				.SetPersisted(true)
				.Build());
		}

		/// <summary>
		/// Writes the contact to storage. Before Initialize it returns null. After it, the contact
		/// is created or updated in Contacts, its last 20 messages are reloaded from storage, and
		/// it joins Recent when it has messages or is NotInList.
		/// </summary>
		public static Contact AddContact(string name, DateTime lastOnline, long serverId, ContactType type,UserAuth auth)
		{
			lock (ChatApplication.locker)
			{
				var id = Storage.AddContact(name, lastOnline, serverId, type,auth);
				if (Initialized)
				{

					Contact tar;
					if (Contacts.TryGetValue(serverId, out tar))
					{
						tar.ContactType = type;
						tar.Auth = auth;
						tar.Name = name;
						var chat = ChatActivity.CurrentChat;
						if (chat?.ChatId == tar.Id)
							UIThreadDispatcher.Dispatch(() => chat.InitSystemMessage(auth));
					}
					else
					{
						tar = Contacts[serverId] = new Contact()
						{
							ContactType=type,
							Id = id,
							IsSelected = false,
							LastMessageDate = DateTime.MinValue,
							UnreadAmount = 0,
							LastOnline = lastOnline,
							Name = name,
							Auth = auth
						};
					}
					lock(tar.LastMessages)
					{
						tar.LastMessages.OnlyInUiThread = false;
						tar.LastMessages.Clear();
						tar.LastMessages.AddRange(Storage.GetLastMessages(serverId).Select(MessagePartitionerAdapter.Transform));
						tar.LastMessages.OnlyInUiThread = true;
						if (tar.LastMessages.Count>0||tar.Auth==UserAuth.NotInList)
						{
							if(!Recent.Contains(tar))
								Recent.Add(tar);
						}
						return tar;
					}
				}
				return null;
			}
		}

		/// <summary>
		/// Returns false when there is no active network at all, otherwise that network's connected
		/// state.
		/// </summary>
		public static bool IsNetworkAvaliable()
		{
			var connectivityManager = Android.Net.ConnectivityManager.FromContext(CurrentApp);
			var networkInfo = connectivityManager.ActiveNetworkInfo;
			if (networkInfo == null)
			{
				return false;
			}
			return networkInfo.IsConnected;
		}

		public static bool IsInContactList(long chatId)
		{
			return Contacts.ContainsKey(chatId);
		}


		/// <summary>
		/// Shared clock that UpdateLastKnownDate advances, so subscribers can refresh relative
		/// times together. UpdateLastKnownDate also triggers the rate-limited online check.
		/// </summary>
		private static BindableHolder<DateTime> lastKnownDate = new BindableHolder<DateTime>(null, null, DateTime.Now, null, null);

		public static BindingSubscription<DateTime> GetLastKnownDateSubscription(System.Action<DateTime> action, bool needUiDispatch)
		{
			return lastKnownDate.Subscribe(action, needUiDispatch);
		}

		public static void UpdateLastKnownDate()
		{
			lastKnownDate.Value = DateTime.Now;
			DoOnlineCheck();
		}

		/// <summary>
		/// For a loaded contact, the subscription follows its LastOnline. Otherwise the action
		/// first gets default(DateTime), dispatched if requested, and then a subscription to a
		/// detached holder that never changes.
		/// </summary>
		public static BindingSubscription<DateTime> GetContactLastOnlineSubscription(long id,Action<DateTime> action, bool needUiDispatch)
		{
			Contact tar;
			if(Initialized && Contacts.TryGetValue (id, out tar))
			{
				var lastBinder = tar.GetBinder(c => c.LastOnline);
				return lastBinder.Subscribe(action,needUiDispatch);
			}
			if (needUiDispatch)
				UIThreadDispatcher.Dispatch(()=>action(default(DateTime)));
			else
				action(default(DateTime));
			return new BindableHolder<DateTime>(null, null, default(DateTime), null, null).Subscribe(action, needUiDispatch);
		}

		public static DateTime GetContactLastOnline(long id)
		{
			Contact tar;
			if (Initialized && Contacts.TryGetValue(id, out tar))
			{
				return tar.LastOnline;
			}
			return default(DateTime);
		}


		/// <summary>
		/// Resolves a name subscription in order: a loaded contact, a known name, then a
		/// placeholder of the id itself, so id 42 shows "42". Before Initialize, a stored contact
		/// is loaded into Contacts, and the pending caller name (lastName) is recorded and
		/// preferred.
		/// </summary>
		public static BindingSubscription<string> GetContactNameSubscription(long id,Action<string> action, bool needUiDispatch)
		{
			BindableHolder<string> h;
			if (Initialized)
			{
				if (Contacts.TryGetValue(id, out Contact tar))
				{
					var lastBinder = tar.GetBinder(c => c.Name);
					return lastBinder.Subscribe(action,needUiDispatch);
				}
				else
				{
					if (!knownNames.TryGetValue(id, out h))
					{
						knownNames[id]=h=new BindableHolder<string>(null, null, id.ToString());
					}
					return h.Subscribe(action,needUiDispatch);
				}
			}
			else
			{
				if (Contacts.TryGetValue(id, out var uuu))
				{
					var lastBinder = uuu.GetBinder(c => c.Name);
					return lastBinder.Subscribe(action,needUiDispatch);
				}
				var tmpStorageContact = Storage.GetContact(id);
				if (tmpStorageContact != null)
				{
					uuu = Contacts[tmpStorageContact.Id]=new Contact()
					{
						ContactType = tmpStorageContact.Type,
						Id = tmpStorageContact.Id,
						IsSelected = false,
						LastMessageDate = Storage.GetLastMessageDate(tmpStorageContact.Id).GetValueOrDefault(DateTime.MinValue),
						UnreadAmount = Storage.GetUnreadAmount(tmpStorageContact.Id),
						LastOnline = tmpStorageContact.LastOnline,
						Name = tmpStorageContact.Name,
						Auth=tmpStorageContact.Auth
					};
					uuu.LastMessages.AddRange(Storage.GetLastMessages(uuu.Id).Select(MessagePartitionerAdapter.Transform));
					uuu.LastMessages.OnlyInUiThread = true;
					var lastBinder = uuu.GetBinder(c => c.Name);
					return lastBinder.Subscribe(action, needUiDispatch);
				}
				else
				{
					if (lastName != null)
						AddKnownName(id,lastName);
					if (!knownNames.TryGetValue(id, out h))
					{
						var tmpKnownName = Storage.GetKnownName(id);
						if (tmpKnownName != null)
						{
							knownNames[id] = h = new BindableHolder<string>(null, null, tmpKnownName.Name);
						}
						else
							knownNames[id] = h = new BindableHolder<string>(null, null, lastName ?? id.ToString());
					}
					return h.Subscribe(action, needUiDispatch);
				}
			}
		}

		/// <summary>
		/// Lookup without subscribing. The own id returns OwnName. After Initialize, an unknown id
		/// returns its digits without caching. Before it, the function falls back to storage,
		/// lastName, then the id, caching a holder.
		/// </summary>
		internal static string GetContactName(long id)
		{
			if (OwnId == id)
				return OwnName;
			BindableHolder<string> h;
			if (Initialized)
			{
				if (Contacts.TryGetValue(id, out Contact tar))
				{
					return tar.Name;
				}
				else
				{
					if (!knownNames.TryGetValue(id, out h))
					{
						return id.ToString();
					}
					return h.Value;
				}
			}
			else
			{
				var cnt = Contacts.TryGetValue(id, out var uuu) ? uuu : null;
				if (cnt != null)
					return cnt.Name;
				var tmpStorageContact = Storage.GetContact(id);
				if (tmpStorageContact != null)
				{
					return tmpStorageContact.Name;
				}
				if (lastName != null)
					AddKnownName(id, lastName);
				if (!knownNames.TryGetValue(id, out h))
				{
					var tmpKnownName = Storage.GetKnownName(id);
					if (tmpKnownName != null)
					{
						knownNames[id] = h = new BindableHolder<string>(null, null, tmpKnownName.Name);
					}
					else
						knownNames[id] = h = new BindableHolder<string>(null, null, lastName ?? id.ToString());
				}
				return h.Value;
			}
		}

		/// <summary>
		/// Unloaded ids default to Personal type and Unknown auth.
		/// </summary>
		public static ContactType GetContactType(long id)
		{
			if(Contacts.TryGetValue(id,out var cnt))
			{
				return cnt.ContactType;
			}
			return ContactType.Personal;
		}

		public static UserAuth GetContactAuth(long id)
		{
			if (Contacts.TryGetValue(id, out var cnt))
			{
				return cnt.Auth;
			}
			return UserAuth.Unknown;
		}

		/// <summary>
		/// Deletes the chat's unread records, sends a Read status for those ids on a background
		/// thread, zeroes the cached unread count, and clears the message and missed-call
		/// notifications. Errors are reported to App Center instead of being thrown.
		/// </summary>
		public static void MakeContactRead(long id)
		{
			lock (ChatApplication.locker)
			{
				try
				{
					var unread = Storage.GetUnreadChatMessageIds(id);
					if (unread.Length > 0)
					{
						Storage.DeleteChatUnreadRecords(id);
						new Thread(()=> 
						{
							ChatApplication.Connection?.QueueMessage(MessageBuilder.UpdateDeliveryStatus(DeliveryStatus.Read, unread));
						}).Start();
					}
					if (Contacts.TryGetValue(id, out var cnt))
						cnt.UnreadAmount = 0;
					CurrentApp.ClearMessageNotification();
					CurrentApp.ClearMissedCallNotification();
				}
				catch (Exception ex)
				{
					Crashes.TrackError(ex);
				}
			}
		}

		/// <summary>
		/// Main lock over storage writes and the in-memory lists. initLocker separately guards
		/// connection setup and is also taken inside AddMessage while locker is held.
		/// </summary>
		public readonly static object locker = new object();
		/// <summary>
		/// Not cached: every read and write goes to shared preferences. 0 means no list was
		/// received yet.
		/// </summary>
		public static long LastContactListTime
		{
			get
			{
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				return pref.GetLong("LastContactListTime", 0);
			}
			set
			{
				var pref = PreferenceManager.GetDefaultSharedPreferences(CurrentApp);
				var editor = pref.Edit();
				editor.PutLong("LastContactListTime", value);
				editor.Commit();
			}
		}
		/// <summary>
		/// Contacts keyed by id. ContactList is ordered by name, then by descending member count.
		/// Recent puts NotInList first, then the newest message, then the name. Calls lists newest
		/// first.
		/// </summary>
		public readonly static ConcurrentDictionary<long, Contact> Contacts = new ConcurrentDictionary<long, Contact>();
		private readonly static ConcurrentDictionary<long, BindableHolder<string>> knownNames = new ConcurrentDictionary<long, BindableHolder<string>>();
		private readonly static Dictionary<long, ContactGroup> groups = new Dictionary<long, ContactGroup>();
		public static SortedEventableList<ContactGroup> ContactList = SortedEventableListBuilder.Create<ContactGroup>().OrderBy(x => x.Name).ThenByDescending(x => x.Count).Build(true);
		public static SortedEventableList<Contact> Recent = SortedEventableListBuilder.Create<Contact>().OrderByDescending(x => x.Auth == UserAuth.NotInList).ThenByDescending(x => x.LastMessageDate).ThenBy(x => x.Name).Build(true);
		public static SortedEventableList<Call> Calls = SortedEventableListBuilder.Create<Call>().OrderByDescending(x => x.CallDate).Build(true);
		/// <summary>
		/// Opens the connection on first use, blocking the caller on DoLongConnection(2). On
		/// success it subscribes to Disconnected, confirms any current call, and deals with unsent
		/// messages. On failure it runs the disconnect path and may schedule its own retry.
		/// </summary>
		public static ChatClient Connection
		{
			get
			{
				lock (initLocker)
				{
					if (connection == null)
					{
						connection = ChatClient.DoLongConnection (2).Result;
						if (connection != null) {
							connection.Disconnected += ChatClient_Disconnected;
							SendConfirmCall ();
						} else {
							// A failed connect goes through the same path as a disconnect; when that
							// schedules no retry, one is scheduled if storage still holds unsent messages.
							ChatClient_Disconnected ();
							if (!needReconnect && Storage.GetUnsentMessagesCount () > 0) {
								new Thread (() => {
									Thread.Sleep (5000);
									if (connection != null)
										return;
									DoInitialRequests ();
								}).Start ();
							}
							return connection;
						}
						// Unsent messages older than 3 minutes are not resent but asked about with
						// a CheckMessageRecievedRequest. Younger text messages are queued again
						// with the current time as timestamp. One stored 4 minutes ago is checked;
						// one from 1 minute ago is resent. Young non-text messages get neither.
						var msgs = Storage.GetUnsentMessages ();
						if (msgs.Length > 0)
						{
							var now = DateTime.UtcNow;
							var toDelete = new List< long> ();
							foreach (var item in msgs)
							{
								if ((now - item.Timestamp).TotalMinutes >= 3)
									toDelete.Add (item.Id);
								else {
									if (item.Type == ChatMessageType.Text) {
										var cli = connection;
										if(cli == null)
										{
											continue;
										}
										cli.QueueMessage (
											new Message () {
												ChatMessage = new ChatMessage () {
													ChatId = item.ChatId,
													CustomBinData = Google.Protobuf.ByteString.CopyFrom (item.CustomBinData ?? new byte[0]),
													CustomTextData = item.CustomTextData ?? "",
													Id = item.Id,
													SenderId =ChatApplication. OwnId,
													Text = item.Text,
													Timestamp = now.ToFileTimeUtc (),
													Type = item.Type,
													QuoteData=item.QuoteData==null?null:QuoteData.Parser.ParseFrom(item.QuoteData)
												}
											});
									}
								}
							}
							if (toDelete.Count > 0) {
								var toSend = new Message () {
									CheckMessageRecievedRequest = new CheckMessageRecievedRequest (),
								};
								toSend.CheckMessageRecievedRequest.LocalIds.AddRange (toDelete);
								connection?.QueueMessage (toSend);
							}
						}
					}
					return connection;
				}
			}
		}

		/// <summary>
		/// Links a local message to its server id and time in storage, in the contact's cached last
		/// messages (marked Sent), and in the open chat adapter, then frees its slot in
		/// unsendMessages.
		/// </summary>
		public static void AssignServerMessageId(long localId, long serverId, DateTime time)
		{
			lock (ChatApplication.locker)
			{
				var chatId = Storage.AssignServerMessageId(localId, serverId, time);

				Contact ccnt = null;
				if (Contacts.TryGetValue(chatId, out ccnt))
				{
					lock (ccnt.LastMessages)
					{
						var l = ccnt.LastMessages.FirstOrDefault(c => c.Id == localId);
						if (l != null)
						{
							l.ServerId = serverId;
							l.DeliveryStatus = DeliveryStatus.Sent;
						}
					}
				}
				if (Initialized)
				{
					var tchat = ChatActivity.CurrentChat?.GetAdapter (chatId);
					tchat?.data.AssignServerId (localId, serverId,time);
				}
				unsendMessages--;
			}
		}
		/// <summary>
		/// Updates by local id: storage first, then the cached entry (with the new time when
		/// given), then the open adapter. Unlike the methods around it, it takes no locker.
		/// </summary>
		public static void UpdateLocalMessageStatus(long localId, DeliveryStatus status, DateTime? newTime = null)
		{
			var chatId = Storage.UpdateLocalMessageStatus(localId, status, newTime);
			Contact ccnt = null;
			if (Contacts.TryGetValue(chatId, out ccnt))
			{
				lock (ccnt.LastMessages)
				{
					for(int j=0;j< ccnt.LastMessages.Count;j++)
					{
						if (ccnt.LastMessages[j].Id == localId)
						{
							ccnt.LastMessages[j].DeliveryStatus = status;
							if (!newTime.HasValue)
								break;
							ccnt.LastMessages[j].SentDate = newTime.Value;
							break;
						}
					}
				}
			}
			var chat = ChatActivity.CurrentChat?.GetAdapter(chatId);
			chat?.data.UpdateLocalStatus(localId, status, newTime);
		}
		/// <summary>
		/// Same update by server id. A Read status also decrements the contact's unread count, but
		/// only when storage confirms the message was marked read, and never below zero.
		/// </summary>
		public static void UpdateMessageStatus(long serverId, DeliveryStatus status, DateTime? newTime = null)
		{
			var chatId = Storage.UpdateMessageStatus(serverId, status, newTime);
			var chat = ChatActivity.CurrentChat?.GetAdapter(chatId);
			chat?.data.UpdateStatus(serverId, status, newTime);
			Contact ccnt = null;
			if (Contacts.TryGetValue(chatId, out ccnt))
			{
				lock (ccnt.LastMessages)
				{
					for (int j = 0; j < ccnt.LastMessages.Count; j++)
					{
						if (ccnt.LastMessages[j].ServerId == serverId)
						{
							ccnt.LastMessages[j].DeliveryStatus = status;
							if (!newTime.HasValue)
								break;
							ccnt.LastMessages[j].SentDate = newTime.Value;
							break;
						}
					}
				}
			}
			if (status == DeliveryStatus.Read)
			{
				var res=Storage.MakeMessageRead(serverId);
				if (Contacts.TryGetValue(chatId, out ccnt)&& res)
				{
					if (ccnt.UnreadAmount > 0)
						ccnt.UnreadAmount--;
				}
			}

		}

		/// <summary>
		/// Stores a message and mirrors it into the open chat and the contact's recent messages.
		/// For a message from someone else, status becomes Read when the open chat accepts it,
		/// otherwise Delivered with an unread record and a notification or call entry. Returns the
		/// id storage gave.
		/// </summary>
		public static long AddMessage(long senderId, long chatId, string text, DateTime date, long serverId, ref DeliveryStatus status, byte[] binData = null, string textData = null, ChatMessageType type = ChatMessageType.Text, bool needNotification = true, long? localId = null, bool mustAdd = true, QuoteData quoteData = null,bool isForwarded=false)
		{
			lock (ChatApplication.locker)
			{
				Contact cnt;
				var id = Storage.AddMessage(senderId, chatId, text, status, date, binData, textData, type, serverId, localId,quoteData,isForwarded);
				var chat = ChatActivity.CurrentChat;
				var tchat = chat?.GetAdapter (chatId);
				var msg = new ViewModels.Message () {
					Id = id,
					SentDate = date,
					Text = text,
					SenderId = senderId,
					ChatId = chatId,
					DeliveryStatus = status,
					Type=type,
					BinData=binData,
					TextData=textData,
					ServerId=serverId,
					QuoteData=quoteData,
					IsForwarded=isForwarded
                };
				// Only a chat that is open and matches chatId is touched. With mustAdd false,
				// localId must be non-null, and the existing entries for that local id are
				// overwritten instead of adding a new row. A new row is added when notifying, or
				// when its date is not older than the oldest loaded.
				if (senderId!=0&&Initialized&&tchat?.ChatId==chatId)
				{
					if(!mustAdd)
					{
						var tacData=tchat.data.GetMessageByLocalId(localId.Value);
						Contact cnt1;
						if (Contacts.TryGetValue(chatId, out cnt1))
						{
							lock (cnt1.LastMessages)
							{
								var lm = cnt1.LastMessages.FirstOrDefault(c => c.Id == localId.Value);
								if (lm != null) {
									lm.BinData = msg.BinData;
									lm.SentDate = msg.SentDate;
									lm.Text = msg.Text;
									lm.SenderId = msg.SenderId;
									lm.DeliveryStatus = msg.DeliveryStatus;
									lm.Type = msg.Type;
									lm.TextData = msg.TextData;
									lm.ServerId = msg.ServerId;
									lm.FileData = null;
									lm.QuoteData = quoteData;
									lm.IsForwarded = isForwarded;
								}
							}
						}
						if (tacData != null)
						{
							tacData.BinData = msg.BinData;
							tacData.SentDate = msg.SentDate;
							tacData.Text = msg.Text;
							tacData.SenderId = msg.SenderId;
							tacData.DeliveryStatus = msg.DeliveryStatus;
							tacData.Type = msg.Type;
							tacData.TextData = msg.TextData;
							tacData.ServerId = msg.ServerId;
							tacData.FileData = null;
							tacData.QuoteData = quoteData;
							tacData.IsForwarded = isForwarded;
						}
					}
					else if (needNotification || tchat.data.MinDate <= date)
						tchat.data.Messages.Add(msg);
				}
				bool inc = false;
				if (senderId != OwnId)
				{
					if(status!=DeliveryStatus.Read)
					{
						// A message that arrives in the open chat, when that chat accepts it,
						// becomes Read at once; otherwise it becomes Delivered, is counted as
						// unread and raises a notification or a missed-call entry.
						if (chatId != 0 && senderId != 0 && chat?.ChatId == chatId && chat.NewMessageRecieved())
						{
							status = DeliveryStatus.Read;
                        }
						else {
							inc = true;
							if (chatId != 0 && senderId != 0)
							{
								Storage.AddUnreadMessage(chatId,serverId);
							}
							if (type==ChatMessageType.MissedCall)
							{ 
								AddCallEntry(chatId, CallType.Missed, date, textData);
							}
							else if (needNotification)
							{
								CurrentApp.AddMessageNotification(chatId);
							}
							status = DeliveryStatus.Delivered;
						}
					}
					// Image auto-loading starts on the UI thread only with storage write
					// permission. Without it, the setting is switched off for good.
					if (ImageAutoLoadEnabled && msg.Type == ChatMessageType.Image)
					{
						if (ContextCompat.CheckSelfPermission(CurrentApp, Android.Manifest.Permission.WriteExternalStorage) == (int)Android.Content.PM.Permission.Granted)
						{
							UIThreadDispatcher.Dispatch(() =>
							{
								iChat._UI.Chat.ViewHolders.PhotoMessageViewHolder.StartLoading(msg);
							});
						}
						else
						{
							ImageAutoLoadEnabled = false;
						}
					}
				}
				// Contact-side updates run only for real chats and senders (id 0 excluded) that
				// are loaded. The missed-call date rule keeps missed calls that carry binary data
				// from moving LastMessageDate.
				if (chatId!=0 && senderId != 0 && Contacts.TryGetValue(chatId, out cnt))
				{
					lock (initLocker)
					{
						UIThreadDispatcher.Dispatch(() =>
						{
							if (!Recent.Contains(cnt))
								Recent.Add(cnt);
						});
						if (type!=ChatMessageType.MissedCall || binData==null)
							cnt.LastMessageDate = cnt.LastMessageDate<date?date: cnt.LastMessageDate;
						if (inc)
							cnt.UnreadAmount++;
						if (mustAdd)
						{
							lock (cnt.LastMessages)
							{
								// A message newer than the first cached one is appended on the UI
								// thread, and the oldest entries are trimmed until 20 remain.
								// Otherwise it is added at once on the calling thread.
								if (cnt.LastMessages.Count > 0 && cnt.LastMessages[0].SentDate < date)
								{
									UIThreadDispatcher.Dispatch(()=> 
									{
										lock(cnt.LastMessages)
										{
											cnt.LastMessages.Add(msg);
											while(cnt.LastMessages.Count>20)
											{
												cnt.LastMessages.RemoveAt(0);
											}
										}
									});
								}
								else
									cnt.LastMessages.Add(msg);
							}
						}
					}
				}
				return id;
			}
		}

		private static void Cnt_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			
		}

		/// <summary>
		/// Stores the message as NotSent, counts it in unsendMessages, and sends it on a new
		/// thread. A failed send is retried once after one second; if that also fails, the
		/// disconnect path runs, which may reconnect and resend it through Connection.
		/// </summary>
		public static void SendMessage(long chatId, string text, byte[] binData = null, string textData = null, ChatMessageType type = ChatMessageType.Text,QuoteData quoteData=null,bool isForwarded=false, bool needMakeRead=true)
		{
			lock (ChatApplication.locker)
			{
				var status = DeliveryStatus.NotSent;
				var id=AddMessage(OwnId, chatId, text, DateTime.UtcNow, 0, ref status, binData, textData, type,true,null, true, quoteData,isForwarded);
				var msg = new ChatMessage()
				{
					ChatId = chatId,
					CustomBinData = Google.Protobuf.ByteString.CopyFrom(binData ?? new byte[0]),
					CustomTextData = textData ?? "",
					Id = id,
					SenderId = OwnId,
					Text = text,
					Timestamp = DateTime.Now.ToFileTimeUtc(),
					Type = type,
					QuoteData=quoteData,
					IsForwarded=isForwarded
				};
				unsendMessages++;
				var last = LastKnownMessageId;
				new Thread(()=> 
				{
					try
					{
						try
						{
							ChatClient.DoRequests(new Message[] { new Message() { ChatMessage = msg } }).Wait();
						}
						catch
						{
							try
							{
								Thread.Sleep(1000);
								ChatClient.DoRequests(new Message[] { new Message() { ChatMessage = msg } }).Wait();
							}
							catch
							{
								ChatClient_Disconnected();
							}
						}
						// The send above always runs; marking the chat read is the caller's choice.
						if (needMakeRead)
							MakeContactRead(chatId);
					}
					catch
					{
					}
				}).Start();
			}
		}

		/// <summary>
		/// True between the UI being hidden (trim memory or an app-lock timeout) and the next
		/// regular activity start or resume. ChatClient_Disconnected reads it to decide on
		/// reconnects.
		/// </summary>
		public static bool UiHidden { get; private set; }

		/// <summary>
		/// Time of the last pause of a regular activity. OnTrimMemory resets it to
		/// DateTime.MinValue, so the next resume always counts as a lock timeout.
		/// </summary>
		public static DateTime lastActivityTime = new DateTime();

		/// <summary>
		/// When the UI is hidden and no call screen or channel is active, the connection is dropped
		/// and any lingering SIP call is ended. During a call both are kept.
		/// </summary>
		public override void OnTrimMemory([Android.Runtime.GeneratedEnum] TrimMemory level)
		{
			base.OnTrimMemory(level);
			//HACK: С sdk = 29, TRIM_MEMORY_UI_HIDDEN всегда триггерится при сворачивании Activity
			if(level== TrimMemory.UiHidden)
			{
				lastActivityTime = new DateTime();
				UiHidden = true;
				if (IncomingCallActivity.Current == null && CallActivity.CurrentActivity == null&&SipConnection.CurrentChannel==null)
				{
					ChatClient_Disconnected();
					try
					{
						SipConnection.NullableConnection?.EndCall(true);
					}
					catch
					{

					}
				}
			}
		}

		public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
		{
			
		}

		public void OnActivityDestroyed(Activity activity)
		{
		}

		/// <summary>
		/// Call screens are skipped. Other activities end an idle SIP session and stamp
		/// lastActivityTime, which starts the app-lock timeout.
		/// </summary>
		public void OnActivityPaused(Activity activity)
		{
			ChatClient.ActiveWindowsCount--;
			if (activity is CallActivity || activity is IncomingCallActivity)
				return;
			if (IncomingCallActivity.Current == null && CallActivity.CurrentActivity == null && SipConnection.CurrentChannel == null)
			{
				try
				{
					SipConnection.NullableConnection?.EndCall(true);
				}
				catch
				{

				}
			}
			lastActivityTime = DateTime.Now;
		}

		/// <summary>
		/// True when more than 5 seconds have passed since lastActivityTime: a pause 6 seconds
		/// before the next resume counts, one 3 seconds before does not.
		/// </summary>
		public static bool MustPerformAppLock()
		{
			bool res=(DateTime.Now - lastActivityTime).TotalSeconds > 5;
			return res;
		}


		/// <summary>
		/// After a lock timeout the UI is treated as hidden and the connection is dropped. Then,
		/// for a signed-in, initialized app, initial requests run on a new thread, reopening it.
		/// needAppLock excludes call, lock, splash and sign-in screens.
		/// </summary>
		public void OnActivityResumed(Activity activity)
		{
			ChatClient.ActiveWindowsCount++;
			//HACK: С sdk = 29, TRIM_MEMORY_UI_HIDDEN всегда триггерится при сворачивании Activity, поэтому блок применим здесь
			if (MustPerformAppLock())
			{
				UiHidden = true;
				ChatClient_Disconnected();
			}

			if (Initialized && OwnId != 0)
				new Thread(()=>DoInitialRequests()).Start();
			needAppLock = !(activity is CallActivity) && !(activity is IncomingCallActivity)
							  && !(activity is AppLockActivity) && !(activity is SplashActivity) && !(activity is AuthActivity) &&
							  !(activity is RegisterActivity) && !(activity is CertificateGeneratorActivity);
			UiHidden = false;
		}

		private bool needAppLock;

		public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
		{
			
		}

		/// <summary>
		/// Only regular screens clear UiHidden on start. The same call, lock, splash and sign-in
		/// screens are excluded here.
		/// </summary>
		public void OnActivityStarted(Activity activity)
		{
			if (activity is CallActivity || activity is IncomingCallActivity
				   || activity is AppLockActivity || activity is SplashActivity || activity is AuthActivity ||
				   activity is RegisterActivity || activity is CertificateGeneratorActivity)
				return;
			UiHidden = false;
		}

		public void OnActivityStopped(Activity activity)
		{
			
		}
	}
}
