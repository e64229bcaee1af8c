/*
 * Shows contacts in a RecyclerView in one of two forms. The first is a flat list of group rows,
 * each followed by its contacts when the group is expanded. The second is a list of contacts
 * matching a search filter, sorted by name. Group events from ChatApplication.ContactList update
 * fullList. A subscription for each group, kept in contactSubsHolders at that group's index, keeps
 * an expanded group's contact rows in step with its contacts. Only the active list has a
 * subscription that forwards its changes as item notifications, and PerformFilter switches between
 * the two lists. GetItem and ItemCount read whichever list is active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using iChat.Specifics.Adapters;
using iChat.Specifics.ViewHolders;
using iChat.ViewHolders;
using iChat.ViewModels;
using Phoera.Binding.Collections;
using Phoera.Binding.Object;
using ActionCall = System.Action;

namespace iChat.Adapters
{
    public class ContactTreeRecyclerAdapter : AutoBindableAdapter<BindableObject>
    {
        /// <summary>
        /// Order of the source groups; group rows in fullList follow this order.
        /// </summary>
        private SortedEventableList<ContactGroup> list;
        private EventableList<EventableCollectionEventsSubscription<Contact>> contactSubsHolders;
        /// <summary>
        /// Rows in display order: each group row, followed by its contacts when the group is
        /// expanded.
        /// </summary>
        internal EventableList<BindableObject> fullList;
        /// <summary>
        /// Search matches sorted by Name; this list holds entries only while a filter is set.
        /// </summary>
        private SortedEventableList<Contact> filtered;

        private EventableCollectionEventsSubscription<BindableObject> sub;
        private EventableCollectionEventsSubscription<Contact> subF;

        /// <summary>
        /// Null means no filter, so rows come from fullList; any other value means rows come from
        /// filtered.
        /// </summary>
        private string _filter = null;

        public ContactTreeRecyclerAdapter(Action<BindableObject> onClick) : base(null,
            VHF.ById<ContactGroup>((v, a) =>
            {
                var holder = new GroupViewHolder(v);
                // The model is read from the holder at click time, so the tap toggles whichever
                // group the holder is currently bound to.
                v.Click += (s, e) => (a as ContactTreeRecyclerAdapter).ExpandCollapse(holder.CurrentModel);
                return holder;
            }, Resource.Layout.contact_group),
            VHF.ById<Contact>((v, a) => new ContactViewHolder(v, onClick), Resource.Layout.contact_big))
        {
            list = ChatApplication.ContactList;
            contactSubsHolders = new EventableList<EventableCollectionEventsSubscription<Contact>>();
            fullList = new EventableList<BindableObject>();
            filtered = SortedEventableListBuilder.Create<Contact>().OrderBy(x => x.Name).Build(true);
            // Existing groups are replayed through the add handler so they get rows and
            // subscriptions before the live events are hooked.
            for (int i = 0; i < list.Count; i++)
            {
                List_ElementAdded(list, i);
            }
            list.ElementAdded += List_ElementAdded;
            list.ElementRemoved += List_ElementRemoved;
            list.ElementMoved += List_ElementMoved;
            list.ElementRangeRemoved += List_ElementRangeRemoved;
            sub = fullList.CreateSubscription(true, (s, p) => NotifyItemInserted(p),
              (s, p, c) => NotifyItemRangeInserted(p, c),
              (s, p, t) => NotifyItemMoved(p, t),
              (s, p, i) => NotifyItemRemoved(p),
              (s, p, c) => NotifyItemRangeRemoved(p, c.Count));
        }

        private void List_ElementRangeRemoved(EventableCollection<ContactGroup> sender, int index, List<ContactGroup> items)
        {
            // Each removed group drops its subscription and rows; once every group is gone the
            // subscriptions and both flat lists are dropped together.
            foreach (var item in items)
            {
                // Each removal passes the same index, because once one group is gone the next one
                // shifts into that slot.
                List_ElementRemoved(sender, index, item);
            }
            if (list.Count == 0)
            {
                foreach (var s in contactSubsHolders)
                {
                    s.Dispose();
                }
                contactSubsHolders.Clear();
                fullList.Clear();
                filtered.Clear();
            }
        }

        /// <summary>
        /// Shifts a moved group and, if expanded, its contact rows as one block, moving one row per
        /// pass so the block keeps its order, in front of the group that now follows it.
        /// </summary>
        private void List_ElementMoved(EventableCollection<ContactGroup> sender, int index, int newPosition)
        {
            ContactGroup group = list[newPosition];
            int count = 1;
            if (group.IsExpanded)
            {
                count += group.Count;
            }

            int oldPos = fullList.IndexOf(group);
            // The target is the row of the group that now follows, or the end of fullList. When
            // the block moves forward, the target is one slot earlier, because lifting the block
            // out shifts the later rows back. Example: [A, a1, B, b1, C] with A expanded and moved
            // after B gives oldPos 0, next 4, newPos 3. Two passes of Move(0, 3) then give [B, b1,
            // A, a1, C].
            int next = newPosition + 1 < list.Count ? fullList.IndexOf(list[newPosition + 1]) : fullList.Count;
            int newPos = oldPos > next ? next : next - 1;
            for (int j = 0; j < count; j++)
            {
                if (oldPos > newPos)
                {
                    fullList.Move(oldPos + count - 1, newPos);
                }
                else
                {
                    fullList.Move(oldPos, newPos);
                }
            }
            // Keeps each subscription at its group's index.
            contactSubsHolders.Move(index, newPosition);
        }

        public void PerformFilter(string filter)
        {
            // A repeated filter, including null after null, changes nothing.
            if (this._filter == filter)
            {
                return;
            }
            if (filter == null)
            {
                // The whole list is redrawn because the row source changes. subF is disposed
                // before Clear so that clearing the matches sends no per-item removals.
                NotifyDataSetChanged();
                subF.Dispose();
                filtered.Clear();
                sub = fullList.CreateSubscription(true, (s, p) => NotifyItemInserted(p),
                  (s, p, c) => NotifyItemRangeInserted(p, c),
                  (s, p, t) => NotifyItemMoved(p, t),
                  (s, p, i) => NotifyItemRemoved(p),
                  (s, p, c) => NotifyItemRangeRemoved(p, c.Count));
            }
            else if (this._filter == null)
            {
                NotifyDataSetChanged();
                sub.Dispose();
                // The matches are collected before subF exists, so only the wholesale refresh
                // reports them. Matching is a case-insensitive substring test under the current
                // culture.
                foreach (Contact c in ChatApplication.Contacts.Values)
                {
                    if (c.Name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        filtered.Add(c);
                    }
                }
                subF = filtered.CreateSubscription(true, (s, p) => NotifyItemInserted(p),
                   (s, p, c) => NotifyItemRangeInserted(p, c),
                   (s, p, t) => NotifyItemMoved(p, t),
                   (s, p, i) => NotifyItemRemoved(p),
                   (s, p, c) => NotifyItemRangeRemoved(p, c.Count));
            }
            else
            {
                // Doubles as the set of contacts to add once the non-matches are gone.
                HashSet<Contact> toRemove = new HashSet<Contact>();
                // A filter inside the old one can only add matches; any other first drops the
                // matches that no longer fit. Then the contacts not yet in the list are checked.
                // Example: "an" to "a" adds, "a" to "an" removes, "an" to "ar" does both.
                if (_filter.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0)
                {
                    foreach (Contact c in filtered)
                    {
                        if (c.Name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) < 0)
                        {
                            toRemove.Add(c);
                        }
                    }
                    foreach (Contact c in toRemove)
                    {
                        filtered.Remove(c);
                    }
                    toRemove.Clear();
                }
                // Except is taken against the current matches, so contacts already shown are not
                // added twice.
                foreach (Contact c in ChatApplication.Contacts.Values.Except(this.filtered))
                {
                    if (c.Name.IndexOf(filter, StringComparison.CurrentCultureIgnoreCase) >= 0)
                    {
                        toRemove.Add(c);
                    }
                }
                foreach (Contact c in toRemove)
                {
                    filtered.Add(c);
                }
            }
            // The new filter is stored last, so the branches above compare against the previous
            // filter.
            _filter = filter;
        }

        private void List_ElementRemoved(EventableCollection<ContactGroup> sender, int index, ContactGroup item)
        {
            // Subscriptions are kept at the same index as their group in list, so removal by index
            // stays aligned. The group's row goes with the contact rows shown under it.
            contactSubsHolders[index].Dispose();
            contactSubsHolders.RemoveAt(index);
            // An expanded group with 3 contacts removes 4 rows starting at the group's row.
            fullList.RemoveRange(fullList.IndexOf(item), item.IsExpanded ? item.Contacts.Count + 1 : 1);
        }

        private void CreateSub(int pos)
        {
            ContactGroup model = list[pos];
            // Each contact change is mapped to the fullList position of the group row + 1 + the
            // contact's position. For example, with the group row at 5, a contact inserted at 2
            // goes to 8. While the group is collapsed it has no contact rows, so changes are
            // ignored.
            var subHolder = model.Contacts.CreateSubscription(true, (s, p) =>
            {
                if (model.IsExpanded)
                {
                    fullList.Insert(fullList.IndexOf(model) + 1 + p, model.Contacts[p]);
                }
            },
            (s, p, c) =>
            {
                if (model.IsExpanded)
                {
                    fullList.InsertRange(fullList.IndexOf(model) + 1 + p, model.Contacts.Skip(p).Take(c));
                }
            },
            (s, o, n) =>
            {
                if (model.IsExpanded)
                {
                    int groupPos = fullList.IndexOf(model);
                    fullList.Move(groupPos + 1 + o, groupPos + 1 + n);
                }
            },
            (s, p, i) =>
            {
                if (model.IsExpanded)
                {
                    fullList.RemoveAt(fullList.IndexOf(model) + 1 + p);
                }
            },
            (s, p, c) =>
            {
                if (model.IsExpanded)
                {
                    fullList.RemoveRange(fullList.IndexOf(model) + 1 + p, c.Count);
                }
            });
            // Inserted at the group's index so subscriptions stay aligned with list.
            contactSubsHolders.Insert(pos, subHolder);
        }

        /// <summary>
        /// Inserts all of the group's contacts directly after its row; the caller flips IsExpanded
        /// afterwards.
        /// </summary>
        private void Expand(ContactGroup group)
        {
            int index = fullList.IndexOf(group);
            fullList.InsertRange(index + 1, group.Contacts);
        }

        public void ExpandCollapse(ContactGroup group)
        {
            if (!group.IsExpanded)
            {
                Expand(group);
            }
            else
            {
                Collapse(group);
            }
            // The flag is flipped after the rows change, so Expand and Collapse act on the
            // previous state. The handlers in CreateSub check this flag to decide whether contact
            // rows exist.
            group.IsExpanded = !group.IsExpanded;
        }

        private void Collapse(ContactGroup group)
        {
            int index = fullList.IndexOf(group);
            // Removes exactly Contacts.Count rows, which matches the rows on screen only while the
            // group's subscription has kept them in step.
            fullList.RemoveRange(index + 1, group.Contacts.Count);
        }

        private void List_ElementAdded(EventableCollection<ContactGroup> sender, int index)
        {
            ContactGroup group = list[index];
            CreateSub(index);
            // When the group is at the last index or no rows exist yet, its row is appended; at
            // index 0 it is inserted first.
            if (index == list.Count - 1 || fullList.Count == 0)
            {
                fullList.Add(group);
            }
            else if (index == 0)
            {
                fullList.Insert(0, group);
            }
            else
            {
                // Counts down one for each existing group row and inserts before the row of the
                // group that held this index before. Example: index 2 with [A, a1, B, C] stops at
                // C, so the row is inserted at 3.
                for (int j = 0; j < fullList.Count; j++)
                {
                    if (fullList[j] is ContactGroup)
                    {
                        index--;
                        if (index < 0)
                        {
                            fullList.Insert(j, group);
                            break;
                        }
                    }
                }

            }
            // A group that arrives already expanded gets its contact rows straight after its own
            // row.
            if (group.IsExpanded)
            {
                Expand(group);
            }
        }

        protected override BindableObject GetItem(int position)
        {
            // Reads from the same list that ItemCount counts.
            return _filter == null ? fullList[position] : filtered[position];
        }

        public override void OnPause()
        {
            // The group event handlers and both list subscriptions are released.
            list.ElementAdded -= List_ElementAdded;
            list.ElementRemoved -= List_ElementRemoved;
            list.ElementMoved -= List_ElementMoved;
            sub?.Dispose();
            subF?.Dispose();
        }

        public override void OnResume()
        {
        }

        public override int ItemCount
        {
            get
            {
                return _filter == null ? fullList.Count : filtered.Count;
            }
        }
    }
}
