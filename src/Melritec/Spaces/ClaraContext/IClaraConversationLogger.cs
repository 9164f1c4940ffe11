/*
 * Contract for recording Clara, user and assistant messages, reading them back as role/content
 * pairs for an API, clearing them and counting them.
 */
namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Interface for conversation logging component.
    /// </summary>
    public interface IClaraConversationLogger
    {
        void LogClaraMessage(string content, bool fromPlayMaker = false);
        void AddUserMessage(string content);
        void AddAssistantMessage(string content);
        ConversationHistoryMessage[] GetMessagesForAPI();
        void ClearHistory();
        int MessageCount { get; }
    }
}
