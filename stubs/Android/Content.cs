// Stand-in for Mono.Android's Android.Content, Android.Content.PM and Android.Content.Res.
using System;
using System.Collections.Generic;
using Android.OS;
using Android.Content.PM;
using Android.Content.Res;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        public const string VibratorService = "vibrator";
        public const string AudioService = "audio";
        public const string NotificationService = "notification";
        public const string PowerService = "power";
        public const string KeyguardService = "keyguard";
        public const string JobSchedulerService = "jobscheduler";
        public const string ConnectivityService = "connectivity";
        public const string ClipboardService = "clipboard";
        public const string LayoutInflaterService = "layout_inflater";

        static readonly Dictionary<string, Java.Lang.Object> services = new Dictionary<string, Java.Lang.Object>();

        protected Context()
        {
        }

        protected Context(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public virtual Resources Resources => Resources.System;
        public virtual string PackageName => PackageManager.Manifest.PackageName;
        public virtual PackageManager PackageManager { get; } = new PackageManager();
        public virtual Looper MainLooper => Looper.MainLooper;
        public ContentResolver ContentResolver { get; } = new ContentResolver();

        public string GetString(int resId) => Resources.GetString(resId);

        public virtual Java.Lang.Object GetSystemService(string name)
        {
            if (name == LayoutInflaterService)
                return Android.Views.LayoutInflater.From(this);
            lock (services)
            {
                if (!services.TryGetValue(name, out var service))
                    services[name] = service = CreateService(name);
                return service;
            }
        }

        static Java.Lang.Object CreateService(string name)
        {
            switch (name)
            {
                case VibratorService: return new Vibrator();
                case AudioService: return new Android.Media.AudioManager();
                case NotificationService: return new Android.App.NotificationManager();
                case PowerService: return new PowerManager();
                case KeyguardService: return new Android.App.KeyguardManager();
                case JobSchedulerService: return new Android.App.Job.JobScheduler();
                case ConnectivityService: return new Android.Net.ConnectivityManager();
                case ClipboardService: return new ClipboardManager();
                default: return null;
            }
        }

        public virtual void StartActivity(Intent intent)
        {
            Device.Current.StartActivity(intent, null, -1);
        }

        public virtual ComponentName StartService(Intent service)
        {
            Device.Current.StartService(service);
            return service.Component == null ? null : new ComponentName(this, service.Component);
        }

        public virtual bool StopService(Intent service)
        {
            // Device.StopService always answers true, even when no such service was running, where
            // Android returns false in that case.
            return Device.Current.StopService(service.Component);
        }

        public virtual Intent RegisterReceiver(BroadcastReceiver receiver, IntentFilter filter)
        {
            Device.Current.RegisterReceiver(receiver, filter);
            // Always returns null, so sticky broadcasts are never handed back, unlike Android,
            // which returns the current sticky intent that matches the filter.
            return null;
        }

        public virtual void UnregisterReceiver(BroadcastReceiver receiver)
        {
            Device.Current.UnregisterReceiver(receiver);
        }
    }

    public class ContextWrapper : Context
    {
        public ContextWrapper()
        {
        }

        /// <summary>
        /// The base context is dropped, so this wrapper is just a plain Context of this stub, while
        /// Android's ContextWrapper forwards its calls to that base.
        /// </summary>
        public ContextWrapper(Context baseContext)
        {
        }

        public ContextWrapper(IntPtr handle, Android.Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, Java.Lang.Class cls)
        {
            Type = cls.Type;
        }

        public ComponentName(Context context, Type type)
        {
            Type = type;
        }

        public Type Type { get; }
    }

    public class Intent : Java.Lang.Object
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionGetContent = "android.intent.action.GET_CONTENT";

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Android.Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context context, Type type)
        {
            Component = type;
        }

        public string Action { get; set; }
        public Type Component { get; set; }
        public string Type { get; set; }
        public Android.Net.Uri Data { get; set; }
        public ActivityFlags Flags { get; set; }
        public Bundle Extras { get; } = new Bundle();

        public Intent SetAction(string action) { Action = action; return this; }
        /// <summary>
        /// Setting the type keeps any data already set, and SetData below keeps the type, whereas
        /// on Android each of these calls clears the other value.
        /// </summary>
        public Intent SetType(string type) { Type = type; return this; }
        public Intent SetData(Android.Net.Uri data) { Data = data; return this; }
        public Intent SetDataAndType(Android.Net.Uri data, string type) { Data = data; Type = type; return this; }
        public Intent SetFlags(ActivityFlags flags) { Flags = flags; return this; }
        public Intent AddFlags(ActivityFlags flags) { Flags |= flags; return this; }

        public Intent PutExtra(string name, string value) { Extras.Put(name, value); return this; }
        public Intent PutExtra(string name, int value) { Extras.Put(name, value); return this; }
        public Intent PutExtra(string name, long value) { Extras.Put(name, value); return this; }
        public Intent PutExtra(string name, bool value) { Extras.Put(name, value); return this; }
        public string GetStringExtra(string name) => Extras.GetString(name);
        public int GetIntExtra(string name, int defaultValue) => Extras.GetInt(name, defaultValue);
        public long GetLongExtra(string name, long defaultValue) => Extras.GetLong(name, defaultValue);
        public bool GetBooleanExtra(string name, bool defaultValue) => Extras.GetBoolean(name, defaultValue);
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        GrantWriteUriPermission = 0x2,
        ReorderToFront = 0x20000,
        ClearTask = 0x8000,
        ClearTop = 0x4000000,
        NewTask = 0x10000000,
        SingleTop = 0x20000000
    }

    // Opens the files that the device's picker hands out as file:// uris.
    public class ContentResolver : Java.Lang.Object
    {
        /// <summary>
        /// Only file uris work here, since the uri is read as a local path, while Android's
        /// resolver also opens content uris through their providers.
        /// </summary>
        public System.IO.Stream OpenInputStream(Android.Net.Uri uri) => System.IO.File.OpenRead(new System.Uri(uri.ToString()).LocalPath);
    }

    public class ClipData : Java.Lang.Object
    {
        /// <summary>
        /// The label and text are dropped and cannot be read back, unlike Android's ClipData, which
        /// holds them as its first item.
        /// </summary>
        ClipData(string label, string text)
        {
        }

        public static ClipData NewPlainText(string label, string text) => new ClipData(label, text);
    }

    public class ClipboardManager : Java.Lang.Object
    {
        public ClipData PrimaryClip { get; set; }
    }

    public class IntentFilter : Java.Lang.Object
    {
        public IntentFilter(string action)
        {
            Actions.Add(action);
        }

        public List<string> Actions { get; } = new List<string>();
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
        }
    }

    public enum DialogButtonType
    {
        Negative = -2,
        Positive = -1
    }

    public interface IDialogInterface : Java.Lang.IJavaObject
    {
    }

    public interface ISharedPreferences : Java.Lang.IJavaObject
    {
        bool Contains(string key);
        string GetString(string key, string defValue);
        int GetInt(string key, int defValue);
        long GetLong(string key, long defValue);
        bool GetBoolean(string key, bool defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor : Java.Lang.IJavaObject
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor PutInt(string key, int value);
        ISharedPreferencesEditor PutLong(string key, long value);
        ISharedPreferencesEditor PutBoolean(string key, bool value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Granted = 0
    }

    public enum ScreenOrientation
    {
        Portrait = 1
    }

    public enum LaunchMode
    {
        Multiple = 0,
        SingleTop = 1,
        SingleTask = 2,
        SingleInstance = 3
    }

    [Flags]
    public enum PackageInfoFlags
    {
    }

    public class PackageInfo : Java.Lang.Object
    {
        public string PackageName { get; set; }
        public int VersionCode { get; set; }
    }

    public class PackageManager : Java.Lang.Object
    {
        public static PackageInfo Manifest { get; set; }

        /// <summary>
        /// The name and flags are ignored and the one loaded manifest comes back for any package,
        /// where Android throws NameNotFoundException for a package that is not installed.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            return Manifest;
        }
    }
}

