/*
 * Bindable models for the contact list. ContactGroup holds a sorted, eventable list of Contact
 * objects, ordered by ContactType descending and then by Name. Its Count mirrors the list size:
 * the constructor seeds it, and the ElementCountChanged handler updates it, so anything bound to
 * Count sees contacts come and go. Contact exposes its changeable state through BindableHolder
 * fields, so views can subscribe to each one. Id, UnsendMessage and LastMessages are plain
 * properties.
 */
using iChat.Adapters;
using Java.Text;
using Phoera.Binding.Collections;
using Phoera.Binding.Object;
using System;

namespace iChat.ViewModels
{
    public class ContactGroup : BindableObject
    {
        private BindableHolder<string> name;
        private BindableHolder<int> count;
        private BindableHolder<bool> isExpanded;

        public string Name
        {
            get => name.Value;
            set => name.Value = value;
        }
        /// <summary>
        /// Read-only for callers; it changes only through the list's count event.
        /// </summary>
        public int Count => count.Value;
        public bool IsExpanded { get => isExpanded.Value; set => isExpanded.Value = value; }
        public SortedEventableList<Contact> Contacts { get; }
        public long Id { get; set; }

        public ContactGroup()
        {
            Contacts = SortedEventableListBuilder.Create<Contact>()
                .OrderByDescending(v => v.ContactType)
                .ThenBy(v => v.Name)
                .Build(false);
            Contacts.ElementCountChanged += Contacts_ElementCountChanged;
            // Seeds count with the list's size at construction; later changes arrive through
            // Contacts_ElementCountChanged.
            count.Value = Contacts.Count;
        }

        private void Contacts_ElementCountChanged(EventableCollection<Contact> obj)
        {
            count.Value = obj.Count;
        }
    }

    public class Contact : BindableObject
    {
        public string Name
        {
            get => name.Value;
            set => name.Value = value;
        }
        public int UnreadAmount
        {
            get => unreadAmount.Value;
            set => unreadAmount.Value = value;
        }
        public DateTime LastOnline
        {
            get => lastOnline.Value;
            set => lastOnline.Value = value;
        }
        public ContactType ContactType
        {
            get => contactType.Value;
            set => contactType.Value = value;
        }
        public DateTime LastMessageDate
        {
            get => lastMessageDate.Value;
            set => lastMessageDate.Value = value;
        }
        public bool IsSelected
        {
            get => isSelected.Value;
            set => isSelected.Value = value;
        }
        public UserAuth Auth
        {
            get => auth.Value;
            set => auth.Value = value;
        }
        public string UnsendMessage { get; set; }

        /// <summary>
        /// An unset Id reads as 1, not 0.
        /// </summary>
        public long Id { get; set; } = 1;
        /// <summary>
        /// Each contact gets its own list from MessagePartitionerAdapter.CreateSortedListTemplate.
        /// </summary>
        public SortedEventableList<Message> LastMessages { get; } = MessagePartitionerAdapter.CreateSortedListTemplate();

        #region BindingFields
        /// <summary>
        /// Each bindable property above reads and writes its holder's Value, which is what
        /// subscribers observe.
        /// </summary>
        private BindableHolder<string> name;
        private BindableHolder<int> unreadAmount;
        private BindableHolder<DateTime> lastOnline;
        private BindableHolder<ContactType> contactType;
        private BindableHolder<DateTime> lastMessageDate;
        private BindableHolder<bool> isSelected;
        private BindableHolder<UserAuth> auth;
        #endregion
    }
}
