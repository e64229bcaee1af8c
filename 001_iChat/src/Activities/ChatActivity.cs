/*
 * Runs the screen of one chat, whose id is parsed from the intent type in OnCreate. While it
 * exists, the instance is published as CurrentChat, so other code can reach its adapter by chat id
 * through GetAdapter and can learn through NewMessageRecieved whether the chat is on screen. The
 * draft is saved on pause and restored on resume, and each resume marks the chat read on a
 * background thread. Selection runs an action mode whose items copy, quote, forward or delete
 * messages; forwarding goes through SearchActivity and comes back in OnActivityResult. Picked
 * files are copied locally and sent by SendFile, which adds the message at once and transfers it
 * in a background loading task.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using iChat.Adapters;
using iChat.Utils;
using iChat.ViewModels;
using iChat._UI.Main.Search;
using Phoera.Binding.Object;
using static iChat.Utils.StorageUsage;

namespace iChat.Activities
{
    using Message = iChat.ViewModels.Message;
    using Path = System.IO.Path;
    /// <summary>
    /// One chat, opened with the chat id as the intent type. The open chat is CurrentChat, so
    /// new messages and status changes reach its adapter. Selected messages are copied, quoted in
    /// a reply, forwarded to a chat picked in SearchActivity or deleted here.
    /// </summary>
    [Activity(Label = "Чат", Theme = "@style/MainTheme.Default", WindowSoftInputMode = SoftInput.AdjustResize, ScreenOrientation = ScreenOrientation.Portrait)]
    public class ChatActivity : AppLockableActivity, ActionMode.ICallback
    {
        /// <summary>
        /// Set in OnCreate and again in OnResume. OnDestroy clears it only if it still points to
        /// this instance, so an older chat destroyed while a newer one is current leaves the newer
        /// one in place. The chat the user returns to sets itself again in OnResume.
        /// </summary>
        public static ChatActivity CurrentChat { get; private set; }

        public long ChatId { get; private set; }

        MessagePartitionerAdapter adapter;
        RecyclerView rvMessages;
        EditText etMessage;
        View btSend;
        View llSystemMessage;
        TextView tvSystemMessage;
        View btAccept;
        View btDecline;
        View llReply;
        TextView tvReplyText;
        /// <summary>
        /// The message being replied to. Send attaches it to the next message and then clears it.
        /// It is null whenever the reply bar is hidden.
        /// </summary>
        QuoteData quote;
        /// <summary>
        /// Filled when forward is tapped and kept until OnActivityResult receives the target chat.
        /// </summary>
        List<Message> forwarding;
        /// <summary>
        /// Request codes that tell OnActivityResult whether the file picker or the forward search
        /// answered.
        /// </summary>
        const int PickFile = 1;
        const int ForwardChat = 2;
        ActionMode actionMode;
        BindingSubscription<string> nameSub;
        OnlineDateHolder onlineWatcher;
        /// <summary>
        /// True between OnResume and OnPause. It is volatile because NewMessageRecieved reads it
        /// and posts its scroll with RunOnUiThread, so it may run off the UI thread.
        /// </summary>
        volatile bool visible;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_chat);
            // The chat id travels as the intent's type string, so a type that is not a number
            // makes long.Parse throw here.
            ChatId = long.Parse(Intent.Type);
            SetSupportActionBar(FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));
            rvMessages = FindViewById<RecyclerView>(Resource.Id.rvMessages);
            etMessage = FindViewById<EditText>(Resource.Id.etMessage);
            btSend = FindViewById(Resource.Id.btSend);
            llSystemMessage = FindViewById(Resource.Id.llSystemMessage);
            tvSystemMessage = FindViewById<TextView>(Resource.Id.tvSystemMessage);
            btAccept = FindViewById(Resource.Id.btAccept);
            btDecline = FindViewById(Resource.Id.btDecline);
            llReply = FindViewById(Resource.Id.llReply);
            tvReplyText = FindViewById<TextView>(Resource.Id.tvReplyText);

            adapter = MessagePartitionerAdapter.CreateAdapter(this, ChatId);
            // StackFromEnd places a short list at the bottom, next to the input, with the newest
            // message in view.
            rvMessages.SetLayoutManager(new LinearLayoutManager(this) { StackFromEnd = true });
            rvMessages.SetAdapter(adapter);
            btSend.Click += (s, e) => Send();
            btAccept.Click += (s, e) => AnswerRequest(true);
            btDecline.Click += (s, e) => AnswerRequest(false);
            FindViewById(Resource.Id.btCancelReply).Click += (s, e) => SetQuote(null);
            // Any MIME type may be picked. The chosen file returns to OnActivityResult under
            // PickFile.
            FindViewById(Resource.Id.btAttach).Click += (s, e) => StartActivityForResult(new Intent(Intent.ActionGetContent).SetType("*/*"), PickFile);
            nameSub = ChatApplication.GetContactNameSubscription(ChatId, n => SupportActionBar.Title = n, true);
            // Online state is watched only for contacts that are not group chats, and it feeds the
            // toolbar subtitle. For a group, onlineWatcher stays null, which is why OnDestroy
            // disposes it with ?.
            if (ChatApplication.GetContactType(ChatId) != ContactType.IsChat)
                onlineWatcher = new OnlineDateHolder(ChatId, t => SupportActionBar.Subtitle = t, online => { });
            InitSystemMessage(ChatApplication.GetContactAuth(ChatId));
            CurrentChat = this;
        }

        protected override void OnResume()
        {
            base.OnResume();
            CurrentChat = this;
            visible = true;
            // Restores the draft that OnPause saved; a null draft becomes an empty field.
            etMessage.Text = ChatApplication.GetContactUnsendMessage(ChatId) ?? "";
            // Marking the chat read runs on a new thread, so storage work does not hold up the UI
            // thread on every resume.
            new Thread(() => ChatApplication.MakeContactRead(ChatId)).Start();
        }

        protected override void OnPause()
        {
            base.OnPause();
            visible = false;
            // Saves whatever is typed, including an empty field, each time the screen leaves the
            // foreground.
            ChatApplication.SetContactUnsendMessage(ChatId, etMessage.Text);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (CurrentChat == this)
                CurrentChat = null;
            // Ends the name subscription and the online watcher, so their callbacks stop writing
            // to this activity's action bar after it is gone.
            nameSub?.Dispose();
            onlineWatcher?.Dispose();
        }

        void Send()
        {
            // Input that is empty or only whitespace sends nothing and keeps the field as it is.
            var text = etMessage.Text.Trim();
            if (text.Length == 0)
                return;
            etMessage.Text = "";
            // The stored draft is cleared as well as the field, so the sent text does not come
            // back as a draft.
            ChatApplication.SetContactUnsendMessage(ChatId, "");
            // The current quote, if any, goes with this message; it is dropped right after.
            ChatApplication.SendMessage(ChatId, text, quoteData: quote);
            SetQuote(null);
            ScrollToEnd();
        }

        void SetQuote(QuoteData quote)
        {
            this.quote = quote;
            llReply.Visibility = quote == null ? ViewStates.Gone : ViewStates.Visible;
            tvReplyText.Text = quote == null ? "" : quote.SenderName + ": " + quote.Text;
        }

        void ScrollToEnd()
        {
            // Skips the scroll on an empty list, where the last position would be -1.
            if (adapter.ItemCount > 0)
                rvMessages.ScrollToPosition(adapter.ItemCount - 1);
        }

        /// <summary>
        /// Returns null for any other chat id, so a caller holding CurrentChat reaches only the
        /// adapter of the chat this screen shows.
        /// </summary>
        public MessagePartitionerAdapter GetAdapter(long chatId) => chatId == ChatId ? adapter : null;

        /// <summary>
        /// Called for a message that arrived in this chat; true while the chat is on screen, which
        /// makes the message read at once.
        /// </summary>
        public bool NewMessageRecieved()
        {
            // Only the scroll is posted to the UI thread; the flag is read and returned on the
            // calling thread.
            if (visible)
                RunOnUiThread(ScrollToEnd);
            return visible;
        }

        /// <summary>
        /// Shows the line about the contact's request state above the input.
        /// </summary>
        public void InitSystemMessage(UserAuth auth)
        {
            // Any state not listed below leaves text null, which hides the whole line.
            string text = null;
            switch (auth)
            {
                case UserAuth.NotInList:
                    text = "Пользователь не в вашем списке контактов";
                    break;
                case UserAuth.Sent:
                    text = "Запрос на добавление отправлен";
                    break;
                case UserAuth.Declined:
                    text = "Пользователь отклонил ваш запрос";
                    break;
                case UserAuth.Canceled:
                    text = "Пользователь удалил вас из списка контактов";
                    break;
            }
            llSystemMessage.Visibility = text == null ? ViewStates.Gone : ViewStates.Visible;
            tvSystemMessage.Text = text ?? "";
            // Accept and decline are offered only for a contact who is not yet in the user's list.
            btAccept.Visibility = btDecline.Visibility = auth == UserAuth.NotInList ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Accepts the contact's request into the default group, or declines it and closes the chat.
        /// The new contact lists reach both sides from the server.
        /// </summary>
        async void AnswerRequest(bool accept)
        {
            var name = ChatApplication.GetContactName(ChatId);
            bool ok;
            try
            {
                // The answer carries the contact's current name and the group "Общие".
                ok = await ChatClient.AuthContactAsync(ChatId, accept, name, "Общие");
            }
            catch (Exception)
            {
                // An exception counts as a failure, just like a false reply, so both show the same
                // toast.
                ok = false;
            }
            if (!ok)
                Toast.MakeText(this, "Ошибка сети, повторите попытку позднее", ToastLength.Short).Show();
            else if (!accept)
            {
                ChatApplication.DeleteContact(ChatId, name);
                Finish();
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.chat_menu, menu);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId != Resource.Id.action_rename)
                return base.OnOptionsItemSelected(item);
            var input = new EditText(this) { Id = Resource.Id.etName, Text = ChatApplication.GetContactName(ChatId) };
            // Rename ignores a name that trims to empty, so saving a blank field does nothing.
            new AlertDialog.Builder(this).SetTitle("Переименовать контакт").SetView(input)
                .SetPositiveButton("Сохранить", (s, e) => Rename(input.Text.Trim()))
                .SetNegativeButton("Отмена", (s, e) => { })
                .Show();
            return true;
        }

        async void Rename(string name)
        {
            if (name.Length == 0)
                return;
            RenameResult result;
            try
            {
                result = await ChatClient.RenameContactAsync(ChatId, name);
            }
            catch (Exception)
            {
                // An exception becomes a failed result with a network-error text, so a single
                // toast path handles both kinds of failure.
                result = new RenameResult { ErrorMsg = "Ошибка сети, повторите попытку позднее" };
            }
            // A success shows nothing here.
            if (!result.Success)
                Toast.MakeText(this, result.ErrorMsg, ToastLength.Short).Show();
        }

        /// <summary>
        /// Scrolls to the message with this server id, loading older pages up to it first, and
        /// highlights it for a moment.
        /// </summary>
        public async void MoveToItem(long serverId)
        {
            // Looks among the rows already loaded first. If the message is missing, older pages
            // are loaded up to its id and the lookup is repeated once; if it is still missing, the
            // method returns quietly.
            var pos = adapter.FindPositionByServerId(serverId, out var msg);
            if (pos < 0)
            {
                await adapter.LoadUpToMessage(serverId);
                pos = adapter.FindPositionByServerId(serverId, out msg);
            }
            if (pos < 0)
                return;
            rvMessages.ScrollToPosition(pos);
            // The highlight stays for 1.5 seconds. The await frees the UI thread in the meantime.
            msg.IsHighlighted = true;
            await Task.Delay(1500);
            msg.IsHighlighted = false;
        }

        public ActionMode getActionMode() => actionMode;

        public void StartActionMode()
        {
            // Does nothing while a mode is already open. OnCreateActionMode stores the new mode.
            if (actionMode == null)
                StartActionMode(this);
        }

        public void FinishActionMode()
        {
            adapter.IsSelectionModeActive = false;
            adapter.SelectedMessages.Clear();
            adapter.SelectedCopyableMessages.Clear();
            // actionMode is set to null before Finish. Finish triggers OnDestroyActionMode, which
            // then sees null and does not call this method again.
            var mode = actionMode;
            actionMode = null;
            mode?.Finish();
            // A full refresh redraws every row without its selection mark.
            adapter.NotifyDataSetChanged();
        }

        public void SetSelectedItemCount(int count, int copyableCount)
        {
            var menu = actionMode?.Menu;
            var selected = adapter.SelectedMessages.Values;
            // Copy appears only when every selected message is copyable. For example, with 3
            // selected and 2 copyable, copy is hidden.
            menu?.FindItem(Resource.Id.action_copy)?.SetVisible(count > 0 && count == copyableCount);
            // Reply needs exactly one selected message that allows a reply; forward needs every
            // selected message to allow it.
            menu?.FindItem(Resource.Id.action_reply)?.SetVisible(count == 1 && selected.All(m => m.CanReply));
            menu?.FindItem(Resource.Id.action_forward)?.SetVisible(count > 0 && selected.All(m => m.CanForward));
        }

        public bool OnCreateActionMode(ActionMode mode, IMenu menu)
        {
            actionMode = mode;
            mode.MenuInflater.Inflate(Resource.Menu.chat_cab_menu, menu);
            return true;
        }

        /// <summary>
        /// Returns false because the menu is not changed here; SetSelectedItemCount sets what is
        /// visible.
        /// </summary>
        public bool OnPrepareActionMode(ActionMode mode, IMenu menu) => false;

        public bool OnActionItemClicked(ActionMode mode, IMenuItem item)
        {
            // Sorting by sent date keeps copies and forwards in chat order, whatever order the
            // messages were tapped in. ToList makes a separate list, so it survives the clearing
            // in FinishActionMode.
            var selected = adapter.SelectedMessages.Values.OrderBy(m => m.SentDate).ToList();
            if (item.ItemId == Resource.Id.action_copy)
            {
                // Copied texts are joined with CRLF, one message per line.
                var text = string.Join("\r\n", adapter.SelectedCopyableMessages.Values.OrderBy(m => m.SentDate).Select(m => m.GetFullText()));
                var clipboard = (ClipboardManager)GetSystemService(ClipboardService);
                clipboard.PrimaryClip = ClipData.NewPlainText("iChat", text);
                Toast.MakeText(this, "Скопировано", ToastLength.Short).Show();
            }
            else if (item.ItemId == Resource.Id.action_reply)
            {
                var m = selected[0];
                // A message is quoted as an image only when it is an image and its bytes are
                // loaded. Otherwise the quote is text and carries an empty byte string.
                var image = m.Type == ChatMessageType.Image && m.BinData != null;
                SetQuote(new QuoteData
                {
                    Text = m.GetShortText() ?? m.Text ?? "",
                    IsText = !image,
                    ImageData = Google.Protobuf.ByteString.CopyFrom(image ? m.BinData : new byte[0]),
                    Sender = m.SenderId,
                    ChatId = m.ChatId,
                    MessageId = m.ServerId,
                    SenderName = ChatApplication.GetContactName(m.SenderId)
                });
            }
            else if (item.ItemId == Resource.Id.action_forward)
            {
                // The picked chat id comes back as the type of the result intent under
                // ForwardChat.
                forwarding = selected;
                StartActivityForResult(new Intent(this, typeof(SearchActivity)).PutExtra("SearchAction", SearchActionType.Forward), ForwardChat);
            }
            else if (item.ItemId == Resource.Id.action_delete)
            {
                // Deleting waits for the dialog, but the action mode closes right away; the lambda
                // keeps its own sorted list of the selected messages.
                new AlertDialog.Builder(this).SetMessage("Удалить выбранные сообщения?")
                    .SetPositiveButton("Удалить", (s, e) => Delete(selected))
                    .SetNegativeButton("Отмена", (s, e) => { })
                    .Show();
            }
            // Every item, including delete, ends the action mode.
            FinishActionMode();
            return true;
        }

        void Delete(List<Message> messages)
        {
            // Removes the messages from storage by local id, then from the contact's cached last
            // messages, then from the adapter's list.
            var ids = messages.Select(m => m.Id).ToList();
            Storage.DeleteMessages(ids);
            if (ChatApplication.Contacts.TryGetValue(ChatId, out var contact))
            {
                // The cached list is locked while it is searched and changed.
                lock (contact.LastMessages)
                {
                    // ToList copies the matches first, because removing items from a list while
                    // iterating over it would throw.
                    foreach (var m in contact.LastMessages.Where(m => ids.Contains(m.Id)).ToList())
                        contact.LastMessages.Remove(m);
                }
            }
            foreach (var m in messages)
                adapter.data.Messages.Remove(m);
        }

        protected override void OnActivityResult(int requestCode, [Android.Runtime.GeneratedEnum] Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);
            // A cancelled picker or an empty result is ignored.
            if (resultCode != Result.Ok || data == null)
                return;
            if (requestCode == PickFile)
            {
                var uri = data.Data;
                // Copying the file and encoding the preview run off the UI thread.
                Task.Run(() => Attach(uri));
            }
            else if (requestCode == ForwardChat && long.TryParse(data.Type, out var target))
            {
                foreach (var m in forwarding)
                {
                    // Text is sent again as a new forwarded message. Any other type goes through
                    // SendFile with a copy of the FileData and the original message, so the file
                    // is not uploaded again.
                    if (m.Type == ChatMessageType.Text)
                        ChatApplication.SendMessage(target, m.Text, isForwarded: true);
                    else
                        SendFile(target, m.Text, m.BinData, new FileData { FileSize = m.FileData.FileSize, FilePath = m.FileData.FilePath, Loaded = m.FileData.Loaded, FileMime = m.FileData.FileMime }, m.Type, m);
                }
                // Forwarding into another chat opens that chat; forwarding into this one keeps the
                // current screen.
                if (target != ChatId)
                    StartActivity(new Intent(this, typeof(ChatActivity)).SetType(target.ToString()));
            }
        }

        /// <summary>
        /// Keeps a copy of the picked file in the app's folder and sends it; an image goes with a
        /// half-screen-wide preview.
        /// </summary>
        async Task Attach(Android.Net.Uri uri)
        {
            var name = uri.LastPathSegment;
            var dir = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal), "files");
            Directory.CreateDirectory(dir);
            // The UTC tick prefix keeps apart local copies of files that share a name.
            var path = Path.Combine(dir, DateTime.UtcNow.Ticks + "_" + name);
            using (var input = ContentResolver.OpenInputStream(uri))
            using (var output = File.Create(path))
                input.CopyTo(output);
            byte[] preview = null;
            // A positive width means the file decoded as a bitmap, so it is sent as an image with
            // a preview; anything else is sent as a plain file.
            var size = ImageUtils.ReadBitmapDimensions(path);
            if (size.Width > 0)
            {
                // The preview is half the screen width with the aspect ratio kept. For example, on
                // a 1080-pixel-wide screen a 4000×3000 photo gets 540×405, since 540 × 3000 / 4000
                // = 405.
                var width = ImageUtils.GetScreenSize(this).X / 2;
                var bmp = ImageUtils.DecodeSampledBitmapFromPath(path, width, width * size.Height / size.Width);
                using (var ms = new MemoryStream())
                {
                    // JPEG at quality 25 keeps the preview bytes small.
                    await bmp.CompressAsync(Bitmap.CompressFormat.Jpeg, 25, ms);
                    preview = ms.ToArray();
                }
            }
            // The MIME type is taken from the file name's extension.
            var file = new FileData { FileSize = new FileInfo(path).Length, FilePath = path, FileMime = MimeTypeMap.GetMimeType(Path.GetExtension(name)) };
            SendFile(ChatId, name, preview, file, preview == null ? ChatMessageType.File : ChatMessageType.Image, null);
        }

        /// <summary>
        /// Adds the file message to the chat at once and sends it in the background: the file in
        /// chunks, or for a forward only a request naming the file the server keeps. The answer
        /// gives the message its server id; a failed transfer marks it with an error.
        /// </summary>
        static void SendFile(long chatId, string name, byte[] preview, FileData file, ChatMessageType type, Message forwarded)
        {
            var status = DeliveryStatus.NotSent;
            // The message is stored first with status NotSent and server id 0. The local id it
            // returns ties the transfer, the later update and the error handler to this message.
            var localId = ChatApplication.AddMessage(ChatApplication.OwnId, chatId, name, DateTime.UtcNow, 0, ref status, preview, file.ToString(), type, isForwarded: forwarded != null);
            var task = LoadingTask.StartTask(async (progress, done, error, cancel) =>
            {
                long serverId, time;
                if (forwarded == null)
                {
                    using (var input = File.OpenRead(file.FilePath))
                    {
                        var res = await ChatClient.UploadFileAsync(input, name, file.FileSize, preview, chatId, localId, (c, s) =>
                        {
                            // Reports progress in percent: 512 of 2048 bytes gives 25. Math.Max
                            // keeps a zero size from dividing by zero. Returning false once
                            // cancellation is requested asks the upload to stop, and a null result
                            // is turned into OperationCanceledException.
                            progress(c * 100f / Math.Max(s, 1));
                            return !cancel.IsCancellationRequested;
                        }) ?? throw new OperationCanceledException();
                        (serverId, time, file.FileId, file.Loaded) = (res.ServerId, res.Timestamp, res.FileId, true);
                    }
                }
                else
                {
                    var res = await ChatClient.ForwardFileAsync(new ForwardFileRequest { ChatId = forwarded.ChatId, MessageId = forwarded.FileData.FileId, FileName = name, FileSize = file.FileSize, SenderId = forwarded.SenderId, TargetChat = chatId, LocalMessage = localId, Preview = Google.Protobuf.ByteString.CopyFrom(preview ?? new byte[0]) });
                    // A missing or unsuccessful reply throws, so a failed forward leaves the task
                    // through an exception with the server's message or a fallback.
                    if (res?.Success != true)
                        throw new ChatClient.TransferException(res?.Message ?? "Не удалось переслать файл");
                    (serverId, time, file.FileId) = (res.ServerId, res.Timestamp, res.FileId);
                }
                // The shown message is changed on the UI thread, where its rows read it.
                Phoera.Binding.UIThreadDispatcher.Dispatch(() =>
                {
                    try
                    {
                        var sent = DeliveryStatus.Sent;
                        // The same localId makes this call refer to the message added above. It
                        // now carries the server id, the server time read as a file time, and
                        // status Sent.
                        ChatApplication.AddMessage(ChatApplication.OwnId, chatId, name, DateTime.FromFileTimeUtc(time), serverId, ref sent, preview, file.ToString(), type, false, localId, false, isForwarded: forwarded != null);
                        done(localId, file.FileSize);
                    }
                    catch
                    {
                        error("Ошибка передачи файла");
                    }
                });
            }, localId, true);
            // Any error reported by the task marks the local message with DeliveryStatus.Error.
            task.OnError += (uploading, message) => ChatApplication.UpdateLocalMessageStatus(localId, DeliveryStatus.Error);
        }

        public void OnDestroyActionMode(ActionMode mode)
        {
            // Finishes only a mode that is still recorded. When FinishActionMode itself ended the
            // mode, actionMode is already null and nothing runs twice.
            if (actionMode != null)
                FinishActionMode();
        }
    }
}
