/*
 * Shows one chat's messages in a RecyclerView, with an extra loading row at position 0 while older
 * messages may still exist (the canLoad flag), so every mapping between adapter positions and list
 * indexes shifts by one while that row is present. Binding a row near the top starts a background
 * thread that reads the next older page from Storage, converts it with Transform and appends it on
 * the UI thread. A short page or a failure removes the loading row for good. LoadUpToMessage loads
 * everything back to one server message and shares the loading flag with the paging thread. A
 * subscription on the message list forwards each change to the RecyclerView with the same offset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Support.V7.Widget;
using Android.Views;
using iChat.Activities;
using iChat.Specifics.Adapters;
using iChat.ViewHolders;
using iChat.ViewModels;
using Phoera.Binding.Object;
using Phoera.Binding.Collections;
using static Storage;
using iChat.Specifics.ViewHolders;
using iChat._UI.Chat.ViewHolders;
using System.Threading;
using Phoera.Binding;
using System.Threading.Tasks;

namespace iChat.Adapters
{
	using Message = iChat.ViewModels.Message;
	public class MessagePartitionerAdapter : AutoBindableAdapter<Message>
	{

		public ChatActivity context;

		/// <summary>
		/// True while a background load runs; OnBindViewHolder and LoadUpToMessage check it so that
		/// only one load appends older messages at a time.
		/// </summary>
		bool loading = false;

		public Dictionary<long, Message> SelectedMessages { get; } = new Dictionary<long, Message>();
		public Dictionary<long, Message> SelectedCopyableMessages { get; } = new Dictionary<long, Message>();

		public const int InitMsgCount = 20;
		public const int LoadingMsgCount = 10;

		/// <summary>
		/// True while the loading row sits at position 0; only SetCannotLoad clears it after
		/// construction, and nothing here sets it back to true.
		/// </summary>
		bool canLoad = true;

		/// <summary>
		/// Clears the flag and removes row 0 inside one UI-thread action, so the item count and the
		/// notification agree; ev is set even when the flag was already false, so the waiting
		/// thread is always released.
		/// </summary>
		private void SetCannotLoad(ManualResetEvent ev){
			UIThreadDispatcher.Dispatch(() =>
			{
				if(canLoad)
				{
					canLoad = false;
					NotifyItemRemoved(0);
				}
				ev.Set();
			});
		}

		/// <summary>
		/// With the loading row, position 0 yields null and the rest shift down, e.g. position 3
		/// reads Messages[2].
		/// </summary>
		protected override Message GetItem(int position)
		{
			if(canLoad)
			{
				if (position == 0)
					return null;
				return data.Messages[position - 1];
			}
			return data.Messages[position];
		}

		/// <summary>
		/// Expects a message position, not the loading row, and applies the same shift as GetItem.
		/// </summary>
		public Message GetMessage(int position)
		{
			if (canLoad)
				return data.Messages[position - 1];
			return data.Messages[position];
		}

		/// <summary>
		/// Converts the adapter position to a list index; the subscription then notifies the
		/// RecyclerView at the shifted position.
		/// </summary>
		public void RemoveMessage(int position)
		{
			if (canLoad)
			{
				data.Messages.RemoveAt(position - 1);
				return;
			}
			data.Messages.RemoveAt(position);
		}

		internal ChatMessageCollection data;

		public long ChatId { get; }
		/// <summary>
		/// For example, 20 messages with the loading row shown give 21 items.
		/// </summary>
		public override int ItemCount
		{
			get
			{
				if (!canLoad)
					return data.Messages.Count;
				return data.Messages.Count + 1;
			}
		}
		public Message ClickedItem { get; internal set; }
		public bool IsSelectionModeActive = false;

		public Dictionary<string, int> colors = new Dictionary<string, int>();

		private MessagePartitionerAdapter(ChatActivity context, ChatMessageCollection dataSource, long chatId) : 
			base(VHF.ById<Message>((v, a) => new GenericMVVMViewHolder<Message>(v), Resource.Layout.Message_Partition_Track),
			     new VHF[] { VHF.ById<Message>((v, a) => new SimpleMessageViewHolder(v), Resource.Layout.Message_2_Track, vm => vm.Type == ChatMessageType.Text),
				             VHF.ById<Message>((v, a) => new FileMessageViewHolder(v), Resource.Layout.Message_1_Track, vm => vm.Type == ChatMessageType.File),
		                     VHF.ById<Message>((v, a) => new PhotoMessageViewHolder(v), Resource.Layout.Message_2_Track_Image, vm => vm.Type == ChatMessageType.Image),
		                     VHF.ById<Message>((v, a) => new MissedCallViewHolder(v), Resource.Layout.Message_2_Track_missed_call, vm => vm.Type == ChatMessageType.MissedCall), })
		{
			this.context = context;
			data = dataSource;
			ChatId = chatId;
			HasStableIds = true;
			// The loading row starts out shown only if the cached list already holds InitMsgCount
			// (20) messages; with 12 cached messages no older page is expected.
			this.canLoad = data.Messages.Count >= InitMsgCount;
			// List indexes become adapter positions here, e.g. an insert at list index 0 is
			// reported at position 1 while the loading row is shown.
			sub = data.Messages.CreateSubscription(true,
			      (s, p) => { NotifyItemInserted(this.canLoad ? p + 1 : p); },
			      (s, p, c) => { NotifyItemRangeInserted(this.canLoad ? p + 1 : p, c); },
				  (s, p, t) => { NotifyItemMoved(this.canLoad ? p+ 1: p, this.canLoad ? t + 1 : t); },
			      (s, p, i) => { NotifyItemRemoved(this.canLoad ? p + 1 : p); },
				  (s, p, c) => { NotifyItemRangeRemoved(this.canLoad ? p + 1 : p, c.Count); });
		}

		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			// Binding any of positions 0 to 10 starts one load; the flag is set before the thread
			// starts, so later binds do not start a second one.
			if(position <= 10 && canLoad && !loading)
			{
				loading = true;
				new Thread(LoadMoreData).Start();
			}
			if (holder is BaseChatViewHolder bholder)
				bholder.MAdapter = this;
			base.OnBindViewHolder(holder, position);
		}

		public static MessagePartitionerAdapter CreateAdapter(ChatActivity context, long chatId)
		{
			// The list is seeded from the contact's cached last messages, and marking the chat
			// read runs on its own thread so that creating the adapter does not wait for it.
			MessagePartitionerAdapter result = new MessagePartitionerAdapter(context, new ChatMessageCollection(CreateSource(chatId)), chatId);
			new Thread(() => { ChatApplication.MakeContactRead(chatId); }).Start();
			return result;
		}

		/// <summary>
		/// Returns the adapter position, which is the list index plus one while the loading row is
		/// shown, or -1 when the message is unknown or not in the list.
		/// </summary>
		public int FindPositionByServerId(long serverId, out Message msg)
		{
			msg = data.GetMessageByServerId(serverId);
			if (msg == null)
				return -1;
			var idx = data.Messages.IndexOf(msg);
			if(idx >= 0)
				return idx + (canLoad ? 1 : 0);
			return idx;
		}

		/// <summary>
		/// The loading row gets its own view type, int.MaxValue, which keeps it apart from the
		/// message view types.
		/// </summary>
		public override int GetItemViewType(int position)
		{
			if (canLoad && position == 0)
				return int.MaxValue;
			return base.GetItemViewType(position);
		}

		static bool IsEndShowed(DeliveryStatus status)
		{
			return status == DeliveryStatus.FileStupled ||
				   status == DeliveryStatus.Sent;
		}

		public const int LoadMessageTreshhold = 10;
		public const int MessagesToLookupBeforeTarget = 10;

		public async Task LoadUpToMessage(long serverId)
		{

			// Waits for any paging load and holds the flag until its own rows are in, so the two
			// loaders never append the same older messages.
			while (loading)
				await Task.Delay(100);
			loading = true;

			// A result of 0 means there is nothing to load, so the flag is released at once.
			var neededId = await Task.Run(() => Storage.GetTargetMessageId(ChatId, data.MinDate, serverId));
			if (neededId == 0)
			{
				loading = false;
				return;
			}

			var msgs = await Task.Run(() => Storage
										   .GetNextMessagesUpTo(ChatId, data.MinDate, neededId)
										   .Select(Transform).ToList());

			var ev = new TaskCompletionSource<bool>();

			// The append runs on the UI thread, and the flag stays set until it is done, so the
			// paging thread cannot add the same rows in between.
			UIThreadDispatcher.Dispatch(() => { data.Messages.AddRange(msgs); ev.TrySetResult(true);  });
			await ev.Task;
			loading = false;

			// Runs MessagesToLookupBeforeTarget + 1 = 11 empty round trips through the dispatcher;
			// each one resumes only after the UI thread reaches it, which lets queued layout work
			// run before the caller continues.
			for (int i = 0; i <= MessagesToLookupBeforeTarget; i++)
			{
				ev = new TaskCompletionSource<bool>();
				UIThreadDispatcher.Dispatch(() => { ev.TrySetResult(true); });
				await ev.Task;
			}

			await Task.Delay(250);
		}

		private void LoadMoreData()
		{
			var ev = new ManualResetEvent(false);
			try
			{
				List<Message> msgs = Storage.GetNextMessages(ChatId, data.MinDate)
											.Select(Transform)
											.ToList();
				// A page shorter than LoadingMsgCount (10) is the last one: the loading row is
				// removed and awaited before the rows are appended, so the appended positions are
				// reported without the offset.
				if(msgs.Count < LoadingMsgCount)
				{
					SetCannotLoad(ev);
					ev.WaitOne();
				}

				// The same event is reused to wait for the UI-thread append.
				ev.Reset();
				UIThreadDispatcher.Dispatch(() =>
				{
					data.Messages.AddRange(msgs);
					ev.Set();
				});
				ev.WaitOne();
				loading = false;
			}
			catch
			{
				// Any failure ends paging for good, so binding near the top does not retry on
				// every scroll.
				SetCannotLoad(ev);
				ev.WaitOne();
				loading = false;
			}
		}

		/// <summary>
		/// Keeps messages in ascending SentDate order, so appended older messages take their place
		/// by date.
		/// </summary>
		public static SortedEventableList<Message> CreateSortedListTemplate()
		{
			return SortedEventableListBuilder.Create<Message>()
										 .OrderBy((x, y) => x.SentDate.CompareTo(y.SentDate))
										 .Build(false);
		}

		internal static SortedEventableList<Message> CreateSource(long chatId)
		{
			var list = CreateSortedListTemplate();
			// The thread restriction is lifted only while the list is filled under a lock on the
			// contact's LastMessages; after that, changes are again expected on the UI thread.
			list.OnlyInUiThread = false;
			lock(ChatApplication.Contacts[chatId].LastMessages)
			{
				list.AddRange(ChatApplication.Contacts[chatId].LastMessages);
			}
			list.OnlyInUiThread = true;
			return list;
		}

		EventableCollectionEventsSubscription<Message> sub;

		/// <summary>
		/// A null input gives null; quote bytes are parsed with the generated protobuf parser only
		/// when present.
		/// </summary>
		internal static Message Transform(StorageMessage c)
		{
			if (c == null)
				return null;
			return new Message()
			{
				BinData = c.CustomBinData,
				ChatId = c.ChatId,
				DeliveryStatus = c.Status,
				Text = c.Text,
				SenderId = c.SenderId,
				SentDate = c.Timestamp,
				TextData = c.CustomTextData,
				Type = c.Type,
				Id = c.Id,
				ServerId = c.ServerId,
				QuoteData = c.QuoteData != null ? QuoteData.Parser.ParseFrom(c.QuoteData) : null,
				IsForwarded = c.IsForwarded,
			};
		}

		/// <summary>
		/// The loading row has id -1; every other row uses the message's Id, as stable ids require.
		/// </summary>
		public override long GetItemId(int position)
		{
			if (canLoad && position == 0)
				return -1;
			return GetItem(position).Id;
		}

		/// <summary>
		/// The message subscription is not released here, so it lasts as long as the adapter.
		/// </summary>
		public override void OnPause()
		{
		}

		public override void OnResume()
		{
		}
	}
}
