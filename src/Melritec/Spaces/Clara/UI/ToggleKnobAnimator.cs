using UnityEngine;

namespace Melritec.Spaces.Clara.UI
{
    /// <summary>
    /// Animates the toggle knob between on/off positions with ease-in-out interpolation.
    /// Visual only - does not affect toggle logic.
    /// </summary>
    [RequireComponent(typeof(UnityEngine.UI.Toggle))]
    public class ToggleKnobAnimator : MonoBehaviour
    {
        [Header("Positions")]
        [SerializeField] private float onPositionRight = 2f;
        [SerializeField] private float offPositionRight = 32f;

        [Header("Animation")]
        [SerializeField] private float animationDuration = 0.15f;
        [SerializeField] private AnimationCurve animationCurve = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

        [Header("References")]
        [SerializeField] private RectTransform knobTransform;

        private UnityEngine.UI.Toggle toggle;
        private Coroutine animationCoroutine;
        private bool lastToggleState;

        private void Awake()
        {
            toggle = GetComponent<UnityEngine.UI.Toggle>();
        }

        private void Start()
        {
            // Done in Start rather than Awake so any isOn set by other Awake methods is picked up
            // without animating.
            lastToggleState = toggle.isOn;
            SetKnobPosition(toggle.isOn);
        }

        private void Update()
        {
            // Poll for toggle state changes since onValueChanged might not fire
            // for programmatic changes
            if (toggle != null && toggle.isOn != lastToggleState)
            {
                lastToggleState = toggle.isOn;
                OnToggleValueChanged(toggle.isOn);
            }
        }

        private void OnEnable()
        {
            // Sync to current toggle state when enabled (e.g., switching modes)
            if (toggle != null && knobTransform != null)
            {
                // Update lastToggleState and position instantly without animation
                lastToggleState = toggle.isOn;
                SetKnobPosition(toggle.isOn);
            }
        }

        private void OnToggleValueChanged(bool isOn)
        {
            if (animationCoroutine != null)
            {
                StopCoroutine(animationCoroutine);
            }
            animationCoroutine = StartCoroutine(AnimateKnob(isOn));
        }

        private void SetKnobPosition(bool isOn)
        {
            if (knobTransform == null)
            {
                return;
            }

            float targetRight = isOn ? onPositionRight : offPositionRight;

            // For right-anchored elements the knob position is -offsetMax.x
            // (distance from the right edge).
            Vector2 max = knobTransform.offsetMax;
            // With a right anchor, offsetMax.x is the negative distance from the right edge: on
            // sits 2 units in, off sits 32 units in.
            max.x = -targetRight;
            knobTransform.offsetMax = max;
        }

        private System.Collections.IEnumerator AnimateKnob(bool isOn)
        {
            if (knobTransform == null)
            {
                yield break;
            }

            // For right-anchored elements, position is controlled by offsetMax.x
            // offsetMax.x is negative (distance from right edge), so:
            // - On: offsetMax.x = -onPositionRight
            // - Off: offsetMax.x = -offPositionRight
            float startRight = -knobTransform.offsetMax.x;
            float targetRight = isOn ? onPositionRight : offPositionRight;
            float elapsed = 0f;

            while (elapsed < animationDuration)
            {
                elapsed += Time.unscaledDeltaTime;
                float t = animationCurve.Evaluate(elapsed / animationDuration);
                float currentRight = Mathf.Lerp(startRight, targetRight, t);

                Vector2 max = knobTransform.offsetMax;
                max.x = -currentRight;
                knobTransform.offsetMax = max;

                yield return null;
            }

            SetKnobPosition(isOn);

            animationCoroutine = null;
        }
    }
}
