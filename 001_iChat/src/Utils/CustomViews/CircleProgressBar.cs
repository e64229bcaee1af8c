/*
 * Round progress view: Progress clamps any value into 0 to 100 and invalidates the view so it
 * redraws; for example, 150 becomes 100 and -5 becomes 0.
 */
using System;
using Android.Content;
using Android.Util;
using Android.Views;

namespace iChat.Utils.CustomViews
{
	/// <summary>
	/// Round transfer progress, 0 to 100.
	/// </summary>
	public class CircleProgressBar : View
	{
		float progress;

		public CircleProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
		{
		}

		public float Progress
		{
			get => progress;
			set
			{
				progress = Math.Max(0, Math.Min(100, value));
				Invalidate();
			}
		}
	}
}
