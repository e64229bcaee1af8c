// The chat server replacement: what it answers to each message of the protocol.
using System.Security.Cryptography;
using Google.Protobuf;
using iChat;

namespace ChatServer;

public partial class Server
{
    const string RequestsGroup = "Запросы";
    const int ChunkSize = 64 * 1024;

    class CallInfo
    {
        public string Channel;
        public User From;
        public string Number;
        public User To;
        public bool Confirmed;
    }

    class Upload
    {
        public StartFileUploadRequest Request;
        public StoredFile File;
        public FileStream Stream;
    }

    readonly Dictionary<string, CallInfo> calls = new();
    readonly Dictionary<long, Upload> uploads = new();
    long nextTransferId = 1;

    void Handle(Connection conn, Message msg)
    {
        if (msg.BodyCase == Message.BodyOneofCase.StartFileDownloadRequest && conn.User != null)
        {
            Download(conn, msg.StartFileDownloadRequest);
            return;
        }
        lock (state)
        {
            switch (msg.BodyCase)
            {
                case Message.BodyOneofCase.RegisterUser:
                    conn.Send(new Message { AuthRegResponse = Register(msg.RegisterUser) });
                    break;
                case Message.BodyOneofCase.ConfirmEmail:
                    conn.Send(new Message { AuthRegResponse = Confirm(msg.ConfirmEmail) });
                    break;
                case Message.BodyOneofCase.AuthUser:
                    conn.Send(new Message { AuthRegResponse = SignIn(msg.AuthUser) });
                    break;
                case Message.BodyOneofCase.AuthDevice:
                    AuthDevice(conn, msg.AuthDevice);
                    break;
                case Message.BodyOneofCase.Heartbeat:
                    conn.Send(new Message { Heartbeat = new Heartbeat() });
                    break;
                default:
                    if (conn.User == null)
                        conn.Send(new Message { DeleteData = new DeleteData { Reason = "Устройство не найдено на сервере, войдите в аккаунт снова" } });
                    else
                        HandleSession(conn, conn.User, msg);
                    break;
            }
            if (msg.BodyCase is not (Message.BodyOneofCase.Heartbeat or Message.BodyOneofCase.SendFileChunk or Message.BodyOneofCase.ConfirmFileChunk))
                state.Save();
        }
    }

