/*
 * Gates activities behind a six-digit app code. Each AppLockableActivity asks ExecuteAsAppLock on
 * resume whether to lock; when it does, AppLockActivity is launched and gets its unlock and exit
 * callbacks through static slots, which it moves into its own fields in OnNewIntent. The same
 * screen also runs the change-code flow, stepping its mode from the old code to a new code and its
 * repeat before saving. Typed digits and a fingerprint match both fill the tmpCode list and go
 * through CheckCode. The fingerprint dialog and the exit confirmation share the alert field, so
 * only one of them is tracked at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V4.Hardware.Fingerprint;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace iChat.Activities
{
    /// <summary>
    /// Base for screens that re-check the app lock each time they come to the front. The exit
    /// callback it passes wipes the account data and shows a sign-out message.
    /// </summary>
    public abstract class AppLockableActivity : AppCompatActivity
    {
        /// <summary>
        /// When true, OnResume skips the lock check. AppLockActivity sets it for itself once it
        /// holds an exit action.
        /// </summary>
        protected bool skipAppLock;

        protected override void OnResume()
        {
            base.OnResume();
            ChatApplication.UpdateLastKnownDate();

            if (!skipAppLock)
            {
                // Posting to the main looper starts the lock screen only after this OnResume has
                // returned.
                new Handler(Looper.MainLooper).Post(() =>
                {
                    // With no unlock action and force off, the lock appears only if one is already
                    // pending or ExecuteAsAppLock finds it must; unlocking then simply closes the
                    // lock screen.
                    AppLockActivity.ExecuteAsAppLock(this, null, x =>
                    {
                        ChatApplication.CurrentApp.ChatClient_DeleteData("Вы вышли из учетной записи");
                    }, false);
                });
            }
        }
    }

    /// <summary>
    /// Single instance: a repeated launch reuses the running screen and arrives through OnNewIntent
    /// rather than a new OnCreate.
    /// </summary>
    [Activity(Label = "Код блокировки", LaunchMode = LaunchMode.SingleInstance, ScreenOrientation = ScreenOrientation.Portrait)]
    public class AppLockActivity : AppLockableActivity
    {
        #region Static

        /// <summary>
        /// Static handoff slots: ExecuteAsAppLock fills them and OnNewIntent moves them into the
        /// instance and nulls them. This means only one pending lock request is carried at a time.
        /// </summary>
        public static Action<Activity> tmp_OnUnlockAction = null;
        public static Action<Activity> tmp_OnExitAction = null;

        /// <summary>
        /// Keypad cells in reading order, three per row, with Reset and Back at the ends of the
        /// last row. btnLetters is indexed in parallel, so both arrays must keep the same length
        /// and order.
        /// </summary>
        static readonly Digit[] btnNum = new Digit[]
        {
            Digit.D1, Digit.D2, Digit.D3,
            Digit.D4, Digit.D5, Digit.D6,
            Digit.D7, Digit.D8, Digit.D9,
            Digit.Reset, Digit.D0, Digit.Back
        };

        static readonly string[] btnLetters = new string[]
        {
            "",     "ABC",  "DEF",
            "GHI",  "JKL",  "MNO",
            "PQRS", "TUV",  "WXYZ",
            "",     "*",    "",
        };

        /// <summary>
        /// Once set, every later ExecuteAsAppLock call shows the lock again until an unlock or a
        /// confirmed exit clears it.
        /// </summary>
        static bool inAppLock = false;

        /// <summary>
        /// Bridges fingerprint results back into the owning activity. Creating it starts a scan at
        /// once, and Cancel stops that scan.
        /// </summary>
        class FingerprintHelper : FingerprintManagerCompat.AuthenticationCallback
        {
            private Android.Support.V4.OS.CancellationSignal cancel;
            private readonly AppLockActivity context;

            /// <summary>
            /// Cancels at most once, since the signal is then nulled. Exceptions from a scan that
            /// has already ended are swallowed.
            /// </summary>
            public void Cancel()
            {
                try
                {
                    cancel?.Cancel();
                    cancel = null;
                }
                catch { }
            }

            public FingerprintHelper(AppLockActivity context, FingerprintManagerCompat.CryptoObject crypto)
            {
                this.context = context;
                // A fresh cancellation signal is kept for each scan. Flags 0 and a null handler
                // are passed straight to the platform call.
                FingerprintManagerCompat.From(context).Authenticate(crypto, 0, cancel = new Android.Support.V4.OS.CancellationSignal(), this, null);
            }

            public override void OnAuthenticationError(int errMsgId, ICharSequence errString)
            {
                // A scan already dismissed reports its own cancel here, after the pause reset the flag.
                if (context.finger != this)
                    return;
                // Marking the scan as canceled keeps InitFingerDialog from reopening the dialog
                // until OnPause resets the flag.
                context.fingerWasCanceled = true;
                context.DismissFinger();
            }

            /// <summary>
            /// A rejected finger only gives a 100 ms buzz. The scan and dialog stay up for another
            /// try.
            /// </summary>
            public override void OnAuthenticationFailed()
            {
                context.Vibrate(100);
            }

            public override void OnAuthenticationHelp(int helpMsgId, ICharSequence helpString) { }

            public override void OnAuthenticationSucceeded(FingerprintManagerCompat.AuthenticationResult result)
            {
                // A match loads the stored code into tmpCode and runs the normal check, so a
                // fingerprint unlock takes the same path as six typed digits.
                context.tmpCode.Clear();
                context.tmpCode.AddRange(ChatApplication.CodeLock);
                context.CheckCode();
            }
        }
        #endregion

        /// <summary>
        /// Per-instance copies of the handoff slots. Each is cleared when invoked, so it runs at
        /// most once.
        /// </summary>
        public Action<Activity> OnUnlockAction;
        public Action<Activity> OnExitAction;

        private TextView description;
        private AppLockActivityMode mode;
        private LinearLayout container;
        private GridLayout grid;

        /// <summary>
        /// Set to true only in unlock mode. Both dialog buttons turn it off, so the prompt is not
        /// offered again for this request.
        /// </summary>
        private bool needFinger;
        private Android.App.AlertDialog alert;
        /// <summary>
        /// The running scan, or null. The callback compares against it to ignore events from a scan
        /// that has already been replaced.
        /// </summary>
        private FingerprintHelper finger;
        private bool fingerWasCanceled = false;

        /// <summary>
        /// inAppLock is cleared before the callback, so a call to ExecuteAsAppLock from inside the
        /// callback goes ahead instead of relaunching the lock.
        /// </summary>
        private void InvokeUnlockAction()
        {
            inAppLock = false;
            OnUnlockAction?.Invoke(this);
            OnUnlockAction = null;
            Finish();
        }

        private void NoExitHandler(object sender, DialogClickEventArgs e) => alert = null;

        /// <summary>
        /// The action is copied and the field cleared before invoking, so re-entry cannot run it
        /// twice. When an exit action exists, it decides what happens next and the screen is not
        /// finished here.
        /// </summary>
        private void YesExitHandler(object sender, DialogClickEventArgs e)
        {
            var local = OnExitAction;
            OnExitAction = null;
            inAppLock = false;

            if (local != null)
            {
                local(this);
            }
            else
            {
                Finish();
            }
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            SetContentView(Resource.Layout.activity_pin);
            ChatApplication.lastActivityTime = DateTime.Now;
            description = FindViewById<TextView>(Resource.Id.description);
            grid = FindViewById<GridLayout>(Resource.Id.main_grid);
            container = FindViewById<LinearLayout>(Resource.Id.lock_container);
            InitGrid();
            // The creation intent goes through OnNewIntent so the first launch and a reused single
            // instance read the mode and the handoff slots the same way.
            OnNewIntent(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            // Taking and nulling the slots means a later launch without new callbacks starts with
            // none rather than stale ones.
            OnUnlockAction = tmp_OnUnlockAction;
            tmp_OnUnlockAction = null;

            OnExitAction = tmp_OnExitAction;
            tmp_OnExitAction = null;

            // ExecuteAsAppLock puts no extra on its intent, so its launches read 0 here. Any value
            // not matched in InitMode gets the unlock prompt.
            mode = (AppLockActivityMode)intent.GetIntExtra("AppLockActivityMode", default(int));

            // With an exit action, this screen stops running its inherited lock check on resume.
            // Without one, base.OnResume can still call ExecuteAsAppLock on this activity.
            if (OnExitAction != null)
            {
                this.skipAppLock = true;
            }

            InitMode();
        }

        /// <summary>
        /// Resets the entry and redraws six empty dots for the current mode. It is called on each
        /// mode change and after each error.
        /// </summary>
        private void InitMode()
        {
            tmpCode.Clear();

            switch (mode)
            {
                // needFinger is false before InitFingerDialog runs, so no fingerprint dialog opens
                // while the old code is asked for.
                case AppLockActivityMode.OldRequest:
                    description.Text = ("Введите старый код");
                    needFinger = false;
                    InitLocks(6);
                    InitFingerDialog();
                    break;

                // Dismissing first ends any scan still running, whose match would otherwise load
                // the stored code into tmpCode.
                case AppLockActivityMode.NewRequest:
                    description.Text = ("Придумайте 6-значный код");
                    DismissFinger();
                    needFinger = false;
                    InitLocks(6);
                    break;

                case AppLockActivityMode.RepeatNewRequest:
                    description.Text = ("Повторите ввод кода");
                    needFinger = false;
                    DismissFinger();
                    InitLocks(6);
                    break;

                // Unlock mode, also reached for any unknown mode value. It is the only mode that
                // sets needFinger.
                default:
                    description.Text = ("Введите код разблокировки");
                    needFinger = true;
                    InitFingerDialog();
                    InitLocks(6);
                    break;
            }
        }

        private void InitGrid()
        {
            int basicMargin = (int)Resources.GetDimension(Resource.Dimension.basic_margin);
            int digitButtonSize = (int)Resources.GetDimension(Resource.Dimension.digit_button_size);

            // Each index picks the button's behaviour from btnNum and, for digits, its caption
            // from btnLetters.
            for (int i = 0; i < btnNum.Length; i++)
            {
                View view;
                switch (btnNum[i])
                {
                    case Digit.Reset:
                        view = LayoutInflater.Inflate(Resource.Layout.reset_lock_button, null);

                        view.Click += (s, e) =>
                        {
                            InvokeExitAction();
                        };

                        break;

                    case Digit.Back:
                        view = LayoutInflater.Inflate(Resource.Layout.return_button, null);

                        view.Click += (s, e) =>
                        {
                            DoRemoveOne();
                        };

                        break;

                    default:
                        // Copied into a loop-local, so each click handler keeps its own digit. The
                        // label shows the enum's numeric value.
                        var dig = btnNum[i];
                        view = LayoutInflater.Inflate(Resource.Layout.digit_layout, null);

                        view.FindViewById<TextView>(Resource.Id.letters).Text = btnLetters[i];
                        view.FindViewById<TextView>(Resource.Id.digit).Text = ((byte)dig).ToString();

                        view.Click += (s, e) =>
                        {
                            PrintOne(dig);
                        };
                        break;
                }

                // Every cell is a square of digit_button_size with basic_margin on all four sides.
                var _params = new GridLayout.LayoutParams(new LinearLayout.LayoutParams(digitButtonSize, digitButtonSize));
                _params.SetMargins(basicMargin, basicMargin, basicMargin, basicMargin);
                view.LayoutParameters = _params;
                grid.AddView(view);
            }
        }

        /// <summary>
        /// Builds count dot images in container. Child index i stands for the i-th entered digit,
        /// which PrintOne, DoRemoveOne and ShowError rely on.
        /// </summary>
        private void InitLocks(int count)
        {
            int b = (int)(Resources.GetDimensionPixelSize(Resource.Dimension.basic_margin) * 2.5);
            // The side margin shrinks as count grows: with count 6 it is basic_lock_margin × 4 /
            // 2, twice that dimension, on each side of every dot.
            int c = Resources.GetDimensionPixelSize(Resource.Dimension.basic_lock_margin) * (10 - count) / 2;
            container.RemoveAllViews();

            for (int i = 0; i < count; i++)
            {
                var image = new ImageView(this);
                var layout = new LinearLayout.LayoutParams(b, b);
                layout.SetMargins(c, 0, c, 0);
                image.SetScaleType(ImageView.ScaleType.Center);
                image.SetImageResource(Resource.Drawable.circle_shape);
                image.LayoutParameters = layout;
                container.AddView(image);
            }
        }

        /// <summary>
        /// Leaving the screen always drops the dialog and the scan. Clearing fingerWasCanceled lets
        /// the next resume offer the fingerprint again.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            DismissFinger();
            fingerWasCanceled = false;
        }

        /// <summary>
        /// Works when nothing is open, since both calls are null-conditional. It leaves alert and
        /// finger null for the next InitFingerDialog.
        /// </summary>
        private void DismissFinger()
        {
            alert?.Dismiss();
            alert = null;

            finger?.Cancel();
            finger = null;
        }

        private void InitFingerDialog()
        {
            // The dialog opens only when none is already showing (including the exit
            // confirmation), no scan was canceled since the last pause, the mode wants it, and the
            // sensor reports Ready.
            if (alert == null && !fingerWasCanceled && needFinger && FingerprintUtils.GetSensorState(this) == FingerprintUtils.SensorState.Ready)
            {
                var crypto = FingerprintUtils.GetCryptoObject();

                // With no crypto object there is no prompt, and code entry stays the only way in.
                if (crypto == null)
                {
                    return;
                }
                
                var view = LayoutInflater.Inflate(Resource.Layout.fingerprint_dialog, null);
                // The dialog is not cancelable, so it closes only through its two buttons, an
                // authentication error or a pause.
                alert = new Android.App.AlertDialog.Builder(this).SetCancelable(false).SetView(view).Show();
                alert.DismissEvent += Alert_DismissEvent;

                // The cancel text only closes the prompt for this visit. The manual text closes it
                // and then starts the exit flow.
                view.FindViewById<TextView>(Resource.Id.fingerprint_cancel).Click += AppLockActivity_Click1;
                view.FindViewById<TextView>(Resource.Id.fingerprint_manual).Click += AppLockActivity_Click;
                finger = new FingerprintHelper(this, crypto);
            }
        }

        private void AppLockActivity_Click1(object sender, EventArgs e)
        {
            needFinger = false;
            fingerWasCanceled = true;
            DismissFinger();
        }

        /// <summary>
        /// After closing the prompt, this asks to exit: a confirmation when an exit action exists,
        /// otherwise the screen finishes.
        /// </summary>
        private void AppLockActivity_Click(object sender, EventArgs e)
        {
            needFinger = false;
            DismissFinger();
            InvokeExitAction();
        }

        private void Alert_DismissEvent(object sender, EventArgs e) => alert = null;

        /// <summary>
        /// A seventh digit is ignored. Otherwise the dot for the new digit is coloured; for
        /// example, the third digit fills child 2.
        /// </summary>
        private void PrintOne(Digit digit)
        {
            if (tmpCode.Count == 6)
            {
                return;
            }

            tmpCode.Add(digit);
            (container.GetChildAt(tmpCode.Count - 1) as ImageView).SetImageResource(Resource.Drawable.circle_shape_color);

            CheckCode();
        }

        /// <summary>
        /// Acts only when six digits are in. OldRequest, NewRequest and RepeatNewRequest form the
        /// change-code chain; any other mode compares with the stored code and unlocks.
        /// </summary>
        private void CheckCode()
        {
            if (tmpCode.Count == 6)
            {
                switch (mode)
                {
                    case AppLockActivityMode.OldRequest:
                        if (tmpCode.SequenceEqual(ChatApplication.CodeLock))
                        {
                            mode = AppLockActivityMode.NewRequest;
                            InitMode();
                        }
                        else
                        {
                            ShowError("Неверный код");
                        }
                        break;

                    // The first new code is kept in tmpCodeSaved, and the screen asks for it
                    // again.
                    case AppLockActivityMode.NewRequest:
                        mode = AppLockActivityMode.RepeatNewRequest;
                        tmpCodeSaved.Clear();
                        tmpCodeSaved.AddRange(tmpCode);
                        InitMode();
                        break;

                    case AppLockActivityMode.RepeatNewRequest:
                        if (tmpCode.SequenceEqual(tmpCodeSaved))
                        {
                            // The code is stored both as the code array and, Base64-encoded from
                            // its byte values, through FingerprintUtils.Encode.
                            ChatApplication.CodeLock = tmpCode.ToArray();
                            FingerprintUtils.Encode(Convert.ToBase64String(tmpCode.Cast<byte>().ToArray()));

                            if (FingerprintUtils.GetSensorState(this) == FingerprintUtils.SensorState.Ready)
                            {
                                tmpCode.Clear();
                            }

                            Toast.MakeText(this, "Код установлен", ToastLength.Short).Show();
                            Finish();
                        }
                        else
                        {
                            // Mode is set back before ShowError because ShowError ends with
                            // InitMode, which then shows the new-code prompt and starts over.
                            mode = AppLockActivityMode.NewRequest;
                            ShowError("Введенные коды не совпадают");
                        }
                        break;

                    default:
                        if (tmpCode.SequenceEqual(ChatApplication.CodeLock))
                        {
                            InvokeUnlockAction();
                        }
                        else
                        {
                            ShowError("Неверный код");
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Shows the lock when one is already pending, when force is set, or when a code is stored
        /// and MustPerformAppLock agrees; otherwise afterUnlock runs at once with the caller.
        /// Because callbacks travel through the static slots, a second call before the lock screen
        /// reads them replaces the first call's callbacks.
        /// </summary>
        public static void ExecuteAsAppLock(Activity parent, Action<Activity> afterUnlock, Action<Activity> exit = null, bool force = false)
        {
            if (inAppLock || force || (ChatApplication.CodeLock.Length != 0 && ChatApplication.MustPerformAppLock()))
            {
                inAppLock = true;
                tmp_OnUnlockAction = afterUnlock;
                tmp_OnExitAction = exit;
                parent.StartActivityForResult(new Intent(parent, typeof(AppLockActivity)), 0);
            }
            else
            {
                afterUnlock?.Invoke(parent);
            }
        }

        /// <summary>
        /// Digits entered so far, at most six. tmpCodeSaved holds the first entry of a new code
        /// while it is repeated.
        /// </summary>
        private readonly List<Digit> tmpCode = new List<Digit>(6);
        
        private readonly List<Digit> tmpCodeSaved = new List<Digit>(6);

        /// <summary>
        /// Buzzes, paints every dot in the error style and shows the message. InitMode then clears
        /// the entry and rebuilds the dots for whatever mode is current.
        /// </summary>
        private void ShowError(string text)
        {
            Vibrate();

            for (int i = 0; i < container.ChildCount; i++)
            {
                (container.GetChildAt(i) as ImageView).SetImageResource(Resource.Drawable.circle_shape_error);
            }

            Toast.MakeText(this, text, ToastLength.Short).Show();
            InitMode();
        }

        /// <summary>
        /// The 250 ms default is used for errors. Any exception from the vibrator is swallowed and
        /// does not reach the caller.
        /// </summary>
        private void Vibrate(int time = 250)
        {
            try
            {
                Vibrator vibrator = Vibrator.FromContext(this);
                if (vibrator.HasVibrator)
                {
                    vibrator.Vibrate(time);
                }
            }
            catch { }
        }

        /// <summary>
        /// With an exit action, the user must confirm first, since that action can wipe data as the
        /// base class's does. Without one, the lock screen just closes.
        /// </summary>
        private void InvokeExitAction()
        {
            if (OnExitAction != null)
            {
                // Stored in alert so that InitFingerDialog will not open over it while it is
                // showing.
                alert = new Android.App.AlertDialog.Builder(this).SetCancelable(false)
                    .SetMessage("Вы уверены что хотите выйти из учетной записи?\r\n(ВНИМАНИЕ это удалит все данные!)")
                    .SetPositiveButton("Да", new EventHandler<DialogClickEventArgs>(YesExitHandler))
                    .SetNegativeButton("Нет", new EventHandler<DialogClickEventArgs>(NoExitHandler))
                    .Show();
            }
            else
            {
                Finish();
            }
        }

        /// <summary>
        /// Back closes the screen only when no exit action is set. Otherwise it is ignored and the
        /// keypad must be used; the base handler is never called.
        /// </summary>
        public override void OnBackPressed()
        {
            if (OnExitAction == null)
            {
                Finish();
            }
        }

        /// <summary>
        /// Undoes the last digit. After removal, Count is the index of the vacated dot; going from
        /// 4 digits to 3 resets child 3.
        /// </summary>
        private void DoRemoveOne()
        {
            if (tmpCode.Count > 0)
            {
                tmpCode.RemoveAt(tmpCode.Count - 1);
                (container.GetChildAt(tmpCode.Count) as ImageView).SetImageResource(Resource.Drawable.circle_shape);
            }
        }

        /// <summary>
        /// base.OnResume runs the inherited lock check first, and an uninitialised application is
        /// sent to SplashActivity. The fingerprint dialog is then offered if InitFingerDialog's
        /// conditions hold.
        /// </summary>
        protected override void OnResume()
        {
            base.OnResume();

            if (!ChatApplication.Initialized)
            {
                this.StartActivity(new Intent(this, typeof(SplashActivity)));
                this.Finish();
            }

            InitFingerDialog();
        }
    }
}
