/*
 * Runs the full-screen screen for one SIP call, outgoing or accepted incoming, from launch to
 * teardown. The static StartCall and AcceptCall methods launch it through CreateIntent with a
 * number or chat id and a direction; the StartCall overloads first hang up any current call and
 * close older screens. OnCreate reads the extras, sets up audio, wake locks and a looping
 * connecting sound, then either dials or begins confirming the incoming call, with a timeout that
 * ends a call that never connects. RingingStarted, StartTimer and Busy are public steps of call
 * progress, reachable through the static CurrentActivity. StartTimer starts a once-a-second loop
 * through callTime, UpdateTime and IncreaseTime, and EndCall logs the call, hangs up and closes
 * the screen that OnDestroy then cleans up.
 */
using System;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Graphics;
using Android.Media;
using Android.Media.Audiofx;
using Android.OS;
using Android.Runtime;
using Android.Support;
using Android.Support.V7.App;
using Android.Support.V7.Widget;
using Android.Telephony;
using Android.Util;
using Android.Views;
using Android.Widget;
using iChat.Utils.Animations;
using Java.Util;
using Java.Util.Concurrent;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using Phoera.Binding;
using Phoera.Binding.Object;
using iChat.ViewModels;
using Object = Java.Lang.Object;
using Task = System.Threading.Tasks.Task;