    void HandleSession(Connection conn, User me, Message msg)
    {
        me.LastOnline = State.Now();
        switch (msg.BodyCase)
        {
            case Message.BodyOneofCase.Hello:
                conn.Live = true;
                conn.Send(new Message { UserInfo = Info(me) });
                conn.Send(new Message { SipData = new SipData { Login = "s" + me.Id, Password = me.SipPassword, Server = "localhost", Port = 5060 } });
                Print($"{me.Email} в сети");
                if (string.IsNullOrEmpty(me.Devices.First(d => d.Thumbprint == conn.Thumbprint).PushToken))
                    conn.Send(new Message { RequestPushData = new RequestPushData() });
                break;
            case Message.BodyOneofCase.AssignPushData:
                me.Devices.First(d => d.Thumbprint == conn.Thumbprint).PushToken = msg.AssignPushData.PushToken;
                break;
            case Message.BodyOneofCase.RequestContactList:
                conn.Send(new Message { ContactList = ListOf(me) });
                break;
            case Message.BodyOneofCase.RequestNewMessages:
                var fresh = new ChatMessages();
                fresh.Data.AddRange(state.Messages.Where(m => m.To == me.Id && m.Id > msg.RequestNewMessages.LastKnownId && m.Status == DeliveryStatus.Sent).Select(ToWire));
                conn.Send(new Message { ChatMessages = fresh });
                break;
            case Message.BodyOneofCase.RequestLastOnline:
                conn.Send(new Message { LastOnlineData = LastOnline(me) });
                break;
            case Message.BodyOneofCase.RequestUserInfo:
                conn.Send(new Message { OtherUserInfo = UserLookup(me, msg.RequestUserInfo.IChatId) });
                break;
            case Message.BodyOneofCase.AddUserRequest:
                AddUser(conn, me, msg.AddUserRequest);
                break;
            case Message.BodyOneofCase.AuthContactRequest:
                AuthContact(conn, me, msg.AuthContactRequest);
                break;
            case Message.BodyOneofCase.RenameContact:
                if (me.Contacts.TryGetValue(msg.RenameContact.ChatId, out var renamed))
                {
                    renamed.Name = msg.RenameContact.NewName;
                    conn.Send(msg);
                    Changed(me);
                }
                break;
            case Message.BodyOneofCase.ChatMessage:
                OnChatMessage(conn, me, msg.ChatMessage);
                break;
            case Message.BodyOneofCase.UpdateDeliveryStatus:
                OnDeliveryStatus(me, msg.UpdateDeliveryStatus);
                break;
            case Message.BodyOneofCase.RequestMessagesStatus:
                var r = msg.RequestMessagesStatus;
                var mine = state.Messages.Where(m => m.From == me.Id && m.Id >= r.StartId && (r.ChatId == 0 || m.To == r.ChatId) && m.Status is DeliveryStatus.Delivered or DeliveryStatus.Read);
                foreach (var group in mine.GroupBy(m => m.Status))
                    conn.Send(new Message { UpdateDeliveryStatus = new UpdateDeliveryStatus { Status = group.Key, Ids = { group.Select(m => m.Id) } } });
                break;
            case Message.BodyOneofCase.CheckMessageRecievedRequest:
                conn.Send(new Message { CheckMessageRecievedResponce = CheckReceived(conn, msg.CheckMessageRecievedRequest) });
                break;
            case Message.BodyOneofCase.StartFileUploadRequest:
                StartUpload(conn, me, msg.StartFileUploadRequest);
                break;
            case Message.BodyOneofCase.SendFileChunk:
                if (uploads.TryGetValue(msg.SendFileChunk.Id, out var up))
                {
                    msg.SendFileChunk.Data.WriteTo(up.Stream);
                    conn.Send(new Message { ConfirmFileChunk = new ConfirmFileChunk { Id = msg.SendFileChunk.Id } });
                }
                break;
            case Message.BodyOneofCase.FinishFileTransfer:
                FinishUpload(conn, me, msg.FinishFileTransfer.Id);
                break;
            case Message.BodyOneofCase.ForwardFileRequest:
                conn.Send(new Message { ForwardFileResponse = Forward(conn, me, msg.ForwardFileRequest) });
                break;
            case Message.BodyOneofCase.ConfirmCall:
                if (calls.TryGetValue(msg.ConfirmCall.Channel, out var confirmed) && !confirmed.Confirmed)
                {
                    confirmed.Confirmed = true;
                    Print($"Звонок {confirmed.Channel} подтвержден");
                }
                break;
            case Message.BodyOneofCase.CancelCall:
                if (calls.TryGetValue(msg.CancelCall.Channel, out var declined) && declined.To == me)
                {
                    calls.Remove(declined.Channel);
                    Print($"Звонок {declined.Channel} отклонен");
                }
                break;
            case Message.BodyOneofCase.RequestCallInfo:
                foreach (var call in calls.Values.Where(c => c.To == me && !c.Confirmed))
                    conn.Send(new Message { StartCall = StartCallOf(call) });
                break;
        }
    }

    UserInfo Info(User user) => new UserInfo
    {
        Id = user.Id,
        Name = user.Name,
        Email = user.Email,
        IChatId = user.IChatId,
        AndroidVersion = AndroidVersion,
        HaveExternalCalls = ExternalCalls,
    };

    static AuthRegResponse Fail(FailReason reason, string message) => new AuthRegResponse { Success = false, Reason = reason, Message = message };

