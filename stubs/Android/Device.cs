// Stand-in device (the host): runs the app's main thread, activities, services and receivers, and prints the screen as text.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;

namespace Android
{
    public class DeviceException : Exception
    {
        public DeviceException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }

    public sealed class Device
    {
        readonly Assembly app;
        readonly List<Activity> stack = new List<Activity>();
        readonly Dictionary<Type, Service> services = new Dictionary<Type, Service>();
        readonly List<(BroadcastReceiver receiver, IntentFilter filter)> receivers = new List<(BroadcastReceiver, IntentFilter)>();
        Thread main;
        volatile bool quit;
        int startId;

        public Device(Assembly app, string dataDir, IDictionary<string, string> settings)
        {
            this.app = app;
            DataDir = Path.GetFullPath(dataDir);
            Settings = new Dictionary<string, string>(settings ?? new Dictionary<string, string>());
        }

        public static Device Current { get; private set; }

        public string DataDir { get; }
        public Dictionary<string, string> Settings { get; }
        public Application Application { get; private set; }
        public List<Intent> External { get; } = new List<Intent>();
        public Activity Top => stack.LastOrDefault();

        /// <summary>
        /// Creates the [Application] class, calls OnCreate and starts the MainLauncher activity on the main thread.
        /// </summary>
        public void Start()
        {
            Current = this;
            Directory.CreateDirectory(DataDir);
            // Environment.SpecialFolder.Personal is the app's data folder, as on Android.
            System.Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", DataDir);
            Android.OS.Environment.ExternalStorageDirectory = Path.Combine(DataDir, "sdcard");
            var appDir = Path.GetDirectoryName(app.Location);
            ResourceTable.Load(app, Path.Combine(appDir, "Resources"));
            var manifest = XDocument.Load(Path.Combine(appDir, "Properties", "AndroidManifest.xml")).Root;
            XNamespace android = "http://schemas.android.com/apk/res/android";
            PackageManager.Manifest = new PackageInfo
            {
                PackageName = (string)manifest.Attribute("package"),
                VersionCode = (int)manifest.Attribute(android + "versionCode")
            };
            foreach (var setting in Settings)
                ResourceTable.Overlay[setting.Key] = setting.Value;
            main = new Thread(Loop) { IsBackground = true, Name = "main" };
            Looper.MainLooper.Thread = main;
            main.Start();
            Run(() =>
            {
                var appType = app.GetTypes().First(t => typeof(Application).IsAssignableFrom(t) && t.GetCustomAttribute<ApplicationAttribute>() != null);
                Application = (Application)Activator.CreateInstance(appType, IntPtr.Zero, JniHandleOwnership.DoNotTransfer);
                Application.Context = Application;
                Application.OnCreate();
                var launcher = app.GetTypes().First(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);
                Launch(new Intent(Application, launcher) { Action = Intent.ActionMain }, null, -1);
            });
        }

