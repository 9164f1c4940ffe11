using System;
using Spaces.Common;
using UnityEngine;

namespace Melritec.Spaces.PlayerRig
{
    public enum SpacesPlayerRigType
    {
        PrefabDesktop,
        PrefabVr
    }

    /// <summary>
    /// The local player's body in the world: desktop or VR.
    /// </summary>
    public class SpacesPlayerRig : SceneSingleton<SpacesPlayerRig>
    {
        public Transform Root => transform;

        /// <summary>
        /// Where the rig stands; the rig's origin is on the ground.
        /// </summary>
        public Vector3 PositionOnGround
        {
            get { return transform.position; }
            set { transform.position = value; }
        }

        public Quaternion Rotation
        {
            get { return transform.rotation; }
            set { transform.rotation = value; }
        }
    }

    /// <summary>
    /// Picks the desktop or the VR rig at start, activates it and tells listeners.
    /// </summary>
    public class SpacesRigManager : SceneSingleton<SpacesRigManager>
    {
        public class RigChangedEventArgs : EventArgs
        {
        }

        [SerializeField] private SpacesPlayerRigType rigType = SpacesPlayerRigType.PrefabDesktop;
        [SerializeField] private SpacesPlayerRig desktopRig;
        [SerializeField] private SpacesPlayerRig vrRig;

        public event EventHandler<RigChangedEventArgs> rigChanged;

        public SpacesPlayerRig CurrentRig { get; private set; }

        public SpacesPlayerRigType CurrentRigType => rigType;

        private void Start()
        {
            SpacesPlayerRig rig = rigType == SpacesPlayerRigType.PrefabVr ? vrRig : desktopRig;
            SpacesPlayerRig other = rigType == SpacesPlayerRigType.PrefabVr ? desktopRig : vrRig;
            if (other != null)
            {
                other.gameObject.SetActive(false);
            }
            if (rig != null)
            {
                rig.gameObject.SetActive(true);
            }
            CurrentRig = rig;
            rigChanged?.Invoke(this, new RigChangedEventArgs());
        }
    }
}
