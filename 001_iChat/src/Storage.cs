using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Google.Protobuf;
using iChat;
using iChat.ViewModels;
using SQLite;

public class StorageMessage
{
	[PrimaryKey, AutoIncrement]
	public long Id { get; set; }
	public long ServerId { get; set; }
	[Indexed]
	public long ChatId { get; set; }
	public long SenderId { get; set; }
	public string Text { get; set; }
	public DeliveryStatus Status { get; set; }
	public DateTime Timestamp { get; set; }
	public byte[] CustomBinData { get; set; }
	public string CustomTextData { get; set; }
	public ChatMessageType Type { get; set; }
	public byte[] QuoteData { get; set; }
	public bool IsForwarded { get; set; }
}

public class StorageContact
{
	[PrimaryKey]
	public long Id { get; set; }
	public string Name { get; set; }
	public ContactType Type { get; set; }
	public DateTime LastOnline { get; set; }
	public UserAuth Auth { get; set; }
}

public class StorageGroup
{
	[PrimaryKey, AutoIncrement]
	public long Id { get; set; }
	[Unique]
	public string Name { get; set; }
	public bool IsExpanded { get; set; }
}

public class StorageContactGroup
{
	[Indexed(Name = "ContactGroup", Order = 1, Unique = true)]
	public long ContactId { get; set; }
	[Indexed(Name = "ContactGroup", Order = 2, Unique = true)]
	public long GroupId { get; set; }
}

public class StorageKnownName
{
	[PrimaryKey]
	public long Id { get; set; }
	public string Name { get; set; }
}

public class StorageUnread
{
	[PrimaryKey]
	public long ServerId { get; set; }
	[Indexed]
	public long ChatId { get; set; }
}

public class StorageCall
{
	[PrimaryKey, AutoIncrement]
	public long Id { get; set; }
	public long ChatId { get; set; }
	public CallType Direction { get; set; }
	public DateTime Date { get; set; }
	public string Number { get; set; }
}

/// <summary>
/// The app's SQLite database in the data folder. Dates are UTC, stored as ticks. A message has a
/// local Id from the start and a ServerId (0 until the server assigns one; unique otherwise, so
/// storing a received message twice throws). Unread records hold the server ids of received
/// messages not yet read.
/// </summary>
public static class Storage
{
	static readonly object locker = new object();
	static SQLiteConnection connection;

	static T Db<T>(Func<SQLiteConnection, T> f)
	{
		lock (locker)
		{
			var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ichat.db3");
			if (connection?.DatabasePath != path)
			{
				connection?.Close();
				connection = new SQLiteConnection(path);
				connection.CreateTables(CreateFlags.None, typeof(StorageMessage), typeof(StorageContact), typeof(StorageGroup),
					typeof(StorageContactGroup), typeof(StorageKnownName), typeof(StorageUnread), typeof(StorageCall));
				connection.Execute("CREATE UNIQUE INDEX IF NOT EXISTS MessageServerId ON StorageMessage (ServerId) WHERE ServerId <> 0");
			}
			return f(connection);
		}
	}

	static void Db(Action<SQLiteConnection> a) => Db(c => { a(c); return 0; });

	static long ChatOfLocal(SQLiteConnection c, long localId) => c.ExecuteScalar<long>("SELECT ChatId FROM StorageMessage WHERE Id = ?", localId);

	/// <summary>
	/// Stores a new message and returns its local id; with localId it rewrites that message
	/// (keeping its quote when none is given).
	/// </summary>
	public static long AddMessage(long senderId, long chatId, string text, DeliveryStatus status, DateTime date, byte[] binData, string textData,
		ChatMessageType type, long serverId, long? localId = null, QuoteData quoteData = null, bool forwarded = false) => Db(c =>
	{
		var m = new StorageMessage
		{
			SenderId = senderId, ChatId = chatId, Text = text, Status = status, Timestamp = date, CustomBinData = binData,
			CustomTextData = textData, Type = type, ServerId = serverId, QuoteData = quoteData?.ToByteArray(), IsForwarded = forwarded
		};
		if (localId == null)
		{
			c.Insert(m);
			return m.Id;
		}
		m.Id = localId.Value;
		m.QuoteData ??= c.Find<StorageMessage>(m.Id)?.QuoteData;
		c.InsertOrReplace(m);
		return m.Id;
	});

