/*
 * Holds settings rows: the base fills in title and subtitle, and the two subclasses add each row's
 * behaviour. A holder is bound through the public Bind(object) of BindableViewHolder, which casts
 * and calls the virtual Bind(SettingsModel). Each override therefore calls base first and then
 * keeps its own typed reference for the event handlers wired in its constructor.
 */
using Android.Support.V7.Widget;
using Android.Views;
using Android.Widget;
using iChat.Specifics.ViewHolders;
using System;

namespace iChat.App.UI.Settings.ViewHolders
{
    class ActionViewHolder : BaseSettingsViewHolder
    {
        SettingMenuItem current;

        public ActionViewHolder(View itemView) : base(itemView)
        {
            itemView.Click += ItemView_Click;
        }

        void ItemView_Click(object sender, EventArgs e)
        {
            // The null checks cover a click before any bind, or a row that has no click action.
            current?.OnClick?.Invoke(ItemView.Context);
        }

        protected override void Bind(SettingsModel item)
        {
            base.Bind(item);
            this.current = item as SettingMenuItem;
        }
    }

    public abstract class BaseSettingsViewHolder : GenericMVVMViewHolder<SettingsModel>
    {
        TextView tvTitle;
        TextView tvSubtitle;
        public BaseSettingsViewHolder(View itemView) : base(itemView)
        {
            this.tvTitle = itemView.FindViewById<TextView>(Resource.Id.tvTitle);
            this.tvSubtitle = itemView.FindViewById<TextView>(Resource.Id.tvSubtitle);
        }

        protected override void Bind(SettingsModel item)
        {
            base.Bind(item);
            this.tvTitle.Text = item.title;

            // An empty subtitle collapses its line. The other path sets Visible again because a
            // recycled holder may have hidden the line for an earlier row.
            if (item.subtitle.Equals(""))
            {
                tvSubtitle.Visibility = ViewStates.Gone;
                return;
            }
            tvSubtitle.Visibility = ViewStates.Visible;
            tvSubtitle.Text = item.subtitle;
        }
    }

    class SwitchViewHolder : BaseSettingsViewHolder
    {
        SwitchCompat switcher;
        SettingSwitch current;

        public SwitchViewHolder(View itemView) : base(itemView)
        {
            itemView.Click += ItemView_Click;
            switcher = itemView.FindViewById<SwitchCompat>(Resource.Id.switcher);
            switcher.CheckedChange += Switcher_CheckedChange;
        }

        void Switcher_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            this.current.OnSwitch?.Invoke(ItemView.Context, e.IsChecked);
        }
        void ItemView_Click(object sender, EventArgs e)
        {
            // Tapping anywhere on the row toggles the switch, which then goes through
            // Switcher_CheckedChange just like a direct tap.
            switcher.Toggle();
        }

        protected override void Bind(SettingsModel item)
        {
            base.Bind(item);
            this.current = item as SettingSwitch;
            this.switcher.Checked = current.OnDataRequest?.Invoke(ItemView.Context) ?? false;
        }
    }
}
