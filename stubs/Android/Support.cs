// Stand-in for the Xamarin Android support libraries (V4, V7, Design): fragments, pagers, RecyclerView, compat helpers.
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Views;
using Android.Widget;
using Java.Lang;

namespace Android.Support.V4.App
{
    public class Fragment : Java.Lang.Object
    {
        public FragmentActivity Activity { get; internal set; }
        public Context Context => Activity;
        public Resources Resources => Activity.Resources;
        public Android.Views.View View { get; internal set; }

        public void StartActivity(Intent intent)
        {
            Activity.StartActivity(intent);
        }

        public virtual Android.Views.View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        public FragmentManager(FragmentActivity activity)
        {
            Activity = activity;
        }

        public FragmentActivity Activity { get; }
        internal List<Fragment> Fragments { get; } = new List<Fragment>();

        // Adds the fragment and builds its view; a fragment added after the activity resumed is resumed too.
        internal Android.Views.View Add(Fragment fragment, ViewGroup container)
        {
            fragment.Activity = Activity;
            Fragments.Add(fragment);
            fragment.View = fragment.OnCreateView(Activity.LayoutInflater, container, null);
            if (Activity.Stage == "Resume")
                fragment.OnResume();
            return fragment.View;
        }
    }

    public class FragmentActivity : Activity
    {
        FragmentManager fragmentManager;

        public FragmentManager SupportFragmentManager => fragmentManager ?? (fragmentManager = new FragmentManager(this));

        protected internal override void OnLifecycle(string stage)
        {
            base.OnLifecycle(stage);
            foreach (var fragment in SupportFragmentManager.Fragments.ToArray())
            {
                if (stage == "Resume")
                    fragment.OnResume();
                else if (stage == "Pause")
                    fragment.OnPause();
            }
        }
    }

    public abstract class FragmentStatePagerAdapter : Android.Support.V4.View.PagerAdapter
    {
        protected FragmentStatePagerAdapter(FragmentManager fm)
        {
            FragmentManager = fm;
        }

        public FragmentManager FragmentManager { get; }

        public abstract Fragment GetItem(int position);
    }

    public class ActivityCompat : Android.Support.V4.Content.ContextCompat
    {
        public static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            activity.RequestPermissions(permissions, requestCode);
        }
    }

    public class NotificationCompat : Java.Lang.Object
    {
        public const int PriorityMax = 2;

        public class Builder : Java.Lang.Object
        {
            readonly string channelId;
            PendingIntent contentIntent;
            string title;
            string text;
            int smallIcon;
            bool autoCancel;
            bool ongoing;

            public Builder(Context context, string channelId)
            {
                this.channelId = channelId;
            }

            public Builder SetContentIntent(PendingIntent intent)
            {
                contentIntent = intent;
                return this;
            }

            public Builder SetContentTitle(string title)
            {
                this.title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                this.text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon)
            {
                smallIcon = icon;
                return this;
            }

            public Builder SetAutoCancel(bool autoCancel)
            {
                this.autoCancel = autoCancel;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                this.ongoing = ongoing;
                return this;
            }

            /// <summary>
            /// These setters ignore their values, so the built notification has no full-screen
            /// intent, color, lights, priority, category, defaults, alert-once flag or progress,
            /// unlike Android's.
            /// </summary>
            public Builder SetFullScreenIntent(PendingIntent intent, bool highPriority) => this;
            public Builder SetColor(int argb) => this;
            public Builder SetLights(int argb, int onMs, int offMs) => this;
            public Builder SetPriority(int priority) => this;
            public Builder SetCategory(string category) => this;
            public Builder SetDefaults(int defaults) => this;
            public Builder SetOnlyAlertOnce(bool onlyAlertOnce) => this;
            public Builder SetProgress(int max, int progress, bool indeterminate) => this;

            public Notification Build()
            {
                return new Notification(channelId, title, text, smallIcon, contentIntent, autoCancel, ongoing);
            }
        }
    }
}

namespace Android.Support.V4.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        /// <summary>
        /// Every permission is reported granted, while Android's answer depends on what the user
        /// allowed.
        /// </summary>
        public static Permission CheckSelfPermission(Context context, string permission)
        {
            return Permission.Granted;
        }

        public static int GetColor(Context context, int id)
        {
            return context.Resources.GetColor(id);
        }
    }

    public class FileProvider : Java.Lang.Object
    {
        public static Android.Net.Uri GetUriForFile(Context context, string authority, Java.IO.File file)
        {
            return Android.Net.Uri.FromFile(file);
        }
    }
}

