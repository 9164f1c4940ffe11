using System.Collections.Generic;
using System.Linq;
using Fusion;
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Thin orchestrator between an interactable and the two highlight effects
    /// (whole-object Outline, per-mesh Highlighting). Listens to the Interactable's
    /// Grabbable/Hover events, resolves one Outline component per renderer lazily,
    /// and drives Outline/Highlighting purely through their public API.
    /// This class has no Update loop.
    /// </summary>
    [RequireComponent(typeof(Interactable))]
    public class HighlightController : MonoBehaviour
    {
        [Tooltip("A list of meshes to highlight. These meshes may not be on the same GameObject as this script. If empty this object and all its child objects will be highlighted.")]
        [SerializeField]
        private List<Renderer> highlightedMeshes = new List<Renderer>();

        [Tooltip("The configuration for the highlighting effect.")]
        public HighlightingEffectConfiguration config;

        [SerializeField]
        [Tooltip("Disable the far-interaction hover highlight (the emission tint SYLERIX_FarHoverVisual applies while the far ray hovers this object). Near-hover, grab and marked effects are unaffected. Objects without a HighlightController always get the far tint.")]
        private bool disableFarInteractionHighlight = false;

        /// <summary>
        /// When true, this object never shows the far-interaction hover tint.
        /// </summary>
        public bool DisableFarInteractionHighlight { get { return disableFarInteractionHighlight; } }

        // Illumination (mesh highlighting)
        private Highlighting highlighting;

        // Whole-object glow (Outline): one Outline per renderer, resolved lazily.
        private List<Outline> outlineList;

        // Marked-object glow.
        [SerializeField] private bool isMarked;

        // Optional per-mark tint override. Null = use config.markedSettings (per-object
        // marks). Set on MarkObject(Color). Not serialized.
        private Color? markedColorOverride;

        /// <summary>Whether this object currently owns the "marked" glow.</summary>
        public bool IsMarked => isMarked;

        /// <summary>
        /// Tint override for the marked-glow. Null = the glow uses config.markedSettings.
        /// Non-null = the glow uses this colour instead of the config's marked default.
        /// Set by MarkObject(Color).
        /// </summary>
        public Color? MarkedColorOverride => markedColorOverride;

        private Interactable Interactable
        {
            get { return interactable; }
            set
            {
                interactable = value;
                Grabbable = value as Grabbable;
            }
        }
        private Interactable interactable;
        private BaseGrabbable Grabbable
        {
            get { return grabbable; }
            set { grabbable = value; }
        }
        private BaseGrabbable grabbable;

        private bool isInitialized;

        /// <summary>
        /// Initialisation is lazy and guarded, because Awake, OnEnable and UpdateEffect can each be
        /// the first to run, and a second run would add the child renderers to highlightedMeshes
        /// again.
        /// </summary>
        private void Awake()
        {
            if (!isInitialized)
                Initialize();

            UpdateEffect();
        }

        private void Initialize()
        {
            // An empty list is filled once with this object's renderers and all of its children's,
            // active or not. A list filled in the inspector is used as it is.
            if (highlightedMeshes.Count == 0)
            {
                // Add all renderer of this GameObject and all children of this GameObject
                highlightedMeshes.AddRange(GetAllRenderersInChildren(this.gameObject));
            }

            // Setting the property also sets Grabbable, which stays null when the Interactable is
            // not a Grabbable, so grab events are then ignored.
            Interactable = GetComponent<Interactable>();

            isInitialized = true;
        }

        /// <summary>
        /// Depth-first walk, the parent before its children. For a root with a renderer and two
        /// children with one renderer each, the result holds three entries with the root first.
        /// </summary>
        public List<Renderer> GetAllRenderersInChildren(GameObject gameObject)
        {
            List<Renderer> renderers = new List<Renderer>();

            // Add the renderers of the current GameObject.
            Renderer renderer = gameObject.GetComponent<Renderer>();
            if (renderer != null)
            {
                renderers.Add(renderer);
            }

            // Recursively add renderers of child GameObjects.
            foreach (Transform child in gameObject.transform)
            {
                renderers.AddRange(GetAllRenderersInChildren(child.gameObject));
            }

            return renderers;
        }

        private void OnEnable()
        {
            if (!isInitialized)
                Initialize();

            // Only grabbable interactables raise grab and release events. Hover events are always
            // subscribed, so Interactable must never be null here.
            if (Grabbable)
            {
                Grabbable.OnGrabbed += UpdateListener;
                Grabbable.OnReleased += UpdateListener;
            }

            Interactable.OnHoverStart += UpdateListener;
            Interactable.OnHoverEnd += UpdateListener;
        }

        private void OnDisable()
        {
            if (Grabbable)
            {
                Grabbable.OnGrabbed -= UpdateListener;
                Grabbable.OnReleased -= UpdateListener;
            }

            Interactable.OnHoverStart -= UpdateListener;
            Interactable.OnHoverEnd -= UpdateListener;

            // The marked glow lives on Outline components that stay attached when this
            // component is disabled, so the glow would otherwise persist. Drop the
            // marked state and always clear, so a disable never leaves an object marked.
            isMarked = false;
            markedColorOverride = null;
            ClearEffect();
        }

        /// <summary>
        /// Object is marked, e.g. when selected by another user.
        /// </summary>
        public void MarkObject()
        {
            // If a custom-tinted mark is currently active, drop the override and re-apply the
            // plain config marked glow (override differs from the held state, so re-apply even
            // though isMarked stays true). A plain mark when nothing is marked is the normal case.
            bool hadOverride = markedColorOverride.HasValue;
            markedColorOverride = null;
            if (!IsMarked)
            {
                isMarked = true;
                UpdateEffect();
            }
            else if (hadOverride)
            {
                UpdateEffect();
            }
        }

        /// <summary>
        /// Like MarkObject, but the glow is tinted with the given colour instead of the
        /// config's marked default. The colour is a transient override (not serialized).
        /// </summary>
        public void MarkObject(Color color)
        {
            markedColorOverride = color;
            if (!IsMarked)
            {
                isMarked = true;
            }
            // Always re-apply so a tint change while already marked still updates the glow.
            UpdateEffect();
        }

        /// <summary>
        /// Object is unmarked, e.g. when deselected by another user.
        /// </summary>
        public void UnmarkObject()
        {
            markedColorOverride = null;
            if (IsMarked)
            {
                isMarked = false;
                UpdateEffect();
            }
        }

        /// <summary>
        /// All four events share this handler, because the effect shown is worked out again from
        /// the current state each time and never from the event that fired.
        /// </summary>
        private void UpdateListener(SWX_Controller controller, Interactable interactable)
        {
            UpdateEffect();
        }

        /// <summary>
        /// Priority order: grabbed, then hovered, then marked, then nothing. A marked object that
        /// is hovered shows the hover effect and goes back to the marked glow when the hover ends.
        /// </summary>
        private void UpdateEffect()
        {
            if (!isInitialized)
                Initialize();

            // A disabled controller shows no change. OnDisable has already cleared the effect, and
            // marks set while disabled only change the stored state.
            if (!enabled)
                return;

            // GameObject must be active, because coroutines (e.g. flash) won't start otherwise
            if (!gameObject.activeSelf)
                return;

            if (Grabbable != null && Grabbable.IsGrabbed)
            {
                ApplyEffectCase(config.GrabbedSettings);
            }
            else if (Interactable.IsHovered)
            {
                if (Interactable.IsInteractable)
                {
                    ApplyEffectCase(config.hoveredInteractableSettings);
                }
                else
                {
                    ApplyEffectCase(config.hoveredNotInteractableSettings);
                }
            }
            else if (isMarked)
            {
                // Copy the config effect case; with an override, substitute the tint
                // (outline default colour, or highlight colour for highlight mode).
                HighlightingEffectConfiguration.EffectCase markedCase = config.markedSettings;
                // An override only replaces the colour used by the case's own effect type. With
                // type None it does nothing.
                if (markedColorOverride.HasValue)
                {
                    if (markedCase.effectType == HighlightingEffectConfiguration.EffectType.Outline)
                        markedCase.outlineConfig.defaultColor = markedColorOverride.Value;
                    else if (markedCase.effectType == HighlightingEffectConfiguration.EffectType.Highlight)
                        markedCase.highlightConfig.highlightColor = markedColorOverride.Value;
                }
                ApplyEffectCase(markedCase);
            }
            else
            {
                ClearEffect();
            }
        }

        /// <summary>
        /// Apply highlighting with the given configuration and activate it.
        /// Use this for anything other than initial configuration.
        /// </summary>
        private void ApplyAndActivateHighlight(HighlightingEffectConfiguration.HighlightConfig highlightConfig)
        {
            // The Highlighting component is added when first needed and takes a snapshot of the
            // mesh list. Later changes to highlightedMeshes do not reach it.
            if (highlighting == null)
            {
                highlighting = gameObject.AddComponent<Highlighting>();
                highlighting.highlightedMeshes = highlightedMeshes.ToArray();
            }

            highlighting.UpdatePropertiesAndActivateHighlight(highlightConfig);
        }

        /// <summary>
        /// Apply an outline highlighting effect with the given configuration and activate it.
        /// Use this for anything other than initial configuration.
        /// </summary>
        private void ApplyAndActivateOutline(HighlightingEffectConfiguration.OutlineConfig cfgOutline)
        {
            if (outlineList == null)
                UpdateOutlineList(); // try again

            // The null check here is not needed, because UpdateOutlineList always leaves a list,
            // possibly empty.
            if (outlineList != null)
            {
                foreach (var ol in outlineList)
                {
                    ol.enabled = true;
                }
            }

            foreach (Outline ol in outlineList)
            {
                ol.UpdatePropertiesAndActivateOutline(cfgOutline);
            }

        }

        /// <summary>
        /// Every effect starts from a cleared state, so a switch from outline to highlight, or the
        /// other way, never leaves the earlier effect showing.
        /// </summary>
        private void ApplyEffectCase(HighlightingEffectConfiguration.EffectCase effectCase)
        {
            ClearEffect();
            if (effectCase.effectType == HighlightingEffectConfiguration.EffectType.Highlight)
            {
                ApplyAndActivateHighlight(effectCase.highlightConfig);
            }
            else if (effectCase.effectType == HighlightingEffectConfiguration.EffectType.Outline)
            {
                ApplyAndActivateOutline(effectCase.outlineConfig);
            }
        }

        /// <summary>
        /// Clears all highlighting effects.
        /// </summary>
        public void ClearEffect()
        {
            // Clearing also creates the Outline components when they are missing, so the first
            // call, from Awake, attaches one Outline to every highlighted renderer.
            if (outlineList == null)
                UpdateOutlineList(); // try again

            if (outlineList != null)
            {
                foreach (var ol in outlineList)
                {
                    ol.enabled = false;
                }
            }

            // Highlighting is only created by a highlight case, so objects that only ever outline
            // have nothing to restore.
            if (highlighting != null)
                highlighting.HighlightConnectedMeshes(false);
        }

        /// <summary>
        /// Reuses an Outline already on a renderer's GameObject and adds one otherwise. Two
        /// renderers on the same GameObject share one Outline, which then appears twice in the
        /// list.
        /// </summary>
        public void UpdateOutlineList()
        {
            outlineList = new List<Outline>();

            for (int i = 0; i < highlightedMeshes.Count; i++)
            {
                Outline checkOutline = highlightedMeshes[i].gameObject.GetComponent<Outline>();
                if (checkOutline != null)
                {
                    outlineList.Add(checkOutline);
                }
                else
                {
                    outlineList.Add(highlightedMeshes[i].gameObject.AddComponent<Outline>());
                }
            }
        }
    }
}
