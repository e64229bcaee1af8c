/*
 * Shows recent chats and opens a chat when one is clicked. ChatClick passes the contact's Id to
 * ChatActivity in the intent's type field and resets the contact's unread count. The FAB opens
 * search with this fragment's SearchAction, and OnPause raises OnRelease.
 */
using System;
using Android.Content;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using iChat._UI.Main.Search;
using iChat.Adapters;
using iChat.ViewModels;
using Phoera.Binding.Object;

namespace iChat.Fragments
{
    public class ChatListFragment : BaseFragment
    {
        RecyclerView recyclerView;
        View rootView;

        public override int Color => Resource.Color.tab_third;

        public override int IconRes => Resource.Drawable.ic_new_chat;

        public override string SearchAction => "ContactsDefault";

        public override void OnFabClick()
        {
            var intent = new Intent(Context, typeof(SearchActivity));
            intent.PutExtra("SearchAction", SearchAction);
            intent.PutExtra("ExpandSearch", false);
            StartActivity(intent);
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            this.rootView = inflater.Inflate(Resource.Layout.abc_list, container, false);

            this.recyclerView = rootView.FindViewById<RecyclerView>(Resource.Id.abc_list_recycler_view);
            this.recyclerView.SetLayoutManager(new LinearLayoutManager(this.Activity));
            // The first argument is passed as null; clicks reach ChatClick with the row's model.
            this.recyclerView.SetAdapter(new RecentRecyclerAdapter(null, ChatClick));
            return rootView;
        }

        void ChatClick(BindableObject model)
        {
            Contact contact = model as Contact;
            var intent = new Intent(this.Context, typeof(Activities.ChatActivity));
            // The Id travels as the intent type string, so ChatActivity has to read it from there.
            intent.SetType(contact.Id.ToString());
            this.Context.StartActivity(intent);
            // Cleared after the activity starts; for example, a contact showing 4 unread shows 0
            // once opened.
            contact.UnreadAmount = 0;
        }

        public event Action OnRelease;
        public override void OnPause()
        {
            base.OnPause();
            OnRelease?.Invoke();
        }
    }
}
