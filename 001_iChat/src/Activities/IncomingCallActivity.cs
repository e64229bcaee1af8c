using System;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using iChat.ViewModels;

namespace iChat.Activities
{
    /// <summary>
    /// Incoming call screen, started with the ChatId extra for a contact or Number for an
    /// outside number. Accept opens CallActivity, decline cancels the call at the server.
    /// </summary>
    [Activity(Label = "Входящий вызов", Theme = "@style/MainTheme.Call", LaunchMode = LaunchMode.SingleTop, ScreenOrientation = ScreenOrientation.Portrait)]
    public class IncomingCallActivity : AppCompatActivity
    {
        public static IncomingCallActivity Current { get; private set; }

        /// <summary>
        /// Run by CallActivity when it takes over an accepted incoming call.
        /// </summary>
        public static Action OnCallAccepted;

        long chatId;
        string number;
        TextView tvName;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_incoming_call);
            Window.AddFlags(WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.TurnScreenOn | WindowManagerFlags.KeepScreenOn);
            tvName = FindViewById<TextView>(Resource.Id.tvName);
            FindViewById(Resource.Id.btAccept).Click += (s, e) => Accept();
            FindViewById(Resource.Id.btDecline).Click += (s, e) => Decline();
            Current = this;
            Read(Intent);
            // A notification tapped after the call was cancelled finds no channel.
            if (SipConnection.CurrentChannel == null)
                Finish();
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            Read(intent);
        }

        void Read(Intent intent)
        {
            chatId = intent.GetLongExtra("ChatId", 0);
            number = intent.GetStringExtra("Number");
            tvName.Text = chatId != 0 ? ChatApplication.GetContactName(chatId) : number;
        }

        void Accept()
        {
            // Registering now lets the far end ring this device once the call is confirmed.
            var connection = SipConnection.Connection;
            if (chatId != 0)
                CallActivity.AcceptCall(this, chatId);
            else
                CallActivity.AcceptCall(this, number);
            // The ringing screen closes once the call screen has taken the call.
            OnCallAccepted = () =>
            {
                OnCallAccepted = null;
                Finish();
            };
        }

        void Decline()
        {
            var channel = SipConnection.CurrentChannel;
            SipConnection.CurrentChannel = null;
            if (channel != null)
                new Thread(() => ChatApplication.Connection?.QueueMessage(new Message { CancelCall = new CancelCall { Channel = channel } })).Start();
            ChatApplication.AddCallEntry(chatId, CallType.Missed, DateTime.UtcNow, chatId == 0 ? number : "");
            Finish();
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (Current == this)
                Current = null;
            StopService(new Intent(this, typeof(IncomingCallService)));
        }
    }
}
