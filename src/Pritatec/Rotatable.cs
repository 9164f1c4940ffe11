using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Something turned about its local z axis between a lower and an upper limit.
    /// </summary>
    public class Rotatable : MonoBehaviour
    {
        [SerializeField] private float lowerLimit = 0f;
        [SerializeField] private float upperLimit = 90f;

        public float TotalTurnAngle { get; private set; }

        public void SetToLimit(bool higher)
        {
            SetTotalturnangle(higher ? upperLimit : lowerLimit);
        }

        /// <summary>
        /// Turns to the angle, kept within the limits.
        /// </summary>
        public void SetTotalturnangle(float angle)
        {
            TotalTurnAngle = Mathf.Clamp(angle, lowerLimit, upperLimit);
            transform.localRotation = Quaternion.AngleAxis(TotalTurnAngle, Vector3.forward);
        }
    }
}
