extern alias server;
using System.Reflection;
using System.Runtime.Loader;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iChat.Tests
{
    /// <summary>
    /// The chat server replacement on a free port and the app on the stand-in device, each in a fresh folder.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        public AppHost(string serverData = null)
        {
            Root = Directory.CreateTempSubdirectory("ichat").FullName;
            Server = new server::ChatServer.Server { Log = TextWriter.Null };
            Server.Start(0, serverData ?? Path.Combine(Root, "server"));
            Device = StartApp(Path.Combine(Root, "device"), Path.Combine(serverData ?? Path.Combine(Root, "server"), "ca.pem"));
        }

        public string Root { get; }
        public server::ChatServer.Server Server { get; }
        public dynamic Device { get; set; }

        /// <summary>
        /// The app keeps its state in statics, as in its one Android process, so each start loads the app and the
        /// stand-in device into a load context of their own.
        /// </summary>
        public dynamic StartApp(string data, string trust, int port = 0)
        {
            var context = new AppContext();
            var app = context.LoadFromAssemblyName(new AssemblyName("iChat"));
            var device = Activator.CreateInstance(context.LoadFromAssemblyName(new AssemblyName("Android")).GetType("Android.Device"), app, data, new Dictionary<string, string>
            {
                ["server_port"] = (port == 0 ? Server.Port : port).ToString(),
                ["trust"] = trust
            });
            ((dynamic)device).Start();
            return device;
        }

        /// <summary>
        /// Quits the app and starts it again in the same data folder.
        /// </summary>
        public void Restart()
        {
            Device.Quit();
            Device = StartApp(Path.Combine(Root, "device"), Path.Combine(Root, "server", "ca.pem"));
        }

        sealed class AppContext : AssemblyLoadContext
        {
            static readonly string[] Own = { "iChat", "Android", "Phoera.Binding", "SQLite-net" };

            protected override Assembly Load(AssemblyName name)
            {
                return Own.Contains(name.Name) ? LoadFromAssemblyPath(Path.Combine(System.AppContext.BaseDirectory, name.Name + ".dll")) : null;
            }
        }

        public void Expect(string text, int timeoutMillis = 15000)
        {
            Assert.True((bool)Device.WaitFor(text, timeoutMillis), "screen lacks " + text + ":\n" + (string)Device.Screen());
        }

        /// <summary>
        /// Registers through the sign-up screens with the code the server printed, makes the key and lands on the main tabs.
        /// </summary>
        public void SignUp(string email, string name, string password = "secret1")
        {
            Expect("== AuthActivity");
            Device.Tap("#btRegister");
            Expect("== RegisterActivity");
            Device.Type("#etEmail", email);
            Device.Type("#etName", name);
            Device.Type("#etPassword", password);
            Device.Tap("#btRegister");
            Expect("#etCode");
            Device.Type("#etCode", Server.LastCode);
            Device.Tap("#btConfirm");
            MakeKey();
        }

        /// <summary>
        /// Seeds the key generator with touch moves until the key is made, then goes on to the main tabs.
        /// </summary>
        public void MakeKey()
        {
            Expect("== CertificateGeneratorActivity");
            Device.Swipe("#rlTouchArea", 400);
            Expect("Ключи созданы", 60000);
            Device.Tap("#cvNextKeygen");
            Expect("== MainActivity");
        }

        public void Dispose()
        {
            Device.Quit();
            Server.Stop();
        }
    }
}
