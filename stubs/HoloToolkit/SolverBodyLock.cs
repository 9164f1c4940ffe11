// Stand-in for the HoloToolkit library (outside code): a solver that keeps its object in front of
// the user's body. Nothing tracks a body here, so it only holds its offset.
using UnityEngine;

namespace HoloToolkit.Unity
{
    public class SolverBodyLock : MonoBehaviour
    {
        public Vector3 offset;
    }
}
