/*
 * Defines the two audio outputs a call can use, each with an icon. Speaker's Enable and Disable
 * switch the SIP core's speaker on and off; Phone carries no actions, so its Enable and Disable do
 * nothing.
 */
using System;

namespace iChat.Activities
{
    /// <summary>
    /// Аудиоустройства
    /// </summary>
    public class AudioDevice
    {
        public static AudioDevice Phone { get; } = new AudioDevice(null, null, Resource.Drawable.ic_action_phone);

        public static AudioDevice Speaker { get; } = new AudioDevice(
            () => { SipConnection.Core.EnableSpeaker(true); },
            () => { SipConnection.Core.EnableSpeaker(false); },
            Resource.Drawable.ic_action_volume_up);

        /// <summary>
        /// The private constructor limits instances to the two static properties. Null actions are
        /// allowed and are skipped by the null-conditional calls.
        /// </summary>
        private AudioDevice(Action enable, Action disable, int resourceIcon)
        {
            _disable = disable;
            _enable = enable;
            Icon = resourceIcon;
        }

        private static Android.Media.AudioManager Audio => AudioFocusListener.Audio.Value;

        private readonly Action
            _disable,
            _enable;

        public void Enable() => _enable?.Invoke();

        public void Disable() => _disable?.Invoke();

        public int Icon { get; private set; }
    }
}
