using System;
using Phoera.Binding.Object;

namespace iChat.Utils
{
	/// <summary>
	/// Follows a contact's last-online time and tells the row its status text and whether the
	/// contact counts as online; the text is refreshed whenever the known date moves on.
	/// </summary>
	public class OnlineDateHolder : IDisposable
	{
		readonly Action<string> onText;
		readonly Action<bool> onOnline;
		BindingSubscription<DateTime> lastOnlineSub;
		BindingSubscription<DateTime> dateSub;
		DateTime lastOnline;

		public OnlineDateHolder(long id, Action<string> onText, Action<bool> onOnline)
		{
			this.onText = onText;
			this.onOnline = onOnline;
			lastOnlineSub = ChatApplication.GetContactLastOnlineSubscription(id, t =>
			{
				lastOnline = t;
				Update();
			}, true);
			dateSub = ChatApplication.GetLastKnownDateSubscription(d => Update(), true);
		}

		void Update()
		{
			var online = lastOnline != default(DateTime) && (DateTime.UtcNow - lastOnline).TotalMinutes < ChatApplication.OnlineTimeout;
			onOnline(online);
			onText(GetText(online));
		}

		string GetText(bool online)
		{
			if (online)
				return "в сети";
			if (lastOnline == default(DateTime))
				return "не в сети";
			var local = lastOnline.ToLocalTime();
			if (local.Date == DateTime.Today)
				return "был(а) в сети в " + local.ToString("HH:mm");
			if (local.Date == DateTime.Today.AddDays(-1))
				return "был(а) в сети вчера в " + local.ToString("HH:mm");
			return "был(а) в сети " + local.ToString("dd.MM.yyyy");
		}

		public void Dispose()
		{
			lastOnlineSub?.Dispose();
			lastOnlineSub = null;
			dateSub?.Dispose();
			dateSub = null;
		}
	}
}
