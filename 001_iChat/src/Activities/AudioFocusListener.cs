using System;
using Android.Content;
using Android.Media;
using Android.Runtime;
using Java.Lang;

namespace iChat.Activities
{
    /// <summary>
    /// Слушатель изменения фокуса аудио
    /// </summary>
    public class AudioFocusListener : Java.Lang.Object, AudioManager.IOnAudioFocusChangeListener
    {
        /// <summary>
        /// A single listener instance, because AbandonAudioFocus must get the same listener that
        /// requested focus.
        /// </summary>
        public static Lazy<AudioFocusListener> Instance = new Lazy<AudioFocusListener>(() => new AudioFocusListener());

        internal static Lazy<AudioManager> Audio = new Lazy<AudioManager>(() =>
            AudioManager.FromContext(ChatApplication.CurrentApp));

        private AudioFocusListener() { }

        public void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange)
        {
        }

        /// <summary>
        /// Tracks only this class's own requests. A repeated request reports Granted without asking
        /// the system again.
        /// </summary>
        private static bool inFocus = false;

        /// <summary>
        /// Освободить фокус
        /// </summary>
        public static void ReleaseLastFocus()
        {
            if (inFocus)
            {
                // The flag is cleared before abandoning focus, and the result is not checked.
                inFocus = false;
                var result = Audio.Value.AbandonAudioFocus(AudioFocusListener.Instance.Value);
            }
        }

        /// <summary>
        /// Получить фокус
        /// </summary>
        public static AudioFocusRequest GetAudioFocus()
        {
            if (inFocus)
            {
                return AudioFocusRequest.Granted;
            }

            // The flag is set only when the system grants the request, so a refused one is asked
            // again next time.
            var result = Audio.Value.RequestAudioFocus(Instance.Value, Stream.VoiceCall, AudioFocus.GainTransient);
            inFocus = result == AudioFocusRequest.Granted;
            return result;
        }
    }
}
