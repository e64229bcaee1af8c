// Stand-in for Mono.Android's Android.Preferences, Net, Security.Keystore, Hardware.Fingerprints, Media, Telephony, Bluetooth and Util.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.Content;
using Android.Runtime;

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string RecordAudio = "android.permission.RECORD_AUDIO";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
        }
    }
}

namespace Android.Preferences
{
    public static class PreferenceManager
    {
        static readonly Dictionary<string, SharedPreferences> opened = new Dictionary<string, SharedPreferences>();

        /// <summary>
        /// Ignores the context and keeps one tab-separated file under the user's personal folder,
        /// while Android's default preferences are an XML file named after the app's package.
        /// </summary>
        public static ISharedPreferences GetDefaultSharedPreferences(Context context)
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "shared_prefs", "default.prefs");
            lock (opened)
            {
                if (!opened.TryGetValue(path, out var prefs))
                    opened[path] = prefs = new SharedPreferences(path);
                return prefs;
            }
        }
    }

    sealed class SharedPreferences : Java.Lang.Object, ISharedPreferences
    {
        readonly string path;
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public SharedPreferences(string path)
        {
            this.path = path;
            if (!File.Exists(path))
                return;
            foreach (var line in File.ReadAllLines(path))
            {
                var parts = line.Split('\t');
                var key = Uri.UnescapeDataString(parts[1]);
                var text = Uri.UnescapeDataString(parts[2]);
                switch (parts[0])
                {
                    case "i": values[key] = int.Parse(text); break;
                    case "l": values[key] = long.Parse(text); break;
                    case "b": values[key] = bool.Parse(text); break;
                    default: values[key] = text; break;
                }
            }
        }

        /// <summary>
        /// A stored value of another type gives defValue here, while Android's getters throw
        /// ClassCastException instead.
        /// </summary>
        T Get<T>(string key, T defValue)
        {
            lock (values)
                return values.TryGetValue(key, out var value) && value is T t ? t : defValue;
        }

        public bool Contains(string key)
        {
            lock (values)
                return values.ContainsKey(key);
        }

        public string GetString(string key, string defValue) => Get(key, defValue);
        public int GetInt(string key, int defValue) => Get(key, defValue);
        public long GetLong(string key, long defValue) => Get(key, defValue);
        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);

        public ISharedPreferencesEditor Edit() => new Editor(this);

        void Save(Dictionary<string, object> changes)
        {
            lock (values)
            {
                foreach (var change in changes)
                {
                    if (change.Value == null)
                        values.Remove(change.Key);
                    else
                        values[change.Key] = change.Value;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                var temporary = path + "." + Guid.NewGuid().ToString("N");
                File.WriteAllLines(temporary, values.Select(x => Line(x.Key, x.Value)));
                File.Move(temporary, path, true);
            }
        }

        static string Line(string key, object value)
        {
            var type = value is int ? "i" : value is long ? "l" : value is bool ? "b" : "s";
            return type + "\t" + Uri.EscapeDataString(key) + "\t" + Uri.EscapeDataString(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
        }

        sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            readonly SharedPreferences owner;
            readonly Dictionary<string, object> changes = new Dictionary<string, object>();

            public Editor(SharedPreferences owner)
            {
                this.owner = owner;
            }

            ISharedPreferencesEditor Put(string key, object value)
            {
                changes[key] = value;
                return this;
            }

            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);
            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);
            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);
            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);
            public ISharedPreferencesEditor Remove(string key) => Put(key, null);

            /// <summary>
            /// Always reports true, and a failed write throws out of Save, while Android's commit
            /// returns false when the write fails.
            /// </summary>
            public bool Commit()
            {
                owner.Save(changes);
                return true;
            }
        }
    }
}

namespace Android.Net
{
    public sealed class Uri : Java.Lang.Object
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);

        /// <summary>
        /// Takes all text after the last slash, query and fragment included, and gives an empty
        /// string for a trailing slash, while Android's takes the last segment of the parsed path.
        /// </summary>
        public string LastPathSegment => text.Substring(text.LastIndexOf('/') + 1);

        public override string ToString() => text;
    }

    public class NetworkInfo : Java.Lang.Object
    {
        public bool IsConnected { get; set; } = true;
    }

    public class ConnectivityManager : Java.Lang.Object
    {
        public static ConnectivityManager FromContext(Context context) => (ConnectivityManager)context.GetSystemService(Context.ConnectivityService);

        public NetworkInfo ActiveNetworkInfo { get; set; } = new NetworkInfo();
    }
}

namespace Android.Security.Keystore
{
    [Flags]
    public enum KeyStorePurpose
    {
        Encrypt = 1,
        Decrypt = 2
    }

    public static class KeyProperties
    {
        public const string DigestSha256 = "SHA-256";
        public const string DigestSha512 = "SHA-512";
        public const string EncryptionPaddingRsaOaep = "OAEPPadding";
    }

    public class KeyPermanentlyInvalidatedException : Exception
    {
    }