	public static long AssignServerMessageId(long localId, long serverId, DateTime time) => Db(c =>
	{
		c.Execute("UPDATE StorageMessage SET ServerId = ?, Status = ?, Timestamp = ? WHERE Id = ?", serverId, DeliveryStatus.Sent, time, localId);
		return ChatOfLocal(c, localId);
	});

	public static long UpdateMessageStatus(long serverId, DeliveryStatus status, DateTime? newTime = null) => Db(c =>
	{
		c.Execute("UPDATE StorageMessage SET Status = ?, Timestamp = COALESCE(?, Timestamp) WHERE ServerId = ?", status, newTime, serverId);
		return c.ExecuteScalar<long>("SELECT ChatId FROM StorageMessage WHERE ServerId = ?", serverId);
	});

	public static long UpdateLocalMessageStatus(long localId, DeliveryStatus status, DateTime? newTime = null) => Db(c =>
	{
		c.Execute("UPDATE StorageMessage SET Status = ?, Timestamp = COALESCE(?, Timestamp) WHERE Id = ?", status, newTime, localId);
		return ChatOfLocal(c, localId);
	});

	public static long SetErrorMessage(long localId) => UpdateLocalMessageStatus(localId, DeliveryStatus.Error);

	public static void DeleteMessages(IEnumerable<long> localIds) => Db(c => c.RunInTransaction(() =>
	{
		foreach (var id in localIds)
			c.Delete<StorageMessage>(id);
	}));

	/// <summary>True when the message was still unread here.</summary>
	public static bool MakeMessageRead(long serverId) => Db(c => c.Execute("DELETE FROM StorageUnread WHERE ServerId = ?", serverId) > 0);

	/// <summary>Throws when no message has this server id.</summary>
	public static DeliveryStatus GetMessageDeliveryStatus(long serverId) =>
		Db(c => c.Query<StorageMessage>("SELECT * FROM StorageMessage WHERE ServerId = ?", serverId).First().Status);

	public static List<StorageMessage> GetLastMessages(long chatId, int count = 20) =>
		Db(c => c.Query<StorageMessage>("SELECT * FROM StorageMessage WHERE ChatId = ? ORDER BY Timestamp DESC LIMIT ?", chatId, count));

	/// <summary>The page of messages just older than before.</summary>
	public static List<StorageMessage> GetNextMessages(long chatId, DateTime before, int count = 10) =>
		Db(c => c.Query<StorageMessage>("SELECT * FROM StorageMessage WHERE ChatId = ? AND Timestamp < ? ORDER BY Timestamp DESC LIMIT ?",
			chatId, before, count));

	/// <summary>
	/// Local id of the message lying around messages before the one with serverId (or of the
	/// chat's oldest), so a jump shows some context; 0 when that message is unknown or not older
	/// than before.
	/// </summary>
	public static long GetTargetMessageId(long chatId, DateTime before, long serverId, int around = 10) => Db(c =>
	{
		var target = c.Query<StorageMessage>("SELECT * FROM StorageMessage WHERE ChatId = ? AND ServerId = ? AND Timestamp < ?",
			chatId, serverId, before).FirstOrDefault();
		if (target == null)
			return 0L;
		return c.ExecuteScalar<long>("SELECT Id FROM (SELECT Id, Timestamp FROM StorageMessage WHERE ChatId = ? AND Timestamp <= ? " +
			"ORDER BY Timestamp DESC LIMIT ?) ORDER BY Timestamp LIMIT 1", chatId, target.Timestamp, around + 1);
	});

