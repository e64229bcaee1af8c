/*
 * A worker thread hands one SipConnection.Core.Iterate call to UIThreadDispatcher every 10 ms. It
 * skips a tick while the previous call is unfinished, and Stop ends the loop.
 */
using Phoera.Binding;
using System.Threading;

namespace iChat
{
	class SipThreadWrapper
	{
		Thread Thread;
		private volatile bool isWorking = true;
		private volatile bool isPassed = true;
		public void Stop() => isWorking = false;
		public SipThreadWrapper()
		{
			Thread = new Thread(LinphoneCoreIterate);
			Thread.Start();
		}
		void LinphoneCoreIterate()
		{
			while (isWorking)
			{
				if (isPassed)
				{
					isPassed = false;
					UIThreadDispatcher.Dispatch(() =>
					{
						SipConnection.Core.Iterate();
						isPassed = true;
					});
				}
				Thread.Sleep(10);
			}
		}
	}
}
