using System;
using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Raised with the controller and the interactable it acts on.
    /// </summary>
    public delegate void ControllerInteraction(SWX_Controller controller, Interactable interactable);

    /// <summary>
    /// Something a controller can hover and act on.
    /// </summary>
    public class Interactable : MonoBehaviour
    {
        [Tooltip("Can this be interacted with?")]
        [SerializeField] private bool isInteractable = true;

        [Tooltip("The Rigidbody that moves with this Interactable; its own Rigidbody when left empty.")]
        public Rigidbody connectedRigidbody;

        /// <summary>
        /// The controller acting on this Interactable, if any.
        /// </summary>
        [NonSerialized]
        public SWX_Controller interactor;

        /// <summary>
        /// Event for when a controller starts hovering this Interactable
        /// </summary>
        public event ControllerInteraction OnHoverStart;
        /// <summary>
        /// Event for when a controller stops hovering this Interactable
        /// </summary>
        public event ControllerInteraction OnHoverEnd;

        public bool IsInteractable
        {
            get { return isInteractable; }
            set { isInteractable = value; }
        }

        public bool IsHovered { get; set; }

        protected virtual void Awake()
        {
            if (connectedRigidbody == null)
            {
                connectedRigidbody = GetComponent<Rigidbody>();
            }
        }

        public virtual void OnControllerHoverStart(SWX_Controller controller)
        {
            IsHovered = true;
            OnHoverStart?.Invoke(controller, this);
        }

        public virtual void OnControllerHoverEnd(SWX_Controller controller)
        {
            IsHovered = false;
            OnHoverEnd?.Invoke(controller, this);
        }
    }
}
