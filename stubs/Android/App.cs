// Stand-in for Mono.Android's Android.App and Android.App.Job.
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        public interface IActivityLifecycleCallbacks : Java.Lang.IJavaObject
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);
            void OnActivityDestroyed(Activity activity);
            void OnActivityPaused(Activity activity);
            void OnActivityResumed(Activity activity);
            void OnActivitySaveInstanceState(Activity activity, Bundle outState);
            void OnActivityStarted(Activity activity);
            void OnActivityStopped(Activity activity);
        }

        public Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
            Context = this;
        }

        public static Context Context { get; set; }

        public List<IActivityLifecycleCallbacks> LifecycleCallbacks { get; } = new List<IActivityLifecycleCallbacks>();

        public virtual void OnCreate()
        {
        }

        public virtual void OnTerminate()
        {
        }

        public virtual void OnTrimMemory([GeneratedEnum] TrimMemory level)
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            LifecycleCallbacks.Add(callback);
        }

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback)
        {
            LifecycleCallbacks.Remove(callback);
        }
    }

    public enum TrimMemory
    {
        UiHidden = 20
    }

    public enum Result
    {
        Ok = -1
    }

    public class Activity : ContextThemeWrapper
    {
        View contentView;
        MenuInflater menuInflater;

        public Activity() : base(null, 0)
        {
        }

        public Intent Intent { get; set; }
        public Window Window { get; } = new Window();
        public IWindowManager WindowManager { get; } = new StandInWindowManager();
        public MenuInflater MenuInflater => menuInflater ?? (menuInflater = new MenuInflater(this));
        public LayoutInflater LayoutInflater => LayoutInflater.From(this);
        public Application Application => Application.Context as Application;
        public bool IsFinishing { get; private set; }
        public Result ResultCode { get; private set; }
        public Intent ResultData { get; private set; }
        public View ContentView => contentView;

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnBackPressed()
        {
            Finish();
        }

        public virtual bool OnKeyDown([GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            return false;
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu)
        {
            return true;
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        /// <summary>
        /// Unlike Android, which asks the user, this stub posts OnRequestPermissionsResult to the
        /// main looper at once, giving every permission the default Permission value.
        /// </summary>
        public void RequestPermissions(string[] permissions, int requestCode)
        {
            var results = new Permission[permissions.Length];
            new Handler(Looper.MainLooper).Post(() => OnRequestPermissionsResult(requestCode, permissions, results));
        }

        public virtual void SetContentView(int layoutResId)
        {
            contentView = LayoutInflater.From(this).Inflate(layoutResId, null);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return contentView?.FindViewById(id) as T;
        }

        public View FindViewById(int id)
        {
            return contentView?.FindViewById(id);
        }

        public void RunOnUiThread(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread)
                action();
            else
                new Handler(Looper.MainLooper).Post(action);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Device.Current.StartActivity(intent, this, requestCode);
        }

        public override void StartActivity(Intent intent)
        {
            Device.Current.StartActivity(intent, this, -1);
        }

        internal Activity ResultTo { get; set; }
        internal int RequestCode { get; set; } = -1;
        internal string Stage { get; private set; }

        internal void Perform(string stage, Bundle state = null)
        {
            Stage = stage;
            var callbacks = Application?.LifecycleCallbacks.ToArray() ?? new Application.IActivityLifecycleCallbacks[0];
            switch (stage)
            {
                case "Create":
                    OnCreate(state);
                    foreach (var c in callbacks) c.OnActivityCreated(this, state);
                    break;
                case "Start":
                    OnStart();
                    foreach (var c in callbacks) c.OnActivityStarted(this);
                    break;
                case "Resume":
                    OnResume();
                    foreach (var c in callbacks) c.OnActivityResumed(this);
                    break;
                case "Pause":
                    OnPause();
                    foreach (var c in callbacks) c.OnActivityPaused(this);
                    break;
                case "Stop":
                    OnStop();
                    foreach (var c in callbacks) c.OnActivityStopped(this);
                    break;
                case "Destroy":
                    OnDestroy();
                    foreach (var c in callbacks) c.OnActivityDestroyed(this);
                    break;
            }
            OnLifecycle(stage);
        }

        /// <summary>
        /// Called by the device right after each lifecycle stage.
        /// </summary>
        protected internal virtual void OnLifecycle(string stage)
        {
        }

        internal void DeliverNewIntent(Intent intent)
        {
            Intent = intent;
            OnNewIntent(intent);
        }

        internal void DeliverResult(int requestCode, Result resultCode, Intent data)
        {
            OnActivityResult(requestCode, resultCode, data);
        }

        public void SetResult([GeneratedEnum] Result resultCode, Intent data)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public virtual void Finish()
        {
            if (IsFinishing)
                return;
            IsFinishing = true;
            Device.Current.Finish(this);
        }

        public void FinishAndRemoveTask()
        {
            Finish();
        }

        public ActionMode StartActionMode(ActionMode.ICallback callback)
        {
            return ActionMode.Start(this, callback);
        }

        class StandInWindowManager : Java.Lang.Object, IWindowManager
        {
            public Display DefaultDisplay { get; } = new Display();
        }
    }

    public abstract class ActionBar : Java.Lang.Object
    {
    }

    public enum StartCommandResult
    {
        NotSticky = 2
    }

    [Flags]
    public enum StartCommandFlags
    {
    }

    public abstract class Service : ContextWrapper
    {
        public virtual void OnCreate()
        {
        }

        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId)
        {
            return StartCommandResult.NotSticky;
        }

        public virtual void OnDestroy()
        {
        }

        public abstract IBinder OnBind(Intent intent);

        public Notification ForegroundNotification { get; private set; }

        /// <summary>
        /// The stub only records the notification; Android also shows it and runs the service in
        /// the foreground.
        /// </summary>
        public void StartForeground(int id, Notification notification)
        {
            ForegroundNotification = notification;
        }

        public void StopForeground(bool removeNotification)
        {
            ForegroundNotification = null;
        }
    }

    public class Notification : Java.Lang.Object
    {
        public const string CategoryProgress = "progress";

        public Notification(string channelId, string title, string text, int smallIcon, PendingIntent contentIntent, bool autoCancel, bool ongoing)
        {
            Title = title;
            Text = text;
            ContentIntent = contentIntent;
            AutoCancel = autoCancel;
        }

        public string Title { get; }
        public string Text { get; }
        public PendingIntent ContentIntent { get; }
        public bool AutoCancel { get; }
    }

    [Flags]
    public enum NotificationDefaults
    {
        Sound = 1,
        Vibrate = 2
    }

    public enum NotificationImportance
    {
        Min = 1,
        Low = 2,
        High = 4,
        Max = 5
    }

    public enum NotificationPriority
    {
        Min = -2
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
        }

        public void SetShowBadge(bool showBadge)
        {
        }

        public void EnableVibration(bool vibration)
        {
        }
    }

    public class NotificationManager : Java.Lang.Object
    {
        public static NotificationManager FromContext(Context context) => (NotificationManager)context.GetSystemService(Context.NotificationService);

        public Dictionary<int, Notification> Posted { get; } = new Dictionary<int, Notification>();

        /// <summary>
        /// Does nothing in this stub, while Android registers the channel that notifications are
        /// then posted to.
        /// </summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
        }

        /// <summary>
        /// Only stores the notification in Posted under its id, replacing any earlier one with that
        /// id; unlike Android, nothing is shown.
        /// </summary>
        public void Notify(int id, Notification notification)
        {
            lock (Posted)
                Posted[id] = notification;
        }

        public void Cancel(int id)
        {
            lock (Posted)
                Posted.Remove(id);
        }
    }

    [Flags]
    public enum PendingIntentFlags
    {
        UpdateCurrent = 0x8000000
    }

    public class PendingIntent : Java.Lang.Object
    {
        PendingIntent(Intent[] intents)
        {
            Intents = intents;
        }

        public Intent[] Intents { get; }

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            return new PendingIntent(new[] { intent });
        }

        public static PendingIntent GetActivities(Context context, int requestCode, Intent[] intents, PendingIntentFlags flags)
        {
            return new PendingIntent(intents);
        }
    }

    public class TaskStackBuilder : Java.Lang.Object
    {
        readonly Context context;
        readonly List<Intent> intents = new List<Intent>();

        TaskStackBuilder(Context context)
        {
            this.context = context;
        }

        public static TaskStackBuilder Create(Context context) => new TaskStackBuilder(context);

        public TaskStackBuilder AddNextIntentWithParentStack(Intent nextIntent)
        {
            intents.Add(nextIntent);
            return this;
        }

        public PendingIntent GetPendingIntent(int requestCode, PendingIntentFlags flags)
        {
            return PendingIntent.GetActivities(context, requestCode, intents.ToArray(), flags);
        }
    }

    public enum Importance
    {
        Foreground = 100,
        Background = 400
    }

    public class ActivityManager : Java.Lang.Object
    {
        public static Importance CurrentImportance { get; set; } = Importance.Foreground;

        /// <summary>
        /// The stub fills in only Importance, copied from the settable CurrentImportance; Android
        /// reports the calling process's real state.
        /// </summary>
        public static void GetMyMemoryState(RunningAppProcessInfo outState)
        {
            outState.Importance = CurrentImportance;
        }

        public class RunningAppProcessInfo : Java.Lang.Object
        {
            public Importance Importance { get; set; }
        }
    }

    public class KeyguardManager : Java.Lang.Object
    {
        /// <summary>
        /// Always false in this stub, unlike Android, which reports whether a PIN, pattern or
        /// password secures the lock screen.
        /// </summary>
        public bool IsKeyguardSecure => false;
    }

    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public event EventHandler DismissEvent;

        public static List<Dialog> Showing { get; } = new List<Dialog>();

        /// <summary>
        /// Only adds the dialog to the static Showing list; unlike Android, no window is drawn.
        /// </summary>
        public virtual void Show()
        {
            lock (Showing)
                Showing.Add(this);
        }

        public void Cancel()
        {
            Dismiss();
        }

        public virtual void Dismiss()
        {
            lock (Showing)
                Showing.Remove(this);
            DismissEvent?.Invoke(this, EventArgs.Empty);
        }
    }

    public class ProgressDialog : Dialog
    {
        public string Message { get; private set; }

        public static ProgressDialog Show(Context context, string title, string message, bool indeterminate, bool cancelable)
        {
            var dialog = new ProgressDialog { Message = message };
            dialog.Show();
            return dialog;
        }
    }

    public class AlertDialog : Dialog
    {
        readonly Dictionary<int, Android.Widget.Button> buttons = new Dictionary<int, Android.Widget.Button>();

        AlertDialog(Builder builder)
        {
            Source = builder;
            foreach (var pair in builder.Buttons)
                buttons[pair.Key] = new Android.Widget.Button(builder.Context) { Text = pair.Value.text };
        }

        public Builder Source { get; }

        public Android.Widget.Button GetButton(int whichButton) => buttons.TryGetValue(whichButton, out var button) ? button : null;

        public void Click(int which)
        {
            if (Source.Buttons.TryGetValue(which, out var button))
                button.handler?.Invoke(this, new DialogClickEventArgs(which));
            Dismiss();
        }

        public class Builder : Java.Lang.Object
        {
            public Builder(Context context)
            {
                Context = context;
            }

            public Context Context { get; }
            public string Title { get; private set; }
            public string Message { get; private set; }
            public View View { get; private set; }
            public Dictionary<int, (string text, EventHandler<DialogClickEventArgs> handler)> Buttons { get; } = new Dictionary<int, (string, EventHandler<DialogClickEventArgs>)>();

            public Builder SetTitle(string title) { Title = title; return this; }
            public Builder SetMessage(string message) { Message = message; return this; }
            public Builder SetView(View view) { View = view; return this; }
            /// <summary>
            /// The argument is ignored; in Android, a dialog that is not cancelable ignores the
            /// back key.
            /// </summary>
            public Builder SetCancelable(bool cancelable) { return this; }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                Buttons[(int)DialogButtonType.Positive] = (text, handler);
                return this;
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                Buttons[(int)DialogButtonType.Negative] = (text, handler);
                return this;
            }

            public AlertDialog Create() => new AlertDialog(this);

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
        public bool MainLauncher { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; }
        public SoftInput WindowSoftInputMode { get; set; }
        public string TaskAffinity { get; set; }
        public Type ParentActivity { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public string Label { get; set; }
        public string Permission { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
        }
    }
}

