/*
 * Shows one fragment per page in a ViewPager filled by PagerAdapter, with TabLayout bound to the
 * pager. The shown page's fragment, read through CurrentFragment, sets the FAB's icon, colour and
 * click, and supplies the search action handed to SearchActivity. The page to show comes from the
 * TabExtra extra, read both in OnCreate and, for the reused SingleTask instance, in OnNewIntent.
 * Permission requests and their results both pass through one PermissionRequestOwner.
 */
using System.Linq;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Support.Design.Widget;
using Android.Support.V4.View;
using Android.Views;
using PagerAdapter = iChat.Adapters.PagerAdapter;
using iChat.Fragments;
using iChat._UI.Main.Search;
using iChat.App.UI.Settings;

namespace iChat.Activities
{
    /// <summary>
    /// The main tabs: chats, calls and contacts. The FAB and the search follow the shown tab.
    /// </summary>
    [Activity(Label = "@string/app_name", Theme = "@style/MainTheme.Default", LaunchMode = LaunchMode.SingleTask, ScreenOrientation = ScreenOrientation.Portrait)]
    public class MainActivity : AppLockableActivity, IPermissionRequestOwner
    {
        public const string TabExtra = "Tab";
        /// <summary>
        /// Pager index of the calls tab; SplashActivity sends it under TabExtra when it opens from
        /// a missed-call notification.
        /// </summary>
        public const int CallsTab = 1;

        PermissionRequestOwner permissionOwner;
        Android.Support.V7.Widget.Toolbar toolbar;
        ViewPager pager;
        TabLayout tabs;
        FloatingActionButton fab;
        PagerAdapter adapter;

        /// <summary>
        /// Relies on the adapter enumerating its fragments in page order, so the pager's index
        /// picks the fragment on screen.
        /// </summary>
        BaseFragment CurrentFragment => adapter.ElementAt(pager.CurrentItem);

        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            ChatApplication.StartCheckTimer();
            SetContentView(Resource.Layout.activity_main);
            permissionOwner = new PermissionRequestOwner(this);
            toolbar = FindViewById<Android.Support.V7.Widget.Toolbar>(Resource.Id.toolbar);
            pager = FindViewById<ViewPager>(Resource.Id.viewPager);
            tabs = FindViewById<TabLayout>(Resource.Id.tabLayout);
            fab = FindViewById<FloatingActionButton>(Resource.Id.fab);
            SetSupportActionBar(toolbar);
            adapter = new PagerAdapter(SupportFragmentManager);
            pager.Adapter = adapter;
            // Runs after the adapter is attached, so the tabs are built from the adapter's pages.
            tabs.SetupWithViewPager(pager);
            // Keeps the FAB in step when the user swipes or taps a tab.
            pager.PageSelected += (s, e) => UpdateFab();
            fab.Click += (s, e) => CurrentFragment.OnFabClick();
            // Comes last because it needs the pager, adapter and FAB already in place.
            ShowTab(Intent);
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);
            // With SingleTask launch mode a later launch arrives here instead of creating a new
            // activity, so the tab extra is applied again.
            ShowTab(intent);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Set on every resume, so a changed own name shows on return from another screen.
            SupportActionBar.Title = ChatApplication.OwnName;
            SupportActionBar.Subtitle = "iChat ID: " + ChatApplication.IChatId;
        }

        void ShowTab(Intent intent)
        {
            // Without the extra the current page stays; for example Tab=1 shows the calls tab.
            // Setting the same page again raises no PageSelected, so the FAB is updated directly
            // below.
            pager.CurrentItem = intent.GetIntExtra(TabExtra, pager.CurrentItem);
            UpdateFab();
        }

        void UpdateFab()
        {
            fab.SetImageResource(CurrentFragment.IconRes);
            // The fragment's colour resource becomes a single-colour tint list for the FAB
            // background.
            fab.BackgroundTintList = Android.Content.Res.ColorStateList.ValueOf(Resources.GetColor(CurrentFragment.Color));
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.main_menu, menu);
            return true;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Resource.Id.action_search)
            {
                var intent = new Intent(this, typeof(SearchActivity));
                // The search target follows whichever tab is shown when the menu item is tapped.
                intent.PutExtra("SearchAction", CurrentFragment.SearchAction);
                intent.PutExtra("ExpandSearch", true);
                StartActivity(intent);
                return true;
            }
            if (item.ItemId == Resource.Id.action_settings)
            {
                StartActivity(new Intent(this, typeof(SettingsActivity)));
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        public void RequestPermission(int requestCode, OnRequestPermissionsResult callback, params string[] permissions)
        {
            permissionOwner.RequestPermission(requestCode, callback, permissions);
        }

        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
            // Results go to the same owner that made the request, after the base class has handled
            // them.
            permissionOwner.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }
    }
}