namespace Android.Content.Res
{
    public class ColorStateList : Java.Lang.Object
    {
        public static ColorStateList ValueOf(Android.Graphics.Color color) => new ColorStateList();
    }

    public class Resources : Java.Lang.Object
    {
        public static Resources System { get; set; } = new Resources();

        public Android.Util.DisplayMetrics DisplayMetrics { get; } = new Android.Util.DisplayMetrics();

        public string GetString(int id) => ResourceTable.GetString(id);

        public Android.Graphics.Color GetColor(int id) => new Android.Graphics.Color(ResourceTable.GetColor(id));

        public float GetDimension(int id) => ResourceTable.GetDimension(id, DisplayMetrics.Density);

        /// <summary>
        /// Math.Round rounds halves to even and can give 0, unlike Android, which rounds halves
        /// away from zero and gives at least one pixel for a non-zero size: 2.5 gives 2 here and 3
        /// there, 0.4 gives 0 here and 1 there.
        /// </summary>
        public int GetDimensionPixelSize(int id) => (int)Math.Round(GetDimension(id));

        // name may be "type/name" or "package:type/name".
        public int GetIdentifier(string name, string defType, string defPackage)
        {
            name = name.Substring(name.IndexOf(':') + 1);
            int slash = name.IndexOf('/');
            return slash < 0 ? ResourceTable.Id(defType, name) : ResourceTable.Id(name.Substring(0, slash), name.Substring(slash + 1));
        }

        /// <summary>
        /// The id is ignored and an empty descriptor with offset and length 0 comes back, while
        /// Android opens the raw resource with that id.
        /// </summary>
        public AssetFileDescriptor OpenRawResourceFd(int id)
        {
            return new AssetFileDescriptor();
        }
    }

    public class AssetFileDescriptor : Java.Lang.Object, IDisposable
    {
        public Java.IO.FileDescriptor FileDescriptor { get; } = new Java.IO.FileDescriptor();
        public long StartOffset { get; }
        public long Length { get; }
    }
}
