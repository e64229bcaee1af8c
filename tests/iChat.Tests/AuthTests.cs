/*
 * Tests of sign-up, sign-in and certificate checks, each on a fresh AppHost. The extern alias
 * server reaches the chat server assembly, so a test can start a second server in its own folder
 * and point the device at it through StartApp's trust and port arguments. A second device is
 * another StartApp call with a new data folder against the same server, while reusing the device
 * folder keeps the account.
 */
extern alias server;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace iChat.Tests
{
    [Collection("app")]
    public class AuthTests
    {
        [Fact]
        public void RegisteredUserLandsOnMainTabsAgainAfterRestart()
        {
            using (var host = new AppHost())
            {
                host.SignUp("anna@example.com", "Анна");
                host.Expect("\"Анна\"");
                host.Restart();
                host.Expect("== MainActivity");
                host.Expect("\"Анна\"");
            }
        }

        [Fact]
        public void RegistrationRefusesEmptyFieldsAndAWrongCode()
        {
            using (var host = new AppHost())
            {
                host.Expect("== AuthActivity");
                // The first tap opens the registration screen, as in SignUp, and the second
                // submits it with every field empty.
                host.Device.Tap("#btRegister");
                host.Device.Tap("#btRegister");
                host.Expect("Заполните все поля");
                host.Device.Type("#etEmail", "vera@example.com");
                host.Device.Type("#etName", "Вера");
                host.Device.Type("#etPassword", "secret1");
                host.Device.Tap("#btRegister");
                host.Expect("#etCode");
                // Picks a code that cannot match: if the server's last code is 000000 the test
                // types 111111, otherwise it types 000000.
                host.Device.Type("#etCode", host.Server.LastCode == "000000" ? "111111" : "000000");
                host.Device.Tap("#btConfirm");
                host.Expect("Неверный код подтверждения");
                host.Expect("== RegisterActivity");
            }
        }

        [Fact]
        public void SignInOnASecondDeviceRefusesAWrongPassword()
        {
            using (var host = new AppHost())
            {
                host.SignUp("boris@example.com", "Борис");
                host.Device.Quit();
                // The folder "second" holds no account, so the app starts on AuthActivity although
                // it uses the same server and trust file.
                host.Device = host.StartApp(Path.Combine(host.Root, "second"), Path.Combine(host.Root, "server", "ca.pem"));
                host.Expect("== AuthActivity");
                host.Device.Type("#etEmail", "boris@example.com");
                host.Device.Type("#etPassword", "wrong");
                host.Device.Tap("#btSignIn");
                host.Expect("Неверный пароль");
                host.Device.Type("#etPassword", "secret1");
                host.Device.Tap("#btSignIn");
                // Signing in on a new device goes through key generation again before the main
                // tabs show the name.
                host.MakeKey();
                host.Expect("\"Борис\"");
            }
        }

        [Fact]
        public void ACertificateIssuedForAnotherHostIsRefused()
        {
            // The server presents a certificate the device trusts, but issued for another host name.
            var data = Directory.CreateTempSubdirectory("ichat").FullName;
            using (var key = RSA.Create(2048))
            {
                // Self-signed, marked as a certificate authority and valid from yesterday to
                // tomorrow, so its dates and authority flag are not what keeps the device from
                // accepting the name other.example.
                var request = new CertificateRequest("CN=other.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
                using (var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1)))
                    File.WriteAllText(Path.Combine(data, "ca.pem"), cert.ExportCertificatePem());
                // AppHost(data) starts the server in this folder and gives the device data/ca.pem
                // as its trust file.
                File.WriteAllText(Path.Combine(data, "key.pem"), key.ExportPkcs8PrivateKeyPem());
            }
            using (var host = new AppHost(data))
            {
                host.Expect("== AuthActivity");
                host.Device.Type("#etEmail", "anna@example.com");
                host.Device.Type("#etPassword", "secret1");
                host.Device.Tap("#btSignIn");
                host.Expect("Ошибка сети");
            }
        }

        [Fact]
        public void AServerThatDoesNotKnowTheDeviceWipesTheAccount()
        {
            using (var host = new AppHost())
            {
                host.SignUp("gleb@example.com", "Глеб");
                // The device restarts on its own data folder against a fresh server in
                // host.Root/fresh that never saw this account; fresh.Port is passed because
                // StartApp would otherwise use host.Server's port.
                host.Device.Quit();
                var fresh = new server::ChatServer.Server { Log = TextWriter.Null };
                fresh.Start(0, Path.Combine(host.Root, "fresh"));
                try
                {
                    host.Device = host.StartApp(Path.Combine(host.Root, "device"), Path.Combine(host.Root, "fresh", "ca.pem"), fresh.Port);
                    host.Expect("== AuthActivity");
                    // A second start on the same folder stays on AuthActivity, so the loss of the
                    // account is kept and not only shown once.
                    host.Device.Quit();
                    host.Device = host.StartApp(Path.Combine(host.Root, "device"), Path.Combine(host.Root, "fresh", "ca.pem"), fresh.Port);
                    host.Expect("== AuthActivity");
                }
                finally
                {
                    // Stops the fresh server even when an Expect fails; host.Dispose then quits
                    // the device and stops the first server.
                    fresh.Stop();
                }
            }
        }
    }
}
