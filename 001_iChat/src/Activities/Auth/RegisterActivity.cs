/*
 * Registers a user in two steps on one screen. Register sends the e-mail, name and password; on
 * success it remembers the e-mail and swaps the registration form for the code form. Confirm then
 * sends the remembered e-mail with the code and passes the returned token to key generation. Both
 * steps run through Request, which hides the old error, holds the progress dialog around the call
 * and turns any exception into a network-error line. Error display and the hand-off to key
 * generation come from AuthActivity.
 */
using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;

namespace iChat.Activities.Auth
{
    /// <summary>
    /// Registration: e-mail, name and password, then the code sent to the e-mail; the token
    /// from the confirmation goes to key generation.
    /// </summary>
    [Activity(Label = "Регистрация", Theme = "@style/MainTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class RegisterActivity : AppCompatActivity
    {
        EditText etEmail;
        EditText etName;
        EditText etPassword;
        EditText etCode;
        View llRegister;
        View llConfirm;
        TextView tvError;
        /// <summary>
        /// Set only after a successful registration. Confirm uses this value, not the e-mail field,
        /// so later edits to the field do not change which address is confirmed.
        /// </summary>
        string email;
        readonly ProgressDialogHolder dialog = new ProgressDialogHolder("Выполняется запрос, пожалуйста подождите...");

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_register);
            etEmail = FindViewById<EditText>(Resource.Id.etEmail);
            etName = FindViewById<EditText>(Resource.Id.etName);
            etPassword = FindViewById<EditText>(Resource.Id.etPassword);
            etCode = FindViewById<EditText>(Resource.Id.etCode);
            llRegister = FindViewById(Resource.Id.llRegister);
            llConfirm = FindViewById(Resource.Id.llConfirm);
            tvError = FindViewById<TextView>(Resource.Id.tvError);
            FindViewById(Resource.Id.btRegister).Click += (s, e) => Register();
            FindViewById(Resource.Id.btConfirm).Click += (s, e) => Confirm();
            // The code form starts hidden. Only a successful Register shows it, so the confirm
            // button is reachable only after email has been set.
            llConfirm.Visibility = ViewStates.Gone;
        }

        async void Register()
        {
            var mail = etEmail.Text.Trim();
            var name = etName.Text.Trim();
            var password = etPassword.Text;
            // The e-mail and name are trimmed and the password is not. Any empty field stops here,
            // before a request.
            if (mail.Length == 0 || name.Length == 0 || password.Length == 0)
            {
                AuthActivity.ShowError(tvError, "Заполните все поля");
                return;
            }
            await Request(async () =>
            {
                var result = await ChatClient.RegisterUserAsync(mail, name, password);
                if (!result.Success)
                {
                    AuthActivity.ShowError(tvError, string.IsNullOrEmpty(result.Message) ? "Не удалось зарегистрироваться" : result.Message);
                    return;
                }
                // The e-mail is stored only when the server accepted the registration, before the
                // forms are swapped.
                email = mail;
                llRegister.Visibility = ViewStates.Gone;
                llConfirm.Visibility = ViewStates.Visible;
                Toast.MakeText(this, "Код подтверждения отправлен на " + mail, ToastLength.Long).Show();
            });
        }

        async void Confirm()
        {
            var code = etCode.Text.Trim();
            if (code.Length == 0)
            {
                AuthActivity.ShowError(tvError, "Введите код подтверждения");
                return;
            }
            await Request(async () =>
            {
                var result = await ChatClient.ConfirmEmailAsync(email, code);
                // A successful confirmation goes on exactly like a sign-in, with the token the
                // server returned.
                if (result.Success)
                    AuthActivity.OpenKeyGenerator(this, result.AuthToken, email);
                else
                    AuthActivity.ShowError(tvError, string.IsNullOrEmpty(result.Message) ? "Неверный код" : result.Message);
            });
        }

        /// <summary>
        /// Wraps one server call. The lambda decides what to show for the result, while this method
        /// owns the dialog and the exception path, so an exception inside the lambda, including one
        /// in its UI updates, also ends in the network-error text.
        /// </summary>
        async System.Threading.Tasks.Task Request(Func<System.Threading.Tasks.Task> request)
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
                // Runs after a success, a reported failure or an exception alike.
                dialog.Dispose();
            }
        }
    }
}
