using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using iChat.Adapters;
using iChat.Utils;
using Phoera.Binding.Object;

namespace iChat.Activities
{
    using Message = iChat.ViewModels.Message;
    /// <summary>
    /// One chat, opened with the chat id as the intent type. The open chat is CurrentChat, so
    /// new messages and status changes reach its adapter.
    /// </summary>
    [Activity(Label = "Чат", Theme = "@style/MainTheme.Default", WindowSoftInputMode = SoftInput.AdjustResize, ScreenOrientation = ScreenOrientation.Portrait)]
    public class ChatActivity : AppLockableActivity, ActionMode.ICallback
    {
        public static ChatActivity CurrentChat { get; private set; }

        public long ChatId { get; private set; }

        MessagePartitionerAdapter adapter;
        RecyclerView rvMessages;
        EditText etMessage;
        View btSend;
        View llSystemMessage;
        TextView tvSystemMessage;
        ActionMode actionMode;
        BindingSubscription<string> nameSub;
        OnlineDateHolder onlineWatcher;
        volatile bool visible;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_chat);
            ChatId = long.Parse(Intent.Type);
            SetSupportActionBar(FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar));
            rvMessages = FindViewById<RecyclerView>(Resource.Id.rvMessages);
            etMessage = FindViewById<EditText>(Resource.Id.etMessage);
            btSend = FindViewById(Resource.Id.btSend);
            llSystemMessage = FindViewById(Resource.Id.llSystemMessage);
            tvSystemMessage = FindViewById<TextView>(Resource.Id.tvSystemMessage);

            adapter = MessagePartitionerAdapter.CreateAdapter(this, ChatId);
            rvMessages.SetLayoutManager(new LinearLayoutManager(this) { StackFromEnd = true });
            rvMessages.SetAdapter(adapter);
            btSend.Click += (s, e) => Send();
            nameSub = ChatApplication.GetContactNameSubscription(ChatId, n => SupportActionBar.Title = n, true);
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
            etMessage.Text = ChatApplication.GetContactUnsendMessage(ChatId) ?? "";
            new Thread(() => ChatApplication.MakeContactRead(ChatId)).Start();
        }

        protected override void OnPause()
        {
            base.OnPause();
            visible = false;
            ChatApplication.SetContactUnsendMessage(ChatId, etMessage.Text);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            if (CurrentChat == this)
                CurrentChat = null;
            nameSub?.Dispose();
            onlineWatcher?.Dispose();
        }

        void Send()
        {
            var text = etMessage.Text.Trim();
            if (text.Length == 0)
                return;
            etMessage.Text = "";
            ChatApplication.SetContactUnsendMessage(ChatId, "");
            ChatApplication.SendMessage(ChatId, text);
            ScrollToEnd();
        }

        void ScrollToEnd()
        {
            if (adapter.ItemCount > 0)
                rvMessages.ScrollToPosition(adapter.ItemCount - 1);
        }

        public MessagePartitionerAdapter GetAdapter(long chatId) => chatId == ChatId ? adapter : null;

        /// <summary>
        /// Called for a message that arrived in this chat; true while the chat is on screen, which
        /// makes the message read at once.
        /// </summary>
        public bool NewMessageRecieved()
        {
            if (visible)
                RunOnUiThread(ScrollToEnd);
            return visible;
        }

        /// <summary>
        /// Shows the line about the contact's request state above the input.
        /// </summary>
        public void InitSystemMessage(UserAuth auth)
        {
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
        }

        /// <summary>
        /// Scrolls to the message with this server id, loading older pages up to it first, and
        /// highlights it for a moment.
        /// </summary>
        public async void MoveToItem(long serverId)
        {
            var pos = adapter.FindPositionByServerId(serverId, out var msg);
            if (pos < 0)
            {
                await adapter.LoadUpToMessage(serverId);
                pos = adapter.FindPositionByServerId(serverId, out msg);
            }
            if (pos < 0)
                return;
            rvMessages.ScrollToPosition(pos);
            msg.IsHighlighted = true;
            await Task.Delay(1500);
            msg.IsHighlighted = false;
        }

        public ActionMode getActionMode() => actionMode;

        public void StartActionMode()
        {
            if (actionMode == null)
                StartActionMode(this);
        }

        public void FinishActionMode()
        {
            adapter.IsSelectionModeActive = false;
            adapter.SelectedMessages.Clear();
            adapter.SelectedCopyableMessages.Clear();
            var mode = actionMode;
            actionMode = null;
            mode?.Finish();
            adapter.NotifyDataSetChanged();
        }

        public void SetSelectedItemCount(int count, int copyableCount)
        {
            actionMode?.Menu.FindItem(Resource.Id.action_copy)?.SetVisible(count > 0 && count == copyableCount);
        }

        public bool OnCreateActionMode(ActionMode mode, IMenu menu)
        {
            actionMode = mode;
            mode.MenuInflater.Inflate(Resource.Menu.chat_cab_menu, menu);
            return true;
        }

        public bool OnPrepareActionMode(ActionMode mode, IMenu menu) => false;

        public bool OnActionItemClicked(ActionMode mode, IMenuItem item)
        {
            if (item.ItemId == Resource.Id.action_copy)
            {
                var text = string.Join("\r\n", adapter.SelectedCopyableMessages.Values.OrderBy(m => m.SentDate).Select(m => m.GetFullText()));
                var clipboard = (ClipboardManager)GetSystemService(ClipboardService);
                clipboard.PrimaryClip = ClipData.NewPlainText("iChat", text);
                Toast.MakeText(this, "Скопировано", ToastLength.Short).Show();
                FinishActionMode();
            }
            return true;
        }

        public void OnDestroyActionMode(ActionMode mode)
        {
            if (actionMode != null)
                FinishActionMode();
        }
    }
}
