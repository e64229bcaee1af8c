/*
 * Shows a text message bubble with an optional quoted message above it. The text is followed by a
 * run of no-break spaces, 15 for own messages and 9 otherwise. A tap on the quote either selects
 * the message in selection mode or asks the chat screen to scroll to the quoted message. A quoted
 * image is decoded off the UI thread and applied only if the holder still shows the same message.
 * The holder exposes its root and indicator views and its reply rule through IRepliable.
 */
using System;
using System.Threading.Tasks;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using Phoera.Binding.Object;
using Android.Support.V4.Graphics;
using Android.Graphics.Drawables;
using Android.Support.V7.Widget;
using Android.Content;
using iChat.Specifics.ViewHolders;
using iChat.ViewModels;
using iChat._UI.Chat;
using iChat.Utils;

namespace iChat.ViewHolders
{
    using Message = iChat.ViewModels.Message;
    public sealed class SimpleMessageViewHolder : BaseMessageViewHolder, IRepliable
    {
        /// <summary>
        /// No-break spaces cannot break between each other, so the run stays on one line after the
        /// message's last word.
        /// </summary>
        static readonly string spacer = new string('\u00A0', 9);
        static readonly string spacerMe = new string('\u00A0', 15);

        readonly TextView tvMessage;

        RelativeLayout QuoteContainer;
        TextView tvQuoteSender;
        TextView tvQuoteText;
        ImageView ivQuoteImage;

        public SimpleMessageViewHolder(View itemView) : base(itemView)
        {
            tvMessage = itemView.FindViewById<TextView>(Resource.Id.tvMessage);
            tvMessage.Click += (s, e) =>
            {
                ShortClickDefault();
            };
            tvMessage.LongClick += (s, e) =>
            {
                LongClickDefault();
            };

            View Container = itemView.FindViewById<View>(Resource.Id.llRootView);
            View Indicator = itemView.FindViewById<View>(Resource.Id.chatIndicatorBind);

            itemView.FindViewById(Resource.Id.QuoteContainer, out QuoteContainer);
            itemView.FindViewById(Resource.Id.tvMessageQuoteSender, out tvQuoteSender);
            itemView.FindViewById(Resource.Id.tvMessageQuoteMsg, out tvQuoteText);
            itemView.FindViewById(Resource.Id.ivMessageQuoteImage, out ivQuoteImage);

            QuoteContainer.Click += QuoteContainer_Click;


            this.Container = Container;
            this.Indicator = Indicator;
        }
        private void QuoteContainer_Click(object sender, System.EventArgs e)
        {
            // In selection mode a tap on the quote acts as selection instead of navigation.
            if(MAdapter.IsSelectionModeActive)
            {
                SelectMessage(MAdapter.IsSelectionModeActive);
                return;
            }

            // Nothing happens when there is no quote, no message id, or an id of 0 or less.
            if (CurrentModel?.QuoteData?.MessageId is long id && id > 0)
            {
                MAdapter.context.MoveToItem(id);
            }
        }

        protected override void Bind(Message model)
        {
            base.Bind(model);

            if (IsFromMe())
                tvMessage.Text = model.Text + " " + spacerMe;
            else
                tvMessage.Text = model.Text + " " + spacer;

            if (model.QuoteData != null)
            {
                // Cleared first so a recycled holder does not show the previous quote's image
                // while the new one decodes.
                ivQuoteImage.SetImageDrawable(null);
                QuoteContainer.Visibility = ViewStates.Visible;
                tvQuoteSender.Text = (model.QuoteData.Sender == ChatApplication.OwnId ? "Вы" : ChatApplication.GetContactName(model.QuoteData.Sender));
                if (model.QuoteData.IsText)
                {
                    ivQuoteImage.Visibility = ViewStates.Gone;
                }
                else
                {
                    ivQuoteImage.Visibility = ViewStates.Visible;
                    LoadQuoteImage(model);
                }
                tvQuoteText.Text = model.QuoteData.Text;

                tvQuoteText.RequestLayout();
                tvQuoteSender.RequestLayout();
                QuoteContainer.RequestLayout();
            }
            else
            {
                ivQuoteImage.SetImageDrawable(null);
                QuoteContainer.Visibility = ViewStates.Gone;
                // Clears both texts so no stale quote is left in the hidden container.
                tvQuoteText.Text = tvQuoteSender.Text = "";
            }


            tvMessage.Clickable = true;
            tvMessage.LongClickable = true;
            QuoteContainer.Clickable = true;
        }

        /// <summary>
        /// Decodes on a worker thread with Task.Run, then resumes on the caller's context to set
        /// the bitmap.
        /// </summary>
        private async void LoadQuoteImage(Message model)
        {
            var data = model.QuoteData.ImageData.GetUnsafeBuffer();


            var bmp = await Task.Run(() =>
            {
                return BitmapFactory.DecodeByteArray(data, 0, data.Length);
            });
            // The holder may have been rebound to another message while decoding; the reference
            // check drops the stale bitmap.
            if(model == CurrentModel)
            {
                ivQuoteImage.SetImageBitmap(bmp);
            }
        }

        public override void Unbind()
        {
            base.Unbind();
            // Drops the quote bitmap so an unbound holder holds no image.
            ivQuoteImage.SetImageDrawable(null);
        }

        protected override bool CanCopy => true;

        protected override string GetCopyText() => currentModel.Text;

        public View Container { get; }
        public View Indicator { get; }

        /// <summary>
        /// Exposes the protected CanReply rule through the interface.
        /// </summary>
        bool IRepliable.CanReply => CanReply;
    }
}
