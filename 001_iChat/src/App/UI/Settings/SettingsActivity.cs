/*
 * Builds four settings rows once in OnCreate. Each row carries a title, a subtitle, an action
 * taking the context and, for some rows, a predicate; OnResume shows only the rows whose IsEnabled
 * holds. The lock rows open AppLockActivity with a mode extra, the switch reads and writes
 * ImageAutoLoadEnabled, and sign-out deletes account data only after a confirmation dialog.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.Widget;
using iChat.Activities;

namespace iChat.App.UI.Settings
{
    /// <summary>
    /// Settings from the main menu: the app lock code, image auto-load and sign out.
    /// </summary>
    [Activity(Label = "Настройки", Theme = "@style/MainTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class SettingsActivity : AppLockableActivity
    {
        RecyclerView list;
        List<SettingsModel> items;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.abc_list);
            list = FindViewById<RecyclerView>(Resource.Id.abc_list_recycler_view);
            list.SetLayoutManager(new LinearLayoutManager(this));
            // Just one of the two lock rows passes its predicate: setting a code when CodeLock is
            // empty, changing it otherwise.
            items = new List<SettingsModel>
            {
                new SettingMenuItem("Установить код блокировки", "Код из 6 цифр при входе в приложение", c => StartLock(AppLockActivityMode.NewRequest), c => ChatApplication.CodeLock.Length == 0),
                new SettingMenuItem("Сменить код блокировки", "", c => StartLock(AppLockActivityMode.OldRequest), c => ChatApplication.CodeLock.Length != 0),
                new SettingSwitch("Автозагрузка изображений", "", (c, on) => ChatApplication.ImageAutoLoadEnabled = on, c => ChatApplication.ImageAutoLoadEnabled),
                new SettingMenuItem("Выйти из учетной записи", "Все данные на устройстве будут удалены", c => ConfirmSignOut())
            };
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The lock rows follow whether a code is set, so the list is rebuilt on each return.
            list.SetAdapter(new SettingsAdapter(items.Where(x => x.IsEnabled(this)).ToList()));
        }

        void StartLock(AppLockActivityMode mode)
        {
            var intent = new Intent(this, typeof(AppLockActivity));
            // The mode travels as an int under this key, so the reader has to cast it back to
            // AppLockActivityMode.
            intent.PutExtra("AppLockActivityMode", (int)mode);
            StartActivity(intent);
        }

        void ConfirmSignOut()
        {
            // Only the positive button runs ChatClient_DeleteData; the negative one just closes
            // the dialog.
            new AlertDialog.Builder(this)
                .SetMessage("Вы уверены что хотите выйти из учетной записи?\n(ВНИМАНИЕ это удалит все данные!)")
                .SetPositiveButton("Да", (s, e) => ChatApplication.CurrentApp.ChatClient_DeleteData("Вы вышли из учетной записи"))
                .SetNegativeButton("Нет", (s, e) => { })
                .Show();
        }
    }
}
