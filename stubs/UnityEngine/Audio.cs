// Stand-in for the Unity engine (outside code): audio. A device: nothing is heard. A clip keeps its
// samples; a source plays a clip for its length in the frame time the host steps; the microphone
// records what the host says it hears.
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

        /// <summary>Reads interleaved samples from the frame offset on, as many as the array holds.</summary>
        public bool GetData(float[] data, int offsetSamples)
        {
            var start = offsetSamples * channels;
            if (data == null || start < 0 || start > this.data.Length)
            {
                return false;
            }
            Array.Copy(this.data, start, data, 0, Math.Min(data.Length, this.data.Length - start));
            return true;
        }
    }

    /// <summary>
    /// A microphone: it hears the sound the host sets with EngineHost.SetMicrophone (none: no
    /// device) from the start of each recording, then silence. A recording adds as much of it as
    /// the frames' time to its clip, and ends when the clip is full; the device name is ignored.
    /// </summary>
    public static class Microphone
    {
        private static float[] heard;
        private static int heardFrequency;
        private static Recording recording;
        private static int position;

        public static string[] devices => heard == null ? Array.Empty<string>() : new[] { "Stand-in Microphone" };

        internal static void Hear(float[] samples, int frequency)
        {
            heard = samples;
            heardFrequency = frequency;
            recording = null;
        }

        /// <summary>Records into a new mono clip of the given length and rate; without a device, null.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (heard == null)
            {
                return null;
            }
            position = 0;
            recording = new Recording(AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false));
            return recording.Clip;
        }

        public static void End(string deviceName) => recording = null;

        public static bool IsRecording(string deviceName) => recording != null;

        /// <summary>The sample frame the recording has reached.</summary>
        public static int GetPosition(string deviceName) => position;

        /// <summary>Fills a recording's clip as frame time passes, polled by the host once a frame until it ends.</summary>
        private sealed class Recording : AsyncOperation
        {
            private float seconds;

            public Recording(AudioClip clip) => Clip = clip;

            public AudioClip Clip { get; }

            protected override bool Poll()
            {
                if (recording != this)
                {
                    return true;
                }
                seconds += Time.deltaTime;
                var end = Math.Min(Clip.samples, (int)(seconds * Clip.frequency));
                var added = new float[end - position];
                for (var i = 0; i < added.Length; i++)
                {
                    var index = (long)(position + i) * heardFrequency / Clip.frequency;
                    added[i] = index < heard.Length ? heard[index] : 0f;
                }
                Clip.SetData(added, position);
                position = end;
                if (end == Clip.samples)
                {
                    recording = null;
                }
                return recording == null;
            }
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
