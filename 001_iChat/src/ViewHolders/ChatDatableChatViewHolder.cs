/*
 * Shows a date header above a chat row when the row is the first item or its local calendar day
 * differs from the previous item's. The header text follows a DateState holder and reads Today,
 * Yesterday or the full date. Bind subscribes to the adapter's message collection, so an insert at
 * or just before this row rechecks the header. While the header shows, a subscription to the
 * application's last-known date recomputes the state. Unbind releases all three subscriptions.
 */
using System;
using Android.Views;
using Android.Widget;
using Phoera.Binding.Object;
using iChat.Specifics.ViewHolders;
using iChat.ViewModels;
using Object = Java.Lang.Object;

namespace iChat.ViewHolders
{
	using Message = iChat.ViewModels.Message;
	public abstract class ChatDatableChatViewHolder : BaseChatViewHolder
	{
		enum DateState
		{
			Today,
			Yesterday,
			Other
		}

		private readonly TextView dateView;
		private Phoera.Binding.Collections.EventableCollectionEventsSubscription<Message> sub;
		private BindingSubscription<DateTime> dateSub;
		private BindingSubscription<DateState> dateStateSub;
		/// <summary>
		/// Starts at Today, so a header shows the Today label until the first recomputation.
		/// </summary>
		private BindableHolder<DateState> dateStateHolder = new BindableHolder<DateState>(null, null, DateState.Today, null, null);

		public ChatDatableChatViewHolder (View itemView) : base (itemView)
		{
			dateView = itemView.FindViewById<TextView> (Resource.Id.textDate);
		}

		protected override void Bind (iChat.ViewModels.Message model)
		{
			base.Bind(model);

			sub?.Dispose();
			sub = MAdapter.data.Messages.CreateSubscription(true, Data_ElementAdded);

			if(CheckDate())
			{
				dateSub?.Dispose();
				dateSub = ChatApplication.GetLastKnownDateSubscription(d =>
				{
					dateStateHolder.Value = GetDateState();
				}, true);
			}

			dateStateSub = dateStateHolder.Subscribe(DateSubAction, true);
		}

		private void DateSubAction(DateState s)
		{
			switch (s)
			{
			case DateState.Today:
				dateView.Text = "Сегодня";
				break;
			case DateState.Yesterday:
				dateView.Text = "Вчера";
				break;
			default:
				dateView.Text = currentModel.SentDate.ToLocalTime().ToString("d MMMM yyyy");
				break;
			}
		}

		private DateState GetDateState()
		{
			// With no bound model the state is Other.
			if (currentModel == null) return DateState.Other;
			var date = currentModel.SentDate.ToLocalTime();
			var now = DateTime.Now.Date;

			// Compares local calendar days. A message sent at 23:50 the previous day yields
			// Yesterday.
			if (now.Date == date.Date)
				return DateState.Today;
			else if (now.Date.AddDays(-1) == date.Date)
				return DateState.Yesterday;

			return DateState.Other;
		}

		public override void Unbind ()
		{
			base.Unbind ();
			sub?.Dispose();
			sub = null;
			dateSub?.Dispose();
			dateSub = null;
			dateStateSub?.DisposeAndNull(ref dateStateSub);
		}

		private void Data_ElementAdded(Phoera.Binding.Collections.EventableCollection<Message> sender, int index)
		{
			int adapterPosition = AdapterPosition;

			// Only an insert at index position-1 or position changes which message precedes this
			// row, so only these recheck the header.
			if (index == adapterPosition - 1 || index == adapterPosition)
			{
				if (CheckDate())
				{
					dateSub?.Dispose();
					dateSub = ChatApplication.GetLastKnownDateSubscription(d =>
					{
						dateStateHolder.Value = GetDateState();
					}, true);
				}
			}
		}

		private bool CheckDate()
		{
			try
			{
                int num = AdapterPosition;
				// Also covers -1, the RecyclerView value for a holder with no position.
				if (num <= 0)
				{
					dateView.Visibility = ViewStates.Visible;
					DateSubAction(dateStateHolder.Value);
                    dateSub?.Dispose();
                    dateSub = ChatApplication.GetLastKnownDateSubscription(d =>
                    {
                        dateStateHolder.Value = GetDateState();
                    }, true);
                    return true;
				}
				// For example, a message at 00:01 after one at 23:59 the day before falls on a
				// different local day and gets a header.
				if (currentModel.SentDate.ToLocalTime().Date != MAdapter.GetMessage(num - 1).SentDate.ToLocalTime().Date)
				{
					dateView.Visibility = ViewStates.Visible;
                    DateSubAction(dateStateHolder.Value);
                    dateSub?.Dispose();
                    dateSub = ChatApplication.GetLastKnownDateSubscription(d =>
                    {
                        dateStateHolder.Value = GetDateState();
                    }, true);
                    return true;
				}
				dateView.Visibility = ViewStates.Gone;
				dateSub?.Dispose();
				return false;
			}
			catch
			{
                // On any exception, returns false and leaves the header's visibility unchanged.
                return false;
			}
		}
	}
}
