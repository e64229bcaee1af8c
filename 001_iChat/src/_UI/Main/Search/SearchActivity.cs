using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using iChat.Activities;
using iChat.Specifics.Adapters;
using iChat.ViewHolders;
using iChat.ViewModels;
using iChat._UI.Call;
using Phoera.Binding.Object;

namespace iChat._UI.Main.Search
{
    /// <summary>
    /// Finds contacts by name. What a tap does depends on the SearchAction extra
    /// (SearchActionType): the call modes call the contact, the others open its chat.
    /// </summary>
    [Activity(Label = "Поиск", Theme = "@style/MainTheme.Default", ScreenOrientation = ScreenOrientation.Portrait)]
    public class SearchActivity : AppLockableActivity
    {
        string action;
        EditText etSearch;
        SearchAdapter adapter;

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_search);
            action = Intent.GetStringExtra("SearchAction") ?? SearchActionType.ContactsDefault;
            etSearch = FindViewById<EditText>(Resource.Id.etSearch);
            var rvResults = FindViewById<RecyclerView>(Resource.Id.rvResults);
            var btDialNumber = FindViewById(Resource.Id.btDialNumber);

            adapter = new SearchAdapter(ContactClick);
            rvResults.SetLayoutManager(new LinearLayoutManager(this));
            rvResults.SetAdapter(adapter);
            etSearch.TextChanged += (s, e) => adapter.Filter(etSearch.Text);
            if (Intent.GetBooleanExtra("ExpandSearch", false))
                etSearch.RequestFocus();

            btDialNumber.Visibility = IsCallMode && ChatApplication.CanMakeExtCalls ? ViewStates.Visible : ViewStates.Gone;
            btDialNumber.Click += (s, e) =>
            {
                StartActivity(new Intent(this, typeof(InputNumberActivity)));
                Finish();
            };
        }

        bool IsCallMode => action == SearchActionType.CallsDefault || action == SearchActionType.CallsFromContactList;

        void ContactClick(BindableObject model)
        {
            var contact = (Contact)model;
            if (IsCallMode)
            {
                CallActivity.StartCall(this, contact.Id);
            }
            else
            {
                var intent = new Intent(this, typeof(ChatActivity));
                intent.SetType(contact.Id.ToString());
                StartActivity(intent);
            }
            Finish();
        }

        class SearchAdapter : AutoBindableAdapter<Contact>
        {
            List<Contact> items;

            public SearchAdapter(Action<BindableObject> onClick) : base(null, VHF.ById<Contact>((v, a) => new ContactViewHolder(v, onClick), Resource.Layout.contact_big))
            {
                Filter("");
            }

            public void Filter(string text)
            {
                items = ChatApplication.Contacts.Values
                    .Where(c => c.Name.IndexOf(text ?? "", StringComparison.OrdinalIgnoreCase) >= 0)
                    .OrderBy(c => c.Name)
                    .ToList();
                NotifyDataSetChanged();
            }

            public override int ItemCount => items.Count;

            protected override Contact GetItem(int position) => items[position];

            public override void OnPause()
            {
            }

            public override void OnResume()
            {
            }
        }
    }
}
