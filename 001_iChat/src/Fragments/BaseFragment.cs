/*
 * Contract every list fragment fulfils: a color, an icon resource, a search action name and a FAB
 * click handler.
 */
namespace iChat.Fragments
{
    public abstract class BaseFragment : Android.Support.V4.App.Fragment
    {
        protected BaseFragment()
        {
        }

        public abstract int Color { get; }

        public abstract int IconRes { get; }

        public abstract string SearchAction { get; }

        public abstract void OnFabClick();
    }
}
