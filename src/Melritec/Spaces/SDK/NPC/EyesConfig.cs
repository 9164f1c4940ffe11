/*
 * Holds the per-NPC settings for how a character aims its eyes, head, body and root at a look
 * target, and which eye blendshapes it drives for gaze and blinking. Its only logic is building
 * EyeBlendNames on read. Values are serialized from the Inspector and exposed through read-only
 * properties, so runtime code can read them but change only the look target. Angle limits are
 * stored per axis as AxisRange pairs. Per-eye blendshape names are packed into EyeBlendNames
 * values each time they are read. Blink timing is a flag plus a min/max seconds pair.
 */
using UnityEngine;
using UnityEngine.Serialization;
namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// Angular clamp (in degrees) on a single axis of the head's local rotation.
    /// min/max can be asymmetric (e.g. -25 down to +35 up) and either bound may be 0.
    /// </summary>
    [System.Serializable]
    public struct AxisRange
    {
        /// <summary>
        /// The two bounds are stored exactly as given. Nothing here orders them, so a min greater
        /// than max is kept as is.
        /// </summary>
        public float min;
        public float max;
        /// <summary>
        /// The constructor copies both bounds unchanged. SymmetricMax then takes the larger
        /// absolute bound: (-25, 35) gives 35, (-40, 40) gives 40, and (0, 0) gives 0, which leaves
        /// nothing to normalize by.
        /// </summary>
        public AxisRange(float min, float max) { this.min = min; this.max = max; }

        /// <summary>Maximum absolute magnitude — useful for normalizing.</summary>
        public float SymmetricMax => Mathf.Max(Mathf.Abs(min), Mathf.Abs(max));
    }

    /// <summary>
    /// Configuration for how a Spaces NPC orients its eyes, head and body toward its
    /// look target. One per Spaces NPC, attached as a sibling MonoBehaviour.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("Clara/Spaces NPC Eyes Config")]
    public class EyesConfig : MonoBehaviour
    {
        /// <summary>
        /// LookTarget is the only member with a public setter, so code outside this class can swap
        /// this reference at runtime. It may stay null when no default target is assigned.
        /// </summary>
        [SerializeField]
        [Tooltip("Optional default look-at target. The runtime may override this dynamically (e.g. nearest speaker).")]
        Transform lookTarget;

        /// <summary>
        /// The default (0, 0.05, 0) raises the aim point by 0.05 units along the local Y axis and
        /// leaves X and Z untouched.
        /// </summary>
        [Header("Look target")]
        [SerializeField]
        [Tooltip("Offset (in head-local space) added to the look target so the head/eyes aim at the player's face rather than the head bone position.")]
        Vector3 lookTargetOffset = new Vector3(0f, 0.05f, 0f);

        /// <summary>
        /// Range only limits the Inspector slider. The three weights default to a falloff from eyes
        /// (1) through head (0.65) to body (0.15), so the eyes carry the most of the turn.
        /// </summary>
        [SerializeField, Range(0f, 1f)]
        [Tooltip("How strongly the eyes track the look target. 0 = eyes don't move.")]
        [Header("IK weights")]
        float eyesFactor = 1f;

        [SerializeField, Range(0f, 1f)]
        [Tooltip("How strongly the head rotates toward the look target.")]
        float headFactor = 0.65f;

        [SerializeField, Range(0f, 1f)]
        [Tooltip("How strongly the spine / body rotates toward the look target.")]
        float bodyFactor = 0.15f;

        /// <summary>
        /// The default of 0 leaves root yaw off until a prefab raises it.
        /// </summary>
        [SerializeField]
        [Tooltip("How strongly the NPC's root transform yaws to face the look target once the target is past the head-engagement range. 0 = disabled. Useful when the target is far behind the NPC and the upper-body IK alone can't reach.")]
        [Range(0f, 1f)]
        float rootRotationFactor = 0f;

        /// <summary>
        /// The defaults give pitch ±40 and yaw ±60. The Z range is (0, 0), which allows no head
        /// roll at all unless it is widened.
        /// </summary>
        [Header("Head clamp (degrees, head-local axes)")]
        [SerializeField]
        [Tooltip("Head rotation clamp on the head bone's local X axis (degrees). Asymmetric — can look up further than down.")]
        AxisRange headClampX = new AxisRange(-40f, 40f);

        [SerializeField]
        [Tooltip("Head rotation clamp on the head bone's local Y axis (degrees).")]
        AxisRange headClampY = new AxisRange(-60f, 60f);

        [SerializeField]
        [Tooltip("Head rotation clamp on the head bone's local Z axis (degrees).")]
        AxisRange headClampZ = new AxisRange(0f, 0f);

        /// <summary>
        /// The eye defaults are tighter than the head's: pitch ±25 and yaw ±45. Z is again (0, 0),
        /// so the eyes get no roll.
        /// </summary>
        [Header("Eye clamp (degrees, eye-bone-local axes)")]
        [SerializeField]
        [Tooltip("Eye rotation clamp on the eye bone's local X axis (degrees, pitch — down/up).")]
        AxisRange eyeClampX = new AxisRange(-25f, 25f);

        [SerializeField]
        [Tooltip("Eye rotation clamp on the eye bone's local Y axis (degrees, yaw — in/out).")]
        AxisRange eyeClampY = new AxisRange(-45f, 45f);

        [SerializeField]
        [Tooltip("Eye rotation clamp on the eye bone's local Z axis (degrees, roll).")]
        AxisRange eyeClampZ = new AxisRange(0f, 0f);

        /// <summary>
        /// Each of the six renderer slots is independent and may be left null. Only eyesRenderer is
        /// described as the primary target.
        /// </summary>
        [Header("Eye-driven renderers (optional — used for both eye-look and blink)")]
        [SerializeField]
        [Tooltip("Primary renderer carrying the eye-direction AND blink blendshapes. Drives skin-around-eyes deformation from the eye rotation and is also where SALSA writes the blink weights. Leave empty to skip both eye-look blendshape coupling and blink.")]
        SkinnedMeshRenderer eyesRenderer;

        [SerializeField]
        [Tooltip("Optional additional renderer for eye-occlusion shadow/AO blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look (Up/Down/Left/Right) and blink (upper/lower lid). Missing shapes are skipped per-renderer.")]
        SkinnedMeshRenderer eyeOcclusionRenderer;

        [SerializeField]
        [Tooltip("Optional additional renderer for tear-line blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look and blink. Missing shapes are skipped per-renderer.")]
        SkinnedMeshRenderer tearLineRenderer;

        [SerializeField]
        [Tooltip("Optional additional renderer for upper-eyelash blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look and blink. Missing shapes are skipped per-renderer.")]
        SkinnedMeshRenderer eyelashUpperRenderer;

        [SerializeField]
        [Tooltip("Optional additional renderer for lower-eyelash blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look and blink. Missing shapes are skipped per-renderer.")]
        SkinnedMeshRenderer eyelashLowerRenderer;

        [SerializeField]
        [Tooltip("Optional additional renderer for eyebrow blendshapes. Uses the SAME blendshape names as the Eyes Renderer for both eye-look and blink. Missing shapes are skipped per-renderer.")]
        SkinnedMeshRenderer browsRenderer;

        /// <summary>
        /// These eight names are not read one by one. LeftEyeBlendNames and RightEyeBlendNames
        /// below group them into one EyeBlendNames per eye.
        /// </summary>
        [SerializeField]
        [Tooltip("LEFT eye 'look up' blendshape name on the Eyes Renderer.")]
        string leftBlendUp;

        [SerializeField]
        [Tooltip("LEFT eye 'look down' blendshape name.")]
        string leftBlendDown;

        [SerializeField]
        [Tooltip("LEFT eye 'look left' blendshape name.")]
        string leftBlendLeft;

        [SerializeField]
        [Tooltip("LEFT eye 'look right' blendshape name.")]
        string leftBlendRight;

        [SerializeField]
        [Tooltip("RIGHT eye 'look up' blendshape name.")]
        string rightBlendUp;

        [SerializeField]
        [Tooltip("RIGHT eye 'look down' blendshape name.")]
        string rightBlendDown;

        [SerializeField]
        [Tooltip("RIGHT eye 'look left' blendshape name.")]
        string rightBlendLeft;

        [SerializeField]
        [Tooltip("RIGHT eye 'look right' blendshape name.")]
        string rightBlendRight;

        /// <summary>
        /// The upper-lid names pair with the optional lower-lid names for each eye. An unset lower
        /// name means that lid has no closing shape.
        /// </summary>
        [Header("Blink")]
        [SerializeField]
           [Tooltip("Blendshape name for the closed LEFT upper eyelid.")]
        string leftUpperBlinkBlendName;

        [SerializeField]
        [Tooltip("Blendshape name for the closed RIGHT upper eyelid.")]
        string rightUpperBlinkBlendName;

        [SerializeField]
        [Tooltip("Optional blendshape name for the closed LEFT lower eyelid. Leave empty if the rig has no lower-lid shape.")]
        string leftLowerBlinkBlendName;

        [SerializeField]
        [Tooltip("Optional blendshape name for the closed RIGHT lower eyelid. Leave empty if the rig has no lower-lid shape.")]
        string rightLowerBlinkBlendName;
        /// <summary>
        /// This flag and the range below are exposed only as values. Nothing in this class runs a
        /// blink timer.
        /// </summary>
        [SerializeField]
        [Tooltip("If true, blinks fire on a randomized cadence using the timer range below.")]
        bool blinkRandom = true;

        /// <summary>
        /// x holds the minimum and y the maximum in seconds, defaulting to 2 and 5. Nothing here
        /// checks that x stays at or below y.
        /// </summary>
        [SerializeField]
        [Tooltip("Min/max seconds between random blinks.")]
        Vector2 blinkRandTimerRange = new Vector2(2f, 5f);
        /// <summary>
        /// Every property below only returns its backing field. No value is clamped or validated on
        /// read.
        /// </summary>
        public Vector3 LookTargetOffset => lookTargetOffset;
        public Transform LookTarget { get => lookTarget; set => lookTarget = value; }

        public float EyesFactor => eyesFactor;
        public float HeadFactor => headFactor;
        public float BodyFactor => bodyFactor;
        public float RootRotationFactor => rootRotationFactor;

        public AxisRange HeadClampX => headClampX;
        public AxisRange HeadClampY => headClampY;
        public AxisRange HeadClampZ => headClampZ;

        public AxisRange EyeClampX => eyeClampX;
        public AxisRange EyeClampY => eyeClampY;
        public AxisRange EyeClampZ => eyeClampZ;

        public SkinnedMeshRenderer EyesRenderer => eyesRenderer;
        public SkinnedMeshRenderer EyeOcclusionRenderer => eyeOcclusionRenderer;
        public SkinnedMeshRenderer TearLineRenderer => tearLineRenderer;
        public SkinnedMeshRenderer EyelashUpperRenderer => eyelashUpperRenderer;
        public SkinnedMeshRenderer EyelashLowerRenderer => eyelashLowerRenderer;
        public SkinnedMeshRenderer BrowsRenderer => browsRenderer;

        /// <summary>
        /// Each read builds a fresh struct from the current field values. A copy held by a caller
        /// therefore does not follow later changes to these fields.
        /// </summary>
        public EyeBlendNames LeftEyeBlendNames => new EyeBlendNames
        {
            Up = leftBlendUp,
            Down = leftBlendDown,
            Left = leftBlendLeft,
            Right = leftBlendRight,
        };

        /// <summary>
        /// Built the same way as the left eye, but from the four right-eye fields.
        /// </summary>
        public EyeBlendNames RightEyeBlendNames => new EyeBlendNames
        {
            Up = rightBlendUp,
            Down = rightBlendDown,
            Left = rightBlendLeft,
            Right = rightBlendRight,
        };

        public string LeftUpperBlinkBlendName => leftUpperBlinkBlendName;
        public string RightUpperBlinkBlendName => rightUpperBlinkBlendName;
        public string LeftLowerBlinkBlendName => leftLowerBlinkBlendName;
        public string RightLowerBlinkBlendName => rightLowerBlinkBlendName;

        public bool BlinkRandom => blinkRandom;
        public Vector2 BlinkRandTimerRange => blinkRandTimerRange;
    }

    /// <summary>
    /// This is a plain value holder with no serialization attribute. Any name not filled in stays
    /// null.
    /// </summary>
    public struct EyeBlendNames
    {
        public string Up;
        public string Down;
        public string Left;
        public string Right;
    }
}