        /// <summary>
        /// Continuations after await in the app's code come back to the main thread, as on Android.
        /// </summary>
        sealed class MainContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => new Handler(Looper.MainLooper).Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Device.Current.Run(() => d(state));
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new MainContext());
            while (!quit)
            {
                var action = Looper.MainLooper.WaitDue(100);
                try
                {
                    action?.Invoke();
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("error: " + e);
                }
            }
        }

        void Post(Action action)
        {
            new Handler(Looper.MainLooper).Post(action);
        }

        /// <summary>
        /// Runs the action on the main thread and waits for it; its exception is rethrown here.
        /// </summary>
        public void Run(Action action)
        {
            if (Looper.MainLooper.IsCurrentThread)
            {
                action();
                return;
            }
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = e;
                    }
                    finally
                    {
                        done.Set();
                    }
                });
                if (!done.Wait(30000))
                    throw new DeviceException("the main thread does not answer");
            }
            if (error != null)
                throw new DeviceException(error.GetType().Name + ": " + error.Message, error);
        }

        public void StartActivity(Intent intent, Activity from, int requestCode)
        {
            Post(() => Launch(intent, from, requestCode));
        }

        void Launch(Intent intent, Activity from, int requestCode)
        {
            var type = intent.Component;
            if (type == null)
            {
                // Intents with no component are only recorded in External and never resolved to an
                // activity, where Android would look for a matching activity or throw
                // ActivityNotFoundException.
                External.Add(intent);
                if (requestCode >= 0)
                    picker = (intent, from, requestCode);
                return;
            }
            ActivityManager.CurrentImportance = Importance.Foreground;
            var mode = type.GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? LaunchMode.Multiple;
            var flags = intent.Flags;
            var previous = Top;
            if (flags.HasFlag(ActivityFlags.ClearTask) && flags.HasFlag(ActivityFlags.NewTask))
            {
                foreach (var a in stack.ToArray())
                    Remove(a);
            }
            var existing = stack.LastOrDefault(a => a.GetType() == type && !a.IsFinishing);
            bool singleTop = mode == LaunchMode.SingleTop || flags.HasFlag(ActivityFlags.SingleTop);
            // SingleInstance is handled like SingleTask within this one stack, while Android gives
            // such an activity a task of its own.
            if (existing != null && (mode == LaunchMode.SingleTask || mode == LaunchMode.SingleInstance || flags.HasFlag(ActivityFlags.ClearTop) || singleTop && existing == Top))
            {
                foreach (var a in stack.Skip(stack.IndexOf(existing) + 1).ToArray())
                    Remove(a);
                if (!flags.HasFlag(ActivityFlags.ClearTop) || singleTop || mode != LaunchMode.Multiple)
                {
                    Bring(existing, intent);
                    return;
                }
                Remove(existing);
            }
            else if (existing != null && flags.HasFlag(ActivityFlags.ReorderToFront))
            {
                stack.Remove(existing);
                stack.Add(existing);
                Bring(existing, intent);
                Leave(previous);
                return;
            }
            var activity = (Activity)Activator.CreateInstance(type);
            activity.Intent = intent;
            activity.ResultTo = requestCode >= 0 ? from : null;
            activity.RequestCode = requestCode;
            if (Top?.Stage == "Resume")
                Top.Perform("Pause");
            stack.Add(activity);
            activity.Perform("Create");
            if (activity.IsFinishing)
                return;
            activity.Perform("Start");
            activity.Perform("Resume");
            Leave(previous);
        }

        void Leave(Activity previous)
        {
            if (previous != null && previous != Top && stack.Contains(previous) && previous.Stage == "Pause")
                previous.Perform("Stop");
        }

        void Bring(Activity activity, Intent intent)
        {
            if (activity.Stage == "Resume")
                activity.Perform("Pause");
            activity.DeliverNewIntent(intent);
            Show(activity);
        }

        void Show(Activity activity)
        {
            if (activity.Stage == "Stop")
                activity.Perform("Start");
            if (activity.Stage != "Resume")
                activity.Perform("Resume");
        }

        void Remove(Activity activity)
        {
            stack.Remove(activity);
            if (activity.Stage == "Resume")
                activity.Perform("Pause");
            if (activity.Stage == "Pause" || activity.Stage == "Start")
                activity.Perform("Stop");
            if (activity.Stage != "Destroy")
                activity.Perform("Destroy");
        }

        public void Finish(Activity activity)
        {
            Post(() =>
            {
                if (!stack.Contains(activity))
                    return;
                bool wasTop = activity == Top;
                if (activity.Stage == "Resume")
                    activity.Perform("Pause");
                stack.Remove(activity);
                if (activity.ResultTo != null && stack.Contains(activity.ResultTo))
                    activity.ResultTo.DeliverResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
                if (wasTop && Top != null)
                    Show(Top);
                stack.Add(activity);
                Remove(activity);
                if (stack.Count == 0)
                    Background();
            });
        }

        public void StartService(Intent intent)
        {
            Post(() => ServiceOf(intent.Component).OnStartCommand(intent, 0, ++startId));
        }

        Service ServiceOf(Type type)
        {
            if (!services.TryGetValue(type, out var service))
            {
                services[type] = service = (Service)Activator.CreateInstance(type);
                service.OnCreate();
            }
            return service;
        }

        /// <summary>
        /// Calls the app's service that derives from the given class, created like any service, on the main thread.
        /// </summary>
        public void RunService(Type baseType, Action<Service> action)
        {
            var type = app.GetTypes().First(t => baseType.IsAssignableFrom(t) && !t.IsAbstract);
            Post(() => action(ServiceOf(type)));
        }

        /// <summary>
        /// A Firebase push: a RemoteMessage with the data to the app's FirebaseMessagingService.
        /// </summary>
        public void Push(IDictionary<string, string> data)
        {
            // The message is handled on the main thread through Post, whereas Android calls
            // OnMessageReceived on a background thread.
            RunService(typeof(Firebase.Messaging.FirebaseMessagingService), s => ((Firebase.Messaging.FirebaseMessagingService)s).OnMessageReceived(new Firebase.Messaging.RemoteMessage(data)));
        }

        /// <summary>
        /// Runs every job the app gave the JobScheduler now.
        /// </summary>
        public void RunJobs()
        {
            var scheduler = (Android.App.Job.JobScheduler)Application.GetSystemService(Context.JobSchedulerService);
            lock (scheduler.Jobs)
            {
                foreach (var job in scheduler.Jobs.Values)
                    Post(() => ((Android.App.Job.JobService)ServiceOf(job.Service)).OnStartJob(new Android.App.Job.JobParameters(job.Id)));
            }
        }

        /// <summary>
        /// Taps a notification, by id or by the name of the service showing it: it goes if auto-cancel, and its intents start.
        /// </summary>
        public void TapNotification(string name)
        {
            Run(() =>
            {
                var manager = (NotificationManager)Application.GetSystemService(Context.NotificationService);
                Notification found;
                lock (manager.Posted)
                {
                    var posted = manager.Posted.FirstOrDefault(p => p.Key.ToString() == name);
                    found = posted.Value ?? services.Values.FirstOrDefault(s => s.GetType().Name == name)?.ForegroundNotification
                        ?? throw new DeviceException("no notification " + name);
                    if (posted.Value != null && found.AutoCancel)
                        manager.Posted.Remove(posted.Key);
                }
                foreach (var intent in found.ContentIntent?.Intents ?? new Intent[0])
                    Launch(intent, null, -1);
            });
        }

        public bool StopService(Type type)
        {
            Post(() =>
            {
                if (services.Remove(type, out var service))
                    service.OnDestroy();
            });
            // Always true, even for a service that is not running, and OnDestroy runs only later
            // on the main thread; Android returns false when nothing was stopped.
            return true;
        }

        public void RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            lock (receivers)
                receivers.Add((receiver, filter));
        }

        public void UnregisterReceiver(BroadcastReceiver receiver)
        {
            lock (receivers)
                receivers.RemoveAll(r => r.receiver == receiver);
        }

        public void SendBroadcast(Intent intent)
        {
            List<BroadcastReceiver> targets;
            lock (receivers)
                targets = receivers.Where(r => r.filter.Actions.Contains(intent.Action)).Select(r => r.receiver).ToList();
            foreach (var receiver in targets)
                Post(() => receiver.OnReceive(Application, intent));
        }

        public string Screen()
        {
            var sb = new StringBuilder();
            Run(() =>
            {
                var top = Top;
                sb.AppendLine("== " + (top == null ? "(нет окна)" : top.GetType().Name));
                if (top?.ContentView != null)
                    View.Dump(top.ContentView, sb, 1);
                lock (Android.App.Dialog.Showing)
                {
                    foreach (var dialog in Android.App.Dialog.Showing)
                    {
                        if (dialog is AlertDialog alert)
                        {
                            sb.AppendLine("[dialog] " + string.Join(" ", new[] { alert.Source.Title, alert.Source.Message }.Where(x => !string.IsNullOrEmpty(x))));
                            if (alert.Source.View != null)
                                View.Dump(alert.Source.View, sb, 1);
                            foreach (var button in alert.Source.Buttons.Values)
                                sb.AppendLine("  [button] \"" + button.text + "\"");
                        }
                        else if (dialog is ProgressDialog progress)
                            sb.AppendLine("[progress] " + progress.Message);
                    }
                }
                if (ActionMode.Current != null)
                    sb.AppendLine("[action mode] " + ActionMode.Current.Title + ": " + string.Join(", ", ActionMode.Current.Menu.Items.Where(i => i.Visible).Select(i => i.Title)));
                if (Android.Widget.Toast.Last != null)
                    sb.AppendLine("[toast] " + Android.Widget.Toast.Last);
                var manager = (NotificationManager)Application.GetSystemService(Context.NotificationService);
                lock (manager.Posted)
                {
                    foreach (var posted in manager.Posted)
                        sb.AppendLine("[notification " + posted.Key + "] " + posted.Value.Title + ": " + posted.Value.Text);
                }
                foreach (var service in services.Values.Where(s => s.ForegroundNotification != null))
                    sb.AppendLine("[foreground " + service.GetType().Name + "] " + service.ForegroundNotification.Title + ": " + service.ForegroundNotification.Text);
                foreach (var intent in External)
                    sb.AppendLine("[intent] " + intent.Action + " " + intent.Type);
            });
            return sb.ToString();
        }

        /// <summary>
        /// Waits until the screen contains the text; false after the timeout.
        /// </summary>
        public bool WaitFor(string text, int timeoutMillis = 10000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMillis);
            while (!Screen().Contains(text))
            {
                if (DateTime.UtcNow > until)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }

        View Find(string selector)
        {
            View found = null;
            lock (Android.App.Dialog.Showing)
            {
                foreach (var dialog in Android.App.Dialog.Showing.AsEnumerable().Reverse())
                {
                    var root = (dialog as AlertDialog)?.Source.View;
                    if (root != null && (found = View.Find(root, selector)) != null)
                        return found;
                }
            }
            if (Top?.ContentView != null)
                found = View.Find(Top.ContentView, selector);
            return found ?? throw new DeviceException("no view " + selector);
        }

        public void Tap(string selector)
        {
            Run(() => View.Tap(Find(selector), false));
        }

        public void LongTap(string selector)
        {
            Run(() => View.Tap(Find(selector), true));
        }

        public void Type(string selector, string text)
        {
            Run(() =>
            {
                var view = Find(selector) as Android.Widget.TextView ?? throw new DeviceException(selector + " takes no text");
                view.Text = text;
            });
        }

        /// <summary>
        /// Moves a finger over the view in the given number of steps, along a path that changes direction.
        /// </summary>
        public void Swipe(string selector, int moves)
        {
            Run(() =>
            {
                var view = Find(selector);
                var random = new Random(moves);
                view.DispatchTouch(new MotionEvent(MotionEventActions.Down, 10, 10));
                for (int i = 0; i < moves; i++)
                    view.DispatchTouch(new MotionEvent(MotionEventActions.Move, random.Next(1000), random.Next(1000)));
                view.DispatchTouch(new MotionEvent(MotionEventActions.Up, 10, 10));
            });
        }

        (Intent intent, Activity from, int code) picker;

        /// <summary>
        /// Answers the open picker (an intent with no component that waits for a result) with the file at the path.
        /// </summary>
        public void Pick(string path)
        {
            Run(() =>
            {
                var (intent, from, code) = picker;
                if (intent == null || !File.Exists(path))
                    throw new DeviceException(intent == null ? "no picker is open" : "no file " + path);
                picker = default;
                External.Remove(intent);
                from.DeliverResult(code, Result.Ok, new Intent().SetData(Android.Net.Uri.FromFile(new Java.IO.File(path))));
            });
        }

        /// <summary>
        /// Scrolls a list by the given number of rows, up when negative.
        /// </summary>
        public void Scroll(string selector, int rows)
        {
            Run(() => (Find(selector) as Android.Support.V7.Widget.RecyclerView ?? throw new DeviceException(selector + " is no list")).Scroll(rows));
        }

        public void Back()
        {
            Run(() =>
            {
                Dialog dialog;
                lock (Android.App.Dialog.Showing)
                    dialog = Android.App.Dialog.Showing.LastOrDefault();
                if (dialog != null)
                    dialog.Cancel();
                else if (ActionMode.Current != null)
                    ActionMode.Current.Finish();
                else
                    Top?.OnBackPressed();
            });
        }

        /// <summary>
        /// Picks an item of the action mode while one is shown, else of the top activity's options menu, by title or id name.
        /// </summary>
        public void Menu(string item)
        {
            Run(() =>
            {
                if (ActionMode.Current != null)
                {
                    if (!ActionMode.Current.ClickItem(item))
                        throw new DeviceException("no menu item " + item);
                    return;
                }
                var menu = new MenuBuilder();
                Top.OnCreateOptionsMenu(menu);
                var found = menu.Find(item) ?? throw new DeviceException("no menu item " + item);
                Top.OnOptionsItemSelected(found);
            });
        }

        public void DialogButton(string button)
        {
            Run(() =>
            {
                AlertDialog alert;
                lock (Android.App.Dialog.Showing)
                    alert = Android.App.Dialog.Showing.OfType<AlertDialog>().LastOrDefault() ?? throw new DeviceException("no dialog");
                var found = alert.Source.Buttons.FirstOrDefault(b => b.Value.text == button);
                if (found.Value.text == null)
                    throw new DeviceException("no button " + button);
                alert.Click(found.Key);
            });
        }

        /// <summary>
        /// The home button: the app's top activity is paused and stopped; Open brings it back, as the app's icon does.
        /// </summary>
        /// <summary>
        /// Nothing of the app is visible any more: it is in the background.
        /// </summary>
        void Background()
        {
            ActivityManager.CurrentImportance = Importance.Background;
            Application.OnTrimMemory(TrimMemory.UiHidden);
        }

        public void Home()
        {
            Run(() =>
            {
                if (Top?.Stage == "Resume")
                    Top.Perform("Pause");
                if (Top?.Stage == "Pause")
                    Top.Perform("Stop");
                Background();
            });
        }

        public void Open()
        {
            Run(() =>
            {
                ActivityManager.CurrentImportance = Importance.Foreground;
                if (Top != null)
                    Show(Top);
            });
        }

        public void Quit()
        {
            Run(() =>
            {
                foreach (var activity in stack.AsEnumerable().Reverse().ToArray())
                    Remove(activity);
            });
            quit = true;
            main.Join();
            Current = null;
        }
    }
}
