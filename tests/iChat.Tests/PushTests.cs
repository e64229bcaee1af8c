/*
 * Tests what the app does when a push reaches it while its connection is closed, and also
 * reconnecting after a connectivity change, the periodic fetch job and the update notification.
 * The Users class fixture is built once for the whole class: Анна in this process and Борис in a
 * launcher with their chat open, plus every line the server prints collected in Pushes. Away backs
 * Анна out to no window, waits until the server sees her offline and clears Pushes. PushFor then
 * waits for the push the server prints for her token and returns its data, which Push hands to the
 * device as if it had been delivered. The periodic job test moves Борис away, so it returns him to
 * the chat with Анна at its end.
 */
using System.Text.RegularExpressions;

namespace iChat.Tests
{
    [Collection("app")]
    public class PushTests : IClassFixture<PushTests.Users>
    {
        /// <summary>
        /// Анна in this process, Борис in a launcher process with Анна added and their chat open.
        /// </summary>
        public sealed class Users : IDisposable
        {
            public readonly AppHost Host = new AppHost();
            public readonly LauncherProcess B;
            public readonly List<string> Pushes = new List<string>();

            public Users()
            {
                // The handler is attached before SignUp so no printed line is missed. The list is
                // locked everywhere it is read or cleared.
                Host.Server.Printed += line =>
                {
                    lock (Pushes)
                        Pushes.Add(line);
                };
                Host.SignUp("anna@example.com", "Анна");
                var id = Regex.Match((string)Host.Device.Screen(), @"iChat ID: (\d+)").Groups[1].Value;
                B = new LauncherProcess(Host, "b").SignUp(Host, "boris@example.com", "Борис");
                // Борис finds Анна by her id and adds her, then opens their chat. The fixture is
                // ready once the message field shows.
                foreach (var command in new[] { "tap \"КОНТАКТЫ\"", "tap #fab", "type #etIChatId " + id, "tap #btFind" })
                    B.Send(command);
                B.Expect("#btAdd");
                B.Send("tap #btAdd");
                B.Expect("\"Анна\"");
                B.Send("tap \"Анна\"");
                B.Expect("#etMessage");
            }

            public void Dispose()
            {
                // Борис's process is stopped first, while Host and its server are still running.
                B.Dispose();
                Host.Dispose();
            }
        }

        readonly Users users;
        readonly AppHost host;

        public PushTests(Users users)
        {
            this.users = users;
            host = users.Host;
        }

        // Leaves Анна's app in the background, which closes its connection.
        void Away()
        {
            // Presses Back up to 5 times until the screen shows no window.
            for (int i = 0; i < 5 && !((string)host.Device.Screen()).Contains("(нет окна)"); i++)
                host.Device.Back();
            host.Expect("== (нет окна)");
            Online(false);
            lock (users.Pushes)
                users.Pushes.Clear();
        }

        void Online(bool online)
        {
            var until = DateTime.UtcNow.AddSeconds(15);
            while (host.Server.IsOnline("anna@example.com") != online)
            {
                Assert.True(DateTime.UtcNow < until, online ? "no connection" : "the connection stays");
                Thread.Sleep(100);
            }
        }

        // The body of the push the server printed for Анна's device token.
        string PushFor(string body)
        {
            // The token comes from the device's firebase_token file. A line matches only if it
            // starts with "push 1 ", the token and "Data={" followed by the body's fields in
            // exactly this order. On a match the whole list is cleared and the JSON after "Data="
            // is returned. For example, "push 1 T Data={\"MsgType\":0}" gives "{\"MsgType\":0}".
            var token = File.ReadAllText(Path.Combine(host.Root, "device", "firebase_token"));
            var until = DateTime.UtcNow.AddSeconds(15);
            while (true)
            {
                lock (users.Pushes)
                {
                    var line = users.Pushes.FirstOrDefault(l => l.StartsWith("push 1 " + token + " Data={" + body));
                    if (line != null)
                    {
                        users.Pushes.Clear();
                        return line.Substring(line.IndexOf("Data=") + 5);
                    }
                }
                Assert.True(DateTime.UtcNow < until, "no push " + body);
                Thread.Sleep(100);
            }
        }

        void Push(string data)
        {
            host.Device.Push(new Dictionary<string, string> { ["Data"] = data });
        }

