/*
 * Shows call history in a RecyclerView from the adapter's own copy of the application's call list,
 * kept newest first by CallDate. The constructor loads the calls and clears their Selected flags,
 * then OnResume sets up two subscriptions. One copies additions and removals from the application
 * list into the copy. The other turns changes in the copy into RecyclerView item notifications.
 * OnPause disposes both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using iChat.Fragments;
using iChat.Specifics.Adapters;
using iChat.Specifics.ViewHolders;
using iChat.ViewHolders;
using iChat.ViewModels;
using Phoera.Binding.Collections;

namespace iChat.Adapters
{
    public class CallListAdapter: AutoBindableAdapter<Call>
    {
        public CallListFragment fragment;
        public Dictionary<long, Call> selectedCalls = new Dictionary<long, Call>();
        public bool isSelectionModeActive = false;

        /// <summary>
        /// Because this list is sorted, an added call lands wherever its date puts it, so the
        /// notified positions come from this list and not from ChatApplication.Calls.
        /// </summary>
        private SortedEventableList<Call> items =
           SortedEventableListBuilder.Create<Call>().OrderByDescending(x => x.CallDate).Build(true);

        EventableCollectionEventsSubscription<Call> sub;
        EventableCollectionEventsSubscription<Call> subCalls;

        public CallListAdapter(CallListFragment fragment) : base(null, VHF.ById<Call>((v,a)=>new CallViewHolder(v,(CallListAdapter)a), Resource.Layout.fragment_call_list_cell))
        {
            this.fragment = fragment;
            items.AddRange(ChatApplication.Calls);

            foreach (var c in items)
            {
                // These are the same Call objects held by ChatApplication.Calls, so the adapter
                // starts with every call unselected.
                c.Selected = false;
            }
            OnResume();
        }

        private void AddItem(Call item)
        {
            items.Add(item);
        }

        public override int ItemCount
        {
            get { return items.Count; }
        }

        protected override Call GetItem(int position)
        {
            return items[position];
        }

        public override void OnPause()
        {
            sub?.Dispose();
            subCalls?.Dispose();
        }

        public override void OnResume()
        {
            NotifyDataSetChanged();
            sub = items.CreateSubscription(true, (s, p) => NotifyItemInserted(p),
               (s, p, c) => NotifyItemRangeInserted(p, c),
               null,
               (s, p, i) => NotifyItemRemoved(p),
               (s, p, c) => NotifyItemRangeRemoved(p, c.Count));

            // Positions in the application list are used only to read the added calls. Removals go
            // by item, because in the sorted copy the call sits at a different position.
            subCalls = ChatApplication.Calls.CreateSubscription(true, (s, p) => AddItem(ChatApplication.Calls[p]),
                 (s, p, c) => { for (var i = p; i < p + c; i++) { AddItem(ChatApplication.Calls[i]); } },
                 null,
                 (s, p, i) => items.Remove(i));
        }
    }
}
