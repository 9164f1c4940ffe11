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
        public int ActiveLectureIndex { get; private set; } = -1;

        public string CurrentStepDescription { get; private set; }

        public HashSet<int> CompletedLectures { get; } = new HashSet<int>();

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
            CompletedLectures.Add(lectureIndex);
        }
    }
}
