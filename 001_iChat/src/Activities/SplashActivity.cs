using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using iChat.Activities.Auth;

namespace iChat.Activities
{
    /// <summary>
    /// Start screen: loads the app state off the UI thread, then opens sign-in when there is no
    /// account, otherwise the main tabs behind the app lock. A missed-message notification
    /// (chat id as the intent type) also opens that chat, a missed-call one the calls tab.
    /// </summary>
    [Activity(Label = "@string/app_name", MainLauncher = true, Theme = "@style/MainTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class SplashActivity : AppCompatActivity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            var action = Intent.Action;
            var type = Intent.Type;
            new Thread(() =>
            {
                ChatApplication.Initialize();
                RunOnUiThread(() => Proceed(action, type));
            }).Start();
        }

        void Proceed(string action, string type)
        {
            if (ChatApplication.OwnId == 0)
            {
                StartActivity(new Intent(this, typeof(AuthActivity)));
                Finish();
                return;
            }
            AppLockActivity.ExecuteAsAppLock(this, a =>
            {
                var main = new Intent(a, typeof(MainActivity));
                if (action == ChatApplication.MissedCallAction)
                {
                    main.PutExtra(MainActivity.TabExtra, MainActivity.CallsTab);
                    ChatApplication.CurrentApp.ClearMissedCallNotification();
                }
                a.StartActivity(main);
                if (action == ChatApplication.MissedMessageAction && long.TryParse(type, out var chatId) && ChatApplication.IsInContactList(chatId))
                {
                    var chat = new Intent(a, typeof(ChatActivity));
                    chat.SetType(type);
                    a.StartActivity(chat);
                }
                Finish();
            }, a => ChatApplication.CurrentApp.ChatClient_DeleteData("Вы вышли из учетной записи"));
        }
    }
}
