/*
 * Fills one contact-list row and forwards a tap on it, with the bound contact, to the callback
 * given to the constructor. Bind sets icon and status by contact type. Group chats get a fixed
 * icon and label. Other contacts get an OnlineDateHolder that pushes status text and an online
 * flag. It then subscribes to the contact's name, authorization state, last message date and
 * unread count. Each of these is disposed before being replaced, and Unbind disposes them and the
 * online watcher.
 */
using System;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Java.Lang;
using Phoera.Binding.Object;
using static Android.App.ActionBar;
using SearchView = Android.Support.V7.Widget.SearchView;
using Android.Support.V7.Widget;
using iChat.Specifics.ViewHolders;
using iChat.Utils;
using iChat.ViewModels;

namespace iChat.ViewHolders
{
    public class ContactViewHolder : GenericMVVMViewHolder<Contact>
    {
        public Action<Contact> OnClick { get; }

        private readonly ImageView ivIcon;
        private readonly ImageView ivStatus;
        private readonly TextView tvName;
        private readonly TextView tvTime;
        private readonly TextView tvStatus;
        private readonly TextView tvUnreadMessages;
        private readonly ImageView ivAuthStatus;
        private readonly LinearLayout messageInfoContainer;

        public ContactViewHolder(View itemView, Action<BindableObject> onClick) : base(itemView)
        {
            System.Console.WriteLine("ContactViewHolder");
            OnClick = onClick;
            ivIcon = itemView.FindViewById<ImageView>(Resource.Id.imageView1);
            ivStatus = itemView.FindViewById<ImageView>(Resource.Id.ivOnlineStatus);
            ivAuthStatus = itemView.FindViewById<ImageView>(Resource.Id.ivChatInfo);
            tvName = itemView.FindViewById<TextView>(Resource.Id.textName);
            tvStatus = itemView.FindViewById<TextView>(Resource.Id.textStatus);
            tvUnreadMessages = itemView.FindViewById<TextView>(Resource.Id.textMessageCount);
            tvTime = itemView.FindViewById<TextView>(Resource.Id.tvMessageTime);
            messageInfoContainer = itemView.FindViewById<LinearLayout>(Resource.Id.llMessageInfoContainer);
            itemView.Click += ItemView_Click;
        }

        private void ItemView_Click(object sender, EventArgs e)
        {
            // The callback may be null; a tap then does nothing.
            OnClick?.Invoke(CurrentModel);
        }

        private BindingSubscription<int> updateAmountSubscription;
        private BindingSubscription<UserAuth> authStatusSubscription;
        private BindingSubscription<string> nameSubscription;

        private BindingSubscription<System.DateTime> lastMessageTimeSubscription;

        private OnlineDateHolder onlineWatcher;

