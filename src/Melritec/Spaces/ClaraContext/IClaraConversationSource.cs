namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// A conversation with a specific Clara whose history can be read.
    /// </summary>
    public interface IClaraConversationSource
    {
        /// <summary>
        /// Identifies one Clara among several conversation sources.
        /// </summary>
        string SourceId { get; }
        string DisplayName { get; }
        string PersonaSummary { get; }
        /// <summary>
        /// Lets callers skip GetConversationHistory when nothing was said.
        /// </summary>
        bool HasConversation { get; }
        ConversationHistoryMessage[] GetConversationHistory();
    }
}
