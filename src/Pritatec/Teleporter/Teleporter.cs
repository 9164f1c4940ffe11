using Melritec.Spaces.PlayerRig;
using UnityEngine;

namespace Pritatec.Teleporter
{
    /// <summary>
    /// Moves the rig it belongs to.
    /// </summary>
    public class Teleporter : MonoBehaviour
    {
        /// <summary>
        /// Puts the rig at the position, facing the direction.
        /// </summary>
        public void MoveToPos(Vector3 position, Vector3 forward)
        {
            SpacesPlayerRig rig = GetComponentInParent<SpacesPlayerRig>();
            Transform moved = rig != null ? rig.transform : transform.root;
            moved.position = position;
            moved.rotation = Quaternion.LookRotation(forward);
        }
    }
}
