namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Represents a single message in a conversation history.
    /// </summary>
    public struct ConversationHistoryMessage
    {
        /// <summary>
        /// Role names the speaker, such as user or assistant.
        /// </summary>
        public string Role;
        public string Content;
    }
}
