/*
 * Lays out one chat message row, choosing its alignment, margins, bubble background and sender
 * display by whether the message is the user's own, from a one-to-one chat, or from a group chat.
 * Bind calls the base bind first. It then drops the two subscriptions left from the previous model
 * and sets time and padding. Last, it subscribes either to the message's delivery status (own
 * messages) or to the sender's contact name (group messages). The bubble background depends on the
 * next adapter item, so rows are only correct while the adapter's messages are in display order.
 * Unbind releases the same two subscriptions.
 */
using System;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Phoera.Binding.Object;
using Android.Support.V7.Widget;
using Android.Support.V4.Content;
using Android.Support.V4.Graphics;
using Android.Graphics.Drawables;
using iChat.Specifics.ViewHolders;
using iChat.ViewModels;
using iChat._UI.Chat;

namespace iChat.ViewHolders
{
    using Message = iChat.ViewModels.Message;
    public class BaseMessageViewHolder : ChatDatableChatViewHolder
    {
        readonly ImageView ivSenderIcon;
        readonly TextView tvSenderName;
        readonly TextView tvTime;
        readonly ImageView ivStatus;
        protected readonly RelativeLayout rlMessageContainer;
        readonly LinearLayout llRootView;
        /// <summary>
        /// The parent of ivSenderIcon, which the constructor casts to CardView; it shows and hides
        /// the sender avatar as a whole.
        /// </summary>
        readonly Android.Support.V7.Widget.CardView ivSenderContainer;
        BindingSubscription<DeliveryStatus> imageDeliverySubscription;
        BindingSubscription<string> senderBinding;

        public BaseMessageViewHolder(View itemView) : base(itemView)
        {
            ivSenderIcon = itemView.FindViewById<ImageView>(Resource.Id.ivSenderIcon);
            tvSenderName = itemView.FindViewById<TextView>(Resource.Id.tvSenderName);
            tvTime = itemView.FindViewById<TextView>(Resource.Id.tvTime);
            ivStatus = itemView.FindViewById<ImageView>(Resource.Id.ivMessageStatus);
            rlMessageContainer = itemView.FindViewById<RelativeLayout>(Resource.Id.flMessageContainer);
            llRootView = itemView.FindViewById<LinearLayout>(Resource.Id.llRootView);
            // The layout must wrap ivSenderIcon directly in a CardView, or this cast throws
            // InvalidCastException.
            ivSenderContainer = (Android.Support.V7.Widget.CardView)ivSenderIcon.Parent;
        }

        protected bool CanReply
        {
            // False while no model is bound or while the message's ServerId is still 0.
            get => CurrentModel != null && CurrentModel.ServerId != 0;
        }

        protected override void Bind(Message model)
        {
            base.Bind(model);

            // A recycled holder must stop hearing the previous message, or a late status or name
            // update would overwrite this row.
            imageDeliverySubscription?.Dispose();
            imageDeliverySubscription = null;
            senderBinding?.Dispose();
            senderBinding = null;

            // Despite its name, this dimension is used as the side margin on the opposite side
            // from the bubble.
            int bottomMargin = (int)ItemView.Context.Resources.GetDimension(Resource.Dimension.message_bottom_margin);

            // "H:mm" gives an hour without a leading zero, for example 9:05 or 14:30.
            tvTime.Text = model.SentDate.ToLocalTime().ToString("H:mm");
            int pos = AdapterPosition;
            int padding = (int)ItemView.Context.Resources.GetDimension(Resource.Dimension.activity_horizontal_margin);

            // The first row gets top padding and the last gets bottom padding. With a single item
            // the first branch wins, so only the top is padded.
            if (pos == 0)
            {
                ItemView.SetPadding(padding, padding, padding, 0);
            }
            else if (pos == MAdapter.ItemCount - 1)
            {
                ItemView.SetPadding(padding, 0, padding, padding);
            }
            else
            {
                ItemView.SetPadding(padding, 0, padding, 0);
            }

            if (IsFromMe())
            {
                // Own messages sit on the right with the margin on the left. Incoming ones mirror
                // this further down.
                LinearLayout.LayoutParams lp = (LinearLayout.LayoutParams)llRootView.LayoutParameters;
                lp.Gravity = GravityFlags.Right;
                lp.LeftMargin = bottomMargin;
                lp.RightMargin = 0;
                llRootView.LayoutParameters = lp;
                tvSenderName.Visibility = ViewStates.Gone;
                ivStatus.Visibility = ViewStates.Visible;
                // The group check can set the avatar to Visible or Invisible, so the avatar must
                // be hidden after it, on the next line.
                checkLastMessageSenderGroupChat(Resource.Drawable.chat_out_prelast, Resource.Drawable.chat_out_middle);
                ivSenderContainer.Visibility = ViewStates.Gone;

                imageDeliverySubscription = currentModel.GetBinder(x => x.DeliveryStatus).Subscribe(a =>
                {
                    switch (a)
                    {
                        // Any status not listed here falls to the default and shows chat_sending.
                        case DeliveryStatus.Delivered:
                            ivStatus.SetImageResource(Resource.Drawable.chat_delivered);
                            break;
                        case DeliveryStatus.Viewed:
                            ivStatus.SetImageResource(Resource.Drawable.chat_received);
                            break;
                        case DeliveryStatus.IsSending:
                            ivStatus.SetImageResource(Resource.Drawable.chat_sended);
                            break;
                        case DeliveryStatus.Died:
                            ivStatus.SetImageResource(Resource.Drawable.chat_error);
                            break;
                        default:
                            ivStatus.SetImageResource(Resource.Drawable.chat_sending);
                            break;
                    }
                }, true);
            }
            else
            {
                // In a one-to-one chat, incoming messages show neither name nor avatar.
                if (!IsFromGroupChat())
                {
                    tvSenderName.Visibility = ViewStates.Gone;
                    ivSenderContainer.Visibility = ViewStates.Gone;
                    checkLastMessageSenderSingleChat(Resource.Drawable.chat_in_prelast, Resource.Drawable.chat_in_middle);
                }
                else
                {
                    // Colours the avatar and name first, so the name is already tinted when the
                    // subscription fills it in.
                    addColorToDictionary(ItemView.Context, currentModel.SenderId);
                    tvSenderName.Visibility = ViewStates.Visible;
                    senderBinding = ChatApplication.GetContactNameSubscription(currentModel.SenderId, s =>
                    {
                        tvSenderName.Text = s;
                    }, true);

                    ivSenderContainer.Visibility = ViewStates.Visible;
                    // The white placeholder is tinted by the SrcIn colour filter set in
                    // addColorToDictionary.
                    ivSenderIcon.SetImageResource(Resource.Drawable.round_white);
                    // Runs last because it hides the avatar (Invisible, which keeps its space)
                    // when the next message has the same sender. The avatar then shows only on the
                    // last message of a run.
                    checkLastMessageSenderGroupChat(Resource.Drawable.chat_in_prelast, Resource.Drawable.chat_in_middle);
                }

                LinearLayout.LayoutParams lp = (LinearLayout.LayoutParams)llRootView.LayoutParameters;
                lp.Gravity = GravityFlags.Left;
                lp.LeftMargin = 0;
                lp.RightMargin = bottomMargin;
                llRootView.LayoutParameters = lp;
                ivStatus.Visibility = ViewStates.Gone;
            }
        }

