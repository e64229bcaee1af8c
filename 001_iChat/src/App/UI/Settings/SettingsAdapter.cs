/*
 * Shows a list of settings rows in a RecyclerView and picks a layout and view holder for each row
 * from its SettingsModel.Type. GetItemViewType turns the enum into an int, and OnCreateViewHolder
 * turns that int back to inflate the matching layout. OnBindViewHolder then hands the row's model
 * to the holder's Bind.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Support.V7.Widget;
using iChat.Specifics.Adapters;
using iChat.App.UI.Settings.ViewHolders;
using Android.Support.V7.App;
using static Android.Support.V7.Widget.RecyclerView;

namespace iChat.App.UI.Settings
{
    class SettingsAdapter : Android.Support.V7.Widget.RecyclerView.Adapter
    {
        List<SettingsModel> items = new List<SettingsModel>();

        public SettingsAdapter(List<SettingsModel> items)
        {
            // Keeps the caller's list itself rather than a copy, so changes made to it show only
            // after the adapter is notified.
            this.items = items;
        }

        public override int GetItemViewType(int position)
        {
            return (int)items[position].type;
        }

        public override void OnBindViewHolder(ViewHolder holder, int position)
        {
            (holder as BaseSettingsViewHolder).Bind(items[position]);
        }

        public override ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View v;
            switch ((SettingsModel.Type)viewType)
            {
                case SettingsModel.Type.Action:
                    // attachToRoot is false because RecyclerView adds the row view itself.
                    v = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_settings_act, parent, false);
                    return new ActionViewHolder(v);
                case SettingsModel.Type.Switch:
                    v = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_settings_switch, parent, false);
                    return new SwitchViewHolder(v);
                default:
                    return null;
            }
        }

        public override int ItemCount => items.Count;
    }
}
