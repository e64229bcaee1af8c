/*
 * Exercises the app's calls tab end to end. An AppHost holds the in-process device and a server
 * whose Call and Cancel ring the app, and Sip moves the app's SIP core into ringing, answered,
 * busy or hung-up states. SignedIn has to run first: it signs a user up, waits until the server
 * prints that she is online and opens the calls tab. Dial, Home and CallPush then put the app into
 * the dialer, into the background or onto a ringing push, and each test checks the screens and the
 * call history that follow. The "app" collection stops xUnit from running these tests in parallel
 * with other classes in the same collection.
 */
namespace iChat.Tests
{
    [Collection("app")]
    public class CallTests
    {
        /// <summary>
        /// The external-calls flag is set on the server before SignUp, so the app's first
        /// connection already sees it. The tests that pass false depend on it to get the refusal
        /// toast and a dialer without the dial button.
        /// </summary>
        static AppHost SignedIn(bool externalCalls)
        {
            var host = new AppHost();
            host.Server.ExternalCalls = externalCalls;
            var online = new ManualResetEventSlim();
            // The handler is attached before SignUp so the "online" line cannot be printed before
            // anyone is listening. The wait then allows up to 15 seconds.
            host.Server.Printed += line => { if (line == "anna@example.com в сети") online.Set(); };
            host.SignUp("anna@example.com", "Анна");
            Assert.True(online.Wait(15000), "the app did not connect");
            host.Device.Tap("\"ЗВОНКИ\"");
            // The add-call icon proves the calls tab is showing before the host is handed back.
            // The caller owns the host and disposes it.
            host.Expect("[ic_add_call]");
            return host;
        }

        // The launcher's sip command on the stand-in Linphone core of the app's own load context.
        static string Sip(AppHost host, string command) =>
            (string)((object)host.Device).GetType().Assembly.GetType("Org.Linphone.Core.Core").GetMethod("Command").Invoke(null, new object[] { command });

        /// <summary>
        /// Opens the dialer from the floating button, types the number and places the call. It
        /// returns once the connecting label shows, which is the point where the SIP core holds an
        /// outgoing call that tests can answer, reject or hang up through Sip.
        /// </summary>
        static void Dial(AppHost host, string number)
        {
            host.Device.Tap("#fab");
            host.Device.Tap("#btDialNumber");
            host.Expect("== InputNumberActivity");
            host.Device.Type("#tvInputNumber", number);
            host.Device.Tap("#cv_call");
            host.Expect("\"Соединение...\"");
        }

        [Fact]
        public void DialedNumberIsAnsweredAndLoggedAsOutgoing()
        {
            using (var host = SignedIn(true))
            {
                // The number is typed with spaces, but the core's state shows sip:+7900123@, so
                // the spaces are gone by the time the call reaches the core. The history at the
                // end still lists it as typed.
                Dial(host, "+7 900 123");
                var state = Sip(host, "");
                Assert.Contains("sip:+7900123@", state);
                Assert.Contains("OutgoingRinging", state);
                Sip(host, "answer");
                // The pattern "00:0" matches any timer value from 00:00 to 00:09, so this only
                // proves the timer started right after the answer.
                host.Expect("#tvTime \"00:0");
                // Mute, speaker and keypad are toggled, then 5 and # are pressed. The core's state
                // must report them together as "mic muted, speaker on, dtmf \"5#\"".
                host.Device.Tap("#btMic");
                host.Device.Tap("#btDynamic");
                host.Device.Tap("#btNumpad");
                host.Device.Tap("\"5\"");
                host.Device.Tap("\"#\"");
                host.Expect("[mic_muted]");
                host.Expect("[ic_action_volume_up]");
                Assert.Contains("mic muted, speaker on, dtmf \"5#\"", Sip(host, ""));
                // Ending the call lands back in the dialer, so Back is needed to reach the history
                // where the outgoing entry is checked.
                host.Device.Tap("#btEndCall2");
                host.Expect("== InputNumberActivity");
                host.Device.Back();
                host.Expect("\"Исходящий | ");
                host.Expect("\"+7 900 123\"");
            }
        }

        [Fact]
        public void BusyEndsTheCallAndTheHistoryCallsAgainAfterConfirming()
        {
            using (var host = SignedIn(true))
            {
                Dial(host, "555");
                // After a busy reply the busy label must show, and the app must return to the
                // dialer within 6 seconds without any tap.
                Sip(host, "busy");
                host.Expect("\"Занято\"");
                host.Expect("== InputNumberActivity", 6000);
                host.Device.Back();
                host.Expect("\"555\"");
                // Tapping a history entry does not call straight away: a confirmation dialog comes
                // first, and only its call button opens CallActivity.
                host.Device.Tap("\"555\"");
                host.Expect("[dialog] Начать аудиовызов");
                host.Device.DialogButton("Вызов");
                host.Expect("== CallActivity");
                // A hang-up from the far side shows the call-ended label, then returns to the main
                // screen within 6 seconds.
                Sip(host, "hangup");
                host.Expect("\"Вызов завершен\"");
                host.Expect("== MainActivity", 6000);
            }
        }