        [Fact]
        public void NewMessagePushWithTheConnectionClosedNotifiesAndOpensTheChat()
        {
            Away();
            users.B.Send("type #etMessage Пока тебя не было");
            users.B.Send("tap #btSend");
            Push(PushFor("\"MsgType\":0,\"IsMissedCall\":false,\"ChatId\":2"));
            host.Expect("[notification 1] myChat: Новое сообщение");
            // Борис's message shows as delivered once the pushed data has made Анна's app fetch
            // it.
            users.B.Expect("[chat_delivered]");
            host.Device.TapNotification("1");
            host.Expect("== ChatActivity");
            host.Expect("Пока тебя не было");
            // Tapping the notification opens the chat and also removes that notification.
            Assert.DoesNotContain("[notification 1]", (string)host.Device.Screen());
        }

        [Fact]
        public void MissedCallPushAddsTheCallAndItsNotificationOpensTheCallsTab()
        {
            Away();
            // The call is cancelled at once, so the server sends a missed-call push instead of
            // ringing.
            host.Server.Cancel(host.Server.Call("boris@example.com", "anna@example.com"));
            Push(PushFor("\"MsgType\":0,\"IsMissedCall\":true,\"ChatId\":2"));
            host.Expect("[notification 2] myChat: Пропущенный звонок");
            host.Device.TapNotification("2");
            host.Expect("== MainActivity");
            host.Expect("#tv_call_list_status \"Пропущенный");
        }

        [Fact]
        public void ConnectivityChangeConnectsAgainSoMessagesArriveLive()
        {
            Away();
            // The Intent type is loaded by reflection from the device's assembly and passed as
            // dynamic, because these tests do not reference it at compile time.
            host.Device.SendBroadcast((dynamic)Activator.CreateInstance(((object)host.Device).GetType().Assembly.GetType("Android.Content.Intent"), "android.net.conn.CONNECTIVITY_CHANGE"));
            Online(true);
            users.B.Send("type #etMessage Снова в сети");
            users.B.Send("tap #btSend");
            host.Expect("[notification 1] myChat: Новое сообщение");
            // The message arrived over the reopened connection: the notification shows, yet the
            // server printed no push.
            lock (users.Pushes)
                Assert.DoesNotContain(users.Pushes, l => l.StartsWith("push 1 "));
            host.Device.TapNotification("1");
            host.Expect("Снова в сети");
        }

        [Fact]
        public void ThePeriodicJobFetchesMessagesRightAfterRegistration()
        {
            using (var gleb = new LauncherProcess(host, "gleb").SignUp(host, "gleb@example.com", "Глеб"))
            {
                // Глеб's id is read from his launcher output. He is then sent home, and the test
                // waits until his connection closes before the message is sent.
                var id = Regex.Match(gleb.Output, @"iChat ID: (\d+)").Groups[1].Value;
                Assert.True(SpinWait.SpinUntil(() => host.Server.IsOnline("gleb@example.com"), 15000), "no connection");
                Thread.Sleep(500);
                gleb.Send("home");
                Assert.True(SpinWait.SpinUntil(() => !host.Server.IsOnline("gleb@example.com"), 15000), "the connection stays");
                users.B.Send("back");
                ChatTests.Add(users.B, id);
                users.B.Send("tap \"Глеб\"");
                users.B.Send("type #etMessage Глеб, привет");
                users.B.Send("tap #btSend");
                users.B.Expect("[chat_sended]");
                // With Глеб offline, only the "job" command can fetch the message. Борис seeing it
                // marked delivered proves the job did this right after registration.
                gleb.Send("job");
                users.B.Expect("[chat_delivered]");
                users.B.Send("back");
                users.B.Send("tap \"Анна\"");
                users.B.Expect("#etMessage");
            }
        }

        [Fact]
        public void UpdateNotificationShowsWhileTheServerVersionIsAboveTheApps()
        {
            using (var own = new AppHost())
            {
                // A server version of 2 puts the server above the app, which raises notification
                // 3. Lowering it to 1 must clear that notification within 10 seconds.
                own.Server.AndroidVersion = 2;
                own.SignUp("vera@example.com", "Вера");
                own.Expect("[notification 3] Доступно обновление");
                own.Device.Back();
                own.Server.AndroidVersion = 1;
                // A call confirmation push connects again, and the new UserInfo takes the notification away.
                own.Device.Push(new Dictionary<string, string> { ["Data"] = "{\"MsgType\":1}" });
                var until = DateTime.UtcNow.AddSeconds(10);
                while (((string)own.Device.Screen()).Contains("[notification 3]"))
                {
                    Assert.True(DateTime.UtcNow < until, "the update notification stays");
                    Thread.Sleep(100);
                }
            }
        }
    }
}
