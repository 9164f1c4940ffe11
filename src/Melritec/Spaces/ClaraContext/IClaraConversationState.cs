using System;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Whether the player is currently in a conversation with Clara.
    /// </summary>
    public interface IClaraConversationState
    {
        /// <summary>
        /// True while a conversation is running; the two events mark the start and end of each
        /// turn.
        /// </summary>
        bool IsConversationActive { get; }
        event Action OnConversationTurnStarted;
        event Action OnConversationTurnEnded;
    }
}
