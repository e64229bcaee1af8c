using System.Diagnostics;
using System.Text.RegularExpressions;

namespace iChat.Tests
{
    /// <summary>
    /// Anna (in-process) and Boris (own launcher) in each other's lists: Boris asks, Anna accepts from the chat's system row.
    /// Each test starts and ends with both on the main tabs.
    /// </summary>
    public sealed class ChatPair : IDisposable
    {
        public readonly AppHost Host = new AppHost();
        public readonly LauncherProcess B;

        public ChatPair()
        {
            Host.SignUp("anna@example.com", "Анна");
            // Борис asks first. Анна then sees him in her list and accepts from the chat.
            B = new LauncherProcess(Host, "b").SignUp(Host, "boris@example.com", "Борис");
            ChatTests.Add(B, ChatTests.Id(Host));
            Host.Expect("\"Борис\"");
            Host.Device.Tap("\"Борис\"");
            Host.Device.Tap("#btAccept");
            // The accept button going away marks the request as taken. It is bounded at 15 s.
            Assert.True(SpinWait.SpinUntil(() => !((string)Host.Device.Screen()).Contains("#btAccept"), 15000));
            // Leaves Анна on the main tabs, as each test expects.
            Host.Device.Back();
        }

        public void Dispose()
        {
            B.Dispose();
            Host.Dispose();
        }
    }

    [Collection("app")]
    public class ChatTests : IClassFixture<ChatPair>
    {
        readonly AppHost host;
        readonly LauncherProcess b;

        public ChatTests(ChatPair pair)
        {
            host = pair.Host;
            b = pair.B;
            // All tests share the fixture, so each one first backs out to the main tabs, with at
            // most five presses.
            for (int i = 0; i < 5 && !((string)host.Device.Screen()).Contains("== MainActivity"); i++)
                host.Device.Back();
        }

        /// <summary>
        /// An empty string when no "iChat ID: " shows on screen.
        /// </summary>
        internal static string Id(AppHost host) => Regex.Match((string)host.Device.Screen(), @"iChat ID: (\d+)").Groups[1].Value;

        internal static void Add(LauncherProcess user, string id)
        {
            foreach (var command in new[] { "tap \"КОНТАКТЫ\"", "tap #fab", "type #etIChatId " + id, "tap #btFind" })
                user.Send(command);
            user.Expect("#btAdd");
            user.Send("tap #btAdd");
            user.Expect("== MainActivity");
        }

        void OpenChat()
        {
            host.Device.Tap("\"КОНТАКТЫ\"");
            host.Device.Tap("\"Борис\"");
            host.Expect("== ChatActivity");
        }

        void BOpensChat()
        {
            b.Send("tap \"КОНТАКТЫ\"");
            b.Send("tap \"Анна\"");
        }

        void Send(string text)
        {
            host.Device.Type("#etMessage", text);
            host.Device.Tap("#btSend");
        }

        // The own message's row shows the status icon.
        void ExpectRow(string text, string status)
        {
            // The text, then any characters but '[', then the bracketed status. The status must be
            // the first icon after the text, and it may be a regex such as
            // "chat_(sended|delivered)".
            var pattern = Regex.Escape(text) + "[^\\[]*\\[" + status + "\\]";
            Assert.True(SpinWait.SpinUntil(() => Regex.IsMatch((string)host.Device.Screen(), pattern), 15000), "no " + status + " for " + text + ":\n" + host.Device.Screen());
        }

        /// <summary>
        /// A 1-based row among the #tvMessage lines, for "#tvMessage@n". It is 0 when the text is
        /// not shown, since FindIndex gives -1.
        /// </summary>
        int Row(string text) => ((string)host.Device.Screen()).Split('\n').Where(l => l.Contains("#tvMessage ")).ToList().FindIndex(l => l.Contains(text)) + 1;

        [Fact]
        public void TicksRiseToReadAndTheReplyArrivesLive()
        {
            OpenChat();
            Send("Привет, Борис");
            // The message is delivered before Борис opens the chat and turns to received once he
            // has it open.
            ExpectRow("Привет, Борис", "chat_delivered");
            BOpensChat();
            b.Expect("Привет, Борис");
            ExpectRow("Привет, Борис", "chat_received");
            b.Send("type #etMessage Привет, Анна");
            b.Send("tap #btSend");
            host.Expect("Привет, Анна");
            b.Send("back");
            b.Expect("== MainActivity");
            host.Device.Back();
        }

        [Fact]
        public void ChatsTabShowsTheUnreadCountAndATapOpensTheChat()
        {
            host.Device.Tap("\"ЧАТЫ\"");
            BOpensChat();
            // The hour is read before sending, and the check also takes the hour after, so a send
            // across the hour still passes.
            var hour = DateTime.Now.ToString("HH:");
            b.Send("type #etMessage Ты дома?");
            b.Send("tap #btSend");
            host.Expect("#textMessageCount \"1\"");
            var screen = (string)host.Device.Screen();
            Assert.True(screen.Contains("#tvMessageTime \"" + hour) || screen.Contains("#tvMessageTime \"" + DateTime.Now.ToString("HH:")), screen);
            host.Device.Tap("#textName@1");
            host.Expect("== ChatActivity");
            host.Expect("Ты дома?");
            b.Send("back");
            b.Expect("== MainActivity");
            host.Device.Back();
            host.Expect("== MainActivity");
            // Reading the chat clears the unread count from the tab.
            Assert.DoesNotContain("#textMessageCount \"1\"", (string)host.Device.Screen());
        }

