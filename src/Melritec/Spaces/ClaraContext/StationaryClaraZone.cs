/*
 * Configures a stationary Clara placed in the scene: leash radius, persona text, role, three
 * colors and where the avatar stands. The pose comes from a placeholder object until
 * DestroyPlaceholder copies its position and rotation into cached fields and destroys it; from
 * then on the cache answers, and with neither present the zone's own transform is used. OnValidate
 * truncates the text fields, and the selection gizmo draws the leash around the current avatar
 * position.
 */
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    [AddComponentMenu("Clara/Stationary Clara Zone")]
    public class StationaryClaraZone : MonoBehaviour
    {
        /// <summary>
        /// The Range attribute limits only the Inspector slider; code reading LeashRadius gets
        /// whatever value is serialized.
        /// </summary>
        [SerializeField]
        [Range(0f, 50f)]
        [Tooltip("Maximum distance Clara can move from her position when avoiding the player (default 1m). Set to 0 to prevent any movement.")]
        private float leashRadius = 1f;

        [SerializeField]
        [Tooltip("Placeholder object showing where the stationary Clara will appear. Destroyed at runtime.")]
        private GameObject avatarPlaceholder;

        [TextArea(3, 8)]
        [Tooltip("Additional context for this stationary Clara (max 10000 characters). Describes who this Clara is and how she should behave.")]
        [SerializeField]
        private string stationaryContext;

        [SerializeField]
        [Tooltip("Role/title displayed alongside Clara's name in chat (e.g., 'Tour Guide', 'Receptionist').")]
        private string role;

        [SerializeField]
        [Tooltip("Primary UI accent color for this stationary Clara. Used for mode indicator icons when this zone is active.")]
        private Color primaryColor = Color.white;

        [SerializeField]
        [Tooltip("Secondary color for this stationary Clara. Applied to face renderers (eyes, mouth).")]
        private Color secondaryColor = Color.white;

        [SerializeField]
        [Tooltip("Accent color for this stationary Clara. Applied to the second material slot on body renderers.")]
        private Color accentColor = Color.white;

        /// <summary>
        /// Set only by DestroyPlaceholder; while empty, the pose getters fall through to the
        /// placeholder or this transform.
        /// </summary>
        private Vector3? cachedPosition;
        private Quaternion? cachedRotation;

        public string StationaryContext => stationaryContext;

        public string Role => role;

        public float LeashRadius => leashRadius;

        public Color PrimaryColor => primaryColor;
        public Color SecondaryColor => secondaryColor;
        public Color AccentColor => accentColor;

        public Vector3 AvatarPosition
        {
            get
            {
                // Order of precedence: cached pose, then the live placeholder, then this object's
                // transform.
                if (cachedPosition.HasValue)
                {
                    return cachedPosition.Value;
                }
                if (avatarPlaceholder != null)
                {
                    return avatarPlaceholder.transform.position;
                }
                return transform.position;
            }
        }

        public Quaternion AvatarRotation
        {
            get
            {
                if (cachedRotation.HasValue)
                {
                    return cachedRotation.Value;
                }
                if (avatarPlaceholder != null)
                {
                    return avatarPlaceholder.transform.rotation;
                }
                return transform.rotation;
            }
        }

        public void DestroyPlaceholder()
        {
            if (avatarPlaceholder != null)
            {
                // The pose is copied before Destroy so the getters keep returning it afterwards;
                // the null check makes repeated calls do nothing.
                cachedPosition = avatarPlaceholder.transform.position;
                cachedRotation = avatarPlaceholder.transform.rotation;
                Destroy(avatarPlaceholder);
                // Cleared at once because Destroy only takes effect later in the frame.
                avatarPlaceholder = null;
            }
        }

        private void OnValidate()
        {
            // Keeps the first 10000 characters; role is cut at 20, so a 25-character role loses
            // its last 5.
            if (!string.IsNullOrEmpty(stationaryContext) && stationaryContext.Length > MaxContextLength)
            {
                stationaryContext = stationaryContext.Substring(0, MaxContextLength);
            }

            if (!string.IsNullOrEmpty(role) && role.Length > MaxRoleLength)
            {
                role = role.Substring(0, MaxRoleLength);
            }
        }

        public const int MaxContextLength = 10000;
        public const int MaxRoleLength = 20;

        private void OnDrawGizmosSelected()
        {
            // Uses the same pose precedence as the getters, so the drawing follows the placeholder
            // until it is destroyed.
            var pos = AvatarPosition;

            Gizmos.color = new Color(0f, 1f, 1f, 0.5f);
            Gizmos.DrawWireSphere(pos, leashRadius);

            // A faint filled sphere is drawn over the wire outline, both with radius leashRadius.
            Gizmos.color = new Color(0f, 1f, 1f, 0.1f);
            Gizmos.DrawSphere(pos, leashRadius);
        }
    }
}
