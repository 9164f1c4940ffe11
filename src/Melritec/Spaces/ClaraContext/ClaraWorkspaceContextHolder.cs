/*
 * Points a scene step tracker at one lecture of an assigned workspace context. Activate clamps the
 * stored index into the workspace's lecture range, finds a tracker through a cached one-time scan
 * of scene behaviours, passes the index to it and raises the success or failure event. The cache
 * and the searched flag persist across calls, so a failed scan is not repeated unless a previously
 * found tracker is destroyed.
 */
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Component that holds a ClaraWorkspaceContext and activates one of its lectures
    /// on the scene's step tracker.
    /// </summary>
    [AddComponentMenu("Clara/Workspace Context Holder")]
    public class ClaraWorkspaceContextHolder : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The workspace context for this scene")]
        private ClaraWorkspaceContext workspaceContext;

        [SerializeField]
        [Header("Active Lecture")]
        [Tooltip("Index of the lecture to activate (0-based)")]
        private int lectureIndex;

        [SerializeField]
        [Header("Events")]
        [Tooltip("Fired after the lecture is successfully activated")]
        private UnityEvent onLectureActivated;

        [SerializeField]
        [Tooltip("Fired if activation fails (no step tracker found)")]
        private UnityEvent onActivationFailed;

        private IClaraStepTracker cachedStepTracker;
        private bool stepTrackerSearched;

        public ClaraWorkspaceContext WorkspaceContext => workspaceContext;

        public int LectureIndex
        {
            get => lectureIndex;
            set => lectureIndex = value;
        }

        private void OnValidate()
        {
            // Editor-side clamp: negatives become 0, and with 3 lectures an index of 5 becomes 2;
            // with no lectures the upper bound is not applied.
            if (lectureIndex < 0)
            {
                lectureIndex = 0;
            }

            if (workspaceContext != null && workspaceContext.HasLectures && lectureIndex >= workspaceContext.LectureCount)
            {
                lectureIndex = workspaceContext.LectureCount - 1;
            }
        }

        public void Activate()
        {
            if (workspaceContext != null && workspaceContext.HasLectures)
            {
                // Repeats the clamp at runtime because LectureIndex can be set from code; without
                // lectures the raw index is passed on unchanged.
                if (lectureIndex < 0 || lectureIndex >= workspaceContext.LectureCount)
                {
                    Debug.LogWarning($"[ClaraWorkspaceContextHolder] Lecture index {lectureIndex} is out of range " +
                        $"(0-{workspaceContext.LectureCount - 1}). Clamping.", this);
                    lectureIndex = Mathf.Clamp(lectureIndex, 0, workspaceContext.LectureCount - 1);
                }
            }

            var stepTracker = FindStepTracker();
            if (stepTracker != null)
            {
                stepTracker.SetActiveLecture(lectureIndex);
                onLectureActivated?.Invoke();
            }
            else
            {
                Debug.LogWarning("[ClaraWorkspaceContextHolder] No IClaraStepTracker found in scene. " +
                    "This is normal for SDK usage - the StepTracker is provided by the main application.", this);
                onActivationFailed?.Invoke();
            }
        }

        public void ActivateLecture(int index)
        {
            // The index is stored first, so a later Activate reuses it.
            lectureIndex = index;
            Activate();
        }

        private IClaraStepTracker FindStepTracker()
        {
            if (cachedStepTracker != null)
            {
                // Unity's overloaded == reports a destroyed object as null while the plain object
                // reference is still non-null; that case drops the cache and permits a fresh scan.
                var mb = cachedStepTracker as MonoBehaviour;
                if ((object)mb != null && mb == null)
                {
                    cachedStepTracker = null;
                    stepTrackerSearched = false;
                }
                else
                {
                    return cachedStepTracker;
                }
            }

            // Once a scan has found nothing, later calls return null without scanning again.
            if (stepTrackerSearched)
            {
                return null;
            }
            stepTrackerSearched = true;

            // FindObjectsOfType returns only active objects; the first one implementing the
            // interface is cached and used.
            foreach (var behaviour in FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour is IClaraStepTracker tracker)
                {
                    cachedStepTracker = tracker;
                    return tracker;
                }
            }

            return null;
        }
    }
}