namespace Android.App.Job
{
    public enum NetworkType
    {
        Any = 1
    }

    public class JobParameters : Java.Lang.Object
    {
        public JobParameters(int jobId)
        {
        }
    }

    public abstract class JobService : Service
    {
        public abstract bool OnStartJob(JobParameters args);

        public abstract bool OnStopJob(JobParameters args);

        public void JobFinished(JobParameters args, bool wantsReschedule)
        {
        }

        public override IBinder OnBind(Intent intent)
        {
            return null;
        }
    }

    public class JobInfo : Java.Lang.Object
    {
        public int Id { get; private set; }
        public Type Service { get; private set; }

        public class Builder : Java.Lang.Object
        {
            readonly JobInfo info = new JobInfo();

            public Builder(int jobId, Android.Content.ComponentName jobService)
            {
                info.Id = jobId;
                info.Service = jobService.Type;
            }

            /// <summary>
            /// SetRequiredNetworkType, SetPeriodic and SetPersisted discard their values in this
            /// stub, while Android stores them in the JobInfo.
            /// </summary>
            public Builder SetRequiredNetworkType(NetworkType networkType) => this;

            public Builder SetPeriodic(long intervalMillis)
            {
                return this;
            }

            public Builder SetPersisted(bool isPersisted) => this;

            public JobInfo Build() => info;
        }
    }

    public class JobScheduler : Java.Lang.Object
    {
        public Dictionary<int, JobInfo> Jobs { get; } = new Dictionary<int, JobInfo>();

        /// <summary>
        /// Stores the job under its id, replacing one with the same id as Android does, and returns
        /// 1, Android's success result; unlike Android, the job is never run.
        /// </summary>
        public int Schedule(JobInfo job)
        {
            lock (Jobs)
                Jobs[job.Id] = job;
            return 1;
        }
    }
}
