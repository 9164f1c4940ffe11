/*
 * Checks the MicAction that HybridMicButton returns for each press and release, and the
 * IsToggleRecording flag it leaves behind. Each test calls a press and then a release in order,
 * because what a release returns depends on the press before it.
 */
using Melritec.Spaces.Clara.STT;
using Xunit;
using static Melritec.Spaces.Clara.STT.HybridMicButton;

namespace Spaces.Tests.STT
{
    public class HybridMicButtonTests
    {
        /// <summary>
        /// Passed as the last argument to every release; in these tests a hold shorter than this
        /// cancels the recording.
        /// </summary>
        private const float MinRecording = 0.5f;

        [Fact]
        public void ATapTogglesRecordingAndTheNextPressStopsIt()
        {
            // With a 60 threshold, the 0.1 release is expected to count as a tap, so toggle
            // recording stays on until the next press.
            var button = new HybridMicButton(holdThreshold: 60f);

            Assert.Equal(MicAction.StartRecording, button.HandlePointerDown(false, false));
            Assert.Equal(MicAction.None, button.HandlePointerUp(true, 0.1f, MinRecording));
            Assert.True(button.IsToggleRecording);

            Assert.Equal(MicAction.StopRecording, button.HandlePointerDown(true, false));
            Assert.Equal(MicAction.None, button.HandlePointerUp(false, 2f, MinRecording));
            Assert.False(button.IsToggleRecording);
        }

        [Fact]
        public void AHoldStopsAndATooShortHoldCancels()
        {
            // A zero threshold lets both releases count as holds, so the result turns only on 2
            // and 0.2 compared with MinRecording.
            var button = new HybridMicButton(holdThreshold: 0f);

            button.HandlePointerDown(false, false);
            Assert.Equal(MicAction.StopRecording, button.HandlePointerUp(true, 2f, MinRecording));
            button.HandlePointerDown(false, false);
            Assert.Equal(MicAction.CancelRecording, button.HandlePointerUp(true, 0.2f, MinRecording));
            Assert.False(button.IsToggleRecording);
        }

        [Fact]
        public void APressWhileBusyOrAReleaseWhenNotRecordingDoesNothing()
        {
            var button = new HybridMicButton();

            Assert.Equal(MicAction.None, button.HandlePointerDown(false, true));
            Assert.Equal(MicAction.None, button.HandlePointerDown(true, false));
            Assert.Equal(MicAction.None, button.HandlePointerUp(false, 0f, MinRecording));
        }
    }
}
