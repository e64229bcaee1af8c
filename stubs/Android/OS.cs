// Stand-in for Mono.Android's Android.OS.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android.OS
{
    public class Bundle : Java.Lang.Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public Bundle()
        {
        }

        public T Get<T>(string key, T defaultValue) => values.TryGetValue(key, out var value) && value is T t ? t : defaultValue;

        public void Put(string key, object value) => values[key] = value;
        public string GetString(string key) => Get<string>(key, null);
        public int GetInt(string key, int defaultValue = 0) => Get(key, defaultValue);
        public long GetLong(string key, long defaultValue = 0) => Get(key, defaultValue);
        public bool GetBoolean(string key, bool defaultValue = false) => Get(key, defaultValue);
    }

    /// <summary>
    /// Runs nothing by itself: queued actions wait until a caller takes them with WaitDue, while
    /// Android's looper runs them on its own thread.
    /// </summary>
    public sealed class Looper : Java.Lang.Object
    {
        readonly List<(DateTime at, long seq, Action action)> queue = new List<(DateTime, long, Action)>();
        long seq;

        public static Looper MainLooper { get; } = new Looper();

        public Thread Thread { get; set; }

        public bool IsCurrentThread => Thread == System.Threading.Thread.CurrentThread;

        internal void Enqueue(Action action, long delayMillis)
        {
            lock (queue)
            {
                queue.Add((DateTime.UtcNow.AddMilliseconds(delayMillis), seq++, action));
                queue.Sort((a, b) => a.at != b.at ? a.at.CompareTo(b.at) : a.seq.CompareTo(b.seq));
                Monitor.PulseAll(queue);
            }
        }

        /// <summary>
        /// Waits at most maxMillis for the first action that is due, in time order.
        /// </summary>
        public Action WaitDue(int maxMillis)
        {
            var until = DateTime.UtcNow.AddMilliseconds(maxMillis);
            lock (queue)
            {
                while (true)
                {
                    var now = DateTime.UtcNow;
                    if (queue.Count > 0 && queue[0].at <= now)
                    {
                        var action = queue[0].action;
                        queue.RemoveAt(0);
                        return action;
                    }
                    if (now >= until)
                        return null;
                    var next = queue.Count > 0 && queue[0].at < until ? queue[0].at : until;
                    Monitor.Wait(queue, next - now);
                }
            }
        }
    }

    public class Handler : Java.Lang.Object
    {
        readonly Looper looper;

        public Handler(Looper looper)
        {
            this.looper = looper;
        }

        public bool Post(Action action)
        {
            looper.Enqueue(action, 0);
            return true;
        }

        public bool PostDelayed(Action action, long delayMillis)
        {
            looper.Enqueue(action, delayMillis);
            return true;
        }
    }

    public enum BuildVersionCodes
    {
        M = 23,
        O = 26,
        Q = 29
    }

    public static class Build
    {
        public static string Brand { get; set; } = "standin";
        public static string Manufacturer { get; set; } = "standin";

        public static class VERSION
        {
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.Q;
        }
    }

    public class Vibrator : Java.Lang.Object
    {
        public static Vibrator FromContext(Android.Content.Context context) => context.GetSystemService(Android.Content.Context.VibratorService) as Vibrator;

        public bool HasVibrator => true;

        public void Vibrate(long milliseconds)
        {
        }

        public void Vibrate(long[] pattern, int repeat)
        {
        }
    }

    [Flags]
    public enum WakeLockFlags
    {
        Full = 26,
        ProximityScreenOff = 32
    }

    public class PowerManager : Java.Lang.Object
    {
        public WakeLock NewWakeLock(WakeLockFlags flags, string tag) => new WakeLock();

        /// <summary>
        /// Acquire and Release do nothing here, while Android keeps the device awake and throws
        /// when a counted lock is released more often than it was acquired.
        /// </summary>
        public class WakeLock : Java.Lang.Object
        {
            public void Acquire() { }

            public void Release() { }
        }
    }

    public interface IBinder : Java.Lang.IJavaObject
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public static class Environment
    {
        public static string DirectoryDownloads { get; } = "Download";

        /// <summary>
        /// A string path, the system temp folder by default, while Xamarin's property is a
        /// Java.IO.File for the device's shared storage.
        /// </summary>
        public static string ExternalStorageDirectory { get; set; } = System.IO.Path.GetTempPath();

        public static Java.IO.File GetExternalStoragePublicDirectory(string type) => new Java.IO.File(System.IO.Path.Combine(ExternalStorageDirectory, type));
    }
}
