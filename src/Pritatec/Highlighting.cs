/*
 * Swaps the materials of the highlighted renderers to one highlight shader and tints them, then
 * puts back each material's shader, keywords and render queue when the highlight is switched off.
 * UpdatePropertiesAndActivateHighlight stores the colour and switches the highlight on.
 * HighlightConnectedMeshes does the swap or the restore, and a dictionary keyed by material holds
 * the captured state between the two calls. SubMeshMaterials picks which materials take part. The
 * shader and the tint property id are looked up once in Awake, before any highlight call can use
 * them.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace Pritatec
{
    /// <summary>
    /// Per-mesh material swap highlight: swaps every highlighted sub-mesh's materials
    /// to a shared HighlightColor shader (restoring shader, keywords and render queue
    /// afterwards) and tints via the HighlightColor property. Driven by
    /// HighlightController through UpdatePropertiesAndActivateHighlight/
    /// HighlightConnectedMeshes calls.
    /// </summary>
    public class Highlighting : MonoBehaviour
    {
        [FormerlySerializedAs("connectedMeshes")]
        public Renderer[] highlightedMeshes;
        public HighlightingEffectConfiguration.EffectType effectType;
        public Color defaultEffectColor = Color.white;
        [FormerlySerializedAs("hoverEffectColor")]
        public Color interactionColor = Color.cyan;
        [Tooltip("Using this flag in conjuction with Highlight mode has a higher performance hit than any other combination.")]
        public bool isFlashing;
        [Tooltip("Select Gradient mode for smooth color changes. Tip: create gradient presets to easily populate multiple object properties.")]
        public ParticleSystem.MinMaxGradient flashColors;

        private Color effectColor;
        private Outline[] outlineComponents;
        private Shader highlightShader;
        private bool isHighlightEnabled;

        /// <summary>
        /// Holds the pre-swap state of every material currently carrying the highlight shader. It
        /// is filled while switching on and emptied while switching off, so it is empty exactly
        /// when no swap is active.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Material, MaterialState> originalStates =
            new System.Collections.Generic.Dictionary<Material, MaterialState>();
        private int tintColorPropertyId;

        // The material state the highlight swap rewrites: shader, shader keywords and
        // render queue, captured before the swap and restored when the highlight ends.
        private struct MaterialState
        {
            /// <summary>
            /// Reading shaderKeywords and renderQueue before the shader is replaced keeps the
            /// values the original shader had, because changing the shader can change them.
            /// </summary>
            public Shader shader;
            public string[] keywords;
            public int renderQueue;

            public static MaterialState Capture(Material material)
            {
                return new MaterialState
                {
                    shader = material.shader,
                    keywords = material.shaderKeywords,
                    renderQueue = material.renderQueue
                };
            }

            public void RestoreTo(Material material)
            {
                material.shader = shader;
                material.shaderKeywords = keywords;
                material.renderQueue = renderQueue;
            }
        }

        void Awake()
        {
            // Looked up by name at runtime; the swap assigns whatever this returns.
            highlightShader = Shader.Find("Shader Graphs/SimpleHighlightShaderGraph");
            // Caching the integer id lets SetColor skip a string lookup for every material on
            // every call.
            tintColorPropertyId = Shader.PropertyToID("HighlightColor");
            FindOutlineComponentsOnConnectedMeshes();
        }

        /// <summary>
        /// Color needs to be highlight color. No matter what configuration is used, we'll always us the hightligt color.
        /// </summary>
        public void UpdatePropertiesAndActivateHighlight(HighlightingEffectConfiguration.HighlightConfig highlightCfg)
        {
            // Only the colour is kept; the effect type is forced to Highlight whatever the
            // caller's case said.
            effectColor = highlightCfg.highlightColor;
            effectType = HighlightingEffectConfiguration.EffectType.Highlight;
            HighlightConnectedMeshes(true);
        }

        public void HighlightConnectedMeshes(bool on)
        {
            // A repeated call with the same state does no second capture or restore. For example,
            // switching on with cyan and then on with red only retints the swapped materials red,
            // and the captured originals stay as they were.
            if (isHighlightEnabled == on)
            {
                if (on)
                {
                    // Already swapped; keep the tint in sync with the current effect colour.
                    foreach (Material material in SubMeshMaterials())
                    {
                        material.SetColor(tintColorPropertyId, effectColor);
                    }
                }
                return;
            }
            isHighlightEnabled = on;

            if (on)
            {
                foreach (Material material in SubMeshMaterials())
                {
                    // A material already in the dictionary keeps its first capture, so its
                    // original shader is never overwritten by the highlight shader.
                    if (!originalStates.ContainsKey(material))
                    {
                        originalStates[material] = MaterialState.Capture(material);
                    }

                    material.shader = highlightShader;
                    material.SetColor(tintColorPropertyId, effectColor);
                }
            }
            else
            {
                // Restores from the dictionary instead of walking the renderers again, so
                // materials are restored even if the renderer list changed since the swap.
                foreach (System.Collections.Generic.KeyValuePair<Material, MaterialState> entry in originalStates)
                {
                    // Unity's null check is true for a destroyed material, so such an entry is
                    // skipped instead of throwing.
                    if (entry.Key != null)
                    {
                        entry.Value.RestoreTo(entry.Key);
                    }
                }
                // Emptying the dictionary lets the next switch-on capture fresh state.
                originalStates.Clear();
            }
        }

        // Walks each renderer's materials guarded by its sub-mesh count, so a
        // multi-material renderer only recolors the submeshes that actually exist.
        private System.Collections.Generic.IEnumerable<Material> SubMeshMaterials()
        {
            if (highlightedMeshes == null)
            {
                yield break;
            }

            foreach (Renderer renderer in highlightedMeshes)
            {
                if (renderer == null)
                {
                    continue;
                }

                // Renderer.materials returns per-renderer instances, so the shader swap does not
                // touch the shared material assets.
                Material[] materials = renderer.materials;
                // Extra material slots beyond the mesh's sub-meshes are left alone. For example, 3
                // materials on a mesh with 2 sub-meshes yields only the first 2.
                int count = Mathf.Min(materials.Length, SubMeshCount(renderer, materials.Length));
                for (int i = 0; i < count; i++)
                {
                    // Outline materials are passed over, so an outline added to the renderer keeps
                    // its own shader.
                    if (materials[i] != null && !Outline.IsOutlineMaterial(materials[i]))
                    {
                        yield return materials[i];
                    }
                }
            }
        }

        /// <summary>
        /// Returns the fallback, the material count, when no mesh is found, and then the caller's
        /// Min does not limit anything.
        /// </summary>
        private static int SubMeshCount(Renderer renderer, int fallback)
        {
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            if (skinned != null)
            {
                return skinned.sharedMesh != null ? skinned.sharedMesh.subMeshCount : fallback;
            }

            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.subMeshCount : fallback;
        }

        /// <summary>
        /// Finds all outline components (if one exists) of the gameobjects that will have all highlighting effects (meshGameObjects).
        /// </summary>
        private void FindOutlineComponentsOnConnectedMeshes()
        {
            // With a null or empty renderer array the field is left untouched.
            if (highlightedMeshes != null && highlightedMeshes.Length > 0)
            {
                System.Collections.Generic.List<Outline> foundOutlineComponents = new System.Collections.Generic.List<Outline>();
                foreach (Renderer mesh in highlightedMeshes)
                {
                    Outline outline = mesh != null ? mesh.gameObject.GetComponent<Outline>() : null;
                    if (outline != null)
                    {
                        foundOutlineComponents.Add(outline);
                    }
                }
                outlineComponents = foundOutlineComponents.ToArray();
            }
        }

        /// <summary>
        /// These setters only change fields; none of them starts, stops or recolours the material
        /// swap.
        /// </summary>
        public void SetTypeToOutline()
        {
            effectType = HighlightingEffectConfiguration.EffectType.Outline;
        }
        public void SetTypeToHighlight()
        {
            effectType = HighlightingEffectConfiguration.EffectType.Highlight;
        }
        public void SetTypeToNone()
        {
            effectType = HighlightingEffectConfiguration.EffectType.None;
        }
        public void SetFlashingTo(bool on)
        {
            isFlashing = on;
        }
    }
}
