/*
 * Stores an editor-authored workspace name, description and ordered lecture list as an asset, and
 * renders them as Markdown-style text blocks. OnValidate truncates the strings to their limits and
 * forwards validation to each lecture. Each lecture's position in the list is the index used by
 * GetLecture and by the progress text, so reordering the list changes which lecture an index
 * refers to.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Workspace/scene context for Clara - defines the overall scene environment.
    /// </summary>
    [CreateAssetMenu(fileName = "ClaraWorkspaceContext", menuName = "Clara/Workspace Context", order = 0)]
    public class ClaraWorkspaceContext : ScriptableObject
    {
        public const int MaxNameLength = 50;
        public const int MaxDescriptionLength = 5000;

        [SerializeField]
        [Tooltip("Short name of the workspace (max 50 characters)")]
        private string workspaceName;

        [TextArea(3, 6)]
        [Tooltip("General description of the workspace (max 5000 characters)")]
        [SerializeField]
        private string workspaceDescription;

        [SerializeField]
        [Tooltip("Optional lecture definitions for multi-lecture workspaces")]
        private List<ClaraLectureContext> lectures = new List<ClaraLectureContext>();

        public string WorkspaceName => workspaceName;

        public string WorkspaceDescription => workspaceDescription;

        public IReadOnlyList<ClaraLectureContext> Lectures => lectures;

        public bool HasLectures => lectures != null && lectures.Count > 0;

        public int LectureCount => lectures?.Count ?? 0;

        private void OnValidate()
        {
            // Keeps the first 50 characters, so a 60-character name loses its last 10; null or
            // empty names are left alone.
            if (!string.IsNullOrEmpty(workspaceName) && workspaceName.Length > MaxNameLength)
            {
                workspaceName = workspaceName.Substring(0, MaxNameLength);
            }

            if (!string.IsNullOrEmpty(workspaceDescription) && workspaceDescription.Length > MaxDescriptionLength)
            {
                workspaceDescription = workspaceDescription.Substring(0, MaxDescriptionLength);
            }

            if (lectures != null)
            {
                // Null entries are skipped by the null-conditional call.
                foreach (var lecture in lectures)
                {
                    lecture?.OnValidate();
                }
            }
        }

        /// <summary>
        /// The heading is written even when the name is empty; TrimEnd drops the trailing newline
        /// so blocks can be joined without extra blank lines.
        /// </summary>
        public string BuildWorkspaceContextDescription()
        {
            var sb = new System.Text.StringBuilder();

            sb.AppendLine($"## Workspace: {workspaceName}");
            sb.AppendLine();

            if (!string.IsNullOrEmpty(workspaceDescription))
            {
                sb.AppendLine(workspaceDescription);
            }

            return sb.ToString().TrimEnd();
        }

        public ClaraLectureContext GetLecture(int index)
        {
            // Negative or too-large indices give null instead of throwing, so callers must check
            // the result.
            if (lectures == null || index < 0 || index >= lectures.Count)
            {
                return null;
            }
            return lectures[index];
        }

        public string BuildCourseProgressDescription(int activeLectureIndex, HashSet<int> completedLectures)
        {
            if (!HasLectures)
            {
                return string.Empty;
            }

            var sb = new System.Text.StringBuilder();
            // Progress counts as present when a lecture is active (index 0 or above) or any
            // lecture is completed; -1 with a null or empty set picks the second heading.
            var hasProgress = activeLectureIndex >= 0 || (completedLectures != null && completedLectures.Count > 0);
            sb.AppendLine(hasProgress ? "## Kursfortschritt" : "## Verfuegbare Lektionen");
            sb.AppendLine();

            for (int i = 0; i < lectures.Count; i++)
            {
                var lecture = lectures[i];
                if (lecture == null) continue;

                string marker;
                // The active marker wins over the completed one: with active 1 and completed {1},
                // lecture 1 shows "-> ". Labels are 1-based, so index 0 prints as Lektion 1, and
                // skipped null lectures still use up their number.
                if (i == activeLectureIndex)
                {
                    marker = "-> ";
                }
                else if (completedLectures != null && completedLectures.Contains(i))
                {
                    marker = "[x] ";
                }
                else
                {
                    marker = "[ ] ";
                }

                sb.AppendLine($"{marker}Lektion {i + 1}: {lecture.Title}");
            }

            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Only the name is checked; an empty description or lecture list still passes.
        /// </summary>
        public bool Validate()
        {
            if (string.IsNullOrEmpty(workspaceName))
            {
                Debug.LogError($"[ClaraWorkspaceContext] Workspace name is not configured on {name}");
                return false;
            }
            return true;
        }
    }
}
