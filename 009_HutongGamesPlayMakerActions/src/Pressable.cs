using UnityEngine;
using UnityEngine.Events;

namespace Pritatec
{
    /// <summary>
    /// A push button that can stay down in a locked state until it is released.
    /// </summary>
    public class Pressable : MonoBehaviour
    {
        [Tooltip("Is the button held down in its locked state?")]
        [SerializeField] private bool isLocked;

        [Tooltip("Event for when the button is released from its locked state.")]
        public UnityEvent onReleasedFromLockedState = new UnityEvent();

        public bool IsLocked => isLocked;

        public void ReleaseFromLockedState()
        {
            if (!isLocked)
            {
                return;
            }
            isLocked = false;
            onReleasedFromLockedState.Invoke();
        }
    }
}