    static string NewToken(User user)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        user.Tokens.Add(token);
        if (user.Tokens.Count > 5)
            user.Tokens.RemoveAt(0);
        return token;
    }

    AuthRegResponse Register(RegisterUser r)
    {
        if (string.IsNullOrWhiteSpace(r.Email) || string.IsNullOrEmpty(r.Password) || string.IsNullOrWhiteSpace(r.Name))
            return Fail(FailReason.WrongData, "Заполните все поля");
        var user = state.ByEmail(r.Email);
        if (user?.Confirmed == true)
            return Fail(FailReason.AlreadyExists, "Пользователь с таким e-mail уже зарегистрирован");
        if (user == null)
            user = state.AddUser(r.Email, r.Name.Trim(), r.Password);
        else
        {
            user.Name = r.Name.Trim();
            State.SetPassword(user, r.Password);
        }
        LastCode = user.Code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        Print($"Код подтверждения для {user.Email}: {user.Code}");
        return new AuthRegResponse { Success = true, Message = $"Код подтверждения отправлен на {user.Email}" };
    }

    AuthRegResponse Confirm(ConfirmEmail r)
    {
        var user = state.ByEmail(r.Email);
        if (user == null)
            return Fail(FailReason.NotFound, "Пользователь с таким e-mail не найден");
        if (user.Confirmed || user.Code != r.Code?.Trim())
            return Fail(FailReason.WrongCode, "Неверный код подтверждения");
        user.Confirmed = true;
        user.Code = null;
        State.Touch(user);
        return new AuthRegResponse { Success = true, AuthToken = NewToken(user) };
    }

    AuthRegResponse SignIn(AuthUser r)
    {
        var user = state.ByEmail(r.Email);
        if (user == null)
            return Fail(FailReason.NotFound, "Пользователь с таким e-mail не найден");
        if (!State.CheckPassword(user, r.Password))
            return Fail(FailReason.WrongData, "Неверный пароль");
        if (!user.Confirmed)
            return Fail(FailReason.NeedConfirmation, "E-mail не подтвержден");
        return new AuthRegResponse { Success = true, AuthToken = NewToken(user) };
    }

    void AuthDevice(Connection conn, AuthDevice r)
    {
        var user = state.ByEmail(r.Email);
        if (user == null || !user.Confirmed || !user.Tokens.Contains(r.AuthToken))
        {
            conn.Send(new Message { AuthRegResponse = Fail(FailReason.SessionNotFound, "Время сессии истекло, авторизуйтесь еще раз") });
            return;
        }
        if (conn.Thumbprint == null)
        {
            conn.Send(new Message { AuthRegResponse = Fail(FailReason.WrongData, "Устройство не предъявило сертификат") });
            return;
        }
        foreach (var other in state.Users)
            other.Devices.RemoveAll(d => d.Thumbprint == conn.Thumbprint);
        user.Devices.Add(new Device { Thumbprint = conn.Thumbprint });
        conn.User = user;
        Print($"Устройство привязано к {user.Email}");
        conn.Send(new Message { UserInfo = Info(user) });
    }

    ContactList ListOf(User user)
    {
        var list = new ContactList { UpdateTime = user.ListTime };
        foreach (var (id, entry) in user.Contacts)
        {
            list.ContactList_.Add(new ContactListEntry
            {
                Id = id,
                Name = entry.Name ?? "",
                Group = entry.Group ?? "",
                Type = ContactType.User,
                AuthType = entry.Auth,
                Request = entry.Auth == UserAuth.Request,
                IChatId = state.ById(id)?.IChatId ?? "",
            });
        }
        return list;
    }

    // A changed list gets a new time and goes to the user's open connections; an offline user with a new request gets a push.
    void Changed(User user, bool request = false)
    {
        State.Touch(user);
        if (!SendTo(user, new Message { ContactList = ListOf(user) }) && request)
            Push(user, 5);
    }

    LastOnlineData LastOnline(User me)
    {
        var data = new LastOnlineData();
        foreach (var user in me.Contacts.Keys.Select(state.ById).Where(u => u != null))
        {
            var time = IsOnline(user) ? State.Now() : user.LastOnline;
            if (time != 0)
                data.Data.Add(new LastOnlineData.Types.LastOnlineEntry { Id = user.Id, Timestamp = time });
        }
        return data;
    }

    OtherUserInfo UserLookup(User me, string iChatId)
    {
        var other = state.ByIChatId(iChatId);
        if (other == null)
            return new OtherUserInfo { Auth = UserAuth.Unknown, Message = "Пользователь с таким iChat ID не найден" };
        return new OtherUserInfo
        {
            Name = other.Name,
            IChatId = other.IChatId,
            Auth = me.Contacts.TryGetValue(other.Id, out var entry) ? entry.Auth : UserAuth.Unknown,
        };
    }

    void AddUser(Connection conn, User me, AddUserRequest r)
    {
        var other = state.ByIChatId(r.IChatId);
        string error = null;
        if (other == null)
            error = "Пользователь с таким iChat ID не найден";
        else if (other == me)
            error = "Нельзя добавить самого себя";
        else if (me.Contacts.TryGetValue(other.Id, out var known) && known.Auth == UserAuth.InContactList)
            error = "Пользователь уже в списке контактов";
        conn.Send(new Message { AddUserResponse = new AddUserResponse { Success = error == null, Message = error ?? "" } });
        if (error != null)
            return;
        // A request the other side already sent makes both sides contacts at once.
        other.Contacts.TryGetValue(me.Id, out var theirs);
        var mutual = theirs?.Auth is UserAuth.Wait or UserAuth.InContactList;
        me.Contacts[other.Id] = new ContactEntry
        {
            Name = string.IsNullOrWhiteSpace(r.Name) ? other.Name : r.Name.Trim(),
            Group = r.Group ?? "",
            Auth = mutual ? UserAuth.InContactList : UserAuth.Wait,
        };
        if (mutual)
            theirs.Auth = UserAuth.InContactList;
        else
            other.Contacts[me.Id] = new ContactEntry { Name = theirs?.Name ?? me.Name, Group = theirs?.Group ?? RequestsGroup, Auth = UserAuth.Request };
        Changed(me);
        Changed(other, !mutual);
    }

    void AuthContact(Connection conn, User me, AuthContactRequest r)
    {
        var other = state.ById(r.ChatId);
        var ok = other != null && me.Contacts.ContainsKey(r.ChatId);
        conn.Send(new Message { AuthContactResponse = new AuthContactResponse { Success = ok } });
        if (!ok)
            return;
        other.Contacts.TryGetValue(me.Id, out var theirs);
        if (r.Auth)
        {
            var mine = me.Contacts[r.ChatId];
            mine.Auth = UserAuth.InContactList;
            if (!string.IsNullOrWhiteSpace(r.Name))
                mine.Name = r.Name.Trim();
            if (!string.IsNullOrWhiteSpace(r.Group))
                mine.Group = r.Group;
            if (theirs != null)
                theirs.Auth = UserAuth.InContactList;
        }
        else
        {
            me.Contacts.Remove(r.ChatId);
            if (theirs != null)
                theirs.Auth = UserAuth.Refused;
        }
        Changed(me);
        Changed(other);
    }

    static bool MayWrite(User me, long chatId) =>
        me.Contacts.TryGetValue(chatId, out var entry) && entry.Auth != UserAuth.Refused;

    ChatMessage ToWire(StoredMessage m) => new ChatMessage
    {
        Id = m.Id,
        ChatId = m.From,
        SenderId = m.From,
        Text = m.Text ?? "",
        CustomTextData = m.TextData ?? "",
        CustomBinData = ByteString.CopyFrom(m.BinData ?? []),
        Type = m.Type,
        Timestamp = m.Timestamp,
        Status = m.Status,
        DefaultName = state.ById(m.From)?.Name ?? "",
        QuoteData = m.Quote == null ? null : QuoteData.Parser.ParseFrom(m.Quote),
        IsForwarded = m.IsForwarded,
    };

    StoredMessage Store(Connection conn, long to, long localId, ChatMessageType type, string text, string textData, byte[] binData, QuoteData quote, bool forwarded)
    {
        var m = new StoredMessage
        {
            Id = state.NextMessageId++,
            From = conn.User.Id,
            To = to,
            Device = conn.Thumbprint,
            LocalId = localId,
            Type = type,
            Text = text,
            TextData = textData,
            BinData = binData,
            Timestamp = State.Now(),
            Status = DeliveryStatus.Sent,
            Quote = quote?.ToByteArray(),
            IsForwarded = forwarded,
        };
        state.Messages.Add(m);
        return m;
    }

    void Deliver(StoredMessage m)
    {
        var to = state.ById(m.To);
        if (!SendTo(to, new Message { ChatMessage = ToWire(m) }))
            Push(to, 0, m.From, m.Type == ChatMessageType.MissedCall);
    }

    void OnChatMessage(Connection conn, User me, ChatMessage c)
    {
        if (!MayWrite(me, c.ChatId))
        {
            conn.Send(new Message { SetErrorToMessage = new SetErrorToMessage { ClientId = c.Id } });
            return;
        }
        // A message sent again after a reconnect keeps the server id it got the first time.
        var m = state.Messages.FirstOrDefault(x => x.From == me.Id && x.Device == conn.Thumbprint && x.LocalId == c.Id);
        var isNew = m == null;
        m ??= Store(conn, c.ChatId, c.Id, c.Type, c.Text, c.CustomTextData, c.CustomBinData.ToByteArray(), c.QuoteData, c.IsForwarded);
        conn.Send(new Message { AssignServerIdToMessage = new AssignServerIdToMessage { ClientId = c.Id, NewId = m.Id, Timestamp = m.Timestamp } });
        if (isNew)
            Deliver(m);
    }

    void OnDeliveryStatus(User me, UpdateDeliveryStatus u)
    {
        if (u.Status is not (DeliveryStatus.Delivered or DeliveryStatus.Read))
            return;
        var changed = state.Messages.Where(m => m.To == me.Id && u.Ids.Contains(m.Id) && m.Status < u.Status).ToList();
        foreach (var m in changed)
            m.Status = u.Status;
        foreach (var bySender in changed.GroupBy(m => m.From))
        {
            var sender = state.ById(bySender.Key);
            if (!SendTo(sender, new Message { UpdateDeliveryStatus = new UpdateDeliveryStatus { Status = u.Status, Ids = { bySender.Select(m => m.Id) } } }))
                Push(sender, 2);
        }
    }

    CheckMessageRecievedResponce CheckReceived(Connection conn, CheckMessageRecievedRequest r)
    {
        var res = new CheckMessageRecievedResponce();
        foreach (var localId in r.LocalIds)
        {
            var m = state.Messages.FirstOrDefault(x => x.From == conn.User.Id && x.Device == conn.Thumbprint && x.LocalId == localId);
            if (m == null)
            {
                res.ErrorIds.Add(localId);
                continue;
            }
            res.RecievedIds.Add(localId);
            res.ServerIds.Add(m.Id);
            res.ServerTime.Add(m.Timestamp);
            res.Status.Add(m.Status);
        }
        return res;
    }

    void StartUpload(Connection conn, User me, StartFileUploadRequest r)
    {
        if (!MayWrite(me, r.ChatId))
        {
            conn.Send(new Message { StartFileUploadResponse = new StartFileUploadResponse { Success = false, Message = "Нельзя отправить файл в этот чат" } });
            return;
        }
        var file = new StoredFile { Id = state.NextFileId++, Name = r.FileName, Size = r.FileSize };
        var id = nextTransferId++;
        uploads[id] = new Upload { Request = r, File = file, Stream = File.Create(Path.Combine(state.FilesDir, file.Id.ToString())) };
        var chunk = r.MaxChunkSize > 0 ? Math.Min(r.MaxChunkSize, ChunkSize) : ChunkSize;
        conn.Send(new Message { StartFileUploadResponse = new StartFileUploadResponse { Id = id, Success = true, ChunkSize = chunk } });
    }

    void FinishUpload(Connection conn, User me, long id)
    {
        if (!uploads.Remove(id, out var up))
            return;
        up.File.Size = up.Stream.Length;
        up.Stream.Dispose();
        state.Files.Add(up.File);
        var r = up.Request;
        var m = SendFile(conn, r.ChatId, r.LocalId, up.File, r.Preview.ToByteArray(), r.IsForwarded);
        conn.Send(new Message { FileUploadFinished = new FileUploadFinished { LocalId = r.LocalId, ServerId = m.Id, FileId = up.File.Id, FileSize = up.File.Size, Timestamp = m.Timestamp } });
        Deliver(m);
    }

    // A file message carries the file's name as text, its preview as binary data and "size:file id" as text data.
    StoredMessage SendFile(Connection conn, long chatId, long localId, StoredFile file, byte[] preview, bool forwarded)
    {
        var type = preview.Length > 0 ? ChatMessageType.FileWithPreview : ChatMessageType.File;
        return Store(conn, chatId, localId, type, file.Name, $"{file.Size}:{file.Id}", preview, null, forwarded);
    }

    ForwardFileResponse Forward(Connection conn, User me, ForwardFileRequest r)
    {
        var file = state.Files.FirstOrDefault(f => f.Id == r.MessageId);
        if (file == null || !MayWrite(me, r.TargetChat))
            return new ForwardFileResponse { Success = false, Message = "Не удалось переслать файл" };
        var m = SendFile(conn, r.TargetChat, r.LocalMessage, file, r.Preview.ToByteArray(), true);
        Deliver(m);
        return new ForwardFileResponse { Success = true, ServerId = m.Id, FileId = file.Id, Timestamp = m.Timestamp };
    }

    // Sent on the connection's own thread, outside the lock: the response, the chunks, then the finish.
    void Download(Connection conn, StartFileDownloadRequest r)
    {
        StoredFile file;
        long id;
        lock (state)
        {
            file = state.Files.FirstOrDefault(f => f.Id == r.MessageId);
            id = nextTransferId++;
        }
        var path = file == null ? null : Path.Combine(state.FilesDir, file.Id.ToString());
        if (path == null || !File.Exists(path))
        {
            conn.Send(new Message { StartFileDownloadResponse = new StartFileDownloadResponse { Id = id, Success = false, Message = "Файл не найден" } });
            return;
        }
        var chunk = r.MaxChunkSize > 0 ? Math.Min(r.MaxChunkSize, ChunkSize) : ChunkSize;
        conn.Send(new Message { StartFileDownloadResponse = new StartFileDownloadResponse { Id = id, Success = true, ChunkSize = chunk } });
        using var stream = File.OpenRead(path);
        var buffer = new byte[chunk];
        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
            conn.Send(new Message { SendFileChunk = new SendFileChunk { Id = id, Data = ByteString.CopyFrom(buffer, 0, read) } });
        conn.Send(new Message { FinishFileTransfer = new FinishFileTransfer { Id = id } });
    }

    StartCall StartCallOf(CallInfo call) => new StartCall
    {
        Internal = call.From != null,
        Id = call.From?.Id ?? 0,
        Name = call.From?.Name ?? call.Number,
        Channel = call.Channel,
    };

    // Console "call FROM TO": FROM and TO are a user's id, iChat id or e-mail; a FROM that names no user is an outside number.
    public string Call(string from, string to)
    {
        lock (state)
        {
            var target = state.Find(to);
            if (target == null)
            {
                Print($"Пользователь {to} не найден");
                return null;
            }
            var call = new CallInfo { Channel = Convert.ToHexString(RandomNumberGenerator.GetBytes(4)).ToLowerInvariant(), From = state.Find(from), Number = from, To = target };
            calls[call.Channel] = call;
            if (!SendTo(target, new Message { StartCall = StartCallOf(call) }))
                Push(target, 1);
            Print($"Звонок {call.Channel}: {from} -> {target.Email}");
            return call.Channel;
        }
    }

    // Console "cancel CHANNEL": the caller gives up before the call was taken; the callee's app closes the call, and a
    // call from a user becomes a missed call in the chat.
    public void Cancel(string channel)
    {
        lock (state)
        {
            if (!calls.Remove(channel, out var call))
            {
                Print($"Звонок {channel} не найден");
                return;
            }
            SendTo(call.To, new Message { CancelCall = new CancelCall { Channel = call.Channel } });
            if (call.From != null)
            {
                var m = new StoredMessage { Id = state.NextMessageId++, From = call.From.Id, To = call.To.Id, Type = ChatMessageType.MissedCall, Text = "", TextData = "", Timestamp = State.Now(), Status = DeliveryStatus.Sent };
                state.Messages.Add(m);
                // The missed call is pushed also to a connected app, which may be in the background.
                SendTo(call.To, new Message { ChatMessage = ToWire(m) });
                Push(call.To, 0, m.From, true);
                state.Save();
            }
            Print($"Звонок {channel} отменен");
        }
    }
}
