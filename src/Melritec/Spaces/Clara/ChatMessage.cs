using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Legacy chat message format (for history compatibility).
    /// </summary>
    [Serializable]
    public class ChatMessage
    {
        /// <summary>
        /// Only these two roles are written by the shown code; nothing here checks the value, so
        /// any other string is stored as given.
        /// </summary>
        public string role;     // "user" or "assistant"
        public string content;

        public ChatMessage(string role, string content)
        {
            this.role = role;
            this.content = content;
        }
    }
}
