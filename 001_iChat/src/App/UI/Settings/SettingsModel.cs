/*
 * Describes one settings row: a title, a subtitle, an optional enabled check and a Type that the
 * adapter uses to choose a layout. Each subclass fixes the Type in its constructor. Each also
 * carries the callbacks its row needs: a click action, or a switch's pair of read and write
 * delegates.
 */
using System;
using Android.Content;

namespace iChat.App.UI.Settings
{
    public abstract class SettingsModel
    {
        public enum Type { Action, Switch }

        public SettingsModel.Type type;
        public String title;
        public String subtitle;
        readonly Func<Context, bool> _isEnabled = null;

        public SettingsModel(String title, String subtitle, Func<Context, bool> isEnabled = null)
        {
            this.title = title;
            this.subtitle = subtitle;
            _isEnabled = isEnabled;
        }

        public bool IsEnabled(Context ctx)
        {
            // With no predicate the row counts as enabled; otherwise the predicate decides for the
            // given context.
            return _isEnabled?.Invoke(ctx) ?? true;
        }

        public delegate void OnClick(Context context);

    }


    public class SettingMenuItem : SettingsModel {

        public SettingMenuItem(string title, string subtitle, OnClick onClick, Func<Context, bool> isEnabled = null) : base(title, subtitle, isEnabled)
        {
            this.OnClick = onClick;
            this.type = Type.Action;

        }

        public OnClick OnClick { get; }
    }

    public class SettingSwitch : SettingsModel {

        public delegate void OnSwitchDelegate(Context context, bool newValue);
        public delegate bool OnDataRequestDelegate(Context context);

        /// <summary>
        /// OnDataRequest supplies the current value when the row is bound, and OnSwitch receives
        /// each new checked value.
        /// </summary>
        public SettingSwitch(string title, string subtitle, OnSwitchDelegate onSwitch, OnDataRequestDelegate onDataRequest, Func<Context, bool> isEnabled = null) : base(title, subtitle, isEnabled) {
            this.OnSwitch = onSwitch;
            this.OnDataRequest = onDataRequest;
            this.type = Type.Switch;
        }

        public OnSwitchDelegate OnSwitch { get;  }
        public OnDataRequestDelegate OnDataRequest { get; }
    }
}