        // The home key once the app is connected; waits until it has closed its connection.
        static void Home(AppHost host, string email)
        {
            // Waits up to 15 seconds for the server to see the connection, then pauses 500 ms
            // before pressing home. Afterwards it waits another 15 seconds for the connection to
            // drop, so the next call can only reach the app by push.
            Assert.True(SpinWait.SpinUntil(() => host.Server.IsOnline(email), 15000), "no connection");
            Thread.Sleep(500);
            host.Device.Home();
            Assert.True(SpinWait.SpinUntil(() => !host.Server.IsOnline(email), 15000), "the connection stays");
        }

        /// <summary>
        /// A data push with MsgType 1, the kind these tests send to make a backgrounded app ring.
        /// </summary>
        static void CallPush(AppHost host) => host.Device.Push(new Dictionary<string, string> { ["Data"] = "{\"MsgType\":1}" });

        [Fact]
        public void CancelledCallsLeaveNothingBehindAndTheNextCallIsTakenAndLoggedOnceAsIncoming()
        {
            using (var host = SignedIn(false))
            {
                // The first call is cancelled while still ringing. The second is cancelled right
                // after it is accepted, and its accept time is kept for the wait further down.
                var channel = host.Server.Call("+79001112233", "anna@example.com");
                host.Expect("== IncomingCallActivity");
                host.Server.Cancel(channel);
                host.Expect("== MainActivity");
                channel = host.Server.Call("+79001112233", "anna@example.com");
                host.Expect("== IncomingCallActivity");
                host.Device.Tap("#btAccept");
                host.Expect("\"Соединение...\"");
                var accepted = DateTime.UtcNow;
                host.Server.Cancel(channel);
                host.Expect("== MainActivity");
                // With the app in the background, the third call arrives only through CallPush and
                // shows the foreground IncomingCallService. Cancelling it must remove that
                // notification within 10 seconds.
                Home(host, "anna@example.com");
                channel = host.Server.Call("+79004445566", "anna@example.com");
                CallPush(host);
                host.Expect("[foreground IncomingCallService]");
                host.Server.Cancel(channel);
                Assert.True(SpinWait.SpinUntil(() => !((string)host.Device.Screen()).Contains("IncomingCallService"), 10000), "the ringing notification stays");
                host.Device.Open();
                // The fourth call is never cancelled. The incoming screen must show its number,
                // and after the accept the core is told about the matching incoming call.
                host.Server.Call("+79007778899", "anna@example.com");
                CallPush(host);
                host.Expect("== IncomingCallActivity");
                host.Expect("\"+79007778899\"");
                host.Device.Tap("#btAccept");
                host.Expect("\"Соединение...\"");
                Sip(host, "incoming +79007778899");
                host.Expect("#tvTime \"00:0");
                // Sleeps until 17 seconds after the earlier accepted-then-cancelled call. The live
                // call must still show its timer and no call-ended label, so nothing left from the
                // cancelled call ends the new one.
                Thread.Sleep(accepted.AddSeconds(17) - DateTime.UtcNow);
                host.Expect("#tvTime \"00:");
                Assert.DoesNotContain("Вызов завершен", (string)host.Device.Screen());
                host.Device.Tap("#btEndCall");
                host.Expect("\"Входящий | ");
                // Splitting on the incoming prefix gives exactly 2 parts only when the prefix
                // appears once. So only the answered call is logged as incoming, and the cancelled
                // ones are not.
                Assert.Equal(2, ((string)host.Device.Screen()).Split("\"Входящий | ").Length);
            }
        }

        [Fact]
        public void ACallFromAUserCancelledInTheBackgroundBecomesAMissedCall()
        {
            using (var host = new AppHost())
            {
                // Борис signs up first. The device is then quit and restarted on a separate "anna"
                // data folder with the same CA file, which puts two accounts on one server with
                // Анна on the device.
                host.SignUp("boris@example.com", "Борис");
                host.Device.Quit();
                host.Device = host.StartApp(Path.Combine(host.Root, "anna"), Path.Combine(host.Root, "server", "ca.pem"));
                host.SignUp("anna@example.com", "Анна");
                Home(host, "anna@example.com");
                var channel = host.Server.Call("boris@example.com", "anna@example.com");
                CallPush(host);
                host.Expect("[foreground IncomingCallService]");
                host.Server.Cancel(channel);
                // After the cancel, a MsgType 0 push with IsMissedCall true must raise
                // notification 2. Tapping it opens the history with a missed entry.
                host.Device.Push(new Dictionary<string, string> { ["Data"] = "{\"MsgType\":0,\"IsMissedCall\":true}" });
                host.Expect("[notification 2] myChat: Пропущенный звонок");
                host.Device.TapNotification("2");
                host.Expect("\"Пропущенный | ");
            }
        }

        [Fact]
        public void DeclinedNumberIsMissedAndNotCalledBackWithoutExternalCalls()
        {
            using (var host = SignedIn(false))
            {
                // Without external calls, a declined phone number is logged as missed. Tapping it
                // only shows a toast, and the search screen offers no dial-number button.
                host.Server.Call("+79007778899", "anna@example.com");
                host.Expect("== IncomingCallActivity");
                host.Device.Tap("#btDecline");
                host.Expect("\"Пропущенный | ");
                host.Device.Tap("\"+79007778899\"");
                host.Expect("[toast] Вы не можете совершать внешние звонки");
                host.Device.Tap("#fab");
                host.Expect("== SearchActivity");
                Assert.DoesNotContain("#btDialNumber", (string)host.Device.Screen());
            }
        }
    }
}
