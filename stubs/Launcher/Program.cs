// The host's part: starts the app on the stand-in device in a data folder and takes typed commands on stdin.
using System.Text.RegularExpressions;
using Android;

var settings = new Dictionary<string, string>();
string data = "ichat-device";
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--data": data = args[i + 1]; break;
        case "--trust": settings["trust"] = Path.GetFullPath(args[i + 1]); break;
        case "--server-port": settings["server_port"] = args[i + 1]; break;
        case "--server-host": settings["server_host"] = args[i + 1]; break;
    }
}

var device = new Device(typeof(iChat.ChatApplication).Assembly, data, settings);
device.Start();
Thread.Sleep(500);
Console.Write(device.Screen());
string line;
while ((line = Console.ReadLine()) != null)
{
    var parts = Regex.Matches(line, "\"[^\"]*\"(@\\d+)?|\\S+").Select(m => m.Value).ToArray();
    if (parts.Length == 0)
        continue;
    var rest = parts.Length > 1 ? line.Substring(line.IndexOf(parts[1], parts[0].Length)) : "";
    try
    {
        switch (parts[0])
        {
            case "screen": break;
            case "tap" when parts.Length > 2 && parts[1] == "notification": device.TapNotification(parts[2]); break;
            case "tap": device.Tap(rest); break;
            case "push": device.Push(parts.Skip(1).Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "")); break;
            case "job": device.RunJobs(); break;
            case "network": device.SendBroadcast(new Android.Content.Intent("android.net.conn.CONNECTIVITY_CHANGE")); break;
            case "longtap": device.LongTap(rest); break;
            case "type": device.Type(parts[1], line.Substring(line.IndexOf(parts[1]) + parts[1].Length).Trim()); break;
            case "back": device.Back(); break;
            case "home": device.Home(); break;
            case "open": device.Open(); break;
            case "menu": device.Menu(rest.Trim('"')); break;
            case "dialog": device.DialogButton(rest.Trim('"')); break;
            case "swipe": device.Swipe(parts[1], int.Parse(parts[2])); break;
            case "wait": Thread.Sleep(int.Parse(parts[1])); break;
            case "pick": device.Pick(rest.Trim('"')); break;
            case "scroll": device.Scroll(parts[1], int.Parse(parts[2])); break;
            case "sip": Console.WriteLine(Org.Linphone.Core.Core.Command(rest)); break;
            case "quit": device.Quit(); return;
            default: Console.WriteLine("commands: screen, tap, longtap, type, back, home, open, menu, dialog, swipe, scroll, pick, push, job, network, sip, wait, quit"); continue;
        }
        Thread.Sleep(300);
        Console.Write(device.Screen());
    }
    catch (DeviceException e)
    {
        Console.WriteLine("error: " + e.Message);
    }
}
device.Quit();
