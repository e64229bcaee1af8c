extern alias server;
using Android;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace iChat.Tests
{
    /// <summary>
    /// The chat server replacement on a free port and the app on the stand-in device, each in a fresh folder.
    /// </summary>
    public sealed class AppHost : IDisposable
    {
        public AppHost()
        {
            Root = Directory.CreateTempSubdirectory("ichat").FullName;
            Server = new server::ChatServer.Server { Log = TextWriter.Null };
            Server.Start(0, Path.Combine(Root, "server"));
            Device = new Device(typeof(ChatApplication).Assembly, Path.Combine(Root, "device"), new Dictionary<string, string>
            {
                ["server_port"] = Server.Port.ToString(),
                ["trust"] = Path.Combine(Root, "server", "ca.pem")
            });
            Device.Start();
        }

        public string Root { get; }
        public server::ChatServer.Server Server { get; }
        public Device Device { get; }

        public void Expect(string text, int timeoutMillis = 15000)
        {
            Assert.True(Device.WaitFor(text, timeoutMillis), "screen lacks " + text + ":\n" + Device.Screen());
        }

        public void Dispose()
        {
            Device.Quit();
            Server.Stop();
        }
    }
}
