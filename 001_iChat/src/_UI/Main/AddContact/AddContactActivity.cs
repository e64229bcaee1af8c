using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using iChat.Activities;
using iChat.Activities.Auth;

namespace iChat._UI.Main.AddContact
{
    /// <summary>
    /// Adds a contact by its iChat id; the server sends the request and the contact list then
    /// shows the new contact as waiting.
    /// </summary>
    [Activity(Label = "Добавить контакт", Theme = "@style/MainTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AddContactActivity : AppLockableActivity
    {
        const string DefaultGroup = "Общие";

        EditText etIChatId;
        EditText etName;
        TextView tvError;
        readonly ProgressDialogHolder dialog = new ProgressDialogHolder("Выполняется запрос, пожалуйста подождите...");

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_add_contact);
            etIChatId = FindViewById<EditText>(Resource.Id.etIChatId);
            etName = FindViewById<EditText>(Resource.Id.etName);
            tvError = FindViewById<TextView>(Resource.Id.tvError);
            FindViewById(Resource.Id.btAdd).Click += (s, e) => Add();
        }

        async void Add()
        {
            var id = etIChatId.Text.Trim();
            if (id.Length == 0)
            {
                AuthActivity.ShowError(tvError, "Введите iChat ID");
                return;
            }
            tvError.Visibility = ViewStates.Gone;
            dialog.Show(this);
            try
            {
                var result = await ChatClient.AddUserAsync(id, etName.Text.Trim(), DefaultGroup);
                if (result.Success)
                {
                    Toast.MakeText(this, "Запрос на добавление отправлен", ToastLength.Short).Show();
                    Finish();
                }
                else
                    AuthActivity.ShowError(tvError, string.IsNullOrEmpty(result.Message) ? "Пользователь не найден" : result.Message);
            }
            catch (Exception)
            {
                AuthActivity.ShowError(tvError, "Ошибка сети, повторите попытку позднее");
            }
            finally
            {
                dialog.Dispose();
            }
        }
    }
}
