// Stand-in for Mono.Android's Android.Views and Android.Views.Animations: views keep their state and raise events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;

namespace Android
{
    public static class Resource
    {
        public static class Id
        {
            public const int Home = 16908332;
        }
    }
}

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8
    }

    [Flags]
    public enum GravityFlags
    {
        Left = 3,
        Right = 5
    }

    [Flags]
    public enum SoftInput
    {
        StateHidden = 2,
        AdjustResize = 16
    }

    [Flags]
    public enum WindowManagerFlags
    {
        KeepScreenOn = 0x80,
        ShowWhenLocked = 0x80000,
        TurnScreenOn = 0x200000,
        DismissKeyguard = 0x400000
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2
    }

    public enum Keycode
    {
    }

    public class View : Java.Lang.Object
    {
        public View(Context context)
        {
            Context = context;
        }

        /// <summary>
        /// The attribute set is ignored. A real View reads its XML attributes here.
        /// </summary>
        public View(Context context, IAttributeSet attrs) : this(context)
        {
        }

        public interface IOnTouchListener
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public interface IOnCreateContextMenuListener
        {
            void OnCreateContextMenu(IContextMenu menu, View v, IContextMenuContextMenuInfo menuInfo);
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            /// <summary>
            /// Both arguments are dropped, so handlers get neither Handled nor the event. The
            /// Mono.Android TouchEventArgs exposes both.
            /// </summary>
            public TouchEventArgs(bool handled, MotionEvent e)
            {
            }
        }

        IOnTouchListener touchListener;

        public Context Context { get; }
        public int Id { get; set; }
        public ViewStates Visibility { get; set; }
        public bool Enabled { get; set; } = true;
        public bool Clickable { get; set; }
        public bool LongClickable { get; set; }
        public Drawable Background { get; set; }
        public Android.Content.Res.ColorStateList BackgroundTintList { get; set; }
        public ViewGroup.LayoutParams LayoutParameters { get; set; }
        public IViewParent Parent { get; internal set; }
        public int Width { get; set; }
        public int Height { get; set; }

        public event EventHandler Click;
        public event EventHandler<LongClickEventArgs> LongClick;
        public event EventHandler<TouchEventArgs> Touch;

        public void SetBackgroundColor(Color color)
        {
            Background = new ColorDrawable(color);
        }

        public void SetBackgroundResource(int resid)
        {
            Background = resid == 0 ? null : new Drawable(resid);
        }

        /// <summary>
        /// Padding is not stored here. Android keeps it and uses it in layout.
        /// </summary>
        public void SetPadding(int left, int top, int right, int bottom)
        {
        }

        public void SetOnTouchListener(IOnTouchListener listener)
        {
            touchListener = listener;
        }

        /// <summary>
        /// This and Invalidate do nothing. There is no layout or drawing pass in this stub, unlike
        /// Android, where they schedule one.
        /// </summary>
        public void RequestLayout()
        {
        }

        public void Invalidate()
        {
        }

        /// <summary>
        /// Always false, since no menu is ever shown. Android builds and shows the context menu and
        /// returns whether it did.
        /// </summary>
        public bool ShowContextMenu()
        {
            return false;
        }

        /// <summary>
        /// Always true, and focus is not tracked. Android returns whether the view actually took
        /// focus.
        /// </summary>
        public bool RequestFocus()
        {
            return true;
        }

        /// <summary>
        /// Always writes 0,0. Android writes the view's real position on screen.
        /// </summary>
        public void GetLocationOnScreen(int[] location)
        {
            location[0] = 0;
            location[1] = 0;
        }

        /// <summary>
        /// Runs nothing, and the view is unchanged. Android plays the animation on the view.
        /// </summary>
        public void StartAnimation(Animations.Animation animation)
        {
        }

        public void ClearAnimation()
        {
        }

        public virtual bool PerformClick()
        {
            if (!Enabled || Click == null)
                return false;
            Click(this, EventArgs.Empty);
            return true;
        }

        public bool PerformLongClick()
        {
            if (!Enabled || LongClick == null)
                return false;
            var args = new LongClickEventArgs(true);
            LongClick(this, args);
            return args.Handled;
        }

        public void DispatchTouch(MotionEvent e)
        {
            if (touchListener != null && touchListener.OnTouch(this, e))
                return;
            Touch?.Invoke(this, new TouchEventArgs(true, e));
        }

        // A tap on a view reaches the nearest enabled view up the tree that handles it, as a touch does.
        public static bool Tap(View view, bool longPress)
        {
            for (var v = view; v != null; v = v.Parent as View)
            {
                if (v.Enabled && (longPress ? v.LongClick != null : v.Click != null || v is Android.Widget.CompoundButton))
                    return longPress ? v.PerformLongClick() : v.PerformClick();
            }
            return false;
        }

        internal bool HasClick => Click != null;
        internal virtual IEnumerable<View> VisibleChildren => new View[0];

        // "#name" (a Resource.Id name) or "text" in quotes, with "@N" for the N-th visible match, counted from 1.
        public static View Find(View root, string selector)
        {
            int n = 1;
            int at = selector.LastIndexOf('@');
            if (at > 0 && int.TryParse(selector.Substring(at + 1), out var number))
            {
                n = number;
                selector = selector.Substring(0, at);
            }
            Func<View, bool> match;
            if (selector.StartsWith("#"))
            {
                int id = ResourceTable.Id("id", selector.Substring(1));
                match = v => id != 0 && v.Id == id;
            }
            else
            {
                var text = selector.Trim('"');
                match = v => v is Android.Widget.TextView t && t.Text == text;
            }
            foreach (var v in Visible(root))
            {
                if (match(v) && --n == 0)
                    return v;
            }
            return null;
        }

        static IEnumerable<View> Visible(View view)
        {
            if (view == null || view.Visibility != ViewStates.Visible)
                yield break;
            yield return view;
            foreach (var child in view.VisibleChildren)
            {
                foreach (var v in Visible(child))
                    yield return v;
            }
        }

        public static void Dump(View root, System.Text.StringBuilder sb, int depth)
        {
            if (root == null || root.Visibility != ViewStates.Visible)
                return;
            var line = root.DumpLine();
            if (line != null)
                sb.Append(' ', depth++ * 2).Append(line).Append('\n');
            foreach (var child in root.VisibleChildren)
                Dump(child, sb, depth);
        }

        // The view's line on the screen dump; null for a plain layout that shows only its children.
        internal virtual string DumpLine()
        {
            var name = Id == 0 ? null : ResourceTable.Name(Id);
            var sb = new System.Text.StringBuilder(GetType().Name);
            if (name != null)
                sb.Append(" #").Append(name);
            if (!Enabled)
                sb.Append(" disabled");
            var details = DumpDetails();
            if (details != "")
                sb.Append(' ').Append(details);
            return sb.ToString();
        }

        internal virtual string DumpDetails()
        {
            return "";
        }

        internal static string DrawableName(Drawable drawable)
        {
            if (drawable is BitmapDrawable b)
                return b.Bitmap == null ? "[bitmap]" : "[bitmap " + b.Bitmap.Width + "x" + b.Bitmap.Height + "]";
            if (drawable == null || drawable.ResourceId == 0)
                return "";
            return "[" + (ResourceTable.Name(drawable.ResourceId) ?? drawable.ResourceId.ToString()) + "]";
        }

        public View FindViewById(int id)
        {
            return FindViewTraversal(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewTraversal(id);
        }

        public void FindViewById<T>(int id, out T view) where T : View
        {
            view = FindViewById<T>(id);
        }

        protected virtual View FindViewTraversal(int id)
        {
            return Id == id ? this : null;
        }
    }

    public interface IViewParent
    {
    }

    public class ViewGroup : View, IViewParent
    {
        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public int Width { get; set; }
            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public MarginLayoutParams(LayoutParams source) : base(source.Width, source.Height)
            {
            }

            public int LeftMargin { get; set; }
            public int RightMargin { get; set; }

            /// <summary>
            /// Top and bottom are dropped, as there are no such properties here. Android keeps all
            /// four margins.
            /// </summary>
            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                RightMargin = right;
            }
        }

        readonly List<View> children = new List<View>();

        public ViewGroup(Context context) : base(context)
        {
        }

        public int ChildCount => children.Count;

        public View GetChildAt(int index)
        {
            return index >= 0 && index < children.Count ? children[index] : null;
        }

        public void AddView(View child)
        {
            AddView(child, -1);
        }

        /// <summary>
        /// A child that already has a parent is taken without complaint, and the old group still
        /// lists it. Android throws in that case.
        /// </summary>
        public void AddView(View child, int index)
        {
            if (child.LayoutParameters == null)
                child.LayoutParameters = GenerateDefaultLayoutParams();
            child.Parent = this;
            if (index < 0)
                children.Add(child);
            else
                children.Insert(index, child);
        }

        public void RemoveAllViews()
        {
            foreach (var child in children)
                child.Parent = null;
            children.Clear();
        }

        internal override IEnumerable<View> VisibleChildren => children.ToArray();

        internal override string DumpLine()
        {
            var type = GetType();
            bool plain = type == typeof(ViewGroup) || type.Namespace == "Android.Widget" || type.Name == "CoordinatorLayout" || type.Name == "CardView";
            if (plain && Id == 0 && !HasClick && !(Parent is Android.Support.V7.Widget.RecyclerView))
                return null;
            return base.DumpLine();
        }

        protected internal virtual LayoutParams GenerateDefaultLayoutParams()
        {
            return new MarginLayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
        }

        protected override View FindViewTraversal(int id)
        {
            if (Id == id)
                return this;
            foreach (var child in children)
            {
                var found = child.FindViewById(id);
                if (found != null)
                    return found;
            }
            return null;
        }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        internal static readonly XNamespace Ns = "http://schemas.android.com/apk/res/android";
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        public LayoutInflater(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public static LayoutInflater From(Context context)
        {
            return new LayoutInflater(context);
        }

        public static LayoutInflater FromContext(Context context)
        {
            return From(context);
        }

        public View Inflate(int resource, ViewGroup root)
        {
            return Inflate(resource, root, root != null);
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var e = Load("layout", resource);
            if (e.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                    throw new InvalidOperationException("<merge /> can be used only with a root to attach to");
                AddChildren(e, root);
                return root;
            }
            var view = Create(e, root);
            if (root == null || !attachToRoot)
                return view;
            root.AddView(view);
            return root;
        }

        internal static XElement Load(string kind, int resource)
        {
            var name = ResourceTable.Name(resource);
            var path = Path.Combine(ResourceTable.Dir ?? "", kind, name + ".xml");
            if (name == null || !File.Exists(path))
                throw new FileNotFoundException("No " + kind + " resource 0x" + resource.ToString("x"), path);
            return XDocument.Load(path).Root;
        }

        View Create(XElement e, ViewGroup parent)
        {
            var view = New(e.Name.LocalName, e.HasElements);
            foreach (var a in e.Attributes())
            {
                if (a.Name.Namespace == Ns)
                    Apply(view, a.Name.LocalName, a.Value);
            }
            if (parent != null)
            {
                view.LayoutParameters = parent.GenerateDefaultLayoutParams();
                view.LayoutParameters.Width = Size((string)e.Attribute(Ns + "layout_width"));
                view.LayoutParameters.Height = Size((string)e.Attribute(Ns + "layout_height"));
            }
            if (view is ViewGroup group)
                AddChildren(e, group);
            return view;
        }

        void AddChildren(XElement e, ViewGroup group)
        {
            foreach (var child in e.Elements())
            {
                if (child.Name.LocalName != "include")
                {
                    group.AddView(Create(child, group));
                    continue;
                }
                var included = Load("layout", ResourceTable.Ref((string)child.Attribute("layout")));
                if (included.Name.LocalName == "merge")
                {
                    AddChildren(included, group);
                    continue;
                }
                var view = Create(included, group);
                foreach (var a in child.Attributes())
                {
                    if (a.Name == Ns + "id" || a.Name == Ns + "visibility")
                        Apply(view, a.Name.LocalName, a.Value);
                }
                group.AddView(view);
            }
        }

        /// <summary>
        /// Only these attributes take effect. Any other android: attribute is silently ignored,
        /// where Android's inflater applies everything the view supports.
        /// </summary>
        void Apply(View view, string name, string value)
        {
            switch (name)
            {
                case "id":
                    view.Id = ResourceTable.Ref(value);
                    break;
                case "text":
                    if (view is Android.Widget.TextView text)
                        text.Text = ResourceTable.Text(value);
                    break;
                case "hint":
                    if (view is Android.Widget.TextView hint)
                        hint.Hint = ResourceTable.Text(value);
                    break;
                case "visibility":
                    view.Visibility = value == "gone" ? ViewStates.Gone : value == "invisible" ? ViewStates.Invisible : ViewStates.Visible;
                    break;
                case "src":
                    if (view is Android.Widget.ImageView image)
                        image.SetImageResource(ResourceTable.Ref(value));
                    break;
                case "background":
                    if (value.StartsWith("#") || value.StartsWith("@color/"))
                        view.SetBackgroundColor(new Color(ResourceTable.ParseColor(value)));
                    else
                        view.SetBackgroundResource(ResourceTable.Ref(value));
                    break;
            }
        }

        int Size(string value)
        {
            if (value == null || value == "wrap_content")
                return ViewGroup.LayoutParams.WrapContent;
            if (value == "match_parent" || value == "fill_parent")
                return ViewGroup.LayoutParams.MatchParent;
            return (int)ResourceTable.ParseDimension(value, Context?.Resources.DisplayMetrics.Density ?? 1);
        }

        // Short names from Android.Widget and Android.Views, package names of the support libraries
        // (android.support.v7.widget.X is Android.Support.V7.Widget.X) and the app's own views.
        View New(string tag, bool hasChildren)
        {
            Type type;
            lock (Types)
            {
                if (!Types.TryGetValue(tag, out type))
                    Types[tag] = type = FindType(tag);
            }
            // An unknown tag becomes a plain View or ViewGroup here. Android's inflater fails with
            // an InflateException instead.
            if (type == null)
                return hasChildren ? new ViewGroup(Context) : new View(Context);
            var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
            if (ctor != null)
                return (View)ctor.Invoke(new object[] { Context, null });
            return (View)Activator.CreateInstance(type, Context);
        }

        static Type FindType(string tag)
        {
            var stubs = typeof(View).Assembly;
            var names = tag.Contains(".")
                ? new[] { tag, string.Join(".", tag.Split('.').Select(p => char.ToUpperInvariant(p[0]) + p.Substring(1))) }
                : new[] { "Android.Widget." + tag, "Android.Views." + tag };
            foreach (var name in names)
            {
                var type = stubs.GetType(name) ?? ResourceTable.App?.GetType(name);
                if (type != null && typeof(View).IsAssignableFrom(type) && !type.IsAbstract)
                    return type;
            }
            return null;
        }
    }

    public class ContextThemeWrapper : ContextWrapper
    {
        /// <summary>
        /// The theme id is ignored.
        /// </summary>
        public ContextThemeWrapper(Context context, int themeResId) : base(context)
        {
        }
    }

    public class MotionEvent : Java.Lang.Object
    {
        readonly float x;

        /// <summary>
        /// The y coordinate is dropped, and there is no GetY here.
        /// </summary>
        public MotionEvent(MotionEventActions action, float x, float y)
        {
            Action = action;
            this.x = x;
        }

        public MotionEventActions Action { get; }

        public float GetX()
        {
            return x;
        }
    }

    public class KeyEvent : Java.Lang.Object
    {
    }

    public interface IMenuItem
    {
        int ItemId { get; }
        IMenuItem SetVisible(bool visible);
    }

    public interface IMenu
    {
    }

    public class MenuItem : Java.Lang.Object, IMenuItem
    {
        public MenuItem(int itemId, string title)
        {
            ItemId = itemId;
            Title = title;
        }

        public int ItemId { get; }
        public string Title { get; }
        public bool Visible { get; private set; } = true;

        public IMenuItem SetVisible(bool visible)
        {
            Visible = visible;
            return this;
        }
    }

    // The menu the stand-in hands to the app; the menu inflater fills Items.
    public class MenuBuilder : Java.Lang.Object, IContextMenu
    {
        public List<MenuItem> Items { get; } = new List<MenuItem>();

        public IMenuItem FindItem(int id)
        {
            return Items.Find(i => i.ItemId == id);
        }

        // A visible item by its title or its Resource.Id name.
        public MenuItem Find(string titleOrIdName)
        {
            return Items.Find(i => i.Visible && (i.Title == titleOrIdName || ResourceTable.Name(i.ItemId) == titleOrIdName));
        }
    }

    public interface IContextMenu : IMenu
    {
    }

    public interface IContextMenuContextMenuInfo
    {
    }

    public class MenuInflater : Java.Lang.Object
    {
        public MenuInflater(Context context)
        {
        }

        /// <summary>
        /// Casts the menu to MenuBuilder and reads only id, title and visible. Other item
        /// attributes and groups are not read, unlike Android's inflater.
        /// </summary>
        public void Inflate(int menuRes, IMenu menu)
        {
            var items = ((MenuBuilder)menu).Items;
            foreach (var e in LayoutInflater.Load("menu", menuRes).Descendants("item"))
            {
                var item = new MenuItem(ResourceTable.Ref((string)e.Attribute(LayoutInflater.Ns + "id")), ResourceTable.Text((string)e.Attribute(LayoutInflater.Ns + "title")) ?? "");
                item.SetVisible((string)e.Attribute(LayoutInflater.Ns + "visible") != "false");
                items.Add(item);
            }
        }
    }

    public class ActionMode : Java.Lang.Object
    {
        public interface ICallback
        {
            bool OnActionItemClicked(ActionMode mode, IMenuItem item);
            bool OnCreateActionMode(ActionMode mode, IMenu menu);
            void OnDestroyActionMode(ActionMode mode);
            bool OnPrepareActionMode(ActionMode mode, IMenu menu);
        }

        readonly ICallback callback;
        bool finished;

        public ActionMode(Context context, ICallback callback)
        {
            this.callback = callback;
            MenuInflater = new MenuInflater(context);
        }

        // The action mode on screen, null when none.
        public static ActionMode Current { get; private set; }

        public string Title { get; set; }
        public MenuInflater MenuInflater { get; }
        public MenuBuilder Menu { get; } = new MenuBuilder();

        public static ActionMode Start(Context context, ICallback callback)
        {
            var mode = new ActionMode(context, callback);
            if (!callback.OnCreateActionMode(mode, mode.Menu))
                return null;
            Current?.Finish();
            Current = mode;
            callback.OnPrepareActionMode(mode, mode.Menu);
            return mode;
        }

        public bool ClickItem(string titleOrIdName)
        {
            var item = Menu.Find(titleOrIdName);
            return item != null && !finished && callback.OnActionItemClicked(this, item);
        }

        public void Finish()
        {
            if (finished)
                return;
            finished = true;
            if (Current == this)
                Current = null;
            callback.OnDestroyActionMode(this);
        }
    }

    public class Window : Java.Lang.Object
    {
        public WindowManagerFlags Flags { get; private set; }

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask)
        {
            Flags = (Flags & ~mask) | (flags & mask);
        }

        public void AddFlags(WindowManagerFlags flags)
        {
            Flags |= flags;
        }
    }

    public interface IWindowManager
    {
        Display DefaultDisplay { get; }
    }

    public class Display : Java.Lang.Object
    {
        /// <summary>
        /// Always reports a fixed 1080×1920 size, whatever the device.
        /// </summary>
        public void GetSize(Point outSize)
        {
            outSize.X = 1080;
            outSize.Y = 1920;
        }
    }

    public static class ViewAnimationUtils
    {
        /// <summary>
        /// Every argument is ignored, and the Animator plays nothing. Android returns an animator
        /// that reveals the view in a circle.
        /// </summary>
        public static Animator CreateCircularReveal(View view, int centerX, int centerY, float startRadius, float endRadius)
        {
            return new Animator();
        }
    }
}

namespace Android.Views.Animations
{
    public class Animation : Java.Lang.Object
    {
        public Animation(int resId)
        {
        }
    }

    public static class AnimationUtils
    {
        /// <summary>
        /// The returned Animation holds nothing of the resource. Android loads and parses the
        /// animation XML.
        /// </summary>
        public static Animation LoadAnimation(Context context, int id)
        {
            return new Animation(id);
        }
    }
}
