/*
 * Runs circular reveal and conceal animations on a view. The circle is centred on another view's
 * middle, or on the revealed view's bottom-left corner when no centre view is given. show makes
 * the view visible and then grows the circle. hide shrinks the circle and hides the view only when
 * the animation ends.
 */
using System;
using Android.Animation;
using Android.Views;

namespace iChat.Utils.Animations
{
	internal static class RevealAnimation
	{
		public static void show(View revealView, View centerView = null, int duration = 600)
		{
			int cx;
			int cy;

			if (centerView != null)
			{
				var rev_location = new int[2];
				var view_location = new int[2];
				centerView.GetLocationOnScreen(rev_location);
				// The reveal center is relative to the revealed view.
				revealView.GetLocationOnScreen(view_location);
				// Converts the screen offset into revealView's own coordinates, then shifts to the
				// centre view's middle. For example, a centre view at screen x 300 with width 100
				// and a revealView at x 200 gives cx = 100 + 50 = 150.
				cx = rev_location[0] - view_location[0] + centerView.Width / 2;
				cy = rev_location[1] - view_location[1] + centerView.Height / 2;
			}
			else
			{
				// The bottom-left corner is used: x is 0 and y is the view's height.
				cx = 0;
				cy = revealView.Height;
			}

			var x = cx;
			var y = cy;

			// Twice the diagonal, so the circle covers the whole view even from a corner.
			float finalRadius = (float)Java.Lang.Math.Hypot(revealView.Height, revealView.Width) * 2;
			Animator anim = ViewAnimationUtils.CreateCircularReveal(revealView, x, y, 0, finalRadius);
			anim.SetDuration(duration);
			revealView.Visibility = ViewStates.Visible;
			anim.Start();
		}

		public static void hide(View revealView, View centerView = null, int duration = 600)
		{
			int cx = 0;
			int cy = 0;

			if (centerView != null)
			{
				var rev_location = new int[2];
				var view_location = new int[2];
				centerView.GetLocationOnScreen(rev_location);
				revealView.GetLocationOnScreen(view_location);
				cx = rev_location[0] - view_location[0] + centerView.Width / 2;
				cy = rev_location[1] - view_location[1] + centerView.Height / 2;
			}
			else
			{
				cx = 0;
				cy = revealView.Height;
			}

			var x = cx;
			var y = cy;

			float initialRadius = (float)Java.Lang.Math.Hypot(revealView.Height, revealView.Width) * 2;
			Animator anim = ViewAnimationUtils.CreateCircularReveal(revealView, x, y, initialRadius, 0);
			anim.SetDuration(duration);

			// The view is hidden only at the end, so the shrinking circle stays visible while it
			// plays.
			anim.AnimationEnd += (s,e) => revealView.Visibility = ViewStates.Invisible;

			anim.Start();
		}
	}
}
