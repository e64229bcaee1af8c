/*
 * Builds the device's RSA key and self-signed certificate from touch input, then registers the
 * device. Moving a finger over the touch area produces bytes that fill GenBuffer. The first touch
 * starts CreateKeyPair on a worker thread, which waits on locker until enough bytes exist and then
 * seeds its generator with them. The Next button clears old local data, awaits the pair, installs
 * it as the connection certificate and key, and authenticates with the token and e-mail from the
 * launching intent. OnDestroy cancels and wakes the worker so it does not stay blocked.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using System.Linq;

using Android.App;
using Android.Content.PM;
using Android.Support.V7.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Support.Design.Widget;
using Android.Support.V7.Widget;

using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Asn1.Pkcs;

using Android.Content;

namespace iChat._UI.Auth
{
    [Activity(Label = "SertificateGeneratorActivity", ScreenOrientation = ScreenOrientation.Portrait)]
    public class CertificateGeneratorActivity : AppCompatActivity, View.IOnTouchListener
    {
        private CoordinatorLayout rootView;
        private Android.Support.V7.Widget.Toolbar toolbar;
        private LinearLayout llKeygenInfo;
        private LinearLayout llKeygenSuccess;
        private RelativeLayout touchArea;
        private ProgressBar progressBar;
        private TextView tvProgress;
        private TextView tvKey;
        private TextView tvError;
        private CardView btNext;

        /// <summary>
        /// Target length of the hex text in tvKey, in characters. Each generated byte adds two, so
        /// 512 bytes fill it.
        /// </summary>
        private int maxValue = 1024;
        /// <summary>
        /// Seed bytes for the key generator, written from OnTouch and read once locker is set.
        /// </summary>
        private byte[] GenBuffer = new byte[256];
        private CancellationTokenSource cancelSource = new CancellationTokenSource();
        /// <summary>
        /// Starts unset. The key task blocks on it until touch input reaches index 255 or the
        /// activity is destroyed.
        /// </summary>
        private ManualResetEventSlim locker = new ManualResetEventSlim(false);
        private ProgressDialogHolder dialog = new ProgressDialogHolder("Выполняется запрос, пожалуйста подождите...");
        private string token;
        private string email;
        private int progress = 0;
        /// <summary>
        /// The last scaled touch value, mixed into the next byte.
        /// </summary>
        private byte prev = 0;
        /// <summary>
        /// Screen width, measured on the first touch. Zero also means the key task has not been
        /// started yet.
        /// </summary>
        private float screenSize;
        private Task<KeyCertPairData> certTask;

        /// <summary>
        /// Генерация сертификата
        /// </summary>
        /// <returns>Сертификат</returns>
        /// <param name="kp">Пара ключей шифрования</param>
        public static Org.BouncyCastle.X509.X509Certificate CreateCert(AsymmetricCipherKeyPair kp, DateTime startTime, DateTime endTime, SecureRandom rndd = null)
        {
            // Builds a self-signed SHA-256/RSA certificate: subject and issuer share one name, and
            // Generate signs with the pair's own private key.
            SecureRandom rnd = rndd ?? new SecureRandom();

            X509V3CertificateGenerator cert = new X509V3CertificateGenerator();
            X509Name dnName = new X509Name("CN=myChat");
            // The serial is a random 120-bit probable prime and is reused in the authority key
            // identifier.
            BigInteger serialNumber = BigInteger.ProbablePrime(120, rnd);
            cert.SetSerialNumber(serialNumber);
            cert.SetSubjectDN(dnName);
            cert.SetIssuerDN(dnName);
            cert.SetNotAfter(endTime);
            cert.SetNotBefore(startTime);
            cert.SetSignatureAlgorithm("SHA256WithRSA");
            cert.SetPublicKey(kp.Public);
            // The authority key identifier is built from this certificate's own public key, name
            // and serial. Both extensions are marked non-critical, and any extended key usage is
            // allowed.
            cert.AddExtension(X509Extensions.AuthorityKeyIdentifier.Id, false,
                new Org.BouncyCastle.Asn1.X509.AuthorityKeyIdentifier(
                              Org.BouncyCastle.X509.SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(kp.Public),
                                                        new Org.BouncyCastle.Asn1.X509.GeneralNames(new GeneralName(dnName)),
                              serialNumber));

            cert.AddExtension(X509Extensions.ExtendedKeyUsage.Id, false, new Org.BouncyCastle.Asn1.X509.ExtendedKeyUsage(new KeyPurposeID[] { KeyPurposeID.AnyExtendedKeyUsage }));
            return cert.Generate(kp.Private);
        }

        /// <summary>
        /// Runs on a worker thread. It waits on ev first, so the seed is applied only after the
        /// touch input has filled source. OnDestroy also ends the wait, and a cancelled token then
        /// makes it return null without generating.
        /// </summary>
        public static KeyCertPairData CreateKeyPair(int strength, byte[] source, ManualResetEventSlim ev, CancellationToken cancellation)
        {
            RsaKeyPairGenerator keyPairGenerator = new RsaKeyPairGenerator();
            SecureRandom secureRandom = new SecureRandom();
            ev.Wait();
            secureRandom.SetSeed(source);

            if (cancellation.IsCancellationRequested)
            {
                return null;
            }

            keyPairGenerator.Init(new KeyGenerationParameters(secureRandom, strength));
            var pair = keyPairGenerator.GenerateKeyPair();
            // Returns the private key as encoded PKCS#8 PrivateKeyInfo and the certificate in its
            // encoded form.
            var privateKeyInfo = PrivateKeyInfoFactory.CreatePrivateKeyInfo(pair.Private);
            var prKey = privateKeyInfo.GetEncoded();
            // Validity is backdated one month and lasts until five years from now.
            var cert = CreateCert(pair, DateTime.Now.AddMonths(-1), DateTime.Now.AddYears(5), secureRandom);
            var pbKey = cert.GetEncoded();

            return new KeyCertPairData { Cert = pbKey, Key = prKey };
        }

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            // Both values come from the launching intent and are used only for AuthDeviceAsync.
            token = this.Intent.GetStringExtra("AuthToken");
            email = this.Intent.GetStringExtra("E-mail");
            SetContentView(Resource.Layout.activity_generator);
            InitToolbar();
            InitViews();
        }

        private void InitViews()
        {
            rootView = FindViewById<CoordinatorLayout>(Resource.Id.rlGeneratorRootView);
            llKeygenInfo = FindViewById<LinearLayout>(Resource.Id.llKeygenInfo);
            llKeygenSuccess = FindViewById<LinearLayout>(Resource.Id.llKeygenSuccess);
            touchArea = FindViewById<RelativeLayout>(Resource.Id.rlTouchArea);
            progressBar = FindViewById<ProgressBar>(Resource.Id.pbProgress);
            tvProgress = FindViewById<TextView>(Resource.Id.tvKeygenProgress);
            tvKey = FindViewById<TextView>(Resource.Id.tvKeygenKey);
            tvError = FindViewById<TextView>(Resource.Id.tvKeygenError);
            btNext = FindViewById<CardView>(Resource.Id.cvNextKeygen);

            touchArea.SetOnTouchListener(this);
            progressBar.Max = maxValue;
            progressBar.Progress = progress;
            tvKey.Text = "";
            btNext.Click += BtNext_Click;
        }

        async void BtNext_Click(object sender, EventArgs e)
        {
            tvError.Visibility = ViewStates.Gone;

            // Before the first touch no key task exists, so the button does nothing.
            if (certTask == null)
            {
                return;
            }

            try
            {
                dialog.Show(this);

                // justClear is raised only while the old data is deleted on a worker thread.
                ChatApplication.justClear = true;
                await Task.Run(() => ChatApplication.CurrentApp.ChatClient_DeleteData(null));
                ChatApplication.justClear = false;

                // The pair may still be generating, and the progress dialog stays up until it is
                // ready. A null result means the task was cancelled.
                var certKey = await certTask;

                if (certKey == null)
                {
                    return;
                }

                ChatApplication.ConnectionCertificate = certKey.Cert;
                ChatApplication.ConnectionKey = certKey.Key;
                // Rebuilt after the new certificate and key are stored, so later connections use
                // them.
                iChat.Specifics.SslWrapper.RecreateFactory();

                var user = await ChatClient.AuthDeviceAsync(token, email);

                // A null user is reported as an expired session, while the new certificate and key
                // remain stored.
                if (user == null)
                {
                    tvError.Visibility = ViewStates.Visible;
                    tvError.Text = "Время сессии истекло, авторизуйтесь еще раз";
                    dialog.Dispose();
                    return;
                }

                ChatApplication.CurrentApp.ChatClient_OnUserInfo(user);
                Intent intent = new Intent(Android.App.Application.Context, typeof(iChat.Activities.MainActivity));
                // ClearTask together with NewTask removes this screen and earlier ones from the
                // back stack.
                intent.AddFlags(ActivityFlags.ClearTask | ActivityFlags.NewTask);
                StartActivity(intent);
            }
            catch (Exception ex)
            {
                // Any exception empties the stored certificate and key, rebuilds the factory and
                // shows a network error. The finally block still disposes the dialog.
                ChatApplication.ConnectionCertificate = new byte[0];
                ChatApplication.ConnectionKey = new byte[0];
                iChat.Specifics.SslWrapper.RecreateFactory();

                tvError.Visibility = ViewStates.Visible;
                tvError.Text = "Ошибка сети, повторите попытку позднее";
                dialog.Dispose();
                return;
            }
            finally
            {
                dialog.Dispose();
            }
        }

        private void InitToolbar()
        {
            toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            SetSupportActionBar(toolbar);
            SupportActionBar.Title = "Генерация ключей";
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetDisplayShowHomeEnabled(true);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            // The toolbar's up arrow behaves like Back.
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            // Cancel comes before Set because the worker checks the token right after its wait, so
            // the token must already be cancelled when the worker wakes.
            cancelSource.Cancel();
            locker.Set();
        }

        #region Действия, свзяанные с точкой касания

        public bool OnTouch(View v, MotionEvent e)
        {
            switch (e.Action)
            {
                case MotionEventActions.Down:
                    {
                        // Until input is complete, a touch hides the instructions and shows the
                        // hex text.
                        if (progress != maxValue)
                        {
                            llKeygenInfo.Visibility = ViewStates.Invisible;
                            tvKey.Visibility = ViewStates.Visible;

                            // On the first touch only, the width is measured and the 2048-bit key
                            // task is started with GenBuffer, locker and the cancel token.
                            if (Math.Abs(screenSize) < float.Epsilon)
                            {                 
                                Android.Graphics.Point dimempoint = new Android.Graphics.Point();
                                this.WindowManager.DefaultDisplay.GetSize(dimempoint);
                                screenSize = dimempoint.X;

                                certTask = Task.Run(() => CreateKeyPair(2048, GenBuffer, locker, cancelSource.Token));
                            }
                        }
                    }
                    return true;

                case MotionEventActions.Up:
                    // Lifting the finger shows the instructions again until input is complete.
                    if (progress != maxValue)
                    {
                        llKeygenInfo.Visibility = ViewStates.Visible;
                        tvKey.Visibility = ViewStates.Invisible;
                    }
                    return true;

                case MotionEventActions.Move:
                    {
                        if (progress < maxValue)
                        {
                            // Each move event yields four bytes, from x, x+1, x+2 and x+3.
                            for (int i = 0; i < 4; i++)
                            {
                                var x = e.GetX() + i;
                                // The position is scaled to the screen width: x = 540 on a
                                // 1080-pixel screen gives 128.
                                byte a = (byte)((x / screenSize) * 256);
                                var previous = prev;
                                prev = a;
                                // Mixed with the previous value shifted by progress and truncated
                                // to a byte: previous 0x81 at progress 2 gives 0x204, which
                                // truncates to 0x04.
                                a = (byte)(a ^ (previous << progress));

                                // progress rises by two per byte, so writes land at 0, 2, …, 254.
                                // At 256 nothing is written and locker is released.
                                if (progress < 256)
                                {
                                    GenBuffer[progress] = a;
                                }

                                if (progress >= 255)
                                {
                                    locker.Set();
                                }

                                tvKey.Text += BitConverter.ToString(new byte[] { (byte)a });
                                // Progress is the hex text length capped at 1024. Each move event
                                // adds 8 characters, so 128 events complete it.
                                progress = Math.Min(maxValue, tvKey.Text.Length);
                            }
                        }

                        progressBar.Progress = progress;
                        // The percentage is progress over 1024; for example, progress 512 shows
                        // 50%.
                        tvProgress.Text = ((int)(((float)progress / (float)maxValue) * 100)).ToString() + "%";
                        // At completion the success panel shows and the touch listener is removed,
                        // so no further input changes the buffer.
                        if (progress == maxValue)
                        {
                            tvKey.Visibility = ViewStates.Invisible;
                            llKeygenSuccess.Visibility = ViewStates.Visible;
                            touchArea.SetOnTouchListener(null);
                        }
                    }
                    return true;
            }

            return false;
        }
        #endregion
    }
}
