using System.Linq;
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Whole-object glow: while enabled, adds its own outline materials to the renderer on this
    /// object and removes them again when disabled.
    /// </summary>
    [DisallowMultipleComponent]
    public class Outline : MonoBehaviour
    {
        public enum Mode
        {
            OutlineAll,
            OutlineVisible,
            OutlineHidden,
            OutlineAndSilhouette,
            SilhouetteOnly
        }

        private const string MaskShaderName = "Custom/Outline Mask";
        private const string FillShaderName = "Custom/Outline Fill";

        [SerializeField] private Color outlineColor = Color.white;

        private Renderer outlinedRenderer;
        private Material maskMaterial;
        private Material fillMaterial;

        private void Awake()
        {
            outlinedRenderer = GetComponent<Renderer>();
            maskMaterial = new Material(Shader.Find(MaskShaderName)) { name = "OutlineMask (Instance)" };
            fillMaterial = new Material(Shader.Find(FillShaderName)) { name = "OutlineFill (Instance)" };
        }

        private void OnEnable()
        {
            if (outlinedRenderer == null)
            {
                return;
            }
            outlinedRenderer.materials = outlinedRenderer.materials
                .Where(m => !IsOutlineMaterial(m))
                .Concat(new[] { maskMaterial, fillMaterial })
                .ToArray();
        }

        private void OnDisable()
        {
            if (outlinedRenderer == null)
            {
                return;
            }
            outlinedRenderer.materials = outlinedRenderer.materials.Where(m => !IsOutlineMaterial(m)).ToArray();
        }

        /// <summary>
        /// Takes the configuration's colour into the fill and shows the outline; nothing is drawn,
        /// so its mode and width are not kept.
        /// </summary>
        public void UpdatePropertiesAndActivateOutline(HighlightingEffectConfiguration.OutlineConfig config)
        {
            outlineColor = config.defaultColor;
            fillMaterial.SetColor(Shader.PropertyToID("_OutlineColor"), outlineColor);
            enabled = true;
        }

        public static bool IsOutlineMaterial(Material material)
        {
            return material != null && material.shader != null
                && (material.shader.name == MaskShaderName || material.shader.name == FillShaderName);
        }
    }
}
