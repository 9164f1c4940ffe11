using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Where the user is in the workspace's course: the active lecture (-1 before any), the
    /// completed lectures and the current step.
    /// </summary>
    [AddComponentMenu("Clara/Step Tracker")]
    public class ClaraStepTracker : MonoBehaviour, IClaraStepTracker
    {
        private readonly HashSet<int> completedLectures = new HashSet<int>();

        public int ActiveLectureIndex { get; private set; } = -1;

        public string CurrentStepDescription { get; private set; }

        /// <summary>
        /// A copy, so callers cannot change the tracked set.
        /// </summary>
        public HashSet<int> CompletedLectures => new HashSet<int>(completedLectures);

        public void SetCurrentStep(string stepDescription, string stateName)
        {
            CurrentStepDescription = stepDescription;
        }

        public void CompleteCurrentStep()
        {
            CurrentStepDescription = null;
        }

        /// <summary>
        /// A new lecture starts without a current step.
        /// </summary>
        public void SetActiveLecture(int lectureIndex)
        {
            ActiveLectureIndex = lectureIndex;
            CurrentStepDescription = null;
        }

        public void CompleteLecture(int lectureIndex)
        {
            completedLectures.Add(lectureIndex);
        }
    }
}
