using System.Threading;
using Android.App;
using Android.App.Job;

namespace iChat
{
	/// <summary>
	/// The periodic job of StartCheckTimer: fetches new messages and the contact list while the
	/// app has no live connection.
	/// </summary>
	[Service(Permission = "android.permission.BIND_JOB_SERVICE")]
	public class BackgroundService : JobService
	{
		public override bool OnStartJob(JobParameters args)
		{
			new Thread(() =>
			{
				try
				{
					if (ChatApplication.OwnId != 0 && !ChatApplication.HaveConnection)
						ChatClient.DoRequests(MessageBuilder.MessageRequest(ChatApplication.LastKnownMessageId), MessageBuilder.ContactRequest(ChatApplication.LastContactListTime)).Wait();
				}
				catch
				{
				}
				JobFinished(args, false);
			}).Start();
			return true;
		}

		public override bool OnStopJob(JobParameters args)
		{
			return true;
		}
	}
}
