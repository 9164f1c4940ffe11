namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Interface for chat display components that can show Clara messages.
    /// </summary>
    public interface IClaraChatDisplay
    {
        /// <summary>
        /// Add a message from Clara (AI) to the chat display
        /// </summary>
        /// <param name="content">The message content</param>
        void AddClaraMessage(string content);

        /// <summary>
        /// Add a short speech-clip row to the chat.
        /// </summary>
        void AddSpeechClipMessage(string content, bool isForStationaryClara = false);

        /// <summary>
        /// Programmatically open the chat window
        /// </summary>
        void OpenChat();

        /// <summary>
        /// Whether the chat window is currently open
        /// </summary>
        bool IsChatOpen { get; }
    }
}
