using Android.Views;
using Android.Widget;
using iChat.Activities;
using iChat.Adapters.RecyclerView;
using iChat.Converters;
using iChat.Models;
using iChat.Utils;
using iChat.ViewModels;
using static iChat.Utils.UsersMan;
using DeliveryStatus = iChat.Activities.DeliveryStatus;

using ZXing.Mobile;

namespace iChat._UI.Chat.ViewHolders
{
    /// <summary>
    /// Placeholder type with no members.
    /// </summary>
    internal class SystemMessageViewHolder
    {
        public SystemMessageViewHolder()
        {
        }
    }
}