        [Fact]
        public void TextsReadInTheOpenChatLeaveNoUnreadCount()
        {
            OpenChat();
            BOpensChat();
            foreach (var text in new[] { "Раз", "Два" })
            {
                b.Send("type #etMessage " + text);
                b.Send("tap #btSend");
            }
            host.Expect("Два");
            host.Device.Back();
            host.Device.Tap("\"ЧАТЫ\"");
            host.Expect("\"Борис\"");
            // Messages that arrive while the chat is open count as read and leave no badge.
            Assert.DoesNotContain("#textMessageCount", (string)host.Device.Screen());
            b.Send("back");
            b.Expect("== MainActivity");
        }

        [Fact]
        public void HistoryPagesBackAndAQuoteJumpsToItsMessage()
        {
            OpenChat();
            // Texts sent at once may reach the server in another order.
            for (int i = 1; i <= 25; i++)
            {
                Send($"стр.{i:00}");
                ExpectRow($"стр.{i:00}", "chat_(sended|delivered)");
            }
            // The last one must be delivered before the chat is closed and reopened.
            ExpectRow("стр.25", "chat_delivered");
            host.Device.Back();
            OpenChat();
            host.Expect("стр.25");
            // After reopening, only the latest page is loaded, so "стр.15" must drop off the
            // screen.
            Assert.True(SpinWait.SpinUntil(() => !((string)host.Device.Screen()).Contains("стр.15"), 5000));
            Assert.True(SpinWait.SpinUntil(() =>
            {
                // Scrolls up 10 at a time and pauses 200 ms so older pages can load. It stops once
                // "стр.01" is present, with a 10 s bound.
                host.Device.Scroll("#rvMessages", -10);
                Thread.Sleep(200);
                return Row("стр.01") > 0;
            }, 10000));
            // The row is computed again here, since loading pages shifts the row numbers.
            host.Device.LongTap("#tvMessage@" + Row("стр.01"));
            host.Device.Menu("Ответить");
            host.Expect("#tvReplyText \"Анна: стр.01\"");
            Send("ответ на первую");
            host.Device.Back();
            OpenChat();
            host.Expect("#tvMessageQuoteMsg \"стр.01\"");
            // The quoted message is not loaded after reopening. Tapping the quote has to load it
            // and show it.
            Assert.DoesNotContain("#tvMessage \"стр.01", (string)host.Device.Screen());
            host.Device.Tap("#QuoteContainer");
            host.Expect("#tvMessage \"стр.01");
            host.Device.Back();
        }

        [Fact]
        public void APhotoIsDownloadedAndOpenedOnTheOtherSide()
        {
            var photo = Path.Combine(host.Root, "photo.png");
            File.WriteAllBytes(photo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAQAAAADCAIAAAA7ljmRAAAAEElEQVR4nGM4kWIERww4OQBHKhBpqqu7qgAAAABJRU5ErkJggg=="));
            OpenChat();
            host.Device.Tap("#btAttach");
            host.Device.Pick(photo);
            // The picked image shows as a 4x3 bitmap row.
            ExpectRow("[bitmap 4x3]", "chat_delivered");
            BOpensChat();
            b.Expect("#ivPhoto");
            b.Send("tap #ivPhoto");
            // Борис's download lands under his own data folder "b", where it must equal the sent
            // file byte for byte.
            var loaded = Path.Combine(host.Root, "b", "sdcard", "Download", "iChat", "photo.png");
            Assert.True(SpinWait.SpinUntil(() => File.Exists(loaded) && File.ReadAllBytes(loaded).SequenceEqual(File.ReadAllBytes(photo)), 15000));
            b.Send("tap #ivPhoto");
            // The second tap opens the downloaded file with a VIEW intent of its type.
            b.Expect("[intent] android.intent.action.VIEW image/png");
            b.Send("back");
            b.Expect("== MainActivity");
            host.Device.Back();
        }

        [Fact]
        public void AMessageWrittenWhileTheServerIsDownIsSentWhenItReturnsAndRetriesDoNotPileUp()
        {
            OpenChat();
            host.Server.Stop();
            // The thread count before the send. Thirty seconds of failed retries may add at most
            // 15 threads.
            var threads = Process.GetCurrentProcess().Threads.Count;
            Send("пока сервер лежит");
            ExpectRow("пока сервер лежит", "chat_sending");
            Thread.Sleep(30000);
            Assert.InRange(Process.GetCurrentProcess().Threads.Count, 0, threads + 15);
            // Same port and folder, so the apps find the server at the same address with the same
            // state.
            host.Server.Start(host.Server.Port, Path.Combine(host.Root, "server"));
            ExpectRow("пока сервер лежит", "chat_sended");
            BOpensChat();
            b.Expect("пока сервер лежит");
            ExpectRow("пока сервер лежит", "chat_received");
            b.Send("back");
            b.Expect("== MainActivity");
            host.Device.Back();
        }

        [Fact]
        public void ADeclinedRequestMarksTheAskersMessagesWithAnError()
        {
            // Вера lives only for this test. Her declined request stays out of the shared pair.
            using (var c = new LauncherProcess(host, "c").SignUp(host, "vera@example.com", "Вера"))
            {
                Add(c, Id(host));
                host.Device.Tap("\"ЧАТЫ\"");
                host.Expect("\"Вера\"");
                host.Device.Tap("\"Вера\"");
                host.Device.Tap("#btDecline");
                host.Expect("== MainActivity");
                c.Send("tap \"Анна\"");
                c.Expect("отклонил ваш запрос");
                c.Send("type #etMessage Вы тут?");
                c.Send("tap #btSend");
                // After the decline, Вера's new message gets the error icon.
                c.Expect("[chat_error]");
            }
        }
    }
}
