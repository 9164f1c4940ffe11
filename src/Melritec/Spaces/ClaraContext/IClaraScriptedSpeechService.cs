/*
 * Two contracts taking the same request type: one to ask for speech, one to deliver it.
 */
namespace Melritec.Spaces.ClaraContext
{
    public interface IClaraScriptedSpeechService
    {
        void Speak(ClaraScriptedSpeechRequest request);
    }

    public interface IClaraScriptedSpeechTarget
    {
        void DeliverScriptedSpeech(ClaraScriptedSpeechRequest request);
    }
}
