// The chat server replacement: the TLS listener, one loop per connection, and the console commands.
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Google.Protobuf;
using iChat;

namespace ChatServer;

public class Connection
{
    public SslStream Stream;
    public string Thumbprint;
    public User User;
    public bool Live;

    public void Send(Message msg)
    {
        lock (this)
        {
            msg.WriteDelimitedTo(Stream);
            Stream.Flush();
        }
    }
}

public partial class Server
{
    public long AndroidVersion { get; set; }
    public bool ExternalCalls { get; set; }
    public int Port { get; private set; }
    public TextWriter Log { get; set; } = Console.Out;
    public event Action<string> Printed;

    // The code last printed for a registration, for tests.
    public string LastCode { get; private set; }

    State state;
    X509Certificate2 certificate;
    TcpListener listener;
    readonly List<Connection> connections = new();

    public void Start(int port, string dataDir)
    {
        Directory.CreateDirectory(dataDir);
        state = State.Load(dataDir);
        certificate = LoadCertificate(dataDir);
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        new Thread(Accept) { IsBackground = true }.Start();
    }

    public void Stop()
    {
        listener.Stop();
        lock (state)
        {
            foreach (var conn in connections.ToArray())
                conn.Stream?.Dispose();
        }
    }

    void Print(string line)
    {
        Log?.WriteLine(line);
        Printed?.Invoke(line);
    }

    static X509Certificate2 LoadCertificate(string dir)
    {
        var certPath = Path.Combine(dir, "ca.pem");
        var keyPath = Path.Combine(dir, "key.pem");
        if (!File.Exists(certPath) || !File.Exists(keyPath))
        {
            using var key = RSA.Create(2048);
            var req = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var san = new SubjectAlternativeNameBuilder();
            san.AddDnsName("localhost");
            san.AddIpAddress(IPAddress.Loopback);
            req.CertificateExtensions.Add(san.Build());
            req.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            req.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment | X509KeyUsageFlags.KeyCertSign, false));
            req.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllText(keyPath, key.ExportPkcs8PrivateKeyPem());
            File.WriteAllText(certPath, cert.ExportCertificatePem());
        }
        using var pem = X509Certificate2.CreateFromPemFile(certPath, keyPath);
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }

    void Accept()
    {
        try
        {
            while (true)
            {
                var tcp = listener.AcceptTcpClient();
                new Thread(() => Serve(tcp)) { IsBackground = true }.Start();
            }
        }
        catch (SocketException)
        {
        }
        catch (ObjectDisposedException)
        {
        }
    }

    void Serve(TcpClient tcp)
    {
        var conn = new Connection();
        try
        {
            // TLS asks for a client certificate (ClientCertificateRequired) but the callback takes any or none; its hash names the device.
            conn.Stream = new SslStream(tcp.GetStream(), false, (s, c, ch, e) => true);
            conn.Stream.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                ClientCertificateRequired = true,
                EnabledSslProtocols = SslProtocols.Tls12,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
            });
            conn.Thumbprint = conn.Stream.RemoteCertificate == null ? null : Convert.ToHexString(conn.Stream.RemoteCertificate.GetCertHash(HashAlgorithmName.SHA256));
            lock (state)
            {
                conn.User = state.ByDevice(conn.Thumbprint);
                connections.Add(conn);
            }
            while (true)
            {
                var msg = Message.Parser.ParseDelimitedFrom(conn.Stream);
                if (msg.BodyCase == Message.BodyOneofCase.Bye)
                    break;
                try
                {
                    Handle(conn, msg);
                }
                catch (IOException)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    Print($"Ошибка при обработке {msg.BodyCase}: {ex.Message}");
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            lock (state)
            {
                connections.Remove(conn);
                if (conn.User != null)
                {
                    conn.User.LastOnline = State.Now();
                    state.Save();
                }
            }
            conn.Stream?.Dispose();
            tcp.Dispose();
        }
    }

    bool IsOnline(User user) => connections.Any(c => c.User == user);

    // Whether a user named as on the console has a connection open, for tests.
    public bool IsOnline(string key)
    {
        lock (state)
            return IsOnline(state.Find(key));
    }

    // Sends to every live connection (one that said Hello) of the user; false when none is open.
    bool SendTo(User user, Message msg)
    {
        var sent = false;
        foreach (var conn in connections.Where(c => c.User == user && c.Live).ToArray())
        {
            try
            {
                conn.Send(msg);
                sent = true;
            }
            catch (Exception)
            {
            }
        }
        return sent;
    }

    // Stands in for a Firebase push: printed with the body the app's PushBody reads (MsgType 0 NewMessage, 1 ConfirmCall,
    // 2 DeliveryStatus, 3 DeleteNotification, 4 Wakeup, 5 ContactRequest).
    void Push(User user, int type, long chatId = 0, bool missedCall = false)
    {
        foreach (var device in user.Devices.Where(d => !string.IsNullOrEmpty(d.PushToken)))
            Print($"push {user.Id} {device.PushToken} Data={{\"MsgType\":{type},\"IsMissedCall\":{(missedCall ? "true" : "false")},\"ChatId\":{chatId}}}");
    }

    public void Command(string line)
    {
        var parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 3 && parts[0] == "call")
            Call(parts[1], parts[2]);
        else if (parts.Length == 2 && parts[0] == "cancel")
            Cancel(parts[1]);
        else if (parts.Length > 0)
            Print("Команды: call ОТ КОМУ, cancel КАНАЛ, quit");
    }
}
