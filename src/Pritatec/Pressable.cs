using UnityEngine;

namespace Pritatec
{
    /// <summary>
    /// A push button that can stay down in a locked state until it is released.
    /// </summary>
    public class Pressable : MonoBehaviour
    {
        [Tooltip("Is the button held down in its locked state?")]
        [SerializeField] private bool isLocked;

        public void ReleaseFromLockedState()
        {
            isLocked = false;
        }
    }
}
