/*
 * Two-step screen. Find asks the server for a user by the typed id; on success it remembers the id
 * and shows the found block with the name prefilled. Add then sends that id with the edited name
 * and group, and closes the screen on success. Both steps go through Run, which shows a progress
 * dialog and turns any exception into a network error message.
 */
using System;
using System.Threading.Tasks;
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
    /// Looks a user up by iChat id, then adds them under the given name and group; the server
    /// sends the request and the contact list then shows the contact as waiting.
    /// </summary>
    [Activity(Label = "Добавить контакт", Theme = "@style/MainTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AddContactActivity : AppLockableActivity
    {
        EditText etIChatId;
        EditText etName;
        EditText etGroup;
        TextView tvFoundName;
        TextView tvError;
        View llFound;
        string foundId;
        readonly ProgressDialogHolder dialog = new ProgressDialogHolder("Выполняется запрос, пожалуйста подождите...");

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_add_contact);
            etIChatId = FindViewById<EditText>(Resource.Id.etIChatId);
            etName = FindViewById<EditText>(Resource.Id.etName);
            etGroup = FindViewById<EditText>(Resource.Id.etGroup);
            tvFoundName = FindViewById<TextView>(Resource.Id.tvFoundName);
            tvError = FindViewById<TextView>(Resource.Id.tvError);
            llFound = FindViewById(Resource.Id.llFound);
            FindViewById(Resource.Id.btFind).Click += (s, e) => Find();
            FindViewById(Resource.Id.btAdd).Click += (s, e) => Add();
        }

        void Find()
        {
            var id = etIChatId.Text.Trim();
            // The found block is hidden before each lookup, so a failed search never leaves an old
            // result on screen.
            llFound.Visibility = ViewStates.Gone;
            if (id.Length == 0)
            {
                AuthActivity.ShowError(tvError, "Введите iChat ID");
                return;
            }
            Run(async () =>
            {
                var info = await ChatClient.RequestUserInfoAsync(id);
                if (string.IsNullOrEmpty(info?.IChatId))
                {
                    AuthActivity.ShowError(tvError, string.IsNullOrEmpty(info?.Message) ? "Пользователь не найден" : info.Message);
                    return;
                }
                // Add sends this remembered id, not the text field, so editing the id field after
                // a find does not change whom Add targets.
                foundId = info.IChatId;
                tvFoundName.Text = info.Name;
                etName.Text = info.Name;
                // A group the user already typed is kept; only an empty field gets the default.
                if (etGroup.Text.Length == 0)
                    etGroup.Text = "Общие";
                llFound.Visibility = ViewStates.Visible;
            });
        }

        void Add()
        {
            var name = etName.Text.Trim();
            var group = etGroup.Text.Trim();
            if (name.Length == 0 || group.Length == 0)
            {
                AuthActivity.ShowError(tvError, "Введите имя и группу");
                return;
            }
            Run(async () =>
            {
                var result = await ChatClient.AddUserAsync(foundId, name, group);
                // A null result throws here, and Run shows it as the network error.
                if (result.Success)
                {
                    Toast.MakeText(this, "Запрос на добавление отправлен", ToastLength.Short).Show();
                    Finish();
                }
                else
                    AuthActivity.ShowError(tvError, string.IsNullOrEmpty(result.Message) ? "Не удалось добавить контакт" : result.Message);
            });
        }

        /// <summary>
        /// The request lambdas start from click handlers on the UI thread, so after each await they
        /// resume there and can set view text.
        /// </summary>
        async void Run(Func<Task> request)
        {
            tvError.Visibility = ViewStates.Gone;
            dialog.Show(this);
            try
            {
                await request();
            }
            catch (Exception)
            {
                AuthActivity.ShowError(tvError, "Ошибка сети, повторите попытку позднее");
            }
            finally
            {
                // Disposed in finally, so the dialog closes on success, on a server error and on
                // an exception alike.
                dialog.Dispose();
            }
        }
    }
}
