// Stand-in for the Firebase, Microsoft AppCenter and Linphone (Org.Linphone.Core) bindings.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;

namespace Firebase
{
    public class FirebaseApp : Java.Lang.Object
    {
        public static FirebaseApp InitializeApp(Context context) => new FirebaseApp();
    }
}

namespace Firebase.Iid
{
    public class FirebaseInstanceId : Java.Lang.Object
    {
        public static FirebaseInstanceId Instance { get; } = new FirebaseInstanceId();

        static string TokenFile => System.IO.Path.Combine(Android.Device.Current.DataDir, "firebase_token");

        /// <summary>
        /// The device's token, kept in its data folder; made when first asked for, which the app hears through OnTokenRefresh.
        /// </summary>
        public string Token
        {
            get
            {
                if (System.IO.File.Exists(TokenFile))
                    return System.IO.File.ReadAllText(TokenFile);
                var token = Guid.NewGuid().ToString("N");
                System.IO.File.WriteAllText(TokenFile, token);
                Android.Device.Current.RunService(typeof(FirebaseInstanceIdService), s => ((FirebaseInstanceIdService)s).OnTokenRefresh());
                return token;
            }
        }

        public void DeleteInstanceId()
        {
            System.IO.File.Delete(TokenFile);
        }
    }

    public abstract class FirebaseInstanceIdService : Service
    {
        public virtual void OnTokenRefresh()
        {
        }

        public override Android.OS.IBinder OnBind(Intent intent) => null;
    }
}

namespace Firebase.Messaging
{
    public class RemoteMessage : Java.Lang.Object
    {
        public RemoteMessage(IDictionary<string, string> data)
        {
            Data = data;
        }

        public IDictionary<string, string> Data { get; }
    }

    public abstract class FirebaseMessagingService : Service
    {
        public virtual void OnMessageReceived(RemoteMessage message)
        {
        }

        public override Android.OS.IBinder OnBind(Intent intent) => null;
    }
}

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        /// <summary>
        /// Does nothing here. The real App Center SDK starts the listed services with the given
        /// secret.
        /// </summary>
        public static void Start(string appSecret, params Type[] services)
        {
        }

        public static void SetUserId(string userId)
        {
        }
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public class Analytics
    {
        /// <summary>
        /// Records nothing here, unlike App Center Analytics, which keeps the event and sends it to
        /// the service.
        /// </summary>
        public static void TrackEvent(string name, IDictionary<string, string> properties = null)
        {
        }
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public class Crashes
    {
        /// <summary>
        /// Records nothing here, unlike App Center Crashes, which keeps the error report and sends
        /// it to the service.
        /// </summary>
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
        }
    }
}

namespace Org.Linphone.Core
{
    public enum Reason
    {
        None,
        Declined,
        NotFound,
        NotAnswered,
        Busy
    }

    public class Address : Java.Lang.Object
    {
        readonly string text;

        public Address(string text)
        {
            this.text = text;
        }

        public override string ToString() => text;
    }

    public class AuthInfo : Java.Lang.Object
    {
    }

    public class ProxyConfig : Java.Lang.Object
    {
        public Address IdentityAddress { get; set; }
        public string ServerAddr { get; set; }
        public bool RegisterEnabled { get; private set; }

        public void EnableRegister(bool value) => RegisterEnabled = value;
    }

    public class Factory : Java.Lang.Object
    {
        static readonly Factory instance = new Factory();

        public static Factory Instance() => instance;

        public Core CreateCore(string configPath, string factoryConfigPath, Context context) => Core.Current = new Core();

        /// <summary>
        /// Every argument is ignored, and the AuthInfo carries no credentials. Linphone's factory
        /// builds the AuthInfo from them.
        /// </summary>
        public AuthInfo CreateAuthInfo(string username, string userid, string passwd, string ha1, string realm, string domain)
        {
            return new AuthInfo();
        }

        public Address CreateAddress(string addr) => new Address(addr);
    }

    public class CoreListenerStub : Java.Lang.Object
    {
        public virtual void OnCallStateChanged(Core lc, ICall call, CallState state, string message)
        {
        }
    }

    public enum CallState
    {
        Idle,
        IncomingReceived,
        OutgoingInit,
        OutgoingProgress,
        OutgoingRinging,
        OutgoingEarlyMedia,
        Connected,
        StreamsRunning,
        Paused,
        End,
        Error,
        Released
    }

    public interface ICall : Java.Lang.IJavaObject
    {
        Reason Reason { get; }
        void Accept();
        void Terminate();
    }

    sealed class StandInCall : Java.Lang.Object, ICall
    {
        readonly Core core;

        public StandInCall(Core core, string remote)
        {
            this.core = core;
            Remote = remote;
        }

        public string Remote { get; }
        public Reason Reason { get; set; }
        public bool Ended { get; set; }
        public CallState State { get; set; }

        public void Accept() => core.Change(this, CallState.Connected, CallState.StreamsRunning);

        public void Terminate() => core.Change(this, CallState.End, CallState.Released);
    }

