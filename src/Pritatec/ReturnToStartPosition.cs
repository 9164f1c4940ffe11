using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// Remembers where its object started and puts it back there, out of any hand and at rest.
    /// </summary>
    public class ReturnToStartPosition : MonoBehaviour
    {
        private Vector3 startPosition;
        private Quaternion startRotation;

        private void Awake()
        {
            startPosition = transform.position;
            startRotation = transform.rotation;
        }

        public void ReturnToStart()
        {
            BaseGrabbable grabbable = GetComponent<BaseGrabbable>();
            if (grabbable != null)
            {
                grabbable.ReleaseFromInteractor();
            }
            transform.position = startPosition;
            transform.rotation = startRotation;
            Rigidbody body = GetComponent<Rigidbody>();
            if (body != null)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }
        }
    }
}