	/// <summary>Every message older than before, down to the message with local id targetId.</summary>
	public static List<StorageMessage> GetNextMessagesUpTo(long chatId, DateTime before, long targetId) =>
		Db(c => c.Query<StorageMessage>("SELECT * FROM StorageMessage WHERE ChatId = ? AND Timestamp < ? " +
			"AND Timestamp >= (SELECT Timestamp FROM StorageMessage WHERE Id = ?)", chatId, before, targetId));

	public static DateTime? GetLastMessageDate(long chatId) =>
		Db(c => c.ExecuteScalar<DateTime?>("SELECT MAX(Timestamp) FROM StorageMessage WHERE ChatId = ?", chatId));

	/// <summary>0 when no message has a server id yet.</summary>
	public static long GetMaxServerId() => Db(c => c.ExecuteScalar<long>("SELECT MAX(ServerId) FROM StorageMessage"));

	/// <summary>Own messages without a server id that are not in error.</summary>
	public static StorageMessage[] GetUnsentMessages() =>
		Db(c => c.Query<StorageMessage>("SELECT * FROM StorageMessage WHERE ServerId = 0 AND Status IN (?, ?)",
			DeliveryStatus.NotSent, DeliveryStatus.Sending).ToArray());

	public static int GetUnsentMessagesCount() =>
		Db(c => c.ExecuteScalar<int>("SELECT COUNT(*) FROM StorageMessage WHERE ServerId = 0 AND Status IN (?, ?)",
			DeliveryStatus.NotSent, DeliveryStatus.Sending));

	public static void AddUnreadMessage(long chatId, long serverId) => Db(c => c.InsertOrReplace(new StorageUnread { ChatId = chatId, ServerId = serverId }));

	public static int GetUnreadAmount(long chatId) => Db(c => c.ExecuteScalar<int>("SELECT COUNT(*) FROM StorageUnread WHERE ChatId = ?", chatId));

	/// <summary>Server ids of the chat's unread messages.</summary>
	public static long[] GetUnreadChatMessageIds(long chatId) =>
		Db(c => c.QueryScalars<long>("SELECT ServerId FROM StorageUnread WHERE ChatId = ?", chatId).ToArray());

	public static void DeleteChatUnreadRecords(long chatId) => Db(c => c.Execute("DELETE FROM StorageUnread WHERE ChatId = ?", chatId));

	/// <summary>Stores (or replaces) the contact under its server id and returns that id.</summary>
	public static long AddContact(string name, DateTime lastOnline, long serverId, ContactType type, UserAuth auth) => Db(c =>
	{
		c.InsertOrReplace(new StorageContact { Id = serverId, Name = name, LastOnline = lastOnline, Type = type, Auth = auth });
		return serverId;
	});

	/// <summary>False when the contact is not stored; a null auth keeps the stored one.</summary>
	public static bool UpdateContact(long id, string name, UserAuth? auth) =>
		Db(c => c.Execute("UPDATE StorageContact SET Name = ?, Auth = COALESCE(?, Auth) WHERE Id = ?", name, auth, id) > 0);

	public static void DeleteContact(long id) => Db(c =>
	{
		c.Delete<StorageContact>(id);
		c.Execute("DELETE FROM StorageContactGroup WHERE ContactId = ?", id);
	});

	public static StorageContact GetContact(long id) => Db(c => c.Find<StorageContact>(id));

	public static Dictionary<long, StorageContact> GetContacts() => Db(c => c.Table<StorageContact>().ToDictionary(x => x.Id));

	/// <summary>Ids of the chats that have messages.</summary>
	public static long[] GetChatContacts() => Db(c => c.QueryScalars<long>("SELECT DISTINCT ChatId FROM StorageMessage").ToArray());

