/*
 * Lists recent contacts in a fixed order: contacts whose Auth value is 1 come first, then contacts
 * with the newest last message, then contacts by name. Filtering moves contacts between the
 * visible sorted list and a hidden set instead of rebuilding the list. One subscription turns
 * changes in the visible list into RecyclerView notifications. A second subscription routes
 * contacts added to ChatApplication.Recent into the visible list or the hidden set, based on the
 * active filter. OnPause drops both subscriptions and OnResume creates them again; the constructor
 * calls OnResume itself.
 */
using Android.Graphics;
using Android.Support.V7.Widget;
using Android.Views;
using iChat.Specifics.Adapters;
using iChat.ViewHolders;
using iChat.ViewModels;
using Phoera.Binding.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

namespace iChat.Adapters
{

	public class RecentRecyclerAdapter : AutoBindableAdapter<Contact>
	{
		public RecentRecyclerAdapter(Action<Phoera.Binding.Object.BindableObject> onSelected, Action<Phoera.Binding.Object.BindableObject> action) : base(null, new VHF[] { VHF.ById<Contact>((v, a) => new ContactViewHolder(v, action), Resource.Layout.contact_big) })
		{
			items = SortedEventableListBuilder.Create<Contact>()
											  .OrderByDescending(x => (int)x.Auth == 1)
											  .ThenByDescending(x => x.LastMessageDate)
											  .ThenBy(x => x.Name)
											  .Build(true);
			// The first copy is made before subscribing, so contacts already in Recent are not
			// added twice.
			items.AddRange(ChatApplication.Recent);
			OnResume();
		}

		string _filter;

		SortedEventableList<Contact> items;

		public override int ItemCount => items.Count;

		protected override Contact GetItem(int position)
		{
			return items[position];
		}

		/// <summary>
		/// Matching is a case-insensitive substring search on Name; passing null shows every hidden
		/// contact again.
		/// </summary>
		public void PerformFilter(string filter)
		{
			if (this._filter == filter)
				return;

			if (filter == null)
			{
				items.AddRange(filtered);
			}
			else
			{
				if (this._filter == null)
					filtered.Clear();
				HashSet<Contact> toAdd = new HashSet<Contact>();
			
				// A filter inside the old one can only widen the match; any other first hides the
				// visible contacts that no longer match. Then hidden ones that match come back.
				if (!(this._filter?.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0))
				{
					foreach (var x in items)
						if (x.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
							toAdd.Add(x);
					foreach (var x in toAdd)
					{ items.Remove(x); filtered.Add(x); }
					toAdd.Clear();
				}
				foreach (var x in filtered)
					if (x.Name.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
						toAdd.Add(x);
				foreach (var x in toAdd)
				{ items.Add(x); filtered.Remove(x); }
			}
			this._filter = filter;
		}

		HashSet<Contact> filtered = new HashSet<Contact>();

		EventableCollectionEventsSubscription<Contact> sub;
		EventableCollectionEventsSubscription<Contact> subRecent;

		/// <summary>
		/// New contacts respect the active filter: a contact that does not match goes straight into
		/// the hidden set.
		/// </summary>
		private void AddItem(Contact item)
		{
			if(this._filter == null || item.Name.IndexOf(this._filter, StringComparison.OrdinalIgnoreCase) >= 0)
				items.Add(item);
			else
				filtered.Add(item);
		}

		public override void OnPause()
		{
			sub?.Dispose();
			subRecent?.Dispose();
		}

		public override void OnResume()
		{
			sub = items.CreateSubscription(true,
			                   (s, p) => { NotifyItemInserted(p); },
			                   (s, p, c) => { NotifyItemRangeInserted(p, c); },
			                   (s, p, t) => { NotifyItemMoved(p, t); },
			                   (s, p, i) => { NotifyItemRemoved(p); },
			                   (s, p, c) => { NotifyItemRangeRemoved(p, c.Count); });
			// Moves and range removals in Recent are not handled; a single removal is taken out of
			// both the visible list and the hidden set.
			subRecent = ChatApplication.Recent.CreateSubscription(true,
				(s, p) => { AddItem(ChatApplication.Recent[p]); },
				(s, p, c) => { for(int i = p;i < p+c;i++)AddItem(ChatApplication.Recent[i]); },
				null,
				(s, p, i) => { items.Remove(i); filtered.Remove(i); },
				null
				);
		}
	}
}
