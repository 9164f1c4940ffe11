/*
 * Keeps a list of context providers and assembles Clara's runtime context text from them and from
 * scene lookups made on each call. Providers join through RegisterContextProvider, and Awake also
 * takes in those already enabled; only active and enabled ones count when text is built. The full
 * context, its separate parts and the layer-selected variant all use the same section builders.
 * Each builder returns null for a missing source, and Join drops null or empty sections and puts a
 * blank line between the rest. GetContextSlices gives the object and lecture data as parallel
 * arrays instead of text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Melritec.Spaces.Clara;
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Builds Clara's runtime context from what the scene holds: the world (the workspace and the
    /// registered context providers), the situation (course progress, the active lecture and the
    /// current step) and the local function tools (Clara's functions and the active event
    /// triggers).
    /// </summary>
    [AddComponentMenu("Clara/Context Aggregator")]
    public class ClaraContextAggregator : MonoBehaviour, IClaraContextAggregator
    {
        /// <summary>
        /// Holds no duplicate and no null, in registration order. That order sets the order of the
        /// object list and of the slice arrays. Destroyed or disabled entries stay until
        /// unregistered and are filtered out on read.
        /// </summary>
        private readonly List<ClaraContextProvider> providers = new List<ClaraContextProvider>();

        /// <summary>
        /// The functions Clara may call, in the marker form she writes them.
        /// </summary>
        private static readonly string[] FunctionTools =
        {
            $"[[{ClaraFunctionNames.Point}:target=<ID>]]",
            $"[[{ClaraFunctionNames.StopPoint}:target=<ID>]]",
            $"[[{ClaraFunctionNames.TriggerEvent}:target=<ID>,value=<Wert>]]",
            $"[[{ClaraFunctionNames.Animate}:name=<Animation>]]",
            $"[[{ClaraFunctionNames.StopAnimation}]]",
            $"[[{ClaraFunctionNames.TakeScreenshot}]]",
            $"[[{ClaraFunctionNames.EnterSpace}:type=startRoom]]",
        };

        /// <summary>
        /// Providers enabled before this aggregator found none, or one of an earlier scene: both
        /// cached searches are cleared and the providers already enabled are taken in, so load
        /// order does not matter.
        /// </summary>
        private void Awake()
        {
            ClaraContextProvider.ClearCachedAggregator();
            ClaraGatewayClient.ClearCachedAggregator();
            foreach (ClaraContextProvider provider in FindObjectsOfType<ClaraContextProvider>().Where(p => p.isActiveAndEnabled))
            {
                RegisterContextProvider(provider);
            }
        }

        public void RegisterContextProvider(ClaraContextProvider provider)
        {
            if (provider != null && !providers.Contains(provider))
            {
                providers.Add(provider);
            }
        }

        public void UnregisterContextProvider(ClaraContextProvider provider)
        {
            // Removing a provider that is not in the list does nothing.
            providers.Remove(provider);
        }

        public string BuildRuntimeContext()
        {
            RuntimeContextParts parts = BuildRuntimeContextParts();
            // Sections come in this order: functions first, then world, then situation.
            return Join(parts.LocalFunctionTools, parts.World, parts.Situation);
        }

        public RuntimeContextParts BuildRuntimeContextParts()
        {
            // The function section always has its header, so LocalFunctionTools is never null.
            // World is null only when there is no workspace and no active provider.
            return new RuntimeContextParts
            {
                LocalFunctionTools = NullIfEmpty(BuildFunctionTools()),
                World = NullIfEmpty(Join(BuildWorkspace(), BuildObjects())),
                Situation = NullIfEmpty(BuildSituation()),
            };
        }

        /// <summary>
        /// The runtime context of the chosen layers only, as a scripted speech asks for it.
        /// </summary>
        public string BuildRuntimeContext(ClaraScriptedContextLayers layers)
        {
            // With no flag set every section is null and the result is an empty string. Session
            // selects the same situation text that the full context uses.
            return Join(
                layers.HasFlag(ClaraScriptedContextLayers.Functions) ? BuildFunctionTools() : null,
                layers.HasFlag(ClaraScriptedContextLayers.Workspace) ? BuildWorkspace() : null,
                layers.HasFlag(ClaraScriptedContextLayers.Objects) ? BuildObjects() : null,
                layers.HasFlag(ClaraScriptedContextLayers.Session) ? BuildSituation() : null);
        }

        /// <summary>
        /// The slices with a source in the scene: the objects and the lectures; the rest stay null.
        /// </summary>
        public ContextSlices GetContextSlices()
        {
            var slices = new ContextSlices();
            List<ClaraContextProvider> active = ActiveProviders();
            if (active.Count > 0)
            {
                slices.object_list = BuildObjects();
                // Index i of object_ids and of object_descriptions and line i of the object list
                // come from the same provider. A null description becomes an empty string, so the
                // arrays keep matching lengths.
                slices.object_ids = active.Select(p => p.TargetId).ToArray();
                slices.object_descriptions = active.Select(p => p.Description ?? string.Empty).ToArray();
            }

            ClaraWorkspaceContext workspace = FindWorkspace();
            if (workspace != null && workspace.HasLectures)
            {
                // Indices are the strings "0" to LectureCount-1. A null lecture keeps its place
                // with an empty title and description.
                slices.lecture_indices = Enumerable.Range(0, workspace.LectureCount).Select(i => i.ToString()).ToArray();
                slices.lecture_titles = workspace.Lectures.Select(l => l?.Title ?? string.Empty).ToArray();
                slices.lecture_descriptions = workspace.Lectures.Select(l => l?.Description ?? string.Empty).ToArray();
            }
            return slices;
        }

        private List<ClaraContextProvider> ActiveProviders()
        {
            // The null check also drops providers whose objects were destroyed, since Unity's
            // overloaded == reports those as null.
            return providers.Where(p => p != null && p.isActiveAndEnabled).ToList();
        }

        private static ClaraWorkspaceContext FindWorkspace()
        {
            ClaraWorkspaceContextHolder holder = FindObjectOfType<ClaraWorkspaceContextHolder>();
            return holder != null ? holder.WorkspaceContext : null;
        }

        private static string BuildWorkspace()
        {
            ClaraWorkspaceContext workspace = FindWorkspace();
            return workspace != null ? workspace.BuildWorkspaceContextDescription() : null;
        }

        private string BuildObjects()
        {
            List<ClaraContextProvider> active = ActiveProviders();
            if (active.Count == 0)
            {
                return null;
            }
            // With two providers whose descriptions are A and B, the result is "## Objekte\n\n-
            // A\n- B".
            var sb = new StringBuilder("## Objekte\n");
            foreach (ClaraContextProvider provider in active)
            {
                sb.Append("\n- ").Append(provider.BuildContextDescription());
            }
            return sb.ToString();
        }

        /// <summary>
        /// Course progress, the active lecture and the current step, as far as the scene has them.
        /// </summary>
        private static string BuildSituation()
        {
            ClaraWorkspaceContext workspace = FindWorkspace();
            IClaraStepTracker tracker = ClaraServiceLocator.FindByInterface<IClaraStepTracker>();
            // Without a tracker the lecture index is -1 and no step section is written.
            int activeLecture = tracker != null ? tracker.ActiveLectureIndex : -1;
            // Completed lectures come only from the concrete ClaraStepTracker; any other tracker
            // passes null.
            HashSet<int> completed = (tracker as ClaraStepTracker)?.CompletedLectures;

            string progress = workspace != null ? workspace.BuildCourseProgressDescription(activeLecture, completed) : null;
            ClaraLectureContext lecture = workspace != null ? workspace.GetLecture(activeLecture) : null;
            // lecture is non-null only when workspace is, so workspace is set whenever this reads
            // its LectureCount.
            string lectureText = lecture != null ? lecture.BuildContextDescription(activeLecture, workspace.LectureCount) : null;
            string step = tracker != null && !string.IsNullOrEmpty(tracker.CurrentStepDescription)
                ? "## Aktueller Schritt\n\n" + tracker.CurrentStepDescription
                : null;
            return Join(progress, lectureText, step);
        }

        private static string BuildFunctionTools()
        {
            var sb = new StringBuilder("## Funktionen\n");
            foreach (string tool in FunctionTools)
            {
                sb.Append('\n').Append(tool);
            }

            // Sorting by TargetId gives the same order on every build, however the triggers
            // registered. The events section appears only when at least one trigger is active.
            var triggers = ClaraEventTrigger.ActiveTriggers.Where(t => t != null).OrderBy(t => t.TargetId).ToList();
            if (triggers.Count > 0)
            {
                sb.Append("\n\n## Ereignisse\n");
                foreach (ClaraEventTrigger trigger in triggers)
                {
                    sb.Append("\n- ").Append(trigger.BuildContextDescription());
                }
            }
            return sb.ToString();
        }

        private static string Join(params string[] sections)
        {
            // For example, Join("A", null, "", "B") gives "A\n\nB".
            return string.Join("\n\n", sections.Where(s => !string.IsNullOrEmpty(s)));
        }

        private static string NullIfEmpty(string text)
        {
            // An empty join becomes null, so callers see a missing part as null rather than as
            // empty text.
            return string.IsNullOrEmpty(text) ? null : text;
        }
    }
}
