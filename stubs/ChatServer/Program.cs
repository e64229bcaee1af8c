// The chat server replacement: arguments and the console (call FROM TO, cancel CHANNEL, quit).
using ChatServer;

var port = 5000;
var data = "server-data";
var server = new Server();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port":
            port = int.Parse(args[i + 1]);
            break;
        case "--data":
            data = args[i + 1];
            break;
        case "--android-version":
            server.AndroidVersion = long.Parse(args[i + 1]);
            break;
        case "--external-calls":
            server.ExternalCalls = bool.Parse(args[i + 1]);
            break;
    }
}
server.Start(port, data);
Console.WriteLine($"Сервер слушает порт {server.Port}, сертификат: {Path.GetFullPath(Path.Combine(data, "ca.pem"))}");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
    server.Command(line);
if (line == null)
    Thread.Sleep(Timeout.Infinite);
server.Stop();
