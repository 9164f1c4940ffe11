using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// A BaseGrabbable that follows its controller while grabbed, with its colliders set to
    /// trigger until it is released.
    /// </summary>
    public class Grabbable : BaseGrabbable
    {
        private Vector3 grabOffsetPosition;
        private Quaternion grabOffsetRotation;

        /// <summary>
        /// The colliders are set to trigger before the grab is announced, as they are restored
        /// before the release is.
        /// </summary>
        public override void OnGrab(SWX_Controller controller)
        {
            if (!IsInteractable)
            {
                return;
            }
            SaveColliderStatesAndSetTrigger();
            base.OnGrab(controller);

            // The pose relative to the controller at the moment of the grab is kept while held.
            Transform held = connectedRigidbody.transform;
            Quaternion inverse = Quaternion.Inverse(controller.transform.rotation);
            grabOffsetRotation = inverse * held.rotation;
            grabOffsetPosition = inverse * (held.position - controller.transform.position);
        }

        public override void OnRelease()
        {
            if (interactor != null)
            {
                RestoreColliderStates();
            }
            base.OnRelease();
        }

        public override void GrabbedUpdate()
        {
            Transform held = connectedRigidbody.transform;
            Transform hand = interactor.transform;
            held.rotation = hand.rotation * grabOffsetRotation;
            held.position = hand.position + hand.rotation * grabOffsetPosition;
        }
    }
}
