using UnityEngine;
using TMPro;

namespace Pritatec
{
    /// <summary>
    /// Power-bar HUD shown while holding a throwable. Reads mouseController.ThrowForce
    /// (0.. maxThrowForce) and visualises it.
    /// </summary>
    public class ThrowPowerIndicator : MonoBehaviour
    {
        private SWX_Mouse_Controller mouseController;
        [SerializeField] private TextMeshProUGUI powerText;
        [SerializeField] private RectTransform powerBar;
        [SerializeField] private GameObject indicator;
        [SerializeField] private AudioSource loopSource;
        public float maxVolume;
        public float minVolume;
        public float minPitch;
        public float maxPitch;
        private float maxHeight;

        private const float controllerSearchInterval = 1f;
        private float controllerSearchTimer;

        // Collapsed between throws, restored when one starts.
        private bool indicatorHidden;

        private void Start()
        {
            // includeInactive matters: the controller object can start disabled and turn on later.
            mouseController = FindObjectOfType<SWX_Mouse_Controller>(true);

            // Capture the authored height as the bar's full extent.
            maxHeight = powerBar.rect.height;
            // The bar starts empty; maxHeight must be read before this line, or the full height
            // would be taken as zero.
            powerBar.sizeDelta = new Vector2(powerBar.sizeDelta.x, 0f);
            SetIndicatorHidden();
        }

        private void Update()
        {
            if (mouseController == null)
            {
                // While no controller exists, the scene is searched at most once per
                // controllerSearchInterval instead of every frame.
                controllerSearchTimer -= Time.deltaTime;
                if (controllerSearchTimer <= 0f)
                {
                    controllerSearchTimer = controllerSearchInterval;
                    mouseController = FindObjectOfType<SWX_Mouse_Controller>(true);
                }

                if (mouseController == null)
                {
                    SetIndicatorHidden();
                    return;
                }
            }

            // A controller that exists but is disabled, or a force of zero or less, means no throw
            // is charging, so the bar and the loop are hidden.
            if (!mouseController.isActiveAndEnabled || mouseController.ThrowForce <= 0f)
            {
                SetIndicatorHidden();
                return;
            }

            if (indicatorHidden)
            {
                indicatorHidden = false;
                indicator.SetActive(true);
            }

            if (!loopSource.isPlaying)
            {
                loopSource.Play();
            }

            // Percentage of the maximum force, e.g. 6 of 12 gives 50; a maxThrowForce of zero
            // yields infinity or NaN here.
            float percentage = mouseController.ThrowForce / mouseController.maxThrowForce * 100f;
            powerText.text = percentage.ToString("F0") + "%";

            powerBar.sizeDelta = new Vector2(powerBar.sizeDelta.x, (percentage * 0.01f) * maxHeight);

            // Volume and pitch rise linearly with charge: at 50% they sit halfway between their
            // min and max values.
            loopSource.volume = Mathf.Lerp(minVolume, maxVolume, 0.01f * percentage);
            loopSource.pitch = Mathf.Lerp(minPitch, maxPitch, 0.01f * percentage);
        }

        private void SetIndicatorHidden()
        {
            // Guarded so that hiding every frame between throws does not call SetActive and Stop
            // repeatedly.
            if (indicatorHidden)
            {
                return;
            }

            indicatorHidden = true;
            indicator.SetActive(false);

            // The charge loop keys off ThrowForce, so without stopping here it would run on for ever
            // once the throw ends.
            loopSource.Stop();
        }
    }
}
