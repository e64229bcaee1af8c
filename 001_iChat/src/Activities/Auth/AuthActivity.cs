/*
 * Signs a user in. OnCreate wires the sign-in and register buttons, and SignIn checks the two
 * fields, shows the progress dialog and awaits ChatClient.AuthUserAsync. On success it passes the
 * token and the e-mail to the certificate generator screen; otherwise it shows an error line.
 * ShowError and OpenKeyGenerator are internal and static so that RegisterActivity uses the same
 * error display and the same hand-off.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.App;
using Android.Views;
using Android.Widget;
using iChat._UI.Auth;

namespace iChat.Activities.Auth
{
    /// <summary>
    /// Sign-in by e-mail and password; the token from the server goes to key generation, which
    /// binds this device to the account.
    /// </summary>
    [Activity(Label = "Вход", Theme = "@style/MainTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AuthActivity : AppCompatActivity
    {
        EditText etEmail;
        EditText etPassword;
        TextView tvError;
        /// <summary>
        /// One dialog serves every attempt: it is shown before the request and disposed in the
        /// finally block, whether the call succeeds, fails or throws.
        /// </summary>
        readonly ProgressDialogHolder dialog = new ProgressDialogHolder("Выполняется запрос, пожалуйста подождите...");

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_auth);
            etEmail = FindViewById<EditText>(Resource.Id.etEmail);
            etPassword = FindViewById<EditText>(Resource.Id.etPassword);
            tvError = FindViewById<TextView>(Resource.Id.tvError);
            FindViewById(Resource.Id.btSignIn).Click += (s, e) => SignIn();
            FindViewById(Resource.Id.btRegister).Click += (s, e) => StartActivity(new Intent(this, typeof(RegisterActivity)));
        }

        async void SignIn()
        {
            // The e-mail is trimmed but the password is sent as typed, so spaces in a password
            // count. If either is empty, no request is made.
            var email = etEmail.Text.Trim();
            var password = etPassword.Text;
            if (email.Length == 0 || password.Length == 0)
            {
                ShowError(tvError, "Введите e-mail и пароль");
                return;
            }
            // Hides the error left by an earlier attempt before the new request starts.
            tvError.Visibility = ViewStates.Gone;
            dialog.Show(this);
            try
            {
                var result = await ChatClient.AuthUserAsync(email, password);
                // When the server gives no message, a generic wrong-credentials text is shown
                // instead.
                if (result.Success)
                    OpenKeyGenerator(this, result.AuthToken, email);
                else
                    ShowError(tvError, string.IsNullOrEmpty(result.Message) ? "Неверный e-mail или пароль" : result.Message);
            }
            catch (Exception)
            {
                // Any exception from the request, not only a network failure, ends in this same
                // text.
                ShowError(tvError, "Ошибка сети, повторите попытку позднее");
            }
            finally
            {
                dialog.Dispose();
            }
        }

        internal static void ShowError(TextView view, string text)
        {
            view.Text = text;
            view.Visibility = ViewStates.Visible;
        }

        /// <summary>
        /// Sign-in and registration both pass the token and e-mail through these two extra keys, so
        /// renaming a key here changes both paths.
        /// </summary>
        internal static void OpenKeyGenerator(Activity activity, string token, string email)
        {
            var intent = new Intent(activity, typeof(CertificateGeneratorActivity));
            intent.PutExtra("AuthToken", token);
            intent.PutExtra("E-mail", email);
            activity.StartActivity(intent);
        }
    }
}