namespace Android.Support.V4.Graphics
{
    public static class ColorUtils
    {
    }
}

namespace Android.Support.V4.OS
{
    public class CancellationSignal : Java.Lang.Object
    {
        /// <summary>
        /// Does nothing here, while Android's marks the signal canceled and calls its listener.
        /// </summary>
        public void Cancel()
        {
        }
    }
}

namespace Android.Support.V4.Hardware.Fingerprint
{
    // No fingerprint hardware on the stand-in device.
    public class FingerprintManagerCompat : Java.Lang.Object
    {
        public class CryptoObject : Java.Lang.Object
        {
            public CryptoObject(Javax.Crypto.Cipher cipher)
            {
            }
        }

        public class AuthenticationResult : Java.Lang.Object
        {
        }

        public abstract class AuthenticationCallback : Java.Lang.Object
        {
            public virtual void OnAuthenticationError(int errMsgId, ICharSequence errString)
            {
            }

            public virtual void OnAuthenticationFailed()
            {
            }

            public virtual void OnAuthenticationHelp(int helpMsgId, ICharSequence helpString)
            {
            }

            public virtual void OnAuthenticationSucceeded(AuthenticationResult result)
            {
            }
        }

        public static FingerprintManagerCompat From(Context context)
        {
            return new FingerprintManagerCompat();
        }

        public bool IsHardwareDetected => false;
        public bool HasEnrolledFingerprints => false;

        /// <summary>
        /// Never calls the callback, so no authentication ever succeeds or fails, while Android's
        /// reports the outcome through it.
        /// </summary>
        public void Authenticate(CryptoObject crypto, int flags, Android.Support.V4.OS.CancellationSignal cancel, AuthenticationCallback callback, Handler handler)
        {
        }
    }
}

namespace Android.Support.V4.View
{
    public abstract class PagerAdapter : Java.Lang.Object
    {
        public abstract int Count { get; }

        public virtual ICharSequence GetPageTitleFormatted(int position)
        {
            return null;
        }
    }

    // Every page's fragment view is a child; only the current page is visible.
    public class ViewPager : ViewGroup
    {
        public class PageSelectedEventArgs : EventArgs
        {
            public PageSelectedEventArgs(int position)
            {
            }
        }

        PagerAdapter adapter;
        int currentItem;

        public ViewPager(Context context) : base(context)
        {
        }

        public event EventHandler<PageSelectedEventArgs> PageSelected;

        public PagerAdapter Adapter
        {
            get => adapter;
            set
            {
                adapter = value;
                RemoveAllViews();
                if (adapter is Android.Support.V4.App.FragmentStatePagerAdapter pages)
                {
                    // Every page's fragment is created and its view built at once, while Android's
                    // pager creates only the current page and its neighbors, one on each side by
                    // default, and destroys the rest.
                    for (int i = 0; i < pages.Count; i++)
                        AddView(pages.FragmentManager.Add(pages.GetItem(i), this) ?? new Android.Views.View(Context));
                }
                currentItem = System.Math.Max(0, System.Math.Min(currentItem, (adapter?.Count ?? 1) - 1));
                ShowCurrent();
            }
        }

        public int CurrentItem
        {
            get => currentItem;
            set => SetCurrentItem(value, true);
        }

        /// <summary>
        /// smoothScroll is ignored and the page switches at once.
        /// </summary>
        public void SetCurrentItem(int item, bool smoothScroll)
        {
            item = System.Math.Max(0, System.Math.Min(item, (adapter?.Count ?? 1) - 1));
            if (currentItem == item)
                return;
            currentItem = item;
            ShowCurrent();
            PageSelected?.Invoke(this, new PageSelectedEventArgs(item));
        }

        void ShowCurrent()
        {
            for (int i = 0; i < ChildCount; i++)
                GetChildAt(i).Visibility = i == currentItem ? ViewStates.Visible : ViewStates.Gone;
        }
    }
}

namespace Android.Support.V7.App
{
    // Title and subtitle show on the toolbar the activity set.
    public class ActionBar : Java.Lang.Object
    {
        readonly Android.Support.V7.Widget.Toolbar toolbar;

        public ActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            this.toolbar = toolbar;
        }

        public string Title
        {
            get => toolbar.Title;
            set => toolbar.Title = value;
        }

        public string Subtitle
        {
            get => toolbar.Subtitle;
            set => toolbar.Subtitle = value;
        }

