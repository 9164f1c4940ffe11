using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// A hand: hovers the Interactables it touches, grabs and releases grabbables with its
    /// trigger and grip, moves what it holds, and presses far buttons with its ray.
    /// </summary>
    public class SWX_Controller : MonoBehaviour
    {
        [Tooltip("Is this the right hand?")]
        public bool isRight;

        [Tooltip("How far the ray reaches for far buttons.")]
        [SerializeField] private float farRayLength = 10f;

        private Interactable hoveredInteractable;
        private IFarPressable farTarget;
        private bool farPressing;

        /// <summary>
        /// What this controller holds, if anything.
        /// </summary>
        public BaseGrabbable grabbedBaseGrabbable { get; private set; }

        public float TriggerValue { get; protected set; }

        public float GripValue { get; protected set; }

        protected virtual void Update()
        {
            UpdateGrab();
            if (grabbedBaseGrabbable != null)
            {
                grabbedBaseGrabbable.GrabbedUpdate();
            }
            UpdateFarPress();
        }

        /// <summary>
        /// A touched collider without an Interactable, such as the table under a crate, leaves the
        /// hover as it is.
        /// </summary>
        private void OnTriggerStay(Collider other)
        {
            Interactable interactable = other.GetComponentInParent<Interactable>();
            if (interactable != null)
            {
                SetHovered(interactable);
            }
        }

        private void OnTriggerExit(Collider other)
        {
            if (other.GetComponentInParent<Interactable>() == hoveredInteractable)
            {
                SetHovered(null);
            }
        }

        /// <summary>
        /// Ends the hover of the last Interactable and starts the new one's; what is held stays
        /// hovered until it is released.
        /// </summary>
        protected void SetHovered(Interactable interactable)
        {
            if (interactable == hoveredInteractable || grabbedBaseGrabbable != null)
            {
                return;
            }
            if (hoveredInteractable != null)
            {
                hoveredInteractable.OnControllerHoverEnd(this);
            }
            hoveredInteractable = interactable;
            if (interactable != null)
            {
                interactable.OnControllerHoverStart(this);
            }
        }

        private void UpdateGrab()
        {
            if (grabbedBaseGrabbable == null)
            {
                if (hoveredInteractable is BaseGrabbable grabbable && IsGrabPressed(grabbable.grabButton))
                {
                    Grab(grabbable);
                }
            }
            else if (!IsGrabPressed(grabbedBaseGrabbable.grabButton))
            {
                Release();
            }
        }

        protected virtual bool IsGrabPressed(BaseGrabbable.INTERACTIONBUTTON button)
        {
            switch (button)
            {
                case BaseGrabbable.INTERACTIONBUTTON.Trigger:
                    return TriggerValue > 0.5f;
                case BaseGrabbable.INTERACTIONBUTTON.Grip:
                    return GripValue > 0.5f;
                default:
                    return TriggerValue > 0.5f || GripValue > 0.5f;
            }
        }

        /// <summary>
        /// An object another hand holds is handed over: that hand lets go of it first.
        /// </summary>
        private void Grab(BaseGrabbable grabbable)
        {
            if (grabbable.interactor != null && grabbable.interactor != this)
            {
                grabbable.interactor.Release();
            }
            grabbable.OnGrab(this);
            if (grabbable.IsGrabbed && grabbable.interactor == this)
            {
                grabbedBaseGrabbable = grabbable;
            }
        }

        /// <summary>
        /// Lets go of what this controller holds; the release also ends its hover.
        /// </summary>
        public virtual void Release()
        {
            BaseGrabbable released = grabbedBaseGrabbable;
            if (released == null)
            {
                return;
            }
            grabbedBaseGrabbable = null;
            hoveredInteractable = null;
            released.OnRelease();
        }

        public virtual void TriggerHapticPulse(ushort durationMicroSec, float amplitude)
        {
            Debug.Log($"[SWX_Controller] Haptic pulse {amplitude} for {durationMicroSec} µs");
        }

        /// <summary>
        /// The far button under the ray is hovered and pressed as hard as the trigger or grip.
        /// </summary>
        protected virtual void UpdateFarPress()
        {
            IFarPressable target = null;
            if (Physics.Raycast(transform.position, transform.forward, out RaycastHit hit, farRayLength))
            {
                target = hit.collider.GetComponentInParent<IFarPressable>();
                if (target != null && !target.AllowFarInteraction)
                {
                    target = null;
                }
            }

            if (target != farTarget)
            {
                farTarget?.OnFarHoverExit(this);
                farPressing = false;
                farTarget = target;
                farTarget?.OnFarHoverEnter();
            }
            if (farTarget == null)
            {
                return;
            }

            float pressure = Mathf.Max(TriggerValue, GripValue);
            if (pressure > 0f)
            {
                farTarget.OnFarAnalogPress(pressure, this);
                farPressing = true;
            }
            else if (farPressing)
            {
                farTarget.OnFarRelease(this);
                farPressing = false;
            }
        }
    }
}
