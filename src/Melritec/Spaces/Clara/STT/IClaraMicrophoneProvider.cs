/*
 * Declares what a microphone source provides: availability, live recording state and level, and
 * start, stop and cancel, where stop returns the captured samples with their actual sample rate.
 */
namespace Melritec.Spaces.Clara.STT
{
    public interface IClaraMicrophoneProvider
    {
        bool IsAvailable { get; }
        bool IsRecording { get; }
        float RecordingDuration { get; }
        float CurrentAmplitude { get; }
        void StartRecording(int sampleRate, int maxDurationSeconds);
        (float[] samples, int actualSampleRate) StopRecording();
        void CancelRecording();
    }
}