        /// <summary>
        /// Does nothing here, while Android's shows or hides the up arrow on the bar.
        /// </summary>
        public void SetDisplayHomeAsUpEnabled(bool showHomeAsUp)
        {
        }

        public void SetDisplayShowHomeEnabled(bool showHome)
        {
        }
    }

    public class AppCompatActivity : Android.Support.V4.App.FragmentActivity
    {
        public ActionBar SupportActionBar { get; private set; }

        public void SetSupportActionBar(Android.Support.V7.Widget.Toolbar toolbar)
        {
            SupportActionBar = toolbar == null ? null : new ActionBar(toolbar);
        }
    }
}

namespace Android.Support.V7.Widget
{
    public class CardView : FrameLayout
    {
        public CardView(Context context) : base(context)
        {
        }
    }

    public class SwitchCompat : CompoundButton
    {
        public SwitchCompat(Context context) : base(context)
        {
        }
    }

    public class SearchView : LinearLayout
    {
        public SearchView(Context context) : base(context)
        {
        }
    }

    public class Toolbar : ViewGroup
    {
        public Toolbar(Context context) : base(context)
        {
        }

        public string Title { get; set; }
        public string Subtitle { get; set; }

        internal override string DumpDetails()
        {
            var title = Title == null ? "" : TextView.Quote(Title);
            return Subtitle == null ? title : (title + " " + TextView.Quote(Subtitle)).Trim();
        }
    }

    // The rows its RecyclerView shows count as on screen.
    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public LinearLayoutManager(Context context)
        {
        }

        public bool StackFromEnd { get; set; }

        public int FindFirstVisibleItemPosition()
        {
            return ItemCount > 0 ? Recycler.First : RecyclerView.NoPosition;
        }

