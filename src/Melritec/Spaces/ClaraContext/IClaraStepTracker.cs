/*
 * Contract for tracking the current step and lecture; ClaraWorkspaceContextHolder passes it
 * lecture indices taken from the workspace's lecture list.
 */
namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Interface for step tracker component.
    /// </summary>
    public interface IClaraStepTracker
    {
        void SetCurrentStep(string stepDescription, string stateName);
        void CompleteCurrentStep();
        void SetActiveLecture(int lectureIndex);
        void CompleteLecture(int lectureIndex);
        int ActiveLectureIndex { get; }
        string CurrentStepDescription { get; }
    }
}
