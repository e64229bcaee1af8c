using Android.Graphics;
using Newtonsoft.Json;
using Phoera.Binding.Object;
using System;

namespace iChat.ViewModels
{
    /// <summary>
    /// Bindable chat message model. DeliveryStatus only moves forward along InProgress, Sent,
    /// Delivered, Read; other statuses are stored as given. Type drives copy, reply and forward
    /// rights and the short and full texts, and reply or forward also need a nonzero ServerId.
    /// Attachment metadata is stored as text in TextData and parsed lazily into FileData. The
    /// message serializes to JSON with CachedBitmap excluded.
    /// </summary>
    public class Message : BindableObject
    {
        public DeliveryStatus DeliveryStatus
        {
            get => deliveryStatus.Value;
            set
            {
                // The lock makes the read-compare-write on the holder one step with respect to
                // other setters of this message.
                lock (deliveryStatus)
                {
                    // Example: with Delivered current, a late Sent is dropped and Read is
                    // accepted; with Read current, neither Sent nor Delivered takes effect. Any
                    // other status, such as Failed, replaces the value unconditionally.
                    switch (value)
                    {
                        default:
                            deliveryStatus.Value = value;
                            break;
                        // This setter never writes InProgress.
                        case DeliveryStatus.InProgress:
                            break;
                        case DeliveryStatus.Read:
                            if (deliveryStatus.Value == DeliveryStatus.Delivered || deliveryStatus.Value == DeliveryStatus.Sent || deliveryStatus.Value == DeliveryStatus.InProgress)
                            {
                                deliveryStatus.Value = value;
                            }
                            break;
                        case DeliveryStatus.Delivered:
                            if (deliveryStatus.Value == DeliveryStatus.Sent || deliveryStatus.Value == DeliveryStatus.InProgress)
                            {
                                deliveryStatus.Value = value;
                            }
                            break;
                        case DeliveryStatus.Sent:
                            if (deliveryStatus.Value == DeliveryStatus.InProgress)
                            {
                                deliveryStatus.Value = value;
                            }
                            break;
                    }
                }
            }
        }

        public string Text { get; set; }
        public byte[] BinData { get; set; }
        public string TextData { get; set; }
        public long SenderId { get; set; }
        public long ChatId { get; set; }

        public bool IsHighlighted
        {
            get => isHighlighted.Value;
            set => isHighlighted.Value = value;
        }
        public DateTime SentDate
        {
            get => sendData.Value;
            set => sendData.Value = value;
        }
        public QuoteData QuoteData
        {
            get => quoteData.Value;
            set => quoteData.Value = value;
        }

        public bool IsForwarded
        {
            get => isForwarded.Value;
            set => isForwarded.Value = value;
        }
        public ChatMessageType Type { get; set; }
        public long Id { get; set; }
        public long ServerId { get; set; }

        /// <summary>
        /// Text and Call are the two types that GetShortText and GetFullText turn into text.
        /// </summary>
        public bool CanCopy => Type == ChatMessageType.Text ||
            Type == ChatMessageType.Call;
        /// <summary>
        /// A ServerId of 0 blocks both reply and forward; Call messages can be replied to but not
        /// forwarded.
        /// </summary>
        public bool CanReply => (
            Type == ChatMessageType.Text ||
            Type == ChatMessageType.Call ||
            Type == ChatMessageType.Image ||
            Type == ChatMessageType.File) &&
            ServerId != 0;
        public bool CanForward => (
            Type == ChatMessageType.Text ||
            Type == ChatMessageType.Image ||
            Type == ChatMessageType.File) &&
            ServerId != 0;

        /// <summary>
        /// Returns null for any type other than Text or Call. A Call gives a missed-call line with
        /// its local time as HH:mm.
        /// </summary>
        public string GetShortText()
        {
            switch (Type)
            {
                default:
                    return null;
                case ChatMessageType.Text:
                    return Text;
                case ChatMessageType.Call:
                    return $"Пропущенный аудиозвонок в {SentDate.ToLocalTime().ToString("HH:mm")}";
            }
        }

        /// <summary>
        /// Adds a bracketed local timestamp in dd:MM:yyyy HH:mm form and the sender's contact name,
        /// then CRLF, before the body; other types give null.
        /// </summary>
        public string GetFullText()
        {
            switch (Type)
            {
                default:
                    return null;
                case ChatMessageType.Text:
                    return $"[{SentDate.ToLocalTime().ToString("dd:MM:yyyy HH:mm")}] {ChatApplication.GetContactName(SenderId)}\r\n{Text}";
                case ChatMessageType.Call:
                    return $"[{SentDate.ToLocalTime().ToString("dd:MM:yyyy HH:mm")}] {ChatApplication.GetContactName(SenderId)}\r\nПропущенный аудиозвонок в {SentDate.ToLocalTime().ToString("HH:mm")}";
            }
        }

        /// <summary>
        /// BaseChatViewHolder uses this with a Failed status to decide whether a message can be
        /// resent.
        /// </summary>
        public bool IsOwnSender() => SenderId == ChatApplication.OwnId;

        private FileData fileData;

        public FileData FileData
        {
            get
            {
                // Parsed once and cached. JSON is tried first; if it throws, TextData is split at
                // the first colon only. A numeric second part becomes FileId with Loaded false,
                // and anything else becomes FilePath with Loaded true. Example: "2048:77" gives
                // size 2048 and id 77, and "2048:/a.jpg" gives a loaded path.
                if (fileData == null)
                {
                    try
                    {
                        fileData = FileData.FromObject(TextData ?? "");
                    }
                    catch
                    {
                        string[] strings = TextData.Split(new char[] { ':' }, 2);
                        fileData = new FileData();
                        try
                        {
                            // A size that fails to parse leaves FileSize at 0 instead of aborting.
                            fileData.FileSize = long.Parse(strings[0]);
                        }
                        catch { }
                        try
                        {
                            fileData.FileId = long.Parse(strings[1]);
                            fileData.Loaded = false;
                        }
                        catch
                        {
                            fileData.FilePath = strings[1];
                            fileData.Loaded = true;
                        }
                    }
                }
                return fileData;
            }
            set
            {
                // A non-null value also rewrites TextData as JSON, keeping both in step. Null
                // clears only the cache, so the next read parses TextData again.
                if (value != null)
                {
                    TextData = value.ToString();
                }
                fileData = value;
            }
        }

        /// <summary>
        /// Excluded from JSON, so the bitmap never enters the serialized message.
        /// </summary>
        [JsonIgnore]
        public Bitmap CachedBitmap
        {
            get => cachedBitmap.Value;
            set => cachedBitmap.Value = value;
        }

        private BindableHolder<DeliveryStatus> deliveryStatus;
        private BindableHolder<bool> isHighlighted;
        private BindableHolder<DateTime> sendData;
        private BindableHolder<QuoteData> quoteData;
        private BindableHolder<bool> isForwarded;

        private BindableHolder<Bitmap> cachedBitmap;

        /// <summary>
        /// Rewrites TextData as JSON from the current FileData, which turns a colon-form value into
        /// JSON; it becomes an empty string when FileData is null.
        /// </summary>
        internal void UpdateTextData()
        {
            TextData = FileData?.ToString() ?? "";
        }

        /// <summary>
        /// ToString and FromObject round-trip the whole message through Json.NET.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }

        public static Message FromObject(string data)
        {
            return JsonConvert.DeserializeObject<Message>(data);
        }
    }
}
