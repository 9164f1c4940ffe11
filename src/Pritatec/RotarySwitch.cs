using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// A switch that turns about its local z axis in steps of equal angle.
    /// </summary>
    public class RotarySwitch : MonoBehaviour
    {
        [SerializeField] private int stepCount = 2;
        [SerializeField] private float degreesPerStep = 45f;

        /// <summary>
        /// Turns to the step; a step the switch does not have is refused with a warning.
        /// </summary>
        public void SetToStep(int stepID)
        {
            if (stepID < 0 || stepID >= stepCount)
            {
                Debug.LogWarning($"[RotarySwitch] '{name}' has no step {stepID} (0-{stepCount - 1}).");
                return;
            }
            transform.localRotation = Quaternion.AngleAxis(stepID * degreesPerStep, Vector3.forward);
        }
    }
}
