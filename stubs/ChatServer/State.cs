// The chat server replacement: users, contacts, messages and files, kept in one JSON file of its data folder.
using System.Security.Cryptography;
using System.Text.Json;
using iChat;

namespace ChatServer;

public class Device
{
    public string Thumbprint;
    public string PushToken;
}

public class ContactEntry
{
    public string Name;
    public string Group;
    public UserAuth Auth;
}

public class User
{
    public long Id;
    public string IChatId;
    public string Email;
    public string Name;
    public string Salt;
    public string PasswordHash;
    public bool Confirmed;
    public string Code;
    public string SipPassword;
    public List<string> Tokens = new();
    public List<Device> Devices = new();
    public Dictionary<long, ContactEntry> Contacts = new();
    public long ListTime;
    public long LastOnline;
}

public class StoredMessage
{
    public long Id;
    public long From;
    public long To;
    public string Device;
    public long LocalId;
    public string Text;
    public string TextData;
    public byte[] BinData;
    public ChatMessageType Type;
    public long Timestamp;
    public DeliveryStatus Status;
    public byte[] Quote;
    public bool IsForwarded;
}

public class StoredFile
{
    public long Id;
    public long Size;
    public string Name;
}

public class State
{
    static readonly JsonSerializerOptions Options = new() { IncludeFields = true, WriteIndented = true };

    public long NextUserId = 1;
    public long NextMessageId = 1;
    public long NextFileId = 1;
    public List<User> Users = new();
    public List<StoredMessage> Messages = new();
    public List<StoredFile> Files = new();

    string path;

    public string FilesDir => Path.Combine(Path.GetDirectoryName(path), "files");

    public static State Load(string dir)
    {
        var path = Path.Combine(dir, "state.json");
        var state = File.Exists(path) ? JsonSerializer.Deserialize<State>(File.ReadAllText(path), Options) : new State();
        state.path = path;
        Directory.CreateDirectory(state.FilesDir);
        return state;
    }

    public void Save()
    {
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, Options));
        File.Move(path + ".tmp", path, true);
    }

    public User ById(long id) => Users.FirstOrDefault(u => u.Id == id);

    public User ByEmail(string email) => Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

    public User ByIChatId(string iChatId) => Users.FirstOrDefault(u => u.Confirmed && u.IChatId == iChatId?.Trim());

    public User ByDevice(string thumbprint) => thumbprint == null ? null : Users.FirstOrDefault(u => u.Devices.Any(d => d.Thumbprint == thumbprint));

    // A user name given on the console: its id, iChat id or e-mail.
    public User Find(string key) => long.TryParse(key, out var id) && ById(id) is User u ? u : ByIChatId(key) ?? ByEmail(key);

    public User AddUser(string email, string name, string password)
    {
        var user = new User { Id = NextUserId++, Email = email.Trim(), Name = name, SipPassword = Convert.ToHexString(RandomNumberGenerator.GetBytes(8)) };
        do
        {
            user.IChatId = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        }
        while (Users.Any(u => u.IChatId == user.IChatId));
        SetPassword(user, password);
        Users.Add(user);
        return user;
    }

    public static void SetPassword(User user, string password)
    {
        user.Salt = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        user.PasswordHash = Hash(user.Salt, password);
    }

    public static bool CheckPassword(User user, string password) => user.PasswordHash == Hash(user.Salt, password);

    static string Hash(string salt, string password) =>
        Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(password ?? "", Convert.FromHexString(salt), 10000, HashAlgorithmName.SHA256, 32));

    public static long Now() => DateTime.UtcNow.ToFileTimeUtc();

    // The list's time only grows, so the app takes every changed list as newer.
    public static void Touch(User user) => user.ListTime = Math.Max(user.ListTime + 1, Now());
}
