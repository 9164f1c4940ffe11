using System;
using UnityEngine;

namespace Melritec.Spaces.Clara.STT
{
    /// <summary>
    /// The default microphone as the mic button's audio source: one recording at a time, into a
    /// clip as long as the longest recording allowed.
    /// </summary>
    public class ClaraMicrophoneProvider : IClaraMicrophoneProvider
    {
        private const int AmplitudeWindowSamples = 256;

        private AudioClip clip;

        public bool IsAvailable => Microphone.devices.Length > 0;
        public bool IsRecording => clip != null;
        public float RecordingDuration => clip != null ? (float)Microphone.GetPosition(null) / clip.frequency : 0f;

        /// <summary>
        /// The peak of the latest samples recorded; 0 while nothing is recorded.
        /// </summary>
        public float CurrentAmplitude
        {
            get
            {
                int position = clip != null ? Microphone.GetPosition(null) : 0;
                var latest = new float[Math.Min(AmplitudeWindowSamples, position)];
                if (latest.Length > 0)
                {
                    clip.GetData(latest, position - latest.Length);
                }
                float peak = 0f;
                foreach (float sample in latest)
                {
                    peak = Mathf.Max(peak, Mathf.Abs(sample));
                }
                return peak;
            }
        }

        public void StartRecording(int sampleRate, int maxDurationSeconds)
        {
            clip = Microphone.Start(null, false, maxDurationSeconds, sampleRate);
        }

        /// <summary>
        /// Ends the recording and returns the samples recorded so far with the clip's rate.
        /// </summary>
        public (float[] samples, int actualSampleRate) StopRecording()
        {
            var samples = new float[Microphone.GetPosition(null) * clip.channels];
            clip.GetData(samples, 0);
            int actualSampleRate = clip.frequency;
            CancelRecording();
            return (samples, actualSampleRate);
        }

        public void CancelRecording()
        {
            Microphone.End(null);
            clip = null;
        }
    }
}
