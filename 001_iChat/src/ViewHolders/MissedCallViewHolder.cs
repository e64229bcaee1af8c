/*
 * Shows a missed-call row with a localized label and the 24-hour call time, padded at list edges
 * like message rows. The row offers its displayed text for copying.
 */
using Android.Views;
using Android.Widget;
using iChat.ViewModels;

namespace iChat.ViewHolders
{
	using Message = iChat.ViewModels.Message;
	public class MissedCallViewHolder : ChatDatableChatViewHolder
    {
        private readonly TextView textView;

        public MissedCallViewHolder(View itemView) : base (itemView)
        {
            textView = itemView.FindViewById<TextView>(Resource.Id.tvMessage);
        }

        protected override void Bind(Message model)
        {
            base.Bind(model);

            // "HH:mm" keeps the leading zero, for example 09:05.
            textView.Text =
                ItemView.Context.Resources.GetString(Resource.String.missed_call_at) +
                " " + model.SentDate.ToLocalTime().ToString("HH:mm");

            int adapterPosition = AdapterPosition;
			int num2 = (int)ItemView.Context.Resources.GetDimension(Resource.Dimension.activity_horizontal_margin);
			// When the list has one item, the first-row padding wins because of the early return.
			if (adapterPosition == 0)
			{
				ItemView.SetPadding(num2, num2, num2, 0);
				return;
			}
			if (adapterPosition == MAdapter.ItemCount - 1)
			{
				ItemView.SetPadding(num2, 0, num2, num2);
				return;
			}
			ItemView.SetPadding(num2, 0, num2, 0);
		}

        protected override bool CanCopy => true;

        protected override string GetCopyText() => textView.Text;
    }
}
