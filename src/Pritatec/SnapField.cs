using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// A place a Snappable snaps to. After a release the field keeps its snapped state for a few
    /// frames before it is cleared.
    /// </summary>
    public class SnapField : MonoBehaviour
    {
        private const int ReleaseCooldownFrames = 5;

        [Tooltip("A locked SnapField keeps its snapped object from being grabbed.")]
        [SerializeField] private bool isLocked;

        [Tooltip("The hologram that shows where to snap.")]
        [SerializeField] private GameObject holoObject;

        [Tooltip("Where snapped objects sit; this object when left empty.")]
        [SerializeField] private Transform snapPoint;

        private int releaseCooldown;

        public Snappable snappedObject { get; private set; }

        public GameObject HoloObject => holoObject;

        public bool IsLocked
        {
            get { return isLocked; }
            set
            {
                isLocked = value;
                if (snappedObject != null && releaseCooldown == 0)
                {
                    snappedObject.IsInteractable = !isLocked;
                }
            }
        }

        private void Update()
        {
            if (releaseCooldown > 0 && --releaseCooldown == 0)
            {
                if (snappedObject != null && snappedObject.CurrentSnapField == this)
                {
                    snappedObject.CurrentSnapField = null;
                }
                snappedObject = null;
            }
        }

        public void ShowHolo(bool show)
        {
            if (holoObject != null)
            {
                holoObject.SetActive(show);
            }
        }

        /// <summary>
        /// Snaps the object here, taking it out of a hand or another SnapField first.
        /// </summary>
        public void ExtSnapObject(Snappable snappable)
        {
            if (snappedObject != null && snappedObject != snappable)
            {
                ExtReleaseObject();
                // The part replaced here no longer points at this field.
                if (snappedObject.CurrentSnapField == this)
                {
                    snappedObject.CurrentSnapField = null;
                }
            }
            if (snappable.CurrentSnapField != null && snappable.CurrentSnapField != this)
            {
                snappable.CurrentSnapField.ExtReleaseObject();
            }
            snappable.ReleaseFromInteractor();

            Transform target = snapPoint != null ? snapPoint : transform;
            snappable.transform.position = target.position;
            snappable.transform.rotation = target.rotation;
            releaseCooldown = 0;
            snappedObject = snappable;
            snappable.CurrentSnapField = this;
            snappable.IsInteractable = !isLocked;
        }

        /// <summary>
        /// Lets the snapped object go; the snapped state is cleared after the cooldown.
        /// </summary>
        public void ExtReleaseObject()
        {
            if (snappedObject == null || releaseCooldown > 0)
            {
                return;
            }
            snappedObject.IsInteractable = true;
            releaseCooldown = ReleaseCooldownFrames;
        }
    }
}