    public sealed class KeyGenParameterSpec : Java.Lang.Object, Java.Security.Spec.IAlgorithmParameterSpec
    {
        public class Builder : Java.Lang.Object
        {
            /// <summary>
            /// The builder ignores every argument and Build gives an empty spec, while Android
            /// records the alias, purposes, digests, paddings and authentication rule in it.
            /// </summary>
            public Builder(string keystoreAlias, KeyStorePurpose purposes)
            {
            }

            public Builder SetDigests(params string[] digests) => this;
            public Builder SetEncryptionPaddings(params string[] paddings) => this;
            public Builder SetUserAuthenticationRequired(bool required) => this;
            public KeyGenParameterSpec Build() => new KeyGenParameterSpec();
        }
    }
}

namespace Android.Hardware.Fingerprints
{
    public class FingerprintManager : Java.Lang.Object
    {
    }
}

namespace Android.Media
{
    public enum Stream
    {
        VoiceCall = 0,
        [Obsolete] Voicecall = 0
    }

    public enum Mode
    {
        Normal = 0,
        InCall = 2
    }

    public enum RingerMode
    {
        Silent = 0,
        Normal = 2
    }

    public enum AudioFocus
    {
        GainTransient = 2
    }

    public enum AudioFocusRequest
    {
        Granted = 1
    }

    public class AudioManager : Java.Lang.Object
    {
        public interface IOnAudioFocusChangeListener : Java.Lang.IJavaObject
        {
            void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange);
        }

        public static AudioManager FromContext(Context context) => (AudioManager)context.GetSystemService(Context.AudioService);

        public Mode Mode { get; set; }
        public RingerMode RingerMode { get; set; } = RingerMode.Normal;
        public bool SpeakerphoneOn { get; set; }

        /// <summary>
        /// Focus is always granted and the listener is never called, while Android can refuse focus
        /// and calls the listener when focus changes.
        /// </summary>
        public AudioFocusRequest RequestAudioFocus(IOnAudioFocusChangeListener listener, Stream streamType, AudioFocus durationHint) => AudioFocusRequest.Granted;

        public AudioFocusRequest AbandonAudioFocus(IOnAudioFocusChangeListener listener) => AudioFocusRequest.Granted;
    }

    public class MediaPlayer : Java.Lang.Object
    {
        public bool Looping { get; set; }

        public void SetAudioStreamType(Stream streamtype)
        {
        }

        public void SetDataSource(Java.IO.FileDescriptor fd, long offset, long length)
        {
        }

        public void Prepare()
        {
        }

        public void SeekTo(int msec)
        {
        }

        public void SetVolume(float leftVolume, float rightVolume)
        {
        }

        public void Start() { }
        public void Pause() { }
        public void Stop() { }
        public void Release() { }
    }

    public enum RingtoneType
    {
        Notification = 2
    }

    public class Ringtone : Java.Lang.Object
    {
        public void Play() { }
    }

    public static class RingtoneManager
    {
        public static Android.Net.Uri GetActualDefaultRingtoneUri(Context context, RingtoneType type) => Android.Net.Uri.Parse("content://settings/system/" + type);

        public static Ringtone GetRingtone(Context context, Android.Net.Uri ringtoneUri) => new Ringtone();
    }

    public enum Tone
    {
        SupRingtone = 23,
        SupRadioNotavail = 20
    }

    public class ToneGenerator : Java.Lang.Object
    {
        public ToneGenerator(Stream streamType, int volume)
        {
        }

        public bool StartTone(Tone toneType)
        {
            return true;
        }

        public void StopTone() { }
        public void Release() { }
    }
}

namespace Android.Media
{
    public class ExifInterface : Java.Lang.Object
    {
        public const string TagOrientation = "Orientation";

        public ExifInterface(string filename)
        {
        }

        /// <summary>
        /// Always gives defaultValue without reading the file, while Android's reads the tag from
        /// the image's EXIF data.
        /// </summary>
        public int GetAttributeInt(string tag, int defaultValue) => defaultValue;
    }
}

namespace Android.Renderscripts
{
    public class RenderScript : Java.Lang.Object
    {
        public static RenderScript Create(Context context) => new RenderScript();
    }
}

namespace Android.Media.Audiofx
{
    public class AcousticEchoCanceler : Java.Lang.Object
    {
    }
}

namespace Android.Telephony
{
    public class TelephonyManager : Java.Lang.Object
    {
    }
}

namespace Android.Bluetooth
{
    public enum ProfileType
    {
    }

    public interface IBluetoothProfile : Java.Lang.IJavaObject
    {
    }

    public interface IBluetoothProfileServiceListener : Java.Lang.IJavaObject
    {
        void OnServiceConnected([GeneratedEnum] ProfileType profile, IBluetoothProfile proxy);
        void OnServiceDisconnected([GeneratedEnum] ProfileType profile);
    }
}

namespace Android.Util
{
    public interface IAttributeSet : Java.Lang.IJavaObject
    {
    }

    public class DisplayMetrics : Java.Lang.Object
    {
        public int WidthPixels { get; set; } = 1080;
        public int HeightPixels { get; set; } = 1920;
        public float Density { get; set; } = 3;
    }
}
