namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Something that speaks a given text in its own voice, without an LLM call.
    /// </summary>
    public interface IClaraManualSpeechTarget
    {
        void Say(string text);
        void Say(string text, bool appendToHistory);
        void DeliverManualSpeech(ClaraManualSpeechRequest request);
    }
}
