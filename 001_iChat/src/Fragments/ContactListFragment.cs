/*
 * Shows contacts through ContactTreeRecyclerAdapter and opens a chat when one is tapped. The FAB
 * opens AddContactActivity, and OnPause raises OnRelease for subscribers.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using iChat.Adapters;
using Android.Support.V7.Widget;
using Android.Content;
using iChat.ViewModels;
using Phoera.Binding.Object;
using System;
using Android.Support.Design.Widget;

namespace iChat.Fragments
{
    class ContactListFragment : BaseFragment
    {
        View rootView;
        RecyclerView recycler;
        public event Action OnRelease;


        public override void OnFabClick()
        {
            // Unlike the call and chat lists, this FAB skips search and goes straight to adding a
            // contact.
            StartActivity(new Intent(Context, typeof(_UI.Main.AddContact.AddContactActivity)));
        }

        public override int Color => Resource.Color.tab_third;

        public override int IconRes => Resource.Drawable.ic_add_contact;

        public override string SearchAction => "ContactsDefault";

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            this.rootView = inflater.Inflate(Resource.Layout.abc_list, container, false);

            this.recycler = rootView.FindViewById<RecyclerView>(Resource.Id.abc_list_recycler_view);
            this.recycler.SetLayoutManager(new LinearLayoutManager(this.Activity));
            // ContactClick receives the tapped row's model and treats it as a Contact.
            this.recycler.SetAdapter(new ContactTreeRecyclerAdapter(ContactClick));
            return rootView;
        }
        void ContactClick(BindableObject model)
        {
            var intent = new Intent(this.Context, typeof(Activities.ChatActivity));
            Contact contact = model as Contact;
            // Same hand-off as the chat list: the contact Id is carried as the intent type, and
            // the unread count is reset to 0 after ChatActivity is started.
            intent.SetType(contact.Id.ToString());
            this.Context.StartActivity(intent);
            contact.UnreadAmount = 0;
        }

        public override void OnResume()
        {
            base.OnResume();
        }

        public override void OnPause()
        {
            base.OnPause();
            OnRelease?.Invoke();
        }

    }
}
