/*
 * Tests of the app lock code and of settings kept across restarts, each on a fresh AppHost with an
 * account made by SignUp. Code and SetCode enter digits as taps on quoted button texts, and each
 * step waits with Expect for the next prompt or toast before tapping on. Once a code is set,
 * leaving the app with Home then Open, or a Restart in the same data folder, must bring up the
 * unlock prompt.
 */
namespace iChat.Tests
{
    [Collection("app")]
    public class AppLockTests
    {
        /// <summary>
        /// Taps once per character, each wrapped in double quotes as the tests do for button texts,
        /// so "123456" gives six taps, 1 through 6.
        /// </summary>
        static void Code(AppHost host, string code)
        {
            foreach (var digit in code)
                host.Device.Tap("\"" + digit + "\"");
        }

        /// <summary>
        /// Waits for each prompt before typing, so the second round is not entered into the first,
        /// and returns on the settings screen once its row offers to change the code.
        /// </summary>
        static void SetCode(AppHost host, string code)
        {
            host.Device.Menu("Настройки");
            host.Device.Tap("\"Установить код блокировки\"");
            host.Expect("Придумайте 6-значный код");
            Code(host, code);
            host.Expect("Повторите ввод кода");
            Code(host, code);
            host.Expect("[toast] Код установлен");
            host.Expect("\"Сменить код блокировки\"");
        }

        [Fact]
        public void CodeIsTypedTwiceAndUnlocksAfterLeavingTheApp()
        {
            using (var host = new AppHost())
            {
                host.SignUp("lena@example.com", "Лена");
                host.Device.Menu("Настройки");
                host.Device.Tap("\"Установить код блокировки\"");
                Code(host, "123456");
                host.Expect("Повторите ввод кода");
                // 123450 differs from 123456 only in its last digit, which is enough for the
                // mismatch message and a return to the first prompt.
                Code(host, "123450");
                host.Expect("Введенные коды не совпадают");
                host.Expect("Придумайте 6-значный код");
                Code(host, "123456");
                Code(host, "123456");
                host.Expect("[toast] Код установлен");
                host.Expect("== SettingsActivity");

                // Home then Open leaves and reopens the app; the right code then returns to the
                // screen that was open, SettingsActivity, not to the main tabs.
                host.Device.Home();
                host.Device.Open();
                host.Expect("Введите код разблокировки");
                Code(host, "111111");
                host.Expect("[toast] Неверный код");
                // Screen() is read once, right after the wrong-code toast shows, so this checks
                // the state the failed attempt leaves.
                Assert.DoesNotContain("circle_shape_color", (string)host.Device.Screen());
                Code(host, "123456");
                host.Expect("== SettingsActivity");
            }
        }

        [Fact]
        public void ChangingTheCodeAsksTheOldOneFirst()
        {
            using (var host = new AppHost())
            {
                host.SignUp("mark@example.com", "Марк");
                SetCode(host, "123456");
                host.Device.Tap("\"Сменить код блокировки\"");
                host.Expect("Введите старый код");
                // The open lock screen is locked itself after leaving the app, and unlocks once.
                host.Device.Home();
                host.Device.Open();
                host.Expect("Введите код разблокировки");
                Code(host, "123456");
                host.Expect("== SettingsActivity");
                host.Device.Tap("\"Сменить код блокировки\"");
                host.Expect("Введите старый код");
                // A wrong old code gives the toast and keeps the old-code prompt; only the right
                // one moves on to choosing a new code.
                Code(host, "654321");
                host.Expect("[toast] Неверный код");
                host.Expect("Введите старый код");
                Code(host, "123456");
                host.Expect("Придумайте 6-значный код");
                Code(host, "777777");
                Code(host, "777777");
                host.Expect("== SettingsActivity");

                // The new code 777777 is kept in the data folder: after Restart the old 123456 is
                // refused, and unlocking lands on the main tabs of the fresh start.
                host.Restart();
                host.Expect("Введите код разблокировки");
                Code(host, "123456");
                host.Expect("[toast] Неверный код");
                Code(host, "777777");
                host.Expect("== MainActivity");
            }
        }

        [Fact]
        public void LockExitAskedAndConfirmedWipesTheAccount()
        {
            using (var host = new AppHost())
            {
                host.SignUp("nina@example.com", "Нина");
                SetCode(host, "123456");
                host.Restart();
                host.Expect("Введите код разблокировки");
                // Back on the unlock prompt keeps the lock screen; Exit asks first, No keeps the
                // lock, and Yes signs out, which the next Restart confirms by starting on
                // AuthActivity.
                host.Device.Back();
                host.Expect("== AppLockActivity");
                host.Device.Tap("\"Выход\"");
                host.Expect("ВНИМАНИЕ это удалит все данные!");
                host.Device.DialogButton("Нет");
                host.Expect("== AppLockActivity");
                host.Device.Tap("\"Выход\"");
                host.Device.DialogButton("Да");
                host.Expect("== AuthActivity");
                host.Expect("Вы вышли из учетной записи");

                host.Restart();
                host.Expect("== AuthActivity");
            }
        }

        [Fact]
        public void ImageAutoLoadIsKeptAcrossARestartAndSignOutAsksFirst()
        {
            using (var host = new AppHost())
            {
                host.SignUp("oleg@example.com", "Олег");
                host.Device.Menu("Настройки");
                // Image auto-load starts off, tapping its row turns the switch on, and it is still
                // on after Restart.
                host.Expect("#switcher off");
                host.Device.Tap("\"Автозагрузка изображений\"");
                host.Expect("#switcher on");

                host.Restart();
                host.Expect("== MainActivity");
                host.Device.Menu("Настройки");
                host.Expect("#switcher on");
                // Signing out goes through a Yes/No dialog, and after Yes a Restart still starts
                // on AuthActivity.
                host.Device.Tap("\"Выйти из учетной записи\"");
                host.Device.DialogButton("Да");
                host.Expect("== AuthActivity");
                host.Restart();
                host.Expect("== AuthActivity");
            }
        }
    }
}
