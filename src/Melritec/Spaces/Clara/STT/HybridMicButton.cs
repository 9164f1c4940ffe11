/*
 * Turns pointer presses into microphone actions, so a quick tap starts recording in toggle mode
 * and a longer press records until release. The caller passes the current recording state to each
 * pointer down and pointer up and acts on the returned action. The fields pointerDownTime and
 * stoppedInDown carry state from a press to its matching release.
 */
using UnityEngine;

namespace Melritec.Spaces.Clara.STT
{
    public class HybridMicButton
    {
        public enum MicAction
        {
            None,
            StartRecording,
            StopRecording,
            CancelRecording,
        }

        public float HoldThreshold { get; set; }
        public bool IsToggleRecording { get; private set; }

        private float pointerDownTime;
        private bool stoppedInDown;

        public HybridMicButton(float holdThreshold = 0.3f)
        {
            HoldThreshold = holdThreshold;
        }

        public MicAction HandlePointerDown(bool isRecording, bool isProcessing)
        {
            stoppedInDown = false;

            if (isRecording && IsToggleRecording)
            {
                IsToggleRecording = false;
                // Marks that this press already stopped toggle recording, so the matching pointer
                // up returns None instead of acting again.
                stoppedInDown = true;
                return MicAction.StopRecording;
            }

            if (isRecording || isProcessing)
            {
                return MicAction.None;
            }

            pointerDownTime = Time.realtimeSinceStartup;
            return MicAction.StartRecording;
        }

        public MicAction HandlePointerUp(bool isRecording, float recordingDuration, float minRecordingDuration)
        {
            if (stoppedInDown)
            {
                stoppedInDown = false;
                return MicAction.None;
            }

            if (!isRecording)
            {
                return MicAction.None;
            }

            float holdDuration = Time.realtimeSinceStartup - pointerDownTime;

            // With a threshold of 0.3, a release after 0.2 seconds leaves recording running in
            // toggle mode, and the next press stops it.
            if (holdDuration < HoldThreshold)
            {
                IsToggleRecording = true;
                return MicAction.None;
            }

            IsToggleRecording = false;

            // A held recording shorter than the minimum is cancelled rather than stopped.
            if (recordingDuration < minRecordingDuration)
            {
                return MicAction.CancelRecording;
            }

            return MicAction.StopRecording;
        }

        public void Reset()
        {
            IsToggleRecording = false;
            stoppedInDown = false;
        }
    }
}
