using System;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// A text to speak as it is; AppendToHistory also records it in the speaker's history.
    /// OnError receives the reason when it cannot be spoken.
    /// </summary>
    public class ClaraManualSpeechRequest
    {
        public string Text;
        public bool AppendToHistory;
        public Action<string> OnError;
    }
}
