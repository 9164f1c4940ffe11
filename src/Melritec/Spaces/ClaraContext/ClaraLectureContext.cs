using System;
using System.Text;
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Serializable lecture data (title and description) used to provide
    /// human-readable context to Clara.
    /// </summary>
    [Serializable]
    public class ClaraLectureContext
    {
        public const int MaxTitleLength = 50;
        public const int MaxDescriptionLength = 1000;

        [SerializeField]
        [Tooltip("Name of this lecture (max 50 characters)")]
        private string title;

        [SerializeField]
        [TextArea(2, 4)]
        [Tooltip("What this lecture teaches (max 1000 characters)")]
        private string description;

        public string Title => title;

        public string Description => description;

        /// <summary>
        /// Clamps the title and description to their configured limits.
        /// </summary>
        public void OnValidate()
        {
            // Keep panel data compact enough to remain useful in Clara prompts.
            if (!string.IsNullOrEmpty(title) && title.Length > MaxTitleLength)
            {
                title = title.Substring(0, MaxTitleLength);
            }

            if (!string.IsNullOrEmpty(description) && description.Length > MaxDescriptionLength)
            {
                description = description.Substring(0, MaxDescriptionLength);
            }
        }

        /// <summary>
        /// Builds the lecture context description for Clara's system prompt.
        /// </summary>
        /// <param name="lectureIndex">0-based index of this lecture</param>
        /// <param name="totalLectures">Total number of lectures</param>
        /// <returns>Formatted context description</returns>
        public string BuildContextDescription(int lectureIndex, int totalLectures)
        {
            var sb = new StringBuilder();
            // The heading shows a 1-based position: index 0 of 3 reads "1 von 3".
            sb.AppendLine($"## Aktuelle Lektion: {title} ({lectureIndex + 1} von {totalLectures})");
            sb.AppendLine();
            // Description omitted when empty; the heading still identifies the
            // lecture.
            if (!string.IsNullOrEmpty(description))
            {
                sb.AppendLine(description);
            }
            // TrimEnd drops the trailing newline and the blank line left when there is no
            // description.
            return sb.ToString().TrimEnd();
        }
    }
}
