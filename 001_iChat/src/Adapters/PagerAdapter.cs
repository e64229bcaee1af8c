/*
 * Feeds a ViewPager with three tabs, each tab index picking both its fragment and its title from
 * two parallel collections. The fragments are created once together with the adapter and handed
 * back on every request. The adapter also enumerates those fragments, so callers can reach every
 * tab's fragment directly.
 */
using System.Collections.Generic;
using Android.Support.V4.App;
using Android.Support.V7.Widget;
using Android.Views;
using iChat.Adapters;
using iChat.Fragments;
using Java.Lang;
using Object = Java.Lang.Object;

namespace iChat.Adapters
{
    class PagerAdapter : FragmentStatePagerAdapter, IEnumerable<BaseFragment>, System.Collections.IEnumerable
    {
        /// <summary>
        /// Must match the lengths of tabTitles and fragments, which are indexed by the same
        /// position.
        /// </summary>
        private const int PAGE_COUNT = 3;

        private string[] tabTitles = new string[] {  "ЧАТЫ", "ЗВОНКИ", "КОНТАКТЫ"  };

        private List<BaseFragment> fragments = new List<BaseFragment>() { new ChatListFragment(), new CallListFragment(), new ContactListFragment() };

        public PagerAdapter(FragmentManager fm) : base(fm)
        {
        }

        public override int Count => PAGE_COUNT;

        public IEnumerator<BaseFragment> GetEnumerator()
        {
            return ((IEnumerable<BaseFragment>)fragments).GetEnumerator();
        }

        /// <summary>
        /// Returns the same instance each time instead of creating a new fragment.
        /// </summary>
        public override Fragment GetItem(int position)
        {
            return fragments[position];
        }

        public override ICharSequence GetPageTitleFormatted(int position)
        {
            return new String(tabTitles[position]);
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((IEnumerable<BaseFragment>)fragments).GetEnumerator();
        }
    }
}
