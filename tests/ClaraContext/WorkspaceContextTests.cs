/*
 * Tests the markdown that ClaraWorkspaceContext and ClaraLectureContext build for context, and how
 * ClaraWorkspaceContextHolder handles an out-of-range lecture index. Workspace and lecture objects
 * are created directly, with their private fields set by name through With.
 */
using System.Collections.Generic;
using Melritec.Spaces.ClaraContext;
using UnityEngine;
using UnityEngine.Events;
using Xunit;

namespace Spaces.Tests.ClaraContext
{
    public class WorkspaceContextTests : SceneTest
    {
        private static ClaraLectureContext Lecture(string title, string description) =>
            With(new ClaraLectureContext(), ("title", title), ("description", description));

        private static ClaraWorkspaceContext Workspace(params ClaraLectureContext[] lectures) =>
            With(ScriptableObject.CreateInstance<ClaraWorkspaceContext>(), ("workspaceName", "Lab"),
                ("workspaceDescription", "A chemistry lab."), ("lectures", new List<ClaraLectureContext>(lectures)));

        [Fact]
        public void DescriptionsAndCourseProgress()
        {
            // Only the first lecture has a description; a null description drops both the body
            // text and the blank line before it.
            var workspace = Workspace(Lecture("Safety", "Goggles on."), Lecture("Titration", null), Lecture("Cleanup", null));

            Assert.Equal("## Workspace: Lab\n\nA chemistry lab.", workspace.BuildWorkspaceContextDescription().Replace("\r", ""));
            // BuildContextDescription takes a zero-based index and a total and shows the index
            // one-based: index 0 of 3 becomes "1 von 3".
            Assert.Equal("## Aktuelle Lektion: Safety (1 von 3)\n\nGoggles on.", workspace.GetLecture(0).BuildContextDescription(0, 3).Replace("\r", ""));
            Assert.Equal("## Aktuelle Lektion: Titration (2 von 3)", workspace.GetLecture(1).BuildContextDescription(1, 3));
            // Current index 1 with completed {0, 1}: lecture 1 gets "[x]", lecture 2 gets "->"
            // even though it is also in the completed set, and lecture 3 gets "[ ]". The current
            // marker takes precedence over the completed one.
            Assert.Equal("## Kursfortschritt\n\n[x] Lektion 1: Safety\n-> Lektion 2: Titration\n[ ] Lektion 3: Cleanup",
                workspace.BuildCourseProgressDescription(1, new HashSet<int> { 0, 1 }).Replace("\r", ""));
            // A negative current index with no completed set switches to a plain list under a
            // different heading; a workspace with no lectures yields an empty string.
            Assert.StartsWith("## Verfuegbare Lektionen", workspace.BuildCourseProgressDescription(-1, null));
            Assert.Equal(string.Empty, Workspace().BuildCourseProgressDescription(0, null));
            // An index past the end returns null instead of throwing.
            Assert.Null(workspace.GetLecture(3));
        }

        [Fact]
        public void ActivateWithoutAStepTrackerClampsTheIndexAndFails()
        {
            var outcome = new List<string>();
            var activated = new UnityEvent();
            activated.AddListener(() => outcome.Add("activated"));
            var failed = new UnityEvent();
            failed.AddListener(() => outcome.Add("failed"));
            var holder = Spawn<ClaraWorkspaceContextHolder>("Workspace", null, ("workspaceContext", Workspace(Lecture("Safety", null), Lecture("Titration", null))),
                ("onLectureActivated", activated), ("onActivationFailed", failed));

            // Index 5 on two lectures clamps to 1, the last valid index. With no step tracker
            // present, activation then fails, so only onActivationFailed fires and the warning
            // names the valid range 0-1.
            holder.ActivateLecture(5);

            Assert.Equal(1, holder.LectureIndex);
            Assert.Equal(new[] { "failed" }, outcome);
            Assert.Contains(Warnings, w => w.StartsWith("[ClaraWorkspaceContextHolder] Lecture index 5 is out of range (0-1)."));
        }
    }
}
