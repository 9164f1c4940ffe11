using Melritec.Spaces.Clara;
using Spaces.Common;
using UnityEngine;

namespace Melritec.Spaces.Clara.Context
{
    /// <summary>
    /// Whether Clara is offered in this space.
    /// </summary>
    public class ClaraFeatureGate : SceneSingleton<ClaraFeatureGate>
    {
        [SerializeField] private bool isClaraEnabled = true;

        public bool IsClaraEnabled => isClaraEnabled;
    }

    /// <summary>
    /// Clara's VR buttons: while Clara is offered and her chat is in the scene, the secondary
    /// buttons are hers.
    /// </summary>
    public class ClaraVRHotkeyHandler : SceneSingleton<ClaraVRHotkeyHandler>
    {
        public bool ShouldConsumeVRButtons()
        {
            bool claraEnabled = ClaraFeatureGate.Instance == null || ClaraFeatureGate.Instance.IsClaraEnabled;
            return claraEnabled && FindObjectOfType<ClaraChatManager>() != null;
        }
    }
}
