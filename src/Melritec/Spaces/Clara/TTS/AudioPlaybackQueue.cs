using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.Clara.TTS
{
    /// <summary>
    /// Sequential audio clip playback queue.
    /// Plays audio clips one after another, supporting:
    /// - Immediate playback of first clip (low latency)
    /// - Sequential playback of subsequent clips
    /// - Preemptive skip for new responses
    /// </summary>
    public class AudioPlaybackQueue : MonoBehaviour
    {
        #region Events
        /// <summary>Invoked when all queued clips are finished playing</summary>
        public event System.Action OnQueueEmpty;
        
        /// <summary>Invoked when a clip starts playing (before audio begins)</summary>
        public event System.Action<AudioClip> OnClipStarted;
        
        /// <summary>Invoked when a sentence with its text starts playing (for TTS text sync)</summary>
        public event System.Action<string> OnSentencePlaybackStarted;
        
        /// <summary>Invoked when a sentence with its text and function marks starts playing</summary>
        public event System.Action<string, ClaraFunctionMark[]> OnSentencePlaybackStartedWithMarks;
        
        /// <summary>Invoked when a single clip finishes</summary>
        public event System.Action<AudioClip> OnClipFinished;
        #endregion
        #region Private Fields
        /// <summary>
        /// Holds clips waiting to play; the clip being played has already been dequeued, so it is
        /// not counted here.
        /// </summary>
        private readonly Queue<QueuedClip> clipQueue = new Queue<QueuedClip>();
        /// <summary>
        /// Must be set through Initialize before the first Enqueue; the playback loop uses it
        /// without a null check.
        /// </summary>
        private AudioSource audioSource;
        /// <summary>
        /// Set only by PlaybackLoop and Clear; Enqueue starts a new loop only while this is false,
        /// so clips added mid-playback join the running loop.
        /// </summary>
        private bool isPlaying = false;
        private bool isPaused = false;
        private bool debugMode = false;
        /// <summary>
        /// Kept for logging only; no method here refuses to skip a clip because this is false.
        /// </summary>
        private bool currentClipIsSkippable = false;
        private AudioClip currentClip = null;
        private Coroutine playbackCoroutine = null;
        #endregion

        #region Initialization
        /// <summary>
        /// Initialize the playback queue with an AudioSource.
        /// </summary>
        public void Initialize(AudioSource source, bool debug = false)
        {
            audioSource = source;
            debugMode = debug;
        }
        #endregion

        #region Queue Operations
        /// <summary>
        /// Enqueue an audio clip for sequential playback.
        /// If nothing is currently playing, starts playback immediately.
        /// </summary>
        /// <param name="clip">Audio clip to play</param>
        /// <param name="isSkippable">True if clip can be skipped (false for SpeechClips at end)</param>
        /// <param name="sentenceText">Original sentence text for TTS text display sync</param>
        /// <param name="functionMarks">Function marks for subtitle display (e.g., &lt;excited&gt; becomes visible tag)</param>
        public void Enqueue(AudioClip clip, bool isSkippable = true, string sentenceText = null, ClaraFunctionMark[] functionMarks = null)
        {
            if (clip == null)
            {
                Log("Received null clip, skipping");
                return;
            }

            // The 30-character cap keeps long sentences short in the log; a null sentence gives a
            // length of 0 and prints an empty preview.
            Log($"Enqueueing clip: {clip.name} ({clip.length:F2}s), skippable: {isSkippable}, sentence: \"{sentenceText?.Substring(0, Mathf.Min(30, sentenceText?.Length ?? 0))}...\", marks: {functionMarks?.Length ?? 0}");
            clipQueue.Enqueue(new QueuedClip(clip, isSkippable, sentenceText, functionMarks));

            // Start playback if not already playing
            if (!isPlaying)
            {
                StartPlayback();
            }
        }

        private void StartPlayback()
        {
            if (playbackCoroutine != null)
            {
                StopCoroutine(playbackCoroutine);
            }
            // Any earlier loop is stopped first, so two loops never dequeue from the same queue or
            // drive the same AudioSource.
            playbackCoroutine = StartCoroutine(PlaybackLoop());
        }

        private IEnumerator PlaybackLoop()
        {
            isPlaying = true;

            // The count is checked again after each clip, so clips enqueued while one plays are
            // picked up without a restart.
            while (clipQueue.Count > 0)
            {
                var queuedClip = clipQueue.Dequeue();
                var clip = queuedClip.Clip;
                currentClip = clip;
                currentClipIsSkippable = queuedClip.IsSkippable;
                
                Log($"Playing clip: {clip.name} (skippable: {currentClipIsSkippable})");

                // Notify clip started (header will show when audio actually plays)
                OnClipStarted?.Invoke(clip);
                
                // Notify sentence text started (for TTS text sync with audio)
                if (!string.IsNullOrEmpty(queuedClip.SentenceText))
                {
                    OnSentencePlaybackStarted?.Invoke(queuedClip.SentenceText);
                }
                
                // Also notify with function marks for VR subtitle display
                if (queuedClip.FunctionMarks != null && queuedClip.FunctionMarks.Length > 0)
                {
                    // Raised only when marks are present, and it can carry a null or empty
                    // sentence text, unlike the plain sentence event.
                    OnSentencePlaybackStartedWithMarks?.Invoke(queuedClip.SentenceText, queuedClip.FunctionMarks);
                }

                // Play the clip
                audioSource.clip = clip;
                // Stop from SkipCurrent or SkipAllSkippable ends the wait below, so the loop goes
                // on to the next clip and raises the finished event for the stopped one.
                audioSource.Play();

                // Wait for clip to finish
                while (audioSource.isPlaying || isPaused)
                {
                    // Polls once per frame, so finish notifications can lag the real end of the
                    // audio by up to one frame.
                    yield return null;
                }

                // Notify clip finished
                OnClipFinished?.Invoke(clip);

                Log($"Finished clip: {clip.name}");

                // Detach and destroy the finished clip
                audioSource.clip = null;
                // The queue owns every clip it accepts, so callers must not reuse a clip after
                // enqueueing it. It is detached from the source first so that the source does not
                // keep a reference to a destroyed clip.
                Destroy(clip);
                currentClip = null;
            }

            // These lines run only when the loop drains the queue naturally; Clear resets the
            // flags itself because a stopped coroutine never reaches them.
            currentClipIsSkippable = false;
            isPlaying = false;
            
            // Notify queue empty
            OnQueueEmpty?.Invoke();

            Log("Queue empty");
        }

        /// <summary>
        /// Stop playback and clear all pending clips without playing them.
        /// </summary>
        public void Clear()
        {
            if (playbackCoroutine != null)
            {
                StopCoroutine(playbackCoroutine);
                // Nulled so that a later StartPlayback does not try to stop a coroutine that is
                // already dead.
                playbackCoroutine = null;
            }

            if (audioSource != null && audioSource.isPlaying)
            {
                audioSource.Stop();
            }

            if (audioSource != null)
            {
                audioSource.clip = null;
            }

            // Destroy the current clip
            if (currentClip != null)
            {
                // The dequeued clip is no longer in the queue, so it has to be destroyed here or
                // it would stay loaded.
                Destroy(currentClip);
                currentClip = null;
            }

            // Destroy queued clips
            while (clipQueue.Count > 0)
            {
                var queuedClip = clipQueue.Dequeue();
                Destroy(queuedClip.Clip);
            }

            // No empty-queue event is raised on Clear, so listeners only hear about queues that
            // drain by themselves.
            isPlaying = false;
            isPaused = false;

            Log("Cleared queue");
        }

        /// <summary>
        /// Skip the currently playing clip and play next.
        /// </summary>
        public bool SkipCurrent()
        {
            if (audioSource != null && audioSource.isPlaying)
            {
                Log($"Skipping current clip (skippable: {currentClipIsSkippable})");
                // Returns false when the source is paused or idle, because isPlaying is false in
                // both states.
                audioSource.Stop();
                // Playback loop will continue to next clip
                return true;
            }
            return false;
        }

        /// <summary>
        /// Skip all skippable clips in the queue. Used when a new response starts
        /// to cancel any incomplete responses while preserving final SpeechClips.
        /// Also stops any currently playing clip.
        /// </summary>
        /// <returns>True if anything was skipped</returns>
        public bool SkipAllSkippable()
        {
            bool anySkipped = false;
            
            // Stop current clip
            if (audioSource != null && audioSource.isPlaying)
            {
                Log($"Skipping currently playing clip (was skippable: {currentClipIsSkippable})");
                // The loop still running sees isPlaying go false and moves on to whatever stays in
                // the queue, including preserved clips.
                audioSource.Stop();
                anySkipped = true;
            }
            
            // Remove skippable clips from queue (keep non-skippable - final SpeechClips - in place)
            if (clipQueue.Count > 0)
            {
                // Rebuilding through a second queue removes the skippable clips while the rest
                // keep their order. Example: S1 N1 S2 N2 becomes N1 N2.
                var remainingClips = new Queue<QueuedClip>();
                while (clipQueue.Count > 0)
                {
                    var queuedClip = clipQueue.Dequeue();
                    if (queuedClip.IsSkippable)
                    {
                        Log($"Removing skippable clip from queue: {queuedClip.Clip.name}");
                        Destroy(queuedClip.Clip);
                        anySkipped = true;
                    }
                    else
                    {
                        // Keep non-skippable clips (final SpeechClips)
                        Log($"Preserving SpeechClip in queue: {queuedClip.Clip.name}");
                        remainingClips.Enqueue(queuedClip);
                    }
                }
                
                // Re-add the non-skippable clips
                while (remainingClips.Count > 0)
                {
                    clipQueue.Enqueue(remainingClips.Dequeue());
                }
                
                // If we have non-skippable clips and we're not playing, restart playback
                if (clipQueue.Count > 0 && !isPlaying)
                {
                    // Covers the case where nothing is playing but non-skippable clips are left
                    // waiting, such as after a Clear followed by direct enqueues.
                    StartPlayback();
                }
            }
            
            if (!anySkipped)
            {
                Log("Nothing to skip");
            }
            
            return anySkipped;
        }

        /// <summary>
        /// Check if there are more clips queued (excluding currently playing).
        /// </summary>
        public bool HasNextClip => clipQueue.Count > 0;
        #endregion

        #region Playback Control
        /// <summary>
        /// Pause current playback.
        /// </summary>
        public void Pause()
        {
            if (audioSource != null)
            {
                audioSource.Pause();
                // Only a clip in play is held; with nothing playing there is nothing to pause.
                isPaused = isPlaying;
                Log("Paused");
            }
        }

        /// <summary>
        /// Resume paused playback.
        /// </summary>
        public void Resume()
        {
            if (audioSource != null)
            {
                audioSource.UnPause();
                isPaused = false;
                Log("Resumed");
            }
        }

        /// <summary>
        /// Set playback volume.
        /// </summary>
        public void SetVolume(float volume)
        {
            if (audioSource != null)
            {
                // Clamped here as well as in the asset, because this setter can be called with any
                // float.
                audioSource.volume = Mathf.Clamp01(volume);
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// True if currently playing audio.
        /// </summary>
        public bool IsPlaying => isPlaying;

        /// <summary>
        /// Number of clips remaining in queue.
        /// </summary>
        public int QueueLength => clipQueue.Count;
        #endregion

        #region Private Methods
        private void Log(string message)
        {
            if (debugMode)
            {
                Debug.Log($"[AudioPlaybackQueue] {message}");
            }
        }
        #endregion

        #region Cleanup
        private void OnDestroy()
        {
            // Destroys the current and queued clips so they are not left behind when this
            // component goes away.
            Clear();
        }
        #endregion

        #region Nested Types
        /// <summary>
        /// A value type, so a dequeued copy keeps its own sentence and marks even if the queue is
        /// rebuilt later.
        /// </summary>
        private struct QueuedClip
        {
            public AudioClip Clip;
            public bool IsSkippable;
            public string SentenceText;
            public ClaraFunctionMark[] FunctionMarks;
            
            public QueuedClip(AudioClip clip, bool isSkippable, string sentenceText, ClaraFunctionMark[] marks)
            {
                Clip = clip;
                IsSkippable = isSkippable;
                SentenceText = sentenceText;
                FunctionMarks = marks;
            }
        }
        #endregion
    }
}
