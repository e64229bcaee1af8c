/*
 * Tests the contacts and calls tabs of the main screen. On the contacts side it covers adding a
 * contact by iChat ID into a group, seeing the result from both users, collapsing a group,
 * searching, and the refusal messages. On the calls side it covers searching the history and
 * deleting selected calls. IdOf reads a user's id from the server's saved state.json, Find opens
 * the add-contact form and searches for an id, ExpectGone polls until a text leaves the screen,
 * and MissedCall rings the app and declines. The second user runs in a LauncherProcess.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace iChat.Tests
{
    [Collection("app")]
    public class MainTabsTests
    {
        // The iChat id the server gave the user, from its saved state.
        static string IdOf(AppHost host, string email)
        {
            // First throws if no user has that email. The document is only used while the id
            // string is read out, so disposing it afterwards is fine.
            using (var state = JsonDocument.Parse(File.ReadAllText(Path.Combine(host.Root, "server", "state.json"))))
                return state.RootElement.GetProperty("Users").EnumerateArray().First(u => u.GetProperty("Email").GetString() == email).GetProperty("IChatId").GetString();
        }

        static void ExpectGone(AppHost host, string text)
        {
            // Polls up to 100 times at 100 ms intervals, about 10 seconds in all. It then asserts
            // once, so a failure shows the text that stayed.
            for (int i = 0; i < 100 && ((string)host.Device.Screen()).Contains(text); i++)
                Thread.Sleep(100);
            Assert.DoesNotContain(text, (string)host.Device.Screen());
        }

        static void Find(AppHost host, string id)
        {
            host.Device.Tap("\"КОНТАКТЫ\"");
            host.Device.Tap("#fab");
            host.Device.Type("#etIChatId", id);
            host.Device.Tap("#btFind");
        }

        [Fact]
        public void ContactAddedIntoAGroupShowsOnBothSidesCollapsesAndIsFound()
        {
            using (var host = new AppHost())
            {
                host.SignUp("anna@example.com", "Анна");
                // Group 1 holds the digits after "iChat ID: ". It is an empty string if the screen
                // has no such line.
                var idA = Regex.Match((string)host.Device.Screen(), @"iChat ID: (\d+)").Groups[1].Value;
                using (var b = new LauncherProcess(host, "b").SignUp(host, "boris@example.com", "Борис"))
                {
                    Find(host, IdOf(host, "boris@example.com"));
                    host.Expect("#tvFoundName \"Борис\"");
                    host.Device.Type("#etGroup", "Друзья");
                    host.Device.Tap("#btAdd");
                    host.Expect("#header \"Друзья (1)\"");
                    host.Expect("[ZYI6D]");

                    // The first tap on the group header collapses it and hides Борис. The second
                    // tap expands it again.
                    host.Device.Tap("\"Друзья (1)\"");
                    ExpectGone(host, "\"Борис\"");
                    host.Device.Tap("\"Друзья (1)\"");
                    host.Expect("\"Борис\"");

                    // On Борис's side, Анна's name shows and one request is waiting. He then adds
                    // her into a group of his own.
                    b.Expect("#textName \"Анна\"");
                    b.Send("tap \"КОНТАКТЫ\"");
                    b.Expect("#header \"Запросы (1)\"");
                    foreach (var command in new[] { "tap #fab", "type #etIChatId " + idA, "tap #btFind", "type #etGroup Коллеги", "tap #btAdd" })
                        b.Send(command);
                    b.Expect("#header \"Коллеги (1)\"");
                    // Анна's second list names a group her storage already knows.
                    ExpectGone(host, "[ZYI6D]");
                    host.Expect("#header \"Друзья (1)\"");

                    // "бор" matches the start of the name, and search results show no group
                    // headers. "вера" matches nothing, and clearing the query brings the grouped
                    // list back. "ис" matches mid-name, and tapping the result opens the chat.
                    host.Device.Menu("Поиск");
                    host.Device.Type("#etSearch", "бор");
                    host.Expect("#textName \"Борис\"");
                    ExpectGone(host, "#header");
                    host.Device.Type("#etSearch", "вера");
                    ExpectGone(host, "\"Борис\"");
                    host.Device.Type("#etSearch", "бори");
                    host.Expect("#textName \"Борис\"");
                    host.Device.Type("#etSearch", "");
                    host.Expect("#header \"Друзья (1)\"");
                    host.Device.Type("#etSearch", "ис");
                    host.Device.Tap("\"Борис\"");
                    host.Expect("== ChatActivity");

                    // Last-online times are asked at start, at most every three minutes.
                    host.Restart();
                    host.Expect("== MainActivity");
                    host.Device.Tap("\"КОНТАКТЫ\"");
                    // After the restart the contacts tab shows Борис as online, because his
                    // launcher process is still connected.
                    host.Expect("#textStatus \"в сети\"");
                }
            }
        }

        [Fact]
        public void AddingRefusesAnEmptyFieldAnUnknownIdAndOneself()
        {
            using (var host = new AppHost())
            {
                host.SignUp("anna@example.com", "Анна");
                // An empty field and an unknown id such as "1" are refused with their own
                // messages. Her own id is found and gets a default group. A blank name is refused
                // before the self-check, which only fires once the name is filled in.
                Find(host, "");
                host.Expect("\"Введите iChat ID\"");
                host.Device.Type("#etIChatId", "1");
                host.Device.Tap("#btFind");
                host.Expect("\"Пользователь с таким iChat ID не найден\"");
                host.Device.Type("#etIChatId", IdOf(host, "anna@example.com"));
                host.Device.Tap("#btFind");
                host.Expect("#etGroup \"Общие\"");
                host.Device.Type("#etName", " ");
                host.Device.Tap("#btAdd");
                host.Expect("\"Введите имя и группу\"");
                host.Device.Type("#etName", "Я");
                host.Device.Tap("#btAdd");
                host.Expect("\"Нельзя добавить самого себя\"");
            }
        }

        static void MissedCall(AppHost host, string number)
        {
            // The call reaches the app once its long connection is up.
            for (int i = 0; ; i++)
            {
                // Each attempt waits 3 seconds for the incoming screen, and a missed call is
                // cancelled so nothing is left ringing. Trace: the miss at i = 0 passes the
                // assert, and so does each miss up to i = 4. The miss at i = 5 fails it, so there
                // are at most six attempts.
                var channel = host.Server.Call(number, "anna@example.com");
                if ((bool)host.Device.WaitFor("== IncomingCallActivity", 3000))
                    break;
                host.Server.Cancel(channel);
                Assert.True(i < 5, "no incoming call");
            }
            host.Device.Tap("#btDecline");
            host.Expect("\"" + number + "\"");
        }

        [Fact]
        public void CallHistoryIsSearchedAndSelectedCallsAreDeletedAfterConfirming()
        {
            using (var host = new AppHost())
            {
                host.SignUp("anna@example.com", "Анна");
                host.Device.Tap("\"ЗВОНКИ\"");
                foreach (var number in new[] { "+79001", "+79002", "+79003" })
                    MissedCall(host, number);
                var screen = (string)host.Device.Screen();
                // Newer calls are listed first, so +79003 must come before +79001.
                Assert.True(screen.IndexOf("+79003") < screen.IndexOf("+79001"), screen);

                host.Device.Menu("Поиск");
                // The query "9002" matches digits in the middle of a number.
                host.Device.Type("#etSearch", "9002");
                ExpectGone(host, "\"+79001\"");
                host.Expect("\"+79002\"");
                host.Device.Back();

                // The long tap starts selection with one call, and tapping +79002 adds it. +79003
                // is tapped twice, selecting then unselecting it, which leaves a count of 2.
                host.Device.LongTap("\"+79001\"");
                host.Expect("[action mode] 1");
                host.Device.Tap("\"+79002\"");
                host.Device.Tap("\"+79003\"");
                host.Device.Tap("\"+79003\"");
                host.Expect("[action mode] 2");
                host.Device.Menu("Удалить");
                // The first delete is cancelled in its dialog. Only the second, confirmed with
                // "Да", removes the two calls.
                host.Device.DialogButton("Отмена");
                host.Device.Menu("Удалить");
                host.Expect("Удалить выбранные звонки?");
                host.Device.DialogButton("Да");
                ExpectGone(host, "\"+79001\"");
                ExpectGone(host, "\"+79002\"");
                host.Expect("\"+79003\"");

                // After the restart +79001 is still missing, so the deletion was stored and not
                // only hidden on screen.
                host.Restart();
                host.Expect("== MainActivity");
                host.Device.Tap("\"ЗВОНКИ\"");
                host.Expect("\"+79003\"");
                Assert.DoesNotContain("+79001", (string)host.Device.Screen());
            }
        }
    }
}