namespace iChat.Activities
{
    /// <summary>
    /// SingleTask with its own task affinity puts the call screen in a separate task, and every
    /// closing path uses FinishAndRemoveTask, which removes that task as well.
    /// </summary>
    [Activity(
        Label = "Вызов",
        Theme = "@style/MainTheme.Call",
        WindowSoftInputMode = SoftInput.StateHidden,
        Icon = "@drawable/ic_menu_call",
        ScreenOrientation = ScreenOrientation.Portrait,
        LaunchMode = LaunchMode.SingleTask,
        TaskAffinity = "iChat.call",
        ParentActivity = typeof(MainActivity)
    )]
    public class CallActivity 
        : AppCompatActivity
        , IBluetoothProfileServiceListener  
    {  
         
        /// <summary>
        /// These view fields are bound in InitViews, which OnCreate calls right after
        /// SetContentView, before any method here touches them.
        /// </summary>
        TextView  tvTime, tvName, tvInput;

        ImageView btClear;

        ImageView ivAvatar;


        ImageView btMic, btDynamic, btNumpad;


        CardView btEndCall, btEndCall2;


        GridLayout gridNumpad;


        LinearLayout viewNumpad;

        /// <summary>
        /// Left null when the raw resource cannot be prepared in OnCreate; every later use goes
        /// through a null-conditional call or a try block.
        /// </summary>
        private MediaPlayer connectingPlayer = null;


        const int ConnectingTimeoutInSeconds = 15;

        /// <summary>
        /// 15 seconds gives a 15000 ms delay before CheckOutgoingConnected or
        /// CheckIncomingConnected runs.
        /// </summary>
        const int ConnectingTimeout = ConnectingTimeoutInSeconds * 1000;


        /// <summary>
        /// Guards DoDismiss so FinishAndRemoveTask runs at most once from it, even when EndCall
        /// both schedules DoDismiss and is called again.
        /// </summary>
        bool dismissed;

        /// <summary>
        /// Set only by RingingStarted and read by CheckOutgoingConnected to decide whether the
        /// outgoing call timed out.
        /// </summary>
        bool startedRinging = false;

        private AudioDevice mainDevice = AudioDevice.Phone;
        /// <summary>
        /// Starts out null, so the first SwitchToDevice(mainDevice) in OnCreate passes the equality
        /// check and enables the earpiece device.
        /// </summary>
        private AudioDevice currentDevice;

        /// <summary>
        /// Set once by StartTimer; it makes StartTimer run only once, stops the incoming confirm
        /// repeater and prevents CheckIncomingConnected from ending the call.
        /// </summary>
        public bool started = false;

        Space numpadSpace;

        /// <summary>
        /// The end-call buttons and Busy clear this, so that EndCall closes the screen at once
        /// instead of playing the end tone and waiting three seconds.
        /// </summary>
        private bool NeedCallEndSound { get; set; } = true;


        public override bool OnKeyDown(
             [GeneratedEnum] global::Android.Views.Keycode keyCode,
             KeyEvent e)
        {
            return base.OnKeyDown(keyCode, e);
        }

        /// <summary>
        /// Pausing rather than stopping leaves the player prepared, so StartConnectingSound can
        /// rewind and restart it.
        /// </summary>
        internal void StopTones()
        {
            toneGenerator?.StopTone();
            connectingPlayer?.Pause();
        }

        /// <summary>
        /// The three arrays are parallel: index i of numbers, ru and en gives the digit and the two
        /// letter labels of one numpad button, in grid order.
        /// </summary>
        string[] numbers = new string[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#" };

        string[] ru = new string[] { "", "абвг", "деёжз", "ийкл", "мноп", "рсту", "фхцч", "шщъы", "ьэюя", "", "+", "" };

        string[] en = new string[] { "", "abc", "def", "ghi", "jkl", "mno", "pqrs", "tuv", "wxyz", "", "", "" };

        /// <summary>
        /// The previous call is hung up with argument false when its channel is "local", otherwise
        /// true; the SIP core is then iterated three times and its reachability refreshed before
        /// the new screen is launched.
        /// </summary>
        public static void StartCall(Context context, long chatId)
        {
            if (SipConnection.CurrentChannel == "local")
                SipConnection.Connection.EndCall(false);
            else
                SipConnection.Connection.EndCall(true);
            IncomingCallActivity.Current?.FinishAndRemoveTask();
            CallActivity.CurrentActivity?.FinishAndRemoveTask();
            SipConnection.Core.Iterate();
            SipConnection.Core.Iterate();
            SipConnection.Core.Iterate();
            SipConnection.Core.NetworkReachable = ChatApplication.IsNetworkAvaliable();
            context.StartActivity(CreateIntent(context, null, chatId, true));
        }

        /// <summary>
        /// Same sequence as the chat overload; chat id 0 in the intent marks this as a number call.
        /// </summary>
        public static void StartCall(Context context, string number)
        {
            if (SipConnection.CurrentChannel == "local")
                SipConnection.Connection.EndCall(false);
            else
                SipConnection.Connection.EndCall(true);
            IncomingCallActivity.Current?.FinishAndRemoveTask();
            CallActivity.CurrentActivity?.FinishAndRemoveTask();
            SipConnection.Core.Iterate();
            SipConnection.Core.Iterate();
            SipConnection.Core.Iterate();
            SipConnection.Core.NetworkReachable = ChatApplication.IsNetworkAvaliable();
            context.StartActivity(CreateIntent(context, number, 0, true));
        }

        /// <summary>
        /// Accepting does not hang anything up, and passing outgoing as false leaves
        /// SipConnection.CurrentChannel unchanged.
        /// </summary>
        public static void AcceptCall(Context context, long fromChat)
        {
            context.StartActivity(CreateIntent(context, null, fromChat, false));
        }

        public static void AcceptCall(Context context, string fromNumber)
        {
            context.StartActivity(CreateIntent(context, fromNumber, 0, false));
        }

        public string Name { get; set; }

        public long ChatId { get; set; }

        public  bool  Outgoing { get; set; }

        public bool CallEnded { get; set; }
        private string inputNumber = "";
        bool needTimer = true;
        BindableHolder<TimeSpan> callTime = new BindableHolder<TimeSpan>();

        /// <summary>
        /// Extra key names shared by CreateIntent, which writes them, and OnCreate, which reads
        /// them back.
        /// </summary>
        private static class Extra
        {
            public const string Number = "Number";
            public const string ChatId = "ChatId";
            public const string Outgoing = "Outgoing";
        }

        /// <summary>
        /// Only outgoing calls set CurrentChannel to "local", before the activity starts. The
        /// number extra is written only when it is non-null, so chat calls carry only the chat id
        /// and the direction.
        /// </summary>
        static Intent CreateIntent(
            Context context,
            string number,
            long chatId,
            bool outgoing)
        {
            if (outgoing)
            {
                SipConnection.CurrentChannel = "local";
            }

            Intent intent = new Intent(context, typeof(CallActivity));
            
            if (number != null)
            {
                intent.PutExtra(Extra.Number, number);
            }

            intent.PutExtra(Extra.ChatId, chatId);
            intent.PutExtra(Extra.Outgoing, outgoing);

            return intent;
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.screen_call);

            // Views must be bound before SwitchToDevice below, because it sets the icon of
            // btDynamic.
            InitViews();

            // Lets the call screen appear over the lock screen and keeps the display on while it
            // is shown.
            Window.SetFlags(
                WindowManagerFlags.DismissKeyguard |
                WindowManagerFlags.ShowWhenLocked |
                WindowManagerFlags.KeepScreenOn,
                WindowManagerFlags.DismissKeyguard |
                WindowManagerFlags.ShowWhenLocked |
                WindowManagerFlags.KeepScreenOn
            );

            // The connecting sound is prepared once here as a loop on the voice-call stream; on
            // any failure the player stays null and the call continues without it.
            try
            {
                connectingPlayer = new MediaPlayer();
                connectingPlayer.SetAudioStreamType(Stream.Voicecall);
                using (var assetFileDescriptor = Resources.OpenRawResourceFd(Resource.Raw.connecting))
                    connectingPlayer.SetDataSource(
                        assetFileDescriptor.FileDescriptor,
                        assetFileDescriptor.StartOffset,
                        assetFileDescriptor.Length);
                connectingPlayer.Looping = true;
                connectingPlayer.Prepare();
            }
            catch (Exception)
            {
                connectingPlayer = null;
            }

            ChatId = Intent.GetLongExtra(Extra.ChatId, 0);

            numpadSpace = FindViewById<Space>(Resource.Id.numpadSpace);

            numpadLayout = FindViewById<LinearLayout>(Resource.Id.numpad_layout);

            // A non-zero chat id shows the contact name and hides the numpad; with chat id 0 the
            // raw number becomes the displayed Name.
            if (ChatId != 0)
            {
                Name = ChatApplication.GetContactName(ChatId);
                numpadLayout.Visibility = ViewStates.Gone;
                numpadSpace.Visibility = ViewStates.Gone;
            }
            else Name = Intent.GetStringExtra(Extra.Number);

            Outgoing = Intent.GetBooleanExtra(Extra.Outgoing, false);


            // Set for every new screen; OnDestroy clears it only while it still points to this
            // instance.
            CurrentActivity = this;

            Audio.SpeakerphoneOn = false;


            btMic.SetImageResource(Resource.Drawable.mic);
            SwitchToDevice(mainDevice);

            // Matched by the decrement in OnDestroy.
            ChatClient.ActiveWindowsCount++;

            powerMan = (PowerManager)GetSystemService(PowerService);

            AudioFocusListener.GetAudioFocus();
            wasAnswered = false;

            // Volume 75 on the voice-call stream; this generator plays the ringback tone and the
            // end-of-call tone.
            toneGenerator = new ToneGenerator(Stream.Voicecall, 75);

            if (Outgoing)
            {
                AudioManager audioManager = AudioManager.FromContext(ChatApplication.CurrentApp);

                audioManager.Mode = Mode.InCall;

                StartConnectingSound();

                // Number calls keep only the plus sign and digits, so "+7 (900) 123-45-67" dials
                // "+79001234567"; chat calls dial "s" followed by the id, such as "s42" for chat
                // 42.
                if (ChatId == 0)
                    SipConnection.Connection.MakeCall(new string(Name.Where("+0123456789".Contains).ToArray()));
                else
                    SipConnection.Connection.MakeCall($"s{ChatId}");

                var handler = new Android.OS.Handler(this.MainLooper);
                // After 15000 ms CheckOutgoingConnected ends the call if ringing has not started
                // by then.
                handler.PostDelayed(CheckOutgoingConnected, ConnectingTimeout);
            }
            else
            {
                IncomingCallActivity.OnCallAccepted?.Invoke();

                // The callback resets SipConnection.IsAnswered and, while a channel is still set,
                // sends the call confirmation on a new thread; a null channel ends the call. Once
                // started is true, the repeater disposes itself on its next run.
                checkRepeater = new PostDelayedRepeater(5000, false,
                    ()  =>
                    {
                        if(!started)
                        {
                            SipConnection.IsAnswered = false;
                            if (SipConnection.CurrentChannel != null)
                            {
                                new Thread(ChatApplication.SendConfirmCall).Start();
                            }
                            else
                            {
                                EndCall();
                            }
                        }
                        else
                        {
                            checkRepeater?.Dispose();
                            checkRepeater = null;
                        }
                    }, this);

                StartConnectingSound();

                var handler = new Android.OS.Handler(this.MainLooper);
                // After 15000 ms CheckIncomingConnected ends the call if StartTimer has not run by
                // then.
                handler.PostDelayed(CheckIncomingConnected, ConnectingTimeout);
            }

            tvName.Text = Name;
            tvTime.Text = "Соединение...";
            ChatApplication.CurrentApp.AddActiveCallNotification("Соединение...");
            Window.AddFlags(WindowManagerFlags.TurnScreenOn);

            

            // Both locks are held for the screen's whole life and released in OnDestroy.
            proxLock = powerMan.NewWakeLock(WakeLockFlags.ProximityScreenOff, "call");
            proxLock.Acquire();
            powerLock = powerMan.NewWakeLock(WakeLockFlags.Full, "pcall");
            powerLock.Acquire();

            
        }

        /// <summary>
        /// Rewinds the prepared loop and starts it again at three-quarter volume; any exception,
        /// including one from a null player, is ignored so that call setup goes on without sound.
        /// </summary>
        void StartConnectingSound()
        {
            try
            {
                connectingPlayer.SeekTo(0);
                connectingPlayer.Start();
                connectingPlayer.Looping = true;
                connectingPlayer.SetVolume(0.75f, 0.75f);
            }
            catch (Exception)
            {
                
            }
        }

        void CheckOutgoingConnected()
        {
            // Ringing never began within the timeout. The message is stored in SpecialText so
            // EndCall, and later OnDestroy, show it. A screen already closed does nothing.
            if (!startedRinging && !IsFinishing)
            {
                tvTime.Text = SpecialText = "Не удалось соединиться с сервером.";
                EndCall();
            }
        }

        /// <summary>
        /// Replaces the connecting loop with the ringback tone and sets the flag that keeps
        /// CheckOutgoingConnected from ending the call.
        /// </summary>
        public void RingingStarted()
        {
            startedRinging = true;

            toneGenerator?.StartTone(Tone.SupRingtone);
            connectingPlayer?.Pause();
        }

        void CheckIncomingConnected()
        {
            // An incoming call that StartTimer has not started within the timeout is treated as
            // failed, unless its screen was already closed.
            if(!started && !IsFinishing)
            {
                tvTime.Text = SpecialText = "Не удалось соединиться с сервером.";
                EndCall();
            }
        }

        void InitViews()
        {
            tvName = FindViewById<TextView>(Resource.Id.tvName);
            tvTime = FindViewById<TextView>(Resource.Id.tvTime);
            ivAvatar = FindViewById<ImageView>(Resource.Id.ivAvatar);
            btMic = FindViewById<ImageView>(Resource.Id.btMic);
            gridNumpad = FindViewById<GridLayout>(Resource.Id.buttonGrid);
            btDynamic = FindViewById<ImageView>(Resource.Id.btDynamic);
            tvInput = FindViewById<TextView>(Resource.Id.tvInput);
            btNumpad = FindViewById<ImageView>(Resource.Id.btNumpad);
            btEndCall = FindViewById<CardView>(Resource.Id.btEndCall);
            btEndCall2 = FindViewById<CardView>(Resource.Id.btEndCall2);
            viewNumpad = FindViewById<LinearLayout>(Resource.Id.numString);
            btClear = FindViewById<ImageView>(Resource.Id.btClear);

            btMic.Click += (s, e) =>
            {
                var manager = AudioManager.FromContext(this);

                // The new mute state is derived from the SIP core's current state, not from the
                // button, so the icon follows the core.
                var muted = !SipConnection.Core.IsMicMuted;

                SipConnection.Core.MuteMic(muted);

                btMic.SetImageResource(
                    muted ? Resource.Drawable.mic_muted : Resource.Drawable.mic);
            };

            btDynamic.Click += (s, e) =>
            {
                // Toggles between the speaker and mainDevice; any device other than mainDevice
                // switches back to mainDevice.
                SwitchToDevice(currentDevice == mainDevice ? AudioDevice.Speaker : mainDevice);
            };

            btEndCall.Click += (s, e) =>
            {
                // A hang-up by the user skips the end tone, so EndCall closes the screen
                // immediately.
                NeedCallEndSound = false;
                EndCall();
                FinishAndRemoveTask();
            };

            btEndCall2.Click += (s, e) =>
            {
                NeedCallEndSound = false;
                EndCall();
                FinishAndRemoveTask();
            };

            // Keeps the soft keyboard from opening for tvInput; digits come only from the numpad
            // buttons.
            tvInput.ShowSoftInputOnFocus = false;
            InitNumpadView();
        }


        private void InitNumpadView()
        {
            // This button closes the numpad panel with the reveal animation; it leaves the typed
            // digits in place.
            btClear.Click += (s, e) =>
            {
                if (isNumpadOpen)
                {
                    RevealAnimation.hide(viewNumpad, btNumpad, 300);
                    isNumpadOpen = false;
                }
            };
            btNumpad.Click += (s, e) =>
            {
                RevealAnimation.show(viewNumpad, btNumpad, 300);
                isNumpadOpen = true;
            };

            for (int i = 0; i < numbers.Length; i++)
            {
                LayoutInflater LI = (LayoutInflater)GetSystemService(Context.LayoutInflaterService);
                View view = LI.Inflate(Resource.Layout.numpad_button, gridNumpad, false);

                TextView tvNumber = view.FindViewById<TextView>(Resource.Id.numpad_number);
                TextView tvRu = view.FindViewById<TextView>(Resource.Id.numpad_letters);
                TextView tvEn = view.FindViewById<TextView>(Resource.Id.numpad_letters_heading);

                // A C# for loop shares one variable across iterations, so the copy gives each
                // click handler its own key index.
                int finalI = i;
                view.Click += (s, e) =>
                {
                    inputNumber += numbers[finalI];
                    // Only the last 15 characters are kept: a sixteenth press of
                    // "1234567890123456" leaves "234567890123456".
                    if (inputNumber.Length > ConnectingTimeoutInSeconds)
                        inputNumber = inputNumber.Substring(1);
                    tvInput.Text = inputNumber;
                    try
                    {
                        // Sends the key's single character as a DTMF tone; a missing core or a
                        // failed send is ignored.
                        SipConnection.Core?.SendDtmf(numbers[finalI][0]);
                    }
                    catch{}
                };

                tvNumber.Text = numbers[i];
                tvRu.Text = ru[i];
                tvEn.Text = en[i];

                gridNumpad.AddView(view);
            }
        }

        /// <summary>
        /// Does nothing for the current device; otherwise the old device is disabled before the new
        /// one is enabled, and the button icon follows the new one.
        /// </summary>
        private void SwitchToDevice(AudioDevice device)
        {
            if (currentDevice == device)
                return;

            currentDevice?.Disable();

            device.Enable();

            currentDevice = device;

            btDynamic.SetImageResource(device.Icon);
        }

        public void OnServiceConnected([GeneratedEnum] ProfileType profile, IBluetoothProfile proxy)
        {
        }

        public void OnServiceDisconnected([GeneratedEnum] ProfileType profile)
        {
        }

        BindingSubscription<TimeSpan> callSub;


        ToneGenerator toneGenerator;

        /// <summary>
        /// Clears any earlier failure text and stops the connecting sounds. Subscribing UpdateTime
        /// to callTime starts the loop: UpdateTime posts IncreaseTime after one second, and the new
        /// callTime value comes back to UpdateTime through this subscription.
        /// </summary>
        public void StartTimer()
        {
            if (started) return;
            needTimer = true;
            SpecialText = null;
            toneGenerator?.StopTone();
            connectingPlayer?.Pause();

            StartTime = DateTime.UtcNow;

            callSub = callTime.Subscribe(UpdateTime, true);

            started = true;

            tvTime.Text = "";
        }

        /// <summary>
        /// EndCall can reach this more than once, and the flag lets only the first of those calls
        /// finish the screen.
        /// </summary>
        void DoDismiss()
        {
            if (!dismissed)
            {
                dismissed = true;
                FinishAndRemoveTask();
            }
        }

        /// <summary>
        /// Shows the busy text, stores it as SpecialText so UpdateTime keeps showing it, and ends
        /// the call after 3000 ms; with NeedCallEndSound cleared, that EndCall closes the screen at
        /// once.
        /// </summary>
        public void Busy()
        {
            needTimer = false;
            toneGenerator?.StopTone();
            connectingPlayer?.Stop();

            tvTime.Text = "Занято";

            NeedCallEndSound = false;

            SpecialText = "Занято";

            var handler = new Android.OS.Handler(this.MainLooper);
            handler.PostDelayed(EndCall, 3000);
        }

        public string SpecialText { get; set; }
        public bool HaveSpecialText { get => SpecialText != null; }

        static bool wasAnswered;

        public void StartConnectionLostSignal()
        {
        }

        /// <summary>
        /// The first call records the call log entry, hangs up with argument false and clears the
        /// channel; any later call only dismisses. Number calls keep the number in the log entry,
        /// while chat calls store an empty string.
        /// </summary>
        public void EndCall()
        {
            toneGenerator?.StopTone();
            connectingPlayer?.Stop();

            Audio.Mode = Mode.Normal;

            needTimer = false;
            if (!CallEnded)
            {
                CallEnded = true;

                ChatApplication.AddCallEntry(
                    ChatId,
                    Outgoing ? CallType.Outgoing : CallType.Incoming,
                    DateTime.UtcNow,
                    ChatId == 0 ? Name : ""
                );

                SipConnection.NullableConnection?.EndCall(false);

                SipConnection.CurrentChannel = null;

                // With the end sound, the end tone plays and SpecialText or the default text is
                // shown for 3000 ms before dismissal.
                if (NeedCallEndSound)
                {
                    toneGenerator?.StartTone(Tone.SupRadioNotavail);
                    if (HaveSpecialText)
                        tvTime.Text = SpecialText;
                    else
                        tvTime.Text = "Вызов завершен";

                    var handler = new Android.OS.Handler(this.MainLooper);
                    handler.PostDelayed(DoDismiss, 3000);
                }
                else
                {
                    DoDismiss();
                }

                var handler2 = new Android.OS.Handler(this.MainLooper);

                // After three seconds, if no new call has set CurrentChannel, the connection is
                // hung up again with argument true.
                handler2.PostDelayed(() =>
                {
                    if (SipConnection.CurrentChannel == null)
                        SipConnection.NullableConnection?.EndCall(true);
                }, 3000);
            }
            else
            {
                DoDismiss();
            }
        }

        public static CallActivity CurrentActivity { get; set; }

        /// <summary>
        /// Runs only while needTimer is set, and each run schedules the next tick, so clearing
        /// needTimer in EndCall, Busy or OnDestroy stops the loop. A call of 65 s shows "01:05";
        /// one of 3725 s shows "1:02:05".
        /// </summary>
        void UpdateTime(TimeSpan time)
        {
            if (needTimer)
            {
                if (HaveSpecialText)
                {
                    if (tvTime.Text != SpecialText)
                    {
                        tvTime.Text = SpecialText;
                        ChatApplication.CurrentApp.AddActiveCallNotification(SpecialText);
                    }
                }
                else
                {
                    string t = time.ToString(time.TotalHours >= 1 ? "h\\:mm\\:ss" : "mm\\:ss");
                    tvTime.Text = t;
                    ChatApplication.CurrentApp.AddActiveCallNotification(t);
                }

                var handler2 = new Android.OS.Handler(this.MainLooper);

                handler2.PostDelayed(IncreaseTime, 1000);
            }
        }

        /// <summary>
        /// Static, so every instance shares the start time that StartTimer last set.
        /// </summary>
        static DateTime StartTime;

        /// <summary>
        /// Recomputes elapsed time from the wall clock instead of counting ticks, and refreshes the
        /// SIP core's network reachability once per tick.
        /// </summary>
        void IncreaseTime()
        {
            callTime.Value = DateTime.UtcNow - StartTime;
            SipConnection.Core.NetworkReachable = ChatApplication.IsNetworkAvaliable();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            needTimer = false;
            connectingPlayer?.Release();
            connectingPlayer = null;

            // The repeater is disposed here, but the field keeps its reference.
            checkRepeater?.Dispose();

            ChatApplication.CurrentApp.ClearCallNotification();

            // A new call screen made before this one was destroyed keeps its reference.
            if (CurrentActivity == this)
                CurrentActivity = null;
            ChatClient.ActiveWindowsCount--;

            if (proxLock != null)
            {
                proxLock.Release();
                proxLock = null;
            }

            if (powerLock != null)
            {
                powerLock.Release();
                powerLock = null;
            }
            toneGenerator?.Release();
            toneGenerator = null;

            currentDevice?.Disable();
            currentDevice = null;

            AudioFocusListener.ReleaseLastFocus();

            // Any failure text except the busy text is shown as a long toast and reported as an
            // App Center Analytics event.
            if (HaveSpecialText)
                if (SpecialText != "Занято")
                {
                    Toast.MakeText(this, SpecialText, ToastLength.Long).Show();
                    Microsoft.AppCenter.Analytics.Analytics.TrackEvent(SpecialText);
                }
        }

        PostDelayedRepeater checkRepeater = null;

        PowerManager powerMan;
        PowerManager.WakeLock proxLock; // Prox turns screen off
        PowerManager.WakeLock powerLock; // Full keeps screen illuminated

        AudioManager Audio
        {
            // Looks up the AudioManager on every access instead of caching it.
            get { return AudioManager.FromContext(this); }
        }

        private bool isNumpadOpen = false;
        LinearLayout numpadLayout;

        /// <summary>
        /// Back first closes an open numpad. During a live call it does nothing else; after the
        /// call has ended it calls EndCall, which then only dismisses, and closes the task.
        /// </summary>
        public override void OnBackPressed()
        {
            if (isNumpadOpen)
            {
                RevealAnimation.hide(viewNumpad, btNumpad, 300);
                isNumpadOpen = false;
            }
            else
            {
                if (CallEnded)
                {
                    EndCall();
                    FinishAndRemoveTask();
                }
            }
        }

    }
}
