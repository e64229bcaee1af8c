// Stand-in for Mono.Android's Android.Widget: widgets keep their text, images and checked state.
using System;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Text;
using Android.Views;

namespace Android.Widget
{
    public enum ToastLength
    {
        Short = 0,
        Long = 1
    }

    public class TextView : View
    {
        string text = "";

        public TextView(Context context) : base(context)
        {
        }

        public event EventHandler<TextChangedEventArgs> TextChanged;

        public string Text
        {
            get => text;
            set
            {
                text = value ?? "";
                OnTextSet();
                TextChanged?.Invoke(this, new TextChangedEventArgs(text));
            }
        }

        public string Hint { get; set; }
        public float TextSize { get; set; }
        public bool ShowSoftInputOnFocus { get; set; } = true;

        protected virtual void OnTextSet()
        {
        }

        // An empty label shows nothing, so it has no line.
        internal override string DumpLine()
        {
            return text == "" && Hint == null && !(this is EditText || this is CompoundButton) && !HasClick ? null : base.DumpLine();
        }

        internal override string DumpDetails()
        {
            if (text == "" && Hint != null)
                return "hint:" + Quote(Hint);
            return text == "" && !(this is EditText) ? "" : Quote(text);
        }

        internal static string Quote(string s)
        {
            return "\"" + s.Replace("\r", "").Replace("\n", "\\n") + "\"";
        }

        /// <summary>
        /// Ignores the color, unlike Android, where it sets the color the text is drawn in.
        /// </summary>
        public void SetTextColor(Color color)
        {
        }

        /// <summary>
        /// Ignores both arguments, unlike Android, where they set the font and style of the text.
        /// </summary>
        public void SetTypeface(Typeface tf, TypefaceStyle style)
        {
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        protected override void OnTextSet()
        {
            SelectionStart = Math.Min(SelectionStart, Text.Length);
            SelectionEnd = Math.Min(SelectionEnd, Text.Length);
        }

        public int SelectionStart { get; private set; }
        public int SelectionEnd { get; private set; }

        /// <summary>
        /// This stub has no range check, unlike Android, which throws IndexOutOfBoundsException for
        /// an index beyond the text length.
        /// </summary>
        public void SetSelection(int index)
        {
            SelectionStart = SelectionEnd = index;
        }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }
    }

    public class CompoundButton : Button
    {
        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }

        bool isChecked;

        public CompoundButton(Context context) : base(context)
        {
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (isChecked == value)
                    return;
                isChecked = value;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
            }
        }

        public void Toggle()
        {
            Checked = !Checked;
        }

        /// <summary>
        /// This stub does nothing and returns false when disabled, and otherwise always returns
        /// true. Android toggles even a disabled button and returns whether a click listener ran.
        /// </summary>
        public override bool PerformClick()
        {
            if (!Enabled)
                return false;
            Toggle();
            base.PerformClick();
            return true;
        }

        internal override string DumpDetails()
        {
            var details = base.DumpDetails();
            return (details == "" ? "" : details + " ") + (Checked ? "on" : "off");
        }
    }

    public class ImageView : View
    {
        public sealed class ScaleType
        {
            public static readonly ScaleType Center = new ScaleType();
        }

        public ImageView(Context context) : base(context)
        {
        }

        public Drawable Drawable { get; private set; }

        public void SetImageResource(int resId)
        {
            Drawable = resId == 0 ? null : new Drawable(resId);
        }

        public void SetImageBitmap(Bitmap bm)
        {
            Drawable = bm == null ? null : new BitmapDrawable(bm);
        }

        public void SetImageDrawable(Drawable drawable)
        {
            Drawable = drawable;
        }

        /// <summary>
        /// Ignores the color and mode, unlike Android, where they tint the drawn image.
        /// </summary>
        public void SetColorFilter(Color color, PorterDuff.Mode mode)
        {
        }

        /// <summary>
        /// Ignores the scale type, unlike Android, where it changes how the image is fitted into
        /// the view.
        /// </summary>
        public void SetScaleType(ScaleType scaleType)
        {
        }

        internal override string DumpLine()
        {
            return Drawable == null && Background == null && !HasClick ? null : base.DumpLine();
        }

        internal override string DumpDetails()
        {
            return DrawableName(Drawable ?? Background);
        }
    }

    public class ProgressBar : View
    {
        public ProgressBar(Context context) : base(context)
        {
        }

        public int Max { get; set; } = 100;
        /// <summary>
        /// This stub takes any value, unlike Android, where setting the progress clamps it to the
        /// range 0 to Max.
        /// </summary>
        public int Progress { get; set; }
    }

    public class Space : View
    {
        public Space(Context context) : base(context)
        {
        }

        internal override string DumpLine()
        {
            return null;
        }
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public RelativeLayout(Context context) : base(context)
        {
        }
    }

    public class LinearLayout : ViewGroup
    {
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public GravityFlags Gravity { get; set; }
        }

        public LinearLayout(Context context) : base(context)
        {
        }

        /// <summary>
        /// Always wraps content in both directions, unlike Android, where a vertical LinearLayout
        /// defaults to matching the parent's width.
        /// </summary>
        protected internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            return new LayoutParams(ViewGroup.LayoutParams.WrapContent, ViewGroup.LayoutParams.WrapContent);
        }
    }

    public class GridLayout : ViewGroup
    {
        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams() : base(WrapContent, WrapContent)
            {
            }

            public LayoutParams(ViewGroup.LayoutParams source) : base(source)
            {
            }
        }

        public GridLayout(Context context) : base(context)
        {
        }

        protected internal override ViewGroup.LayoutParams GenerateDefaultLayoutParams()
        {
            return new LayoutParams();
        }
    }

    public class Toast : Java.Lang.Object
    {
        Toast(string text, ToastLength duration)
        {
            Text = text;
            Duration = duration;
        }

        // The toast on the screen; the device prints it on the screen dump.
        public static Toast Last { get; set; }

        public string Text { get; }
        public ToastLength Duration { get; }

        public static Toast MakeText(Context context, string text, ToastLength duration)
        {
            return new Toast(text, duration);
        }

        // Shown for as long as on Android: 2 s, or 3.5 s for a long toast.
        public void Show()
        {
            Last = this;
            new Android.OS.Handler(Android.OS.Looper.MainLooper).PostDelayed(() =>
            {
                if (Last == this)
                    Last = null;
            }, Duration == ToastLength.Long ? 3500 : 2000);
        }

        public override string ToString()
        {
            return Text;
        }
    }
}
