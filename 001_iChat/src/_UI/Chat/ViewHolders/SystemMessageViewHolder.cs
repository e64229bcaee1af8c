/*
 * Declares an internal class that has only an empty parameterless constructor and no fields or
 * methods.
 */
using Android.Views;
using Android.Widget;
using iChat.Activities;
using iChat.Utils;
using iChat.ViewModels;


namespace iChat._UI.Chat.ViewHolders
{
    internal class SystemMessageViewHolder
    {
        public SystemMessageViewHolder()
        {
        }
    }
}
