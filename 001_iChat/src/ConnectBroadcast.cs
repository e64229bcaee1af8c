using System.Threading;
using Android.Content;

namespace iChat
{
	/// <summary>
	/// On a connectivity change with a network up, the signed-in app asks again for what it missed.
	/// </summary>
	public class ConnectBroadcast : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			if (ChatApplication.Initialized && ChatApplication.OwnId != 0 && ChatApplication.IsNetworkAvaliable())
				new Thread(() => ChatApplication.DoInitialRequests()).Start();
		}
	}
}
