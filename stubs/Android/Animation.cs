// Stand-in for Mono.Android's Android.Animation (an animator ends as soon as it starts) and Android.Text.
using System;

namespace Android.Animation
{
    public class Animator : Java.Lang.Object
    {
        public event EventHandler AnimationEnd;

        public Animator SetDuration(long duration)
        {
            return this;
        }

        public void Start()
        {
            AnimationEnd?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Android.Text
{
    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string text)
        {
        }
    }
}