        public int FindLastVisibleItemPosition()
        {
            return System.Math.Min(ItemCount, Recycler.First + RecyclerView.Rows) - 1;
        }
    }

    // Lays out the Rows positions a screen shows, from First: SetAdapter and each Notify* (laid out on a
    // later turn of the main thread) recycle the shown holders and bind them again from the pool. A list stacked from the end
    // keeps its distance from the end, so rows added above the shown ones leave them in place.
    public class RecyclerView : ViewGroup
    {
        public const int NoPosition = -1;
        public const long NoId = -1;

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(Android.Views.View itemView)
            {
                ItemView = itemView;
            }

            public Android.Views.View ItemView { get; }
            public int AdapterPosition { get; internal set; } = NoPosition;
            public int ItemViewType { get; internal set; }
        }

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Views = new List<RecyclerView>();

            public abstract int ItemCount { get; }
            /// <summary>
            /// A plain property that nothing reads and that can be set at any time, while Android's
            /// throws when it is changed while the adapter has observers.
            /// </summary>
            public bool HasStableIds { get; set; }

            public virtual int GetItemViewType(int position)
            {
                return 0;
            }

            public virtual long GetItemId(int position)
            {
                return NoId;
            }

            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            public abstract void OnBindViewHolder(ViewHolder holder, int position);

            public virtual void OnViewRecycled(Java.Lang.Object holder)
            {
            }

            public void NotifyDataSetChanged() => Changed();
            /// <summary>
            /// Position and count arguments are ignored, so every change rebinds all shown rows,
            /// while Android rebinds only the rows named and keeps the others.
            /// </summary>
            public void NotifyItemInserted(int position) => Changed();
            public void NotifyItemRangeInserted(int positionStart, int itemCount) => Changed();
            public void NotifyItemRemoved(int position) => Changed();
            public void NotifyItemRangeRemoved(int positionStart, int itemCount) => Changed();
            public void NotifyItemMoved(int fromPosition, int toPosition) => Changed();

            // As on Android, a change is laid out on a later turn of the main thread, once the adapter is settled.
            void Changed()
            {
                foreach (var view in Views.ToArray())
                    view.RelayoutLater();
            }
        }

        public abstract class LayoutManager : Java.Lang.Object
        {
            internal RecyclerView Recycler;

            public int ItemCount => Recycler?.adapter?.ItemCount ?? 0;
        }

        readonly List<ViewHolder> holders = new List<ViewHolder>();
        readonly List<ViewHolder> pool = new List<ViewHolder>();
        Adapter adapter;
        LayoutManager layout;
        bool inLayout;
        bool again;

        public RecyclerView(Context context) : base(context)
        {
        }

        public void SetLayoutManager(LayoutManager layout)
        {
            this.layout = layout;
            layout.Recycler = this;
        }

        public void SetAdapter(Adapter adapter)
        {
            if (this.adapter != null)
            {
                this.adapter.Views.Remove(this);
                foreach (var holder in holders)
                    Recycle(holder);
                holders.Clear();
                pool.Clear();
                RemoveAllViews();
            }
            this.adapter = adapter;
            adapter?.Views.Add(this);
            Relayout();
        }

        /// <summary>
        /// A fixed ten rows count as shown whatever the sizes of the view and its items, while
        /// Android's count follows how many rows fit the view's height.
        /// </summary>
        public const int Rows = 10;
        int fromEnd;

        public int First { get; private set; }

        public void ScrollToPosition(int position)
        {
            Scroll(position < First ? position - First : position >= First + Rows ? position - Rows + 1 - First : 0);
        }

        // Moves the shown rows by the given number of rows, up when negative, as a finger scrolling the list.
        public void Scroll(int rows)
        {
            First += rows;
            fromEnd = (adapter?.ItemCount ?? 0) - Rows - First;
            Relayout();
        }

        public ViewHolder FindViewHolderForAdapterPosition(int position)
        {
            return holders.Find(h => h.AdapterPosition == position);
        }

        void Recycle(ViewHolder holder)
        {
            holder.AdapterPosition = NoPosition;
            adapter.OnViewRecycled(holder);
            pool.Add(holder);
        }

        bool pending;

        void RelayoutLater()
        {
            if (inLayout)
                again = true;
            else if (!pending)
            {
                pending = true;
                new Android.OS.Handler(Android.OS.Looper.MainLooper).Post(() =>
                {
                    pending = false;
                    Relayout();
                });
            }
        }

        // A bind that notifies again (directly or through a list event) starts the pass over.
        void Relayout()
        {
            if (inLayout)
            {
                again = true;
                return;
            }
            inLayout = true;
            int passes = 0;
            try
            {
                do
                {
                    again = false;
                    int all = adapter?.ItemCount ?? 0;
                    if ((layout as LinearLayoutManager)?.StackFromEnd == true)
                        First = all - Rows - fromEnd;
                    First = System.Math.Max(0, System.Math.Min(First, all - Rows));
                    fromEnd = System.Math.Max(0, all - Rows - First);
                    int count = System.Math.Min(Rows, all - First);
                    var types = new int[count];
                    for (int i = 0; i < count; i++)
                        types[i] = adapter.GetItemViewType(First + i);
                    // Each shown holder goes back to the pool before it is bound again, as Android may do with any row.
                    foreach (var shown in holders)
                        Recycle(shown);
                    holders.Clear();
                    RemoveAllViews();
                    for (int i = 0; i < count && !again; i++)
                    {
                        var holder = pool.Find(h => h.ItemViewType == types[i]);
                        if (holder == null)
                        {
                            holder = adapter.OnCreateViewHolder(this, types[i]);
                            holder.ItemViewType = types[i];
                        }
                        pool.Remove(holder);
                        holder.AdapterPosition = First + i;
                        holders.Add(holder);
                        AddView(holder.ItemView);
                        adapter.OnBindViewHolder(holder, First + i);
                    }
                }
                while (again && ++passes < 20);
            }
            finally
            {
                inLayout = false;
            }
        }
    }
}

namespace Android.Support.V7.Widget.Helper
{
    public class ItemTouchHelper : Java.Lang.Object
    {
    }
}

namespace Android.Support.Design.Widget
{
    public class FloatingActionButton : ImageView
    {
        public FloatingActionButton(Context context) : base(context)
        {
        }
    }

    // One tab per page of the pager, titled from its adapter; tapping a tab shows its page.
    public class TabLayout : ViewGroup
    {
        public TabLayout(Context context) : base(context)
        {
        }

        /// <summary>
        /// Tabs are built once from the adapter as it is now, and the selected tab is not tracked,
        /// while Android's keeps the selection in step with the pager's page.
        /// </summary>
        public void SetupWithViewPager(Android.Support.V4.View.ViewPager viewPager)
        {
            RemoveAllViews();
            int count = viewPager.Adapter?.Count ?? 0;
            for (int i = 0; i < count; i++)
            {
                int position = i;
                var tab = new TextView(Context) { Text = viewPager.Adapter.GetPageTitleFormatted(i)?.ToString() ?? "" };
                tab.Click += (s, e) => viewPager.CurrentItem = position;
                AddView(tab);
            }
        }
    }

    public class CoordinatorLayout : ViewGroup
    {
        public CoordinatorLayout(Context context) : base(context)
        {
        }
    }
}
