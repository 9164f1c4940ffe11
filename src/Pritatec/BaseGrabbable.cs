using System.Collections.Generic;
using UnityEngine;

namespace Pritatec
{
    public class BaseGrabbable : Interactable
    {

        public enum INTERACTIONBUTTON
        {
            Trigger,
            Grip,
            TriggerAndGrip
        }

        [Tooltip("Which button is used on the controller to grab this object?")]
        public INTERACTIONBUTTON grabButton = INTERACTIONBUTTON.TriggerAndGrip;

        /// <summary>
        /// Event for when this Interactable is grabbed by an interactor
        /// </summary>
        [Tooltip("Event for when this Interactable is grabbed by an interactor")]
        public event ControllerInteraction OnGrabbed;
        /// <summary>
        /// Event for when this Interactable is released by an interactor
        /// </summary>
        [Tooltip("Event for when this Interactable is released by an interactor")]
        public event ControllerInteraction OnReleased;
        /// <summary>
        /// Event for when this BaseGrabbable is grabbed by an SWX_Controller
        /// </summary>
        [Tooltip("Event for when this BaseGrabbable is grabbed by an SWX_Controller")]
        public UnityEngine.Events.UnityEvent OnGrabbedEvent;
        /// <summary>
        /// Event for when this BaseGrabbable is released by an SWX_Controller
        /// </summary>
        [Tooltip("Event for when this BaseGrabbable is released by an SWX_Controller")]
        public UnityEngine.Events.UnityEvent OnReleasedEvent;
        /// <summary>
        /// Is this BaseGrabbable currently grabbed by an interactor?
        /// </summary>
        [Tooltip("Is this BaseGrabbable currently grabbed by an interactor?")]
        public bool IsGrabbed
        {
            set { isGrabbed = value; }
            get { return isGrabbed; }
        }
        protected bool isGrabbed;

        private List<ColliderStateBeforeGrab> colliderStates = new List<ColliderStateBeforeGrab>();

        public Collider[] colliders
        {
            // Includes inactive children. Throws when connectedRigidbody is not set.
            get { return connectedRigidbody.GetComponentsInChildren<Collider>(true); }
        }


        public virtual void OnGrab(SWX_Controller controller)
        {
            // A non-interactable object ignores the grab, raises no events and stays ungrabbed.
            if (!IsInteractable)
            {
                return;
            }
            interactor = controller;
            IsGrabbed = true;

            OnGrabbed?.Invoke(controller, this);
            OnGrabbedEvent?.Invoke();
        }

        public virtual void OnRelease()
        {
            // Release is a no-op when there is no interactor, so a second release raises no
            // events.
            if (interactor != null)
            {
                IsGrabbed = false;
                IsHovered = false;
                // The interactor is cleared before the events are raised, so handlers see the
                // object already released, while still receiving the controller that held it.
                SWX_Controller lastInteractor = interactor;
                interactor = null;
                OnReleased?.Invoke(lastInteractor, this);
                OnReleasedEvent?.Invoke();

                //clean up hover
                OnControllerHoverEnd(lastInteractor);

            }
        }


        /// <summary>
        /// Put in layer Interactable.
        /// </summary>
        public virtual void Reset()
        {
            // Reset is Unity's editor callback. It returns -1 when no "Interactable" layer exists.
            gameObject.layer = LayerMask.NameToLayer("Interactable");
        }



        /// <summary>
        /// Forces release of this interactable.
        /// </summary>
        public virtual void ReleaseFromInteractor()
        {
            if (interactor != null)
            {
                interactor.Release();
            }
        }

        /// <summary>
        /// Saves all original collider states and sets all colliders to trigger. Typically made before grabbing.
        /// Especially usefull for SnapFields. This can be used for scene interactions, but PhysicsFields are still cleaner for
        /// proper snapping.
        /// </summary>
        protected virtual void SaveColliderStatesAndSetTrigger()
        {
            // Collects inactive children as well, so restoring also covers colliders on children
            // that are currently inactive.
            Collider[] colliders = connectedRigidbody.GetComponentsInChildren<Collider>(true);

            // States saved earlier are kept and are not overwritten, so the first saved states
            // win. The colliders are still set to trigger below.
            if (colliderStates.Count > 0)
            {
                Debug.LogWarning("SaveColliderStates called while already holding SavedColliderStates. This should not happen!");
            }
            else
            {
                for (int i = 0; i < colliders.Length; i++)
                {
                    colliderStates.Add(new ColliderStateBeforeGrab(colliders[i]));
                }
            }

            foreach (Collider collider in colliders)
            {

                // Mesh colliders are never made triggers. Convex ones could be, but this code
                // skips all mesh colliders.
                if (collider is MeshCollider)
                {
                    // Mesh colliders keep their trigger state.
                    continue;
                }

                collider.isTrigger = true;
            }
        }

        /// <summary>
        /// Restores all original collider states. 
        /// </summary>
        protected virtual void RestoreColliderStates()
        {
            // Colliders destroyed while grabbed are skipped in Restore. The list is cleared so the
            // next save is accepted.
            foreach (ColliderStateBeforeGrab colliderState in colliderStates)
            {
                colliderState.Restore();
            }
            colliderStates.Clear();
        }

        /// <summary>
        /// This class stores the state of a collider before it was grabbed to return it to this state after release.
        /// </summary>
        internal class ColliderStateBeforeGrab
        {
            protected Collider collider;
            protected bool isTrigger;

            internal Collider Collider
            {
                get { return collider; }
            }

            internal ColliderStateBeforeGrab(Collider collider)
            {
                this.collider = collider;
                this.isTrigger = collider.isTrigger;
            }

            /// <summary>
            /// Sets collider back to cached state.
            /// </summary>
            internal void Restore()
            {
                if (collider != null)
                {
                    collider.isTrigger = isTrigger;
                }
            }
        }

        /// <summary>
        /// Called every Update() after this Interactable has been grabbed.
        /// </summary>
        public virtual void GrabbedUpdate()
        {
        }

        public virtual void GrabbedFixedUpdate()
        {
        }

        public virtual void GrabbedOnBeforeRender()
        {
        }
    }
}
