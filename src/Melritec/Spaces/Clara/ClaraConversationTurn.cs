using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Whether a conversation turn is open. Start and End raise their events only on a change;
    /// ResetSilently closes the turn without an event.
    /// </summary>
    internal sealed class ClaraConversationTurn
    {
        public bool IsActive { get; private set; }

        public event Action OnStarted;
        public event Action OnEnded;

        public void Start()
        {
            if (IsActive) return;
            IsActive = true;
            OnStarted?.Invoke();
        }

        public void End()
        {
            if (!IsActive) return;
            IsActive = false;
            OnEnded?.Invoke();
        }

        public void ResetSilently()
        {
            IsActive = false;
        }
    }
}
