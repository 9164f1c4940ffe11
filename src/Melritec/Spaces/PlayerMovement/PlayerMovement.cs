using UnityEngine;

namespace Melritec.Spaces.PlayerMovement
{
    /// <summary>
    /// A player controller that moves the rig on the ground plane.
    /// </summary>
    public interface ISpaces2DPlayerController
    {
        /// <summary>
        /// Stops whatever motion the player still has.
        /// </summary>
        void ResetMotion();
    }

    /// <summary>
    /// The desktop player: moves with a velocity and looks around with the mouse.
    /// </summary>
    public class SpacesDesktopPlayerController : MonoBehaviour, ISpaces2DPlayerController
    {
        public Vector3 velocity;

        [Tooltip("The camera the mouse tilts up and down.")]
        [SerializeField] private Transform head;

        /// <summary>
        /// The mouse look starts again looking straight ahead from where the body faces.
        /// </summary>
        public void InitMouseLook()
        {
            if (head != null)
            {
                head.localRotation = Quaternion.identity;
            }
        }

        public void ResetMotion()
        {
            velocity = Vector3.zero;
        }
    }
}
