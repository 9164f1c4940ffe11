// Stand-in for the Unity engine (outside code): audio. A device: nothing is heard. A clip keeps its
// samples; a source plays a clip for its length in the frame time the host steps.
using System;

namespace UnityEngine
{
    /// <summary>Sound data: samples interleaved by channel, kept in memory.</summary>
    public sealed class AudioClip : Object
    {
        private readonly float[] data;

        private AudioClip(string name, int samples, int channels, int frequency)
        {
            this.name = name;
            this.samples = samples;
            this.channels = channels;
            this.frequency = frequency;
            data = new float[samples * channels];
        }

        /// <summary>Sample frames (one sample per channel each).</summary>
        public int samples { get; }

        public int channels { get; }

        public int frequency { get; }

        /// <summary>Length in seconds.</summary>
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        /// <summary>A silent clip of the given size; streaming makes no difference here.</summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip(name, lengthSamples, channels, frequency);

        /// <summary>Writes interleaved samples from the frame offset on; what does not fit is dropped.</summary>
        public bool SetData(float[] data, int offsetSamples)
        {
            var start = offsetSamples * channels;
            if (data == null || start < 0 || start > this.data.Length)
            {
                return false;
            }
            Array.Copy(data, 0, this.data, start, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    /// <summary>
    /// A speaker: nothing is heard. Play makes isPlaying true until the clip's length of frame time
    /// has passed; Stop ends it at once, Pause holds it, UnPause goes on.
    /// </summary>
    public class AudioSource : Behaviour
    {
        private PlaybackClock clock;
        private float position;
        private bool paused;

        public AudioClip clip { get; set; }

        public float volume { get; set; } = 1f;

        public float pitch { get; set; } = 1f;

        public bool isPlaying => clock != null && !paused;

        /// <summary>Plays the clip from its start; without a clip nothing happens.</summary>
        public void Play()
        {
            if (clip == null)
            {
                return;
            }
            position = 0f;
            paused = false;
            clock ??= new PlaybackClock(this);
        }

        public void Stop()
        {
            clock = null;
            paused = false;
            position = 0f;
        }

        public void Pause()
        {
            if (clock != null)
            {
                paused = true;
            }
        }

        public void UnPause() => paused = false;

        /// <summary>A disabled or destroyed source stops playing.</summary>
        internal override void OnDeactivated() => Stop();

        /// <summary>Moves playback on by a frame; returns false once it has ended.</summary>
        private bool Advance(PlaybackClock caller)
        {
            if (clock != caller || IsDestroyed || clip == null)
            {
                if (clock == caller)
                {
                    Stop();
                }
                return false;
            }
            if (paused)
            {
                return true;
            }
            position += Time.deltaTime;
            if (position < clip.length)
            {
                return true;
            }
            Stop();
            return false;
        }

        /// <summary>Counts a playing source's time, polled by the host once a frame until playback ends.</summary>
        private sealed class PlaybackClock : AsyncOperation
        {
            private readonly AudioSource source;

            public PlaybackClock(AudioSource source) => this.source = source;

            protected override bool Poll() => !source.Advance(this);
        }
    }
}