        public override void Unbind()
        {
            base.Unbind();
            imageDeliverySubscription?.Dispose();
            imageDeliverySubscription = null;
            senderBinding?.Dispose();
            senderBinding = null;
        }

        /// <summary>
        /// Picks the bubble for a one-to-one chat. It uses middleDrawable when the next item has
        /// the same sender and is not a Deliver message, and drawable otherwise or for the last
        /// item. For example, if items 3 and 4 are from A and 5 from B, item 3 gets middle and item
        /// 4 gets drawable. Any exception leaves the background as it was.
        /// </summary>
        private void checkLastMessageSenderSingleChat(int drawable, int middleDrawable)
        {
            try
            {
                int num = AdapterPosition;
                if (num + 1 < MAdapter.ItemCount)
                {
                    if (MAdapter.GetMessage(num + 1).SenderId == CurrentModel.SenderId && MAdapter.GetMessage(num + 1).Type != ChatMessageType.Deliver)
                    {
                        rlMessageContainer.SetBackgroundResource(middleDrawable);
                    }
                    else
                    {
                        rlMessageContainer.SetBackgroundResource(drawable);
                    }
                }
                else
                {
                    rlMessageContainer.SetBackgroundResource(drawable);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Group-chat variant of the same rule without the Deliver check; it also hides or shows
        /// the avatar. For the last item only the background is set, and the avatar keeps the
        /// visibility the caller gave it.
        /// </summary>
        private void checkLastMessageSenderGroupChat(int drawable, int middleDrawable)
        {
            try
            {
                int num = AdapterPosition;
                if (num + 1 < MAdapter.ItemCount)
                {
                    if (MAdapter.GetMessage(num + 1).SenderId == CurrentModel.SenderId)
                    {
                        ivSenderContainer.Visibility = ViewStates.Invisible;
                        rlMessageContainer.SetBackgroundResource(middleDrawable);
                    }
                    else
                    {
                        ivSenderContainer.Visibility = ViewStates.Visible;
                        ivSenderIcon.SetImageResource(Resource.Drawable.round_white);
                        rlMessageContainer.SetBackgroundResource(drawable);
                    }
                }
                else
                {
                    rlMessageContainer.SetBackgroundResource(drawable);
                }
            }
            catch
            {
            }
        }

        protected bool IsFromMe()
        {
            return ChatApplication.OwnId == currentModel.SenderId;
        }

        protected bool IsFromGroupChat()
        {
            return ChatApplication.GetContactType(currentModel.ChatId) == ContactType.IsChat;
        }

        /// <summary>
        /// Gives each sender id a colour resource for this adapter, stored in the adapter's colors
        /// dictionary keyed by the id as a string. A new sender gets "chat_color" plus (current
        /// count % 8), so with 10 senders already stored the next gets chat_color2. The stored
        /// value is a resource id, resolved to a colour and used to tint both the avatar and the
        /// name.
        /// </summary>
        private void addColorToDictionary(Android.Content.Context context, long senderId)
        {
            int color;
            if (!MAdapter.colors.ContainsKey(senderId.ToString()))
            {
                color = context.Resources.GetIdentifier("chat_color" + (MAdapter.colors.Count % 8).ToString(), "color", context.PackageName);
                MAdapter.colors.Add(senderId.ToString(), color);
            }
            else
            {
                color = MAdapter.colors[senderId.ToString()];
            }
            Color col = new Color(ContextCompat.GetColor(context, color));
            ivSenderIcon.SetColorFilter(col, PorterDuff.Mode.SrcIn);
            tvSenderName.SetTextColor(col);
        }
    }
}