	/// <summary>Drops every group membership; contacts stay.</summary>
	public static void ClearContacts() => Db(c => c.DeleteAll<StorageContactGroup>());

	public static void UpdateLastOnline(long id, DateTime lastOnline) =>
		Db(c => c.Execute("UPDATE StorageContact SET LastOnline = ? WHERE Id = ?", lastOnline, id));

	public static void AddKnownName(long id, string name) => Db(c => c.InsertOrReplace(new StorageKnownName { Id = id, Name = name }));

	public static StorageKnownName GetKnownName(long id) => Db(c => c.Find<StorageKnownName>(id));

	public static List<StorageKnownName> GetKnownNames() => Db(c => c.Table<StorageKnownName>().ToList());

	public static long AddGroup(string name) => Db(c =>
	{
		var g = new StorageGroup { Name = name, IsExpanded = true };
		c.Insert(g);
		return g.Id;
	});

	public static long? GetGroupId(string name) => Db(c => c.ExecuteScalar<long?>("SELECT Id FROM StorageGroup WHERE Name = ?", name));

	public static Dictionary<long, StorageGroup> GetGroups() => Db(c => c.Table<StorageGroup>().ToDictionary(x => x.Id));

	public static void DeleteGroup(string name) => Db(c =>
	{
		c.Execute("DELETE FROM StorageContactGroup WHERE GroupId IN (SELECT Id FROM StorageGroup WHERE Name = ?)", name);
		c.Execute("DELETE FROM StorageGroup WHERE Name = ?", name);
	});

	public static void AssignContactToGroup(long groupId, long contactId) =>
		Db(c => c.InsertOrReplace(new StorageContactGroup { GroupId = groupId, ContactId = contactId }));

	/// <summary>Contact id to the ids of its groups.</summary>
	public static Dictionary<long, List<long>> GetContacts2Groups() =>
		Db(c => c.Table<StorageContactGroup>().ToList().GroupBy(x => x.ContactId).ToDictionary(g => g.Key, g => g.Select(x => x.GroupId).ToList()));

	public static long AddCallEntry(long chatId, CallType type, DateTime time, string number) => Db(c =>
	{
		var call = new StorageCall { ChatId = chatId, Direction = type, Date = time, Number = number };
		c.Insert(call);
		return call.Id;
	});

	/// <summary>The 30 newest calls, as many as the call list keeps.</summary>
	public static List<StorageCall> GetCallMessages() => Db(c => c.Query<StorageCall>("SELECT * FROM StorageCall ORDER BY Date DESC LIMIT ?", 30));

	public static void DeleteCalls(IEnumerable<long> ids) => Db(c => c.RunInTransaction(() =>
	{
		foreach (var id in ids)
			c.Delete<StorageCall>(id);
	}));

	public static void ClearDatabase() => Db(c => c.RunInTransaction(() =>
	{
		c.DeleteAll<StorageMessage>();
		c.DeleteAll<StorageContact>();
		c.DeleteAll<StorageGroup>();
		c.DeleteAll<StorageContactGroup>();
		c.DeleteAll<StorageKnownName>();
		c.DeleteAll<StorageUnread>();
		c.DeleteAll<StorageCall>();
	}));

	/// <summary>Turns dates stored in local time by older versions into UTC.</summary>
	public static void FixDates() => Db(c => c.RunInTransaction(() =>
	{
		foreach (var m in c.Table<StorageMessage>().ToList())
			c.Execute("UPDATE StorageMessage SET Timestamp = ? WHERE Id = ?", ToUtc(m.Timestamp), m.Id);
		foreach (var call in c.Table<StorageCall>().ToList())
			c.Execute("UPDATE StorageCall SET Date = ? WHERE Id = ?", ToUtc(call.Date), call.Id);
	}));

	static DateTime ToUtc(DateTime local) => DateTime.SpecifyKind(local, DateTimeKind.Local).ToUniversalTime();
}
