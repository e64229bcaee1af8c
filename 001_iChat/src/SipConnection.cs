using iChat.Activities;
using Org.Linphone.Core;

namespace iChat
{
	/// <summary>
	/// The SIP side of calls. Core is the one Linphone core of the process; Connection registers
	/// the account from the server's SipData and keeps the core iterating, and reports call
	/// states to the open CallActivity.
	/// </summary>
	public class SipConnection : CoreListenerStub
	{
		static Core core;
		static SipConnection connection;
		readonly SipThreadWrapper iterator;

		/// <summary>
		/// The server's channel of the current call, "local" for an outgoing one before the
		/// server knows it, null when there is no call.
		/// </summary>
		public static string CurrentChannel { get; set; }

		/// <summary>
		/// Set when an incoming SIP call has been answered.
		/// </summary>
		public static bool IsAnswered { get; set; }

		public static Core Core => core ?? (core = Factory.Instance().CreateCore(null, null, ChatApplication.CurrentApp));

		public static SipConnection Connection => connection ?? (connection = new SipConnection());

		public static SipConnection NullableConnection => connection;

		SipConnection()
		{
			var factory = Factory.Instance();
			Core.AddListener(this);
			Core.AddAuthInfo(factory.CreateAuthInfo(ChatApplication.SipLogin, null, ChatApplication.SipPassword, null, null, ChatApplication.SipServer));
			var proxy = Core.CreateProxyConfig();
			proxy.IdentityAddress = factory.CreateAddress($"sip:{ChatApplication.SipLogin}@{ChatApplication.SipServer}");
			proxy.ServerAddr = $"sip:{ChatApplication.SipServer}:{ChatApplication.SipPort}";
			proxy.EnableRegister(true);
			Core.AddProxyConfig(proxy);
			Core.DefaultProxyConfig = proxy;
			Core.Start();
			iterator = new SipThreadWrapper();
		}

		public void MakeCall(string number)
		{
			Core.Invite($"sip:{number}@{ChatApplication.SipServer}");
		}

		/// <summary>
		/// Ends every call; with release the account is unregistered and the connection dropped,
		/// so the next use registers again.
		/// </summary>
		public void EndCall(bool release = false)
		{
			Core.TerminateAllCalls();
			if (!release)
				return;
			iterator.Stop();
			Core.RemoveListener(this);
			Core.ClearProxyConfig();
			Core.ClearAllAuthInfo();
			if (connection == this)
				connection = null;
		}

		public static void Reset()
		{
			connection?.EndCall(true);
			CurrentChannel = null;
			IsAnswered = false;
		}

		/// <summary>
		/// Runs on the UI thread (Iterate is dispatched there). An incoming SIP call is taken
		/// only while an accepted incoming call screen waits for it.
		/// </summary>
		public override void OnCallStateChanged(Core lc, ICall call, CallState state, string message)
		{
			var activity = CallActivity.CurrentActivity;
			switch (state)
			{
				case CallState.IncomingReceived:
					if (activity != null && !activity.Outgoing && CurrentChannel != null)
					{
						IsAnswered = true;
						call.Accept();
					}
					else
						call.Terminate();
					break;
				case CallState.OutgoingRinging:
				case CallState.OutgoingEarlyMedia:
					activity?.RingingStarted();
					break;
				case CallState.Connected:
				case CallState.StreamsRunning:
					activity?.StartTimer();
					break;
				case CallState.Error:
				case CallState.End:
					if (activity == null || activity.CallEnded)
						break;
					if (call.Reason == Reason.Busy)
						activity.Busy();
					else
						activity.EndCall();
					break;
			}
		}
	}
}
