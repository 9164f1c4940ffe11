using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// Logical viseme shapes. Values mirror SALSA's <c>LipSyncConfigProfile.Shape</c> so the
    /// realtime adapter can translate without re-keying.
    /// </summary>
    public enum VisemeShape
    {
        /// <summary>
        /// The values are explicit and non-contiguous (0–2, then 10–18). Renumbering or inserting
        /// members would break any translation that maps by numeric value.
        /// </summary>
        Small = 0,
        Medium = 1,
        Large = 2,
        MBP = 10,
        FV = 11,
        L = 12,
        EE = 13,
        IH = 14,
        UU = 15,
        OH = 16,
        AA = 17,
        Rest = 18,
    }

    /// <summary>
    /// Mapping from a logical viseme to a single blendshape on a specific renderer.
    /// Multiple bindings sharing the same <see cref="VisemeShape"/> — possibly on
    /// different <see cref="SkinnedMeshRenderer"/>s — combine into one viseme.
    /// </summary>
    [System.Serializable]
    public struct VisemeBinding
    {
        /// <summary>
        /// Bindings are not unique per shape. Several entries with the same shape form one viseme.
        /// </summary>
        [Tooltip("Logical viseme this binding represents. Multiple bindings may share the same shape — they combine into one multi-blendshape viseme.")]
        public VisemeShape shape;

        /// <summary>
        /// This can be null in serialized data, so it must be checked before any blendshape lookup.
        /// </summary>
        [Tooltip("SkinnedMeshRenderer carrying the blendshape. Must live inside this prefab. Different bindings of the same viseme may target different renderers.")]
        public SkinnedMeshRenderer renderer;

        [Tooltip("Exact blendshape name on the renderer. Case-sensitive.")]
        public string blendshapeName;

        /// <summary>
        /// Weights here are on a 0..1 scale. With maxShape = 0.8, the fully ON viseme reaches 80%
        /// of the shape.
        /// </summary>
        [Tooltip("Blendshape weight applied when this viseme is fully OFF. Almost always 0.")]
        [Range(0f, 1f)]
        public float minShape;

        [Tooltip("Blendshape weight applied when this viseme is fully ON. Usually 1; lower if the shape over-shoots at full weight.")]
        [Range(0f, 1f)]
        public float maxShape;
    }

    /// <summary>
    /// Mapping from a logical viseme to a transform pose (bone). Used for visemes that
    /// cannot be expressed via blendshapes alone — jaw opening, tongue position, etc.
    /// Multiple bindings sharing the same <see cref="VisemeShape"/> combine with the
    /// blendshape <see cref="VisemeBinding"/>s into a single-weight viseme that drives
    /// both blendshapes and transforms.
    /// </summary>
    [System.Serializable]
    public struct VisemeBoneBinding
    {
        [Tooltip("Logical viseme this bone pose represents.")]
        public VisemeShape shape;

        [Tooltip("Target bone. Must live inside this prefab.")]
        public Transform bone;

        /// <summary>
        /// Each drive flag is independent. A binding can set position, rotation and scale in any
        /// combination, or none.
        /// </summary>
        [Tooltip("Drive the bone's local position when the viseme is active.")]
        public bool drivePosition;

        [Tooltip("Drive the bone's local rotation when the viseme is active. Most common for jaw / tongue.")]
        public bool driveRotation;

        [Tooltip("Drive the bone's local scale when the viseme is active.")]
        public bool driveScale;

        [Tooltip("Local position the bone takes when this viseme is fully ON.")]
        public Vector3 endPosition;

        /// <summary>
        /// These are Euler angles in degrees, in local space, not a quaternion.
        /// </summary>
        [Tooltip("Local rotation (Euler angles, degrees) the bone takes when this viseme is fully ON.")]
        public Vector3 endEulerAngles;

        [Tooltip("Local scale the bone takes when this viseme is fully ON.")]
        public Vector3 endScale;
    }

    /// <summary>
    /// Configuration for mapping SALSA's logical visemes to concrete drivers — blendshapes
    /// on one or more meshes, or bone transforms — inside a Spaces NPC prefab.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Clara/Spaces NPC Lip Sync Config")]
    public class LipSyncConfig : MonoBehaviour
    {
        /// <summary>
        /// Both lists start non-null, so a freshly added component exposes empty lists rather than
        /// null.
        /// </summary>
        [SerializeField]
        [Tooltip("Mapping from logical visemes to blendshapes. Multiple entries may share the same VisemeShape — they combine into a single viseme that may span multiple SkinnedMeshRenderers.")]
        List<VisemeBinding> visemes = new List<VisemeBinding>();

        [SerializeField]
        [Tooltip("Mapping from logical visemes to bone poses (jaw, tongue, etc). Multiple entries may share the same VisemeShape — they combine with the blendshape bindings into one viseme.")]
        List<VisemeBoneBinding> boneVisemes = new List<VisemeBoneBinding>();

        /// <summary>
        /// The views are read-only for callers but point at the live lists. Later edits to the
        /// lists show through.
        /// </summary>
        public IReadOnlyList<VisemeBinding> Visemes => visemes;
        public IReadOnlyList<VisemeBoneBinding> BoneVisemes => boneVisemes;
    }
}
