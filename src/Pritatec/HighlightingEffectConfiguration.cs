/*
 * Holds, as an asset, the visual effect for each interaction state: marked, hovered while
 * interactable, hovered while not interactable, and grabbed. Each state's EffectCase names an
 * effect type and carries settings for both the outline and the highlight. Only the settings
 * matching the effect type are read when that case is applied.
 */
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Collects highlighting effect configurations for a highlighitng controller that controls highlighting effects for an interactable.
    /// </summary>
    [CreateAssetMenu(fileName = "Data", menuName = "ScriptableObjects/HighlightingEffectConfiguration", order = 1)]
    public class HighlightingEffectConfiguration : ScriptableObject
    {
        public EffectCase markedSettings;
        public EffectCase hoveredInteractableSettings;
        public EffectCase hoveredNotInteractableSettings;
        public EffectCase GrabbedSettings;

        public enum EffectType
        {
            /// <summary>
            /// With None, HighlightController clears every effect and applies nothing new.
            /// </summary>
            None,
            Outline,
            Highlight
        }

        /// <summary>
        /// EffectCase is a struct, so reading it from the asset gives a copy. A caller can change
        /// the tint on that copy without altering the asset.
        /// </summary>
        [System.Serializable]
        public struct EffectCase
        {
            public EffectType effectType;
            public OutlineConfig outlineConfig;
            public HighlightConfig highlightConfig;
        }

        [System.Serializable]
        public struct HighlightConfig
        {
            public Color highlightColor;
        }

        [System.Serializable]
        public struct OutlineConfig
        {
            public Outline.Mode outlineMode;
            public float outlineWidth;
            public Color defaultColor;
            public bool isPulsating;
            public float pulsRate;
            public Gradient pulsColors;
        }
    }
}
