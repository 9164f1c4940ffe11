using System;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Small contract the SDK needs from the host's TTS layer.
    /// </summary>
    public interface IClaraTTSService
    {
        void SpeakText(string text, Action onComplete = null, Action<string> onError = null);
        /// <summary>
        /// displayInChat and openChat control the chat separately, so a clip can show without
        /// opening the window. playbackDurationSeconds has a default of 0.
        /// </summary>
        void QueueSpeechClip(
            string text,
            bool displayInChat,
            bool openChat,
            Action onComplete = null,
            Action<string> onError = null,
            bool isForStationaryClara = false,
            float playbackDurationSeconds = 0f);

        /// <summary>Fires when a queued sentence starts playing.</summary>
        event Action<string> OnSentencePlaybackStarted;
        /// <summary>
        /// These two events carry a string payload tied to speech-synced calls: one fires when the
        /// call is scheduled, the other when it is ready.
        /// </summary>
        event Action<string> OnSpeechSyncedCallScheduled;
        event Action<string> OnSpeechSyncedCallReady;
        /// <summary>Fires when speech playback completes.</summary>
        event Action OnSpeechComplete;
        /// <summary>
        /// Whether speech is playing right now.
        /// </summary>
        bool IsPlaying { get; }
    }
}
