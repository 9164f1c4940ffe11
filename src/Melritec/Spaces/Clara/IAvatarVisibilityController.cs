using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Contract for the avatar visibility controller consumed by the chat UI.
    /// Exposes the manual visibility override independently of the concrete MonoBehaviour.
    /// </summary>
    public interface IAvatarVisibilityController
    {
        bool ManualOverrideEnabled { get; }
        /// <summary>
        /// Delay applied to manual toggling, in seconds.
        /// </summary>
        float ManualToggleDelay { get; }

        event Action<bool> OnManualOverrideChanged;

        void SetManualOverride(bool enabled);
        void ApplyManualOverrideState();
        void ToggleManualOverride();
    }
}
