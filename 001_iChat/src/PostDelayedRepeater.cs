/*
 * Runs the action on the main looper every period milliseconds until Dispose clears the context.
 * If now is set, it also runs once at once on the calling thread. A null context stops repeats
 * after the first post.
 */
using Android.OS;
using System;

namespace iChat
{
	public class PostDelayedRepeater : IDisposable
	{
		private object context;
		private readonly Action action;
		private long timeout;
		public void Dispose()
		{
			context = null;
		}
		void Execute()
		{
			if (context != null)
			{
				action();
				new Handler(Looper.MainLooper).PostDelayed(Execute, timeout);
			}
		}
		public PostDelayedRepeater(long period, bool now, Action action, object context)
		{
			if (now)
				action();
			timeout = period;
			this.context = context;
			this.action = action;
			new Handler(Looper.MainLooper).PostDelayed(Execute, timeout);
		}
	}
}
