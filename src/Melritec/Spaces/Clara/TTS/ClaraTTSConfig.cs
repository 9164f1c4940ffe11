using UnityEngine;

namespace Melritec.Spaces.Clara.TTS
{
    /// <summary>
    /// Scriptable object for Clara TTS configuration.
    /// All settings can be configured in the Inspector.
    /// </summary>
    [CreateAssetMenu(fileName = "ClaraTTSConfig", menuName = "Clara/TTS Configuration")]
    public class ClaraTTSConfig : ScriptableObject
    {
        /// <summary>
        /// The range only limits values set in the Inspector; values written by scripts or in the
        /// asset file are not clamped here.
        /// </summary>
        [Header("Audio Playback")]
        [SerializeField]
        [Tooltip("Volume for TTS playback (0.0 to 1.0)")]
        [Range(0f, 1f)]
        private float volume = 1.0f;
        
        [Header("Debug")]
        [SerializeField]
        private bool debugMode = false;
        
        /// <summary>Clara TTS volume (0.0 to 1.0)</summary>
        public float Volume => volume;
        
        /// <summary>Clara enable debug logging</summary>
        public bool DebugMode => debugMode;

        /// <summary>Validate configuration values</summary>
        public bool Validate()
        {
            // Always true; nothing outside the Inspector range is rejected at runtime.
            return true; // All values are bounded by Range attributes in Inspector
        }
    }
}