        protected override void Bind(Contact model)
        {
            base.Bind(model);
            System.Console.WriteLine("Bind");
            switch (model.ContactType)
            {
                case ContactType.IsChat:
                    ivIcon.SetImageResource(Resource.Drawable.group_chat);
                    // Resets colour, dot and typeface explicitly because a recycled holder may
                    // still carry the bold, online look of another contact.
                    tvStatus.SetTextColor(new Color((int)ItemView.Context.Resources.GetColor(Resource.Color.chat_text_color)));
                    ivStatus.Visibility = ViewStates.Invisible;
                    tvStatus.Text = "Групповой чат";
                    tvStatus.SetTypeface(null, TypefaceStyle.Normal);
                    break;
                default:
                    ivIcon.SetImageResource(Resource.Drawable.user);

                    // The first callback receives the status text. The second receives the online
                    // flag and switches colour, dot visibility and bold typeface together.
                    onlineWatcher = new OnlineDateHolder(model.Id, t =>
                    {
                        tvStatus.Text = t;
                    }, online =>
                    {
                        if (online)
                        {
                            tvStatus.SetTextColor(new Color((int)ItemView.Context.Resources.GetColor(Resource.Color.online_text_color)));
                            ivStatus.Visibility = ViewStates.Visible;
                            tvStatus.SetTypeface(null, TypefaceStyle.Bold);
                        }
                        else
                        {
                            tvStatus.SetTextColor(new Color((int)ItemView.Context.Resources.GetColor(Resource.Color.chat_text_color)));
                            ivStatus.Visibility = ViewStates.Invisible;
                            tvStatus.SetTypeface(null, TypefaceStyle.Normal);
                        }
                    });
                    break;
            }

            nameSubscription?.Dispose();
            nameSubscription = model.GetBinder(x => x.Name).Subscribe(t =>
            {
                tvName.Text = t;
            }, true);

            authStatusSubscription?.Dispose();
            authStatusSubscription = model.GetBinder(x => x.Auth).Subscribe(t =>
            {
                switch (t)
                {
                    // For Sent, Declined, Granted and Canceled, the time and unread container is
                    // hidden and an icon for the state is shown. Any other value restores the
                    // container and hides the icon.
                    case UserAuth.Sent:
                        messageInfoContainer.Visibility = ViewStates.Gone;
                        ivAuthStatus.Visibility = ViewStates.Visible;
                        ivAuthStatus.SetImageResource(Resource.Drawable.ZYI6D);
                        break;
                    case UserAuth.Declined:
                        messageInfoContainer.Visibility = ViewStates.Gone;
                        ivAuthStatus.Visibility = ViewStates.Visible;
                        ivAuthStatus.SetImageResource(Resource.Drawable.ZYJto);
                        break;
                    case UserAuth.Granted:
                        messageInfoContainer.Visibility = ViewStates.Gone;
                        ivAuthStatus.Visibility = ViewStates.Visible;
                        ivAuthStatus.SetImageResource(Resource.Drawable.ZX8FU);
                        break;
                    case UserAuth.Canceled:
                        messageInfoContainer.Visibility = ViewStates.Gone;
                        ivAuthStatus.Visibility = ViewStates.Visible;
                        ivAuthStatus.SetImageResource(Resource.Drawable.ZXOz7);
                        break;
                    default:
                        messageInfoContainer.Visibility = ViewStates.Visible;
                        ivAuthStatus.Visibility = ViewStates.Gone;
                        break;
                }
            }, true);



            lastMessageTimeSubscription?.Dispose();
            lastMessageTimeSubscription = model.GetBinder(x => x.LastMessageDate).Subscribe(t =>
            {
                System.Console.WriteLine("lastMessageTimeSubscription");
                // A default DateTime means there is no last message, so the time is blank.
                if(t == default)
                {
                    tvTime.Text = "";
                    return;
                }
                t = t.ToLocalTime();

                // Today shows a short time, yesterday shows the Yesterday label, and older dates
                // show a short date. Both formats follow the current culture.
                if(DateTime.Now.Date == t.Date)
                {
                    tvTime.Text = t.ToShortTimeString();
                }
                else if(DateTime.Now.Date.AddDays(-1) == t.Date)
                {
                    tvTime.Text = "Вчера";
                }
                else
                {
                    tvTime.Text = t.ToShortDateString();
                }
            }, true);

            updateAmountSubscription?.Dispose();
            updateAmountSubscription = model.GetBinder(x => x.UnreadAmount).Subscribe(t =>
            {
                System.Console.WriteLine("updateAmountSubscription");
                // Counts above 9 read "9+", for example 12 gives "9+" and 3 gives "3". Zero or
                // less hides the badge as Invisible, so the row keeps its layout.
                if(t > 0)
                {
                    tvUnreadMessages.Visibility = ViewStates.Visible;
                    if (t > 9)
                    {
                        tvUnreadMessages.Text = $"9+";
                    }
                    else
                        tvUnreadMessages.Text = $"{t}";
                }
                else
                {
                    tvUnreadMessages.Visibility = ViewStates.Invisible;
                }
            }, true);
        }

        public override void Unbind()
        {
            base.Unbind();
            updateAmountSubscription?.Dispose();
            updateAmountSubscription = null;
            nameSubscription?.Dispose();
            nameSubscription = null;
            authStatusSubscription?.Dispose();
            authStatusSubscription = null;
            lastMessageTimeSubscription?.Dispose();
            lastMessageTimeSubscription = null;

            // The online watcher pushes status into this row, so it must stop when the holder is
            // recycled.
            onlineWatcher?.Dispose();
            onlineWatcher = null;
        }
    }
}
