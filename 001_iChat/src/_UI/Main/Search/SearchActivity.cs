/*
 * Search screen whose list depends on the SearchAction extra: recent chats, call history or, for
 * any other value, the contact tree. Use connects the chosen adapter to the RecyclerView and keeps
 * its filter and pause hook. Each text change passes the trimmed query, or null when blank, to
 * that filter, and OnDestroy calls the hook. A contact tap forwards, calls or opens the chat.
 * Permission results are passed to PermissionRequestOwner so that call permission callbacks
 * arrive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using iChat.Activities;
using iChat.Adapters;
using iChat.Specifics.Adapters;
using iChat.ViewHolders;
using iChat.ViewModels;
using iChat._UI.Call;
using Phoera.Binding.Object;

namespace iChat._UI.Main.Search
{
    /// <summary>
    /// Filters the list that the SearchAction extra (SearchActionType) names: contacts (a tap opens
    /// the chat, or calls in CallsFromContactList), recent chats or the call history.
    /// </summary>
    [Activity(Label = "Поиск", Theme = "@style/MainTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class SearchActivity : AppLockableActivity, IPermissionRequestOwner
    {
        string action;
        Action<string> performFilter;
        Action release;
        PermissionRequestOwner permissionOwner;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_search);
            permissionOwner = new PermissionRequestOwner(this);
            // With no extra, the contact tree in plain mode is used.
            action = Intent.GetStringExtra("SearchAction") ?? SearchActionType.ContactsDefault;
            var etSearch = FindViewById<EditText>(Resource.Id.etSearch);
            var rvResults = FindViewById<RecyclerView>(Resource.Id.rvResults);
            var btDialNumber = FindViewById(Resource.Id.btDialNumber);

            rvResults.SetLayoutManager(new LinearLayoutManager(this));
            switch (action)
            {
                case SearchActionType.ChatsDefault:
                    var chats = new RecentRecyclerAdapter(null, ContactClick);
                    Use(rvResults, chats, chats.PerformFilter);
                    break;
                case SearchActionType.CallsDefault:
                    var calls = new CallSearchAdapter();
                    Use(rvResults, calls, calls.PerformFilter);
                    break;
                // Forward, CallsFromContactList and any unknown action all share the contact tree;
                // only ContactClick tells them apart.
                default:
                    var contacts = new ContactTreeRecyclerAdapter(ContactClick);
                    Use(rvResults, contacts, contacts.PerformFilter);
                    break;
            }
            etSearch.TextChanged += (s, e) => Filter(etSearch.Text);
            if (Intent.GetBooleanExtra("ExpandSearch", false))
                etSearch.RequestFocus();

            // The dial-number button shows only when calling from the contact list and external
            // calls are allowed; a tap on it replaces this screen with number input.
            btDialNumber.Visibility = action == SearchActionType.CallsFromContactList && ChatApplication.CanMakeExtCalls ? ViewStates.Visible : ViewStates.Gone;
            btDialNumber.Click += (s, e) =>
            {
                StartActivity(new Intent(this, typeof(InputNumberActivity)));
                Finish();
            };
        }

        void Use<T>(RecyclerView view, AutoBindableAdapter<T> adapter, Action<string> filter) where T : class
        {
            view.SetAdapter(adapter);
            performFilter = filter;
            release = adapter.OnPause;
        }

        void Filter(string text)
        {
            // Null means no filter, so a blank query shows the full list again: for example, " ab
            // " filters by "ab", while "   " resets the list.
            performFilter(string.IsNullOrWhiteSpace(text) ? null : text.Trim());
        }

        void ContactClick(BindableObject model)
        {
            var contact = (Contact)model;
            if (action == SearchActionType.Forward)
            {
                // The picked contact's id goes back as an Ok result in the intent's type field,
                // and Finish below returns to the caller.
                SetResult(Result.Ok, new Intent().SetType(contact.Id.ToString()));
            }
            else if (action == SearchActionType.CallsFromContactList)
            {
                CallViewHolder.CallClick(this, new ViewModels.Call { Id = contact.Id, Internal = true }, this);
                // Returns without Finish, so this activity stays open; it is passed to CallClick
                // as the permission owner.
                return;
            }
            else
            {
                var intent = new Intent(this, typeof(ChatActivity));
                intent.SetType(contact.Id.ToString());
                StartActivity(intent);
                contact.UnreadAmount = 0;
            }
            Finish();
        }

        protected override void OnDestroy()
        {
            release?.Invoke();
            base.OnDestroy();
        }

        public void RequestPermission(int requestCode, OnRequestPermissionsResult callback, params string[] permissions)
        {
            permissionOwner.RequestPermission(requestCode, callback, permissions);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Forwarding lets callbacks registered through RequestPermission run when this
            // request's result arrives.
            permissionOwner.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        /// <summary>
        /// Call history rows whose contact name or number holds the text; with no adapter behind
        /// them the rows only call.
        /// </summary>
        class CallSearchAdapter : AutoBindableAdapter<ViewModels.Call>
        {
            List<ViewModels.Call> items;

            public CallSearchAdapter() : base(null, VHF.ById<ViewModels.Call>((v, a) => new CallViewHolder(v, null), Resource.Layout.fragment_call_list_cell))
            {
                // Filling items here keeps ItemCount from reading a null list before the first
                // text change.
                PerformFilter(null);
            }

            public void PerformFilter(string text)
            {
                items = ChatApplication.Calls.Where(c => text == null
                    || (c.Internal ? ChatApplication.GetContactName(c.Id) : c.Number)?.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
                NotifyDataSetChanged();
            }

            public override int ItemCount => items.Count;

            protected override ViewModels.Call GetItem(int position) => items[position];

            /// <summary>
            /// The list is rebuilt on each filter, so pausing and resuming have nothing to do;
            /// OnDestroy still reaches this method through release.
            /// </summary>
            public override void OnPause()
            {
            }

            public override void OnResume()
            {
            }
        }
    }
}