    /// <summary>
    /// A core with no network and no media: the account registers at once, an outgoing call rings,
    /// and the far end does what the device tells it (Command). Listeners hear of state changes on
    /// the next Iterate.
    /// </summary>
    public class Core : Java.Lang.Object
    {
        readonly List<CoreListenerStub> listeners = new List<CoreListenerStub>();
        readonly List<AuthInfo> authInfos = new List<AuthInfo>();
        readonly List<ProxyConfig> proxies = new List<ProxyConfig>();
        readonly Queue<(StandInCall call, CallState state)> events = new Queue<(StandInCall, CallState)>();

        public static Core Current { get; internal set; }

        /// <summary>
        /// While false the SIP server cannot be reached: the account is not registered and calls do not ring.
        /// </summary>
        public static bool Reachable { get; set; } = true;

        StandInCall current;
        public ProxyConfig DefaultProxyConfig { get; set; }
        public bool NetworkReachable { get; set; } = true;
        public bool IsMicMuted { get; private set; }
        public bool SpeakerEnabled { get; private set; }
        public string SentDtmf { get; private set; } = "";
        public bool IsRegistered => Reachable && DefaultProxyConfig?.RegisterEnabled == true;

        public void AddListener(CoreListenerStub listener)
        {
            lock (events)
                listeners.Add(listener);
        }

        public void RemoveListener(CoreListenerStub listener)
        {
            lock (events)
                listeners.Remove(listener);
        }

        public void AddAuthInfo(AuthInfo info) => authInfos.Add(info);
        public void ClearAllAuthInfo() => authInfos.Clear();
        public ProxyConfig CreateProxyConfig() => new ProxyConfig();
        public void AddProxyConfig(ProxyConfig config) => proxies.Add(config);

        public void ClearProxyConfig()
        {
            proxies.Clear();
            DefaultProxyConfig = null;
        }

        /// <summary>
        /// Does nothing here. A real Linphone core starts working on Start.
        /// </summary>
        public void Start()
        {
        }

        public void MuteMic(bool muted) => IsMicMuted = muted;
        public void EnableSpeaker(bool enabled) => SpeakerEnabled = enabled;
        public void SendDtmf(char dtmf) => SentDtmf += dtmf;

        public ICall Invite(string url)
        {
            var call = Begin(url);
            Change(call, CallState.OutgoingInit);
            if (NetworkReachable && IsRegistered)
                Change(call, CallState.OutgoingRinging);
            return call;
        }

        public void TerminateAllCalls() => current?.Terminate();

        public void RemoteIncoming(string from)
        {
            if (!IsRegistered)
                return;
            Change(Begin(from), CallState.IncomingReceived);
        }

        StandInCall Begin(string remote)
        {
            SentDtmf = "";
            IsMicMuted = false;
            return current = new StandInCall(this, remote);
        }

        public void RemoteAnswer()
        {
            if (current != null)
                Change(current, CallState.Connected, CallState.StreamsRunning);
        }

        public void RemoteBusy()
        {
            if (current == null)
                return;
            current.Reason = Reason.Busy;
            Change(current, CallState.Error, CallState.Released);
        }

        public void RemoteHangup() => current?.Terminate();

        internal void Change(StandInCall call, params CallState[] states)
        {
            lock (events)
            {
                if (call.Ended)
                    return;
                foreach (var state in states)
                    events.Enqueue((call, call.State = state));
                if (states[states.Length - 1] == CallState.Released)
                    call.Ended = true;
            }
        }

        public void Iterate()
        {
            while (true)
            {
                (StandInCall call, CallState state) e;
                CoreListenerStub[] targets;
                lock (events)
                {
                    if (events.Count == 0)
                        return;
                    e = events.Dequeue();
                    targets = listeners.ToArray();
                }
                if (e.state == CallState.Released && current == e.call)
                    current = null;
                foreach (var listener in targets)
                    listener.OnCallStateChanged(this, e.call, e.state, e.state.ToString());
            }
        }

        /// <summary>
        /// The device's sip command, the far end's part: answer, busy, hangup, incoming FROM, offline, online.
        /// Answers with the core's state.
        /// </summary>
        public static string Command(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var core = Current;
            switch (words.Length == 0 ? "" : words[0])
            {
                case "": break;
                case "answer": core?.RemoteAnswer(); break;
                case "busy": core?.RemoteBusy(); break;
                case "hangup": core?.RemoteHangup(); break;
                case "incoming" when words.Length == 2: core?.RemoteIncoming(words[1]); break;
                case "offline": Reachable = false; break;
                case "online": Reachable = true; break;
                default: return "sip answer|busy|hangup|incoming FROM|offline|online";
            }
            if (core == null)
                return "sip: no core";
            var call = core.current;
            return $"sip: {(core.IsRegistered ? "registered" : "not registered")}, call {(call == null ? "none" : call.Remote + " " + call.State)}, " +
                $"mic {(core.IsMicMuted ? "muted" : "on")}, speaker {(core.SpeakerEnabled ? "on" : "off")}, dtmf \"{core.SentDtmf}\"";
        }
    }
}
