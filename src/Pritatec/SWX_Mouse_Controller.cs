using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// The desktop hand: hovers what the mouse points at, grabs it while the left button is held,
    /// and throws it when the right button, held to charge the throw, is let go.
    /// </summary>
    public class SWX_Mouse_Controller : SWX_Controller
    {
        [Tooltip("The strongest throw.")]
        public float maxThrowForce = 10f;

        [Tooltip("How fast a held throw charges, per second.")]
        [SerializeField] private float throwChargePerSecond = 10f;

        [Tooltip("How far the mouse reaches into the scene.")]
        [SerializeField] private float reach = 3f;

        public float ThrowForce { get; private set; }

        protected override void Update()
        {
            Camera view = Camera.main;
            Interactable pointed = null;
            if (view != null && Physics.Raycast(view.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, reach))
            {
                pointed = hit.collider.GetComponentInParent<Interactable>();
            }
            SetHovered(pointed);

            base.Update();
            UpdateThrow(view);
        }

        protected override bool IsGrabPressed(BaseGrabbable.INTERACTIONBUTTON button)
        {
            return Input.GetMouseButton(0);
        }

        /// <summary>
        /// Desktop clicks on buttons come as mouse messages; there is no far ray.
        /// </summary>
        protected override void UpdateFarPress()
        {
        }

        private void UpdateThrow(Camera view)
        {
            BaseGrabbable held = grabbedBaseGrabbable;
            if (held == null)
            {
                ThrowForce = 0f;
                return;
            }
            if (Input.GetMouseButton(1))
            {
                ThrowForce = Mathf.Min(maxThrowForce, ThrowForce + throwChargePerSecond * Time.deltaTime);
            }
            else if (Input.GetMouseButtonUp(1) && ThrowForce > 0f)
            {
                Vector3 direction = view != null ? view.transform.forward : transform.forward;
                float force = ThrowForce;
                ThrowForce = 0f;
                Release();
                held.connectedRigidbody.AddForce(direction * force, ForceMode.VelocityChange);
            }
        }
    }
}
