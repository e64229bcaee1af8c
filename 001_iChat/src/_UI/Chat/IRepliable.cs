/*
 * Exposes an item's container and indicator views and whether it can be replied to.
 */
using Android.Views;

namespace iChat._UI.Chat
{
	internal interface IRepliable
	{
		View Container { get; }
		View Indicator { get; }

		bool CanReply { get; }
	}
}
