/*
 * Runs a second copy of the app as a child "dotnet Launcher.dll" process, with its own data
 * folder, the server's CA file and the server's port, and drives it through text commands on
 * standard input. Standard output is gathered line by line into one buffer under a lock. Send
 * clears that buffer before each command, so Expect only matches output produced since the last
 * command, and it keeps asking for "screen" until the text shows up. SignUp walks through
 * registration using the server's last code. Dispose asks the process to quit and kills it if it
 * is still running after 10 seconds.
 */
using System.Diagnostics;
using System.Text;

namespace iChat.Tests
{
    /// <summary>
    /// A second user: the app in a launcher process of its own, in its own data folder, against the same server.
    /// </summary>
    public sealed class LauncherProcess : IDisposable
    {
        readonly Process process;
        readonly StringBuilder output = new StringBuilder();

        public LauncherProcess(AppHost host, string name)
        {
            var launcher = Path.Combine(AppContext.BaseDirectory, "Launcher.dll");
            var data = Path.Combine(host.Root, name);
            var trust = Path.Combine(host.Root, "server", "ca.pem");
            // The paths are quoted so that spaces in the root folder survive the command line.
            process = Process.Start(new ProcessStartInfo("dotnet", $"\"{launcher}\" --data \"{data}\" --trust \"{trust}\" --server-port {host.Server.Port}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                UseShellExecute = false
            });
            // The handler runs off the test thread, so every read, append and clear of the buffer
            // happens under the same lock. At end of stream e.Data is null, and AppendLine then
            // adds only a line break.
            process.OutputDataReceived += (s, e) =>
            {
                lock (output)
                    output.AppendLine(e.Data);
            };
            process.BeginOutputReadLine();
        }

        public string Output
        {
            get
            {
                lock (output)
                    return output.ToString();
            }
        }

        public void Send(string command)
        {
            lock (output)
                output.Clear();
            process.StandardInput.WriteLine(command);
        }

        /// <summary>
        /// Asks for the screen until the output since the last command contains the text.
        /// </summary>
        public void Expect(string text, int timeoutMillis = 20000)
        {
            // The deadline is checked inside the lock after each miss, and the failure message
            // includes everything gathered so far.
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMillis);
            while (true)
            {
                lock (output)
                {
                    if (output.ToString().Contains(text))
                        return;
                    Assert.True(DateTime.UtcNow < until, "second app lacks " + text + ":\n" + output);
                }
                // Expect does not clear the buffer, so each "screen" reply adds to what the next
                // check searches. A new check runs every 300 ms.
                process.StandardInput.WriteLine("screen");
                Thread.Sleep(300);
            }
        }

        public LauncherProcess SignUp(AppHost host, string email, string name)
        {
            Expect("== AuthActivity");
            foreach (var command in new[] { "tap #btRegister", "type #etEmail " + email, "type #etName " + name, "type #etPassword secret1", "tap #btRegister" })
                Send(command);
            Expect("#etCode");
            Send("type #etCode " + host.Server.LastCode);
            Send("tap #btConfirm");
            Expect("== CertificateGeneratorActivity");
            Send("swipe #rlTouchArea 400");
            // Key generation starts after the swipe and gets 60 seconds instead of the usual 20.
            Expect("Ключи созданы", 60000);
            Send("tap #cvNextKeygen");
            Expect("== MainActivity");
            return this;
        }

        public void Dispose()
        {
            process.StandardInput.WriteLine("quit");
            if (!process.WaitForExit(10000))
                process.Kill();
        }
    }
}
