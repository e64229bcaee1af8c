/*
 * Runs the client side of the chat protocol over Client<object> connections, each made by the
 * factory given to SetCustomConnectionFactory with the static Host and Port. DoLongConnection
 * opens a lasting session: it sends Hello, then a background reader thread passes each incoming
 * Message to Handle, which raises the matching static event. A background writer thread sends what
 * QueueMessage puts in the queue, or a Heartbeat after 10 seconds with nothing queued. Whichever
 * loop ends first calls Dispose, which closes the queue and the connection and raises Disconnected
 * once. The static request methods each use a short connection instead: one request and its first
 * non-Heartbeat answer (Request and Next), a batch closed by Bye whose answers are all handled
 * (DoRequests), or a chunk-by-chunk file exchange.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace iChat
{
    /// <summary>
    /// The app's session with the server. A long connection says Hello, then a reader thread
    /// raises the static events for every incoming message while a writer thread sends the
    /// queue, or a Heartbeat after 10 idle seconds. Short connections send their requests and
    /// read the answers.
    /// </summary>
    public class ChatClient : IDisposable
    {
        /// <summary>
        /// Thrown by UploadFileAsync and DownloadFileAsync when the server's start answer is
        /// missing or unsuccessful; it carries the server's message or a fixed fallback text.
        /// </summary>
        public class TransferException : Exception
        {
            public TransferException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// Milliseconds WriteLoop waits on the queue before sending a Heartbeat in place of a
        /// message, so even an idle long connection sends something at least this often.
        /// </summary>
        const int HeartbeatPeriod = 10000;
        /// <summary>
        /// 65536 bytes, offered to the server as MaxChunkSize in both transfer requests; the upload
        /// buffer is sized by the server's answer, not by this value.
        /// </summary>
        const int ChunkSize = 64 * 1024;
        /// <summary>
        /// Machine name and assembly version string, sent with Hello and with every authentication
        /// request so the server can tell devices and builds apart.
        /// </summary>
        static readonly string Device = Environment.MachineName;
        static readonly string Version = typeof(ChatClient).Assembly.GetName().Version.ToString();
        /// <summary>
        /// Every connection, long or short, comes from this factory through Connect, so it must be
        /// set before the first call; while it is null, Connect throws NullReferenceException.
        /// </summary>
        static Func<string, int, Task<Client<object>>> connectionFactory;

        public static string Host { get; set; }

        public static int Port { get; set; }

        public static ClientType Type { get; set; }

        public static int ActiveWindowsCount { get; set; }

        /// <summary>
        /// These events are static and shared by all sessions and short connections, so handlers
        /// run on whichever thread called Handle: a long connection's reader thread, or the thread
        /// DoRequests continues on after its await.
        /// </summary>
        public static event Action<long, long, DateTime> MessageDelivered;
        /// <summary>
        /// Queried when the server sends RequestPushData; with no handler, or a null return, an
        /// empty token is sent.
        /// </summary>
        public static event Func<string> OnPushTokenRequested;
        public static event Action<ContactList> ContactListChanged;
        public static event Action<string> DeleteData;
        public static event Action<long[], DeliveryStatus> OnDeliveryStatusChanged;
        public static event Action<ChatMessage[], bool> OnNewMessages;
        public static event Action<SipData> OnSipDataReciever;
        /// <summary>
        /// A false return makes Handle answer Busy; with no handler, or true, nothing is sent. With
        /// several handlers only the last handler's return value counts.
        /// </summary>
        public static event Func<StartCall, bool> OnIncomingCall;
        public static event Action<UserInfo> OnUserInfo;
        public static event Action<CancelCall> OnCallCanceled;
        public static event Action<RenameContact> OnContactRenamed;
        public static event Action<LastOnlineData.Types.LastOnlineEntry[]> OnContactLastOnlineData;
        public static event Action<long> OnErrorMessage;
        public static event Action<CheckMessageRecievedResponce> OnCheckMessageResponce;

        /// <summary>
        /// Raised once, when the stream ends or the session is disposed.
        /// </summary>
        public event Action Disconnected;

        /// <summary>
        /// Shared by the reader thread, the writer thread and Handle's replies; Client.Send takes a
        /// lock on the stream, so their writes do not interleave.
        /// </summary>
        readonly Client<object> client;
        /// <summary>
        /// Outgoing messages for WriteLoop, sent in the order they were added.
        /// </summary>
        readonly BlockingCollection<Message> queue = new BlockingCollection<Message>();
        /// <summary>
        /// 0 until the first Dispose, then 1; it is swapped atomically because both loops and the
        /// owner may call Dispose.
        /// </summary>
        int disposed;

        /// <summary>
        /// Private, so sessions come only from DoLongConnection, which also starts the threads.
        /// </summary>
        ChatClient(Client<object> client)
        {
            this.client = client;
        }

        public static void SetCustomConnectionFactory(Func<string, int, Task<Client<object>>> factory)
        {
            connectionFactory = factory;
        }

        static Task<Client<object>> Connect()
        {
            return connectionFactory(Host, Port);
        }

        /// <summary>
        /// Tries up to the given number of times; null when no attempt connects.
        /// </summary>
        public static async Task<ChatClient> DoLongConnection(int attempts)
        {
            // Each attempt makes a fresh connection; an exception from connecting or from sending
            // Hello moves on to the next attempt. With attempts at 0 or below the loop never runs
            // and null is returned.
            for (int i = 0; i < attempts; i++)
            {
                try
                {
                    var chat = new ChatClient(await Connect().ConfigureAwait(false));
                    // Hello is sent directly, before the writer thread exists, so it is the first
                    // message on the connection.
                    chat.client.Send(new Message { Hello = new Hello { Device = Device, Version = Version, Type = Type } });
                    // Background threads do not keep the process alive. Each loop calls Dispose
                    // when it ends, so when either one fails the session closes and the other loop
                    // ends as well.
                    new Thread(chat.ReadLoop) { IsBackground = true }.Start();
                    new Thread(chat.WriteLoop) { IsBackground = true }.Start();
                    return chat;
                }
                catch (Exception)
                {
                }
            }
            return null;
        }

        public void QueueMessage(Message message)
        {
            try
            {
                // Once Dispose has called CompleteAdding, Add throws InvalidOperationException;
                // catching it means messages queued after a disconnect are silently dropped.
                queue.Add(message);
            }
            catch (InvalidOperationException)
            {
            }
        }

        void ReadLoop()
        {
            try
            {
                Message message;
                // Receive returns null at the end of the stream or on a frame that does not parse,
                // which ends the loop. Any exception, including one thrown by an event handler,
                // ends it too.
                while ((message = client.Receive()) != null)
                {
                    Handle(message, client);
                }
            }
            catch (Exception)
            {
            }
            Dispose();
        }

        void WriteLoop()
        {
            try
            {
                while (!queue.IsCompleted)
                {
                    // False means the wait of HeartbeatPeriod timed out, or the queue was
                    // completed and empty; in both cases a Heartbeat is sent.
                    if (!queue.TryTake(out var message, HeartbeatPeriod))
                    {
                        message = new Message { Heartbeat = new Heartbeat() };
                    }
                    client.Send(message);
                }
            }
            catch (Exception)
            {
            }
            Dispose();
        }

        public void Dispose()
        {
            // Exchange returns the previous value, so only the first caller gets 0 and shuts down;
            // every later call returns at once.
            if (Interlocked.Exchange(ref disposed, 1) != 0)
            {
                return;
            }
            // Completing the queue lets WriteLoop leave and makes later QueueMessage calls drop
            // their message; disposing the client makes the reader's Receive end or throw.
            queue.CompleteAdding();
            client.Dispose();
            // Raised on the thread that won the exchange above, which may be the reader, the
            // writer or the owner.
            Disconnected?.Invoke();
        }

        /// <summary>
        /// Maps each body case to its static event; cases that are not listed, Heartbeat among
        /// them, are ignored. It is static so DoRequests can reuse it for short-connection answers,
        /// and the client argument receives the Busy and push-token replies.
        /// </summary>
        static void Handle(Message message, Client<object> client)
        {
            switch (message.BodyCase)
            {
                case Message.BodyOneofCase.ContactList:
                    ContactListChanged?.Invoke(message.ContactList);
                    break;
                case Message.BodyOneofCase.ChatMessages:
                    // A ChatMessages batch and a single ChatMessage share OnNewMessages; the bool
                    // tells handlers which of the two arrived.
                    OnNewMessages?.Invoke(message.ChatMessages.Data.ToArray(), true);
                    break;
                case Message.BodyOneofCase.ChatMessage:
                    OnNewMessages?.Invoke(new[] { message.ChatMessage }, false);
                    break;
                case Message.BodyOneofCase.AssignServerIdToMessage:
                    var assign = message.AssignServerIdToMessage;
                    // Timestamp is read as a Windows file time, counted in 100-nanosecond ticks
                    // since 1601 UTC.
                    MessageDelivered?.Invoke(assign.ClientId, assign.NewId, DateTime.FromFileTimeUtc(assign.Timestamp));
                    break;
                case Message.BodyOneofCase.UpdateDeliveryStatus:
                    OnDeliveryStatusChanged?.Invoke(message.UpdateDeliveryStatus.Ids.ToArray(), message.UpdateDeliveryStatus.Status);
                    break;
                case Message.BodyOneofCase.DeleteData:
                    DeleteData?.Invoke(message.DeleteData.Reason);
                    break;
                case Message.BodyOneofCase.SipData:
                    OnSipDataReciever?.Invoke(message.SipData);
                    break;
                case Message.BodyOneofCase.StartCall:
                    // The comparison is true only when a handler exists and returns false; with no
                    // handler the null result is not equal to false.
                    if (OnIncomingCall?.Invoke(message.StartCall) == false)
                    {
                        client.Send(new Message { CallResult = CallResult.Busy });
                    }
                    break;
                case Message.BodyOneofCase.UserInfo:
                    OnUserInfo?.Invoke(message.UserInfo);
                    break;
                case Message.BodyOneofCase.CancelCall:
                    OnCallCanceled?.Invoke(message.CancelCall);
                    break;
                case Message.BodyOneofCase.RenameContact:
                    OnContactRenamed?.Invoke(message.RenameContact);
                    break;
                case Message.BodyOneofCase.LastOnlineData:
                    OnContactLastOnlineData?.Invoke(message.LastOnlineData.Data.ToArray());
                    break;
                case Message.BodyOneofCase.SetErrorToMessage:
                    OnErrorMessage?.Invoke(message.SetErrorToMessage.ClientId);
                    break;
                case Message.BodyOneofCase.CheckMessageRecievedResponce:
                    OnCheckMessageResponce?.Invoke(message.CheckMessageRecievedResponce);
                    break;
                case Message.BodyOneofCase.RequestPushData:
                    client.Send(new Message { AssignPushData = new AssignPushData { PushToken = OnPushTokenRequested?.Invoke() ?? "" } });
                    break;
            }
        }

        /// <summary>
        /// Sends the requests and a Bye on a short connection; the server answers them in order
        /// and closes, and every answer is handled as on the long connection and returned.
        /// </summary>
        public static async Task<List<Message>> DoRequests(params Message[] requests)
        {
            // Every request is written before any answer is read, and reading stops only when
            // Receive returns null, that is, when the server closes the stream or a frame does not
            // parse.
            var answers = new List<Message>();
            using (var client = await Connect().ConfigureAwait(false))
            {
                foreach (var request in requests)
                {
                    client.Send(request);
                }
                // The read loop below relies on the server closing the connection after the Bye.
                client.Send(new Message { Bye = new Bye() });
                Message message;
                while ((message = client.Receive()) != null)
                {
                    Handle(message, client);
                    answers.Add(message);
                }
            }
            return answers;
        }

        /// <summary>
        /// The answer list is discarded, but the answers still raise their events through Handle.
        /// </summary>
        public static Task UpdateDeliveryStatus(long[] ids, DeliveryStatus status)
        {
            return DoRequests(MessageBuilder.UpdateDeliveryStatus(status, ids));
        }

        /// <summary>
        /// Returns the next non-Heartbeat message and raises no events. A null from Receive becomes
        /// EndOfStreamException, so callers get an exception rather than a null.
        /// </summary>
        static Message Next(Client<object> client)
        {
            Message message;
            do
            {
                message = client.Receive() ?? throw new EndOfStreamException();
            }
            while (message.BodyCase == Message.BodyOneofCase.Heartbeat);
            return message;
        }

        /// <summary>
        /// Sends one request on a short connection and returns the server's answer.
        /// </summary>
        static async Task<Message> Request(Message request)
        {
            // The connection is disposed once the first real answer is read; anything the server
            // sends after it is never read.
            using (var client = await Connect().ConfigureAwait(false))
            {
                client.Send(request);
                return Next(client);
            }
        }

        public static async Task<AuthRegResponse> AuthUserAsync(string email, string password)
        {
            var request = new AuthUser { Email = email, Password = password, Device = Device, ClientType = Type };
            // A protobuf oneof accessor gives null for a body that is not set, so if the server
            // answers with any other body, the result is null.
            return (await Request(new Message { AuthUser = request }).ConfigureAwait(false)).AuthRegResponse;
        }

        public static async Task<AuthRegResponse> RegisterUserAsync(string email, string name, string password)
        {
            var request = new RegisterUser { Email = email, Name = name, Password = password, Device = Device, ClientType = Type };
            return (await Request(new Message { RegisterUser = request }).ConfigureAwait(false)).AuthRegResponse;
        }

        public static async Task<AuthRegResponse> ConfirmEmailAsync(string email, string code)
        {
            var request = new ConfirmEmail { Email = email, Code = code, Device = Device, ClientType = Type };
            return (await Request(new Message { ConfirmEmail = request }).ConfigureAwait(false)).AuthRegResponse;
        }

        /// <summary>
        /// The connection presents the client certificate, which the server binds to the user;
        /// null when the server refuses the token.
        /// </summary>
        public static async Task<UserInfo> AuthDeviceAsync(string token, string email)
        {
            var request = new AuthDevice { AuthToken = token, Email = email, Device = Device, ClientType = Type };
            return (await Request(new Message { AuthDevice = request }).ConfigureAwait(false)).UserInfo;
        }

        public static async Task<OtherUserInfo> RequestUserInfoAsync(string iChatId)
        {
            return (await Request(new Message { RequestUserInfo = new RequestUserInfo { IChatId = iChatId } }).ConfigureAwait(false)).OtherUserInfo;
        }

        public static async Task<AddUserResponse> AddUserAsync(string iChatId, string name, string group)
        {
            var request = new AddUserRequest { IChatId = iChatId, Name = name, Group = group };
            return (await Request(new Message { AddUserRequest = request }).ConfigureAwait(false)).AddUserResponse;
        }

        /// <summary>
        /// The answer echoes the new name, and is handled as on the long connection.
        /// </summary>
        public static async Task<RenameResult> RenameContactAsync(long chatId, string newName)
        {
            var answers = await DoRequests(new Message { RenameContact = new RenameContact { ChatId = chatId, NewName = newName } }).ConfigureAwait(false);
            var renamed = answers.FirstOrDefault(m => m.RenameContact != null)?.RenameContact;
            // Success depends only on whether some answer carried RenameContact; when none did,
            // the result carries a fixed error message.
            return new RenameResult { Success = renamed != null, NewName = renamed?.NewName, ErrorMsg = renamed == null ? "Не удалось переименовать контакт" : null };
        }

        /// <summary>
        /// Accepts (into the group, under the name) or declines the contact's request.
        /// </summary>
        public static async Task<bool> AuthContactAsync(long chatId, bool auth, string name, string group)
        {
            // Null name and group become empty strings, because generated protobuf string setters
            // throw on null.
            var request = new AuthContactRequest { ChatId = chatId, Auth = auth, Name = name ?? "", Group = group ?? "" };
            // True only when the answer is an AuthContactResponse with Success set; any other body
            // gives false.
            return (await Request(new Message { AuthContactRequest = request }).ConfigureAwait(false)).AuthContactResponse?.Success == true;
        }

        public static async Task<ForwardFileResponse> ForwardFileAsync(ForwardFileRequest request)
        {
            return (await Request(new Message { ForwardFileRequest = request }).ConfigureAwait(false)).ForwardFileResponse;
        }

        /// <summary>
        /// StartFileUploadRequest is answered with the chunk size; each SendFileChunk is confirmed
        /// with ConfirmFileChunk, and FinishFileTransfer with FileUploadFinished, which carries the
        /// message's server id. Null when the progress callback stops the transfer.
        /// </summary>
        public static async Task<FileUploadFinished> UploadFileAsync(Stream input, string name, long size, byte[] preview, long chatId, long localId, Func<long, long, bool> progress)
        {
            using (var client = await Connect().ConfigureAwait(false))
            {
                // A null preview becomes an empty array, because ByteString.CopyFrom cannot copy
                // null.
                var request = new StartFileUploadRequest { ChatId = chatId, LocalId = localId, FileName = name, FileSize = size, Preview = Google.Protobuf.ByteString.CopyFrom(preview ?? new byte[0]), MaxChunkSize = ChunkSize };
                client.Send(new Message { StartFileUploadRequest = request });
                var start = Next(client).StartFileUploadResponse;
                if (start == null || !start.Success)
                {
                    throw new TransferException(start?.Message ?? "Ошибка отправки файла");
                }
                // Each chunk holds what one Read returns, at most start.ChunkSize bytes. With an
                // answer of 32768 and full reads, a 100000-byte file goes as 32768, 32768, 32768
                // and 1696 bytes. A ChunkSize of 0 makes the first Read return 0, so no data is
                // sent.
                var buffer = new byte[start.ChunkSize];
                long done = 0;
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    client.Send(new Message { SendFileChunk = new SendFileChunk { Id = start.Id, Data = Google.Protobuf.ByteString.CopyFrom(buffer, 0, read) } });
                    // Waits for the server's answer to each chunk before reading the next, so only
                    // one chunk is in flight at a time; what that answer contains is not checked.
                    Next(client);
                    done += read;
                    // progress gets the bytes sent so far and the declared size. A false return
                    // yields null, and the connection is disposed without FinishFileTransfer.
                    if (!progress(done, size))
                    {
                        return null;
                    }
                }
                client.Send(new Message { FinishFileTransfer = new FinishFileTransfer { Id = start.Id } });
                // Null when the final answer holds some other body.
                return Next(client).FileUploadFinished;
            }
        }

        /// <summary>
        /// The server answers StartFileDownloadResponse, then sends SendFileChunk messages, each
        /// confirmed with ConfirmFileChunk, and ends with FinishFileTransfer. False when the
        /// progress callback stops the transfer or it ends otherwise.
        /// </summary>
        public static async Task<bool> DownloadFileAsync(Stream output, string name, long fileId, long chatId, long size, long senderId, Func<long, long, bool> progress)
        {
            using (var client = await Connect().ConfigureAwait(false))
            {
                var request = new StartFileDownloadRequest { ChatId = chatId, MessageId = fileId, FileName = name, FileSize = size, SenderId = senderId, MaxChunkSize = ChunkSize };
                client.Send(new Message { StartFileDownloadRequest = request });
                var start = Next(client).StartFileDownloadResponse;
                if (start == null || !start.Success)
                {
                    throw new TransferException(start?.Message ?? "Ошибка загрузки файла");
                }
                long done = 0;
                var message = Next(client);
                // Runs while answers are chunks. Each chunk is written and counted before it is
                // confirmed, so a chunk that progress cancels on is already in the output but
                // never confirmed.
                while (message.SendFileChunk != null)
                {
                    message.SendFileChunk.Data.WriteTo(output);
                    done += message.SendFileChunk.Data.Length;
                    if (!progress(done, size))
                    {
                        return false;
                    }
                    client.Send(new Message { ConfirmFileChunk = new ConfirmFileChunk { Id = message.SendFileChunk.Id } });
                    message = Next(client);
                }
                // The first answer that is not a chunk ends the loop; true only if it is
                // FinishFileTransfer. The byte count is never compared with size.
                return message.FinishFileTransfer != null;
            }
        }
    }
}
