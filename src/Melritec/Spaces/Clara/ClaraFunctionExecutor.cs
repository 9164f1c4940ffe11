/*
 * Carries out the function calls in Clara's replies by dispatching on the lowercased function
 * name. A call fires an event trigger, marks or unmarks a context provider's highlight, sets
 * animator triggers on her avatar, goes to the start room, or saves a screenshot. Unknown names
 * and unresolved targets are logged as warnings and otherwise skipped. Two pieces of state, the
 * highlights it marked and whether an animation was started, let StopAll undo what is still
 * running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melritec.Spaces.ClaraContext;
using Pritatec;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Runs the function calls in Clara's replies in the scene: events, pointing, her avatar's
    /// animations and screenshots.
    /// </summary>
    public class ClaraFunctionExecutor : MonoBehaviour, IClaraFunctionExecutor
    {
        [Header("Avatar")]
        [SerializeField] private Animator avatarAnimator;
        /// <summary>
        /// The animator trigger set to end an animation.
        /// </summary>
        [SerializeField] private string stopAnimationTrigger = "Idle";

        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        /// <summary>
        /// Set by Animate and cleared by StopAnimation; only StopAll reads it.
        /// </summary>
        private bool isAnimating;
        /// <summary>
        /// The highlights marked by Point and not yet unmarked, each held once.
        /// </summary>
        private readonly List<HighlightController> marked = new List<HighlightController>();

        public void ExecuteAll(IEnumerable<ClaraFunctionCall> functions)
        {
            // ToList copies the calls first, so running them cannot disturb the enumeration of the
            // source.
            foreach (ClaraFunctionCall function in functions.ToList())
            {
                Execute(function);
            }
        }

        public void Execute(ClaraFunctionCall function)
        {
            Log($"Executing {function}");
            // A null name gives a null switch value and falls to the default warning. Matching
            // relies on the ClaraFunctionNames constants being in lowercase.
            switch (function.FunctionName?.ToLowerInvariant())
            {
                case ClaraFunctionNames.TriggerEvent:
                    TriggerEvent(function);
                    break;
                case ClaraFunctionNames.Point:
                    Point(function.GetParameter("target"));
                    break;
                case ClaraFunctionNames.StopPoint:
                // Both names run the same stop.
                case ClaraFunctionNames.StopPointAlias:
                    StopPoint(function.GetParameter("target"));
                    break;
                case ClaraFunctionNames.Animate:
                    Animate(function.GetParameter("name"));
                    break;
                case ClaraFunctionNames.StopAnimation:
                    StopAnimation();
                    break;
                case ClaraFunctionNames.EnterSpace:
                    EnterSpace(function.GetParameter("type"));
                    break;
                case ClaraFunctionNames.TakeScreenshot:
                    TakeScreenshot();
                    break;
                default:
                    Debug.LogWarning($"[ClaraFunctionExecutor] Unknown function '{function.FunctionName}'.");
                    break;
            }
        }

        /// <summary>
        /// Ends what is still running.
        /// </summary>
        public void StopAll()
        {
            // Where skips highlights destroyed since they were marked.
            foreach (HighlightController highlight in marked.Where(h => h != null))
            {
                highlight.UnmarkObject();
            }
            marked.Clear();
            // The stop trigger is set only if an animation was started since the last stop.
            if (isAnimating)
            {
                StopAnimation();
            }
        }

        /// <summary>
        /// Fires the event trigger the call names, matched as the streaming handler matches it.
        /// </summary>
        private static void TriggerEvent(ClaraFunctionCall function)
        {
            string target = function.GetParameter("target");
            ClaraEventTrigger trigger = ClaraStreamingMessageHandler.ResolveTrigger(target);
            if (trigger == null)
            {
                Debug.LogWarning($"[ClaraFunctionExecutor] No active event trigger matches '{target}'.");
                return;
            }
            trigger.Trigger(function.GetParameter("value"));
        }

        /// <summary>
        /// Marks the object of the context provider the call names, where it has a highlight.
        /// </summary>
        private void Point(string target)
        {
            HighlightController highlight = FindHighlight(target);
            if (highlight == null)
            {
                return;
            }
            highlight.MarkObject();
            // Pointing again re-marks the object but keeps a single list entry.
            if (!marked.Contains(highlight))
            {
                marked.Add(highlight);
            }
        }

        private void StopPoint(string target)
        {
            HighlightController highlight = FindHighlight(target);
            if (highlight == null)
            {
                return;
            }
            highlight.UnmarkObject();
            marked.Remove(highlight);
        }

        private static HighlightController FindHighlight(string target)
        {
            // TargetId is matched exactly and case-sensitively. When several active providers
            // share an ID, the first one found is used.
            ClaraContextProvider provider = FindObjectsOfType<ClaraContextProvider>().FirstOrDefault(p => p.TargetId == target);
            if (provider == null)
            {
                Debug.LogWarning($"[ClaraFunctionExecutor] No context provider has the ID '{target}'.");
                return null;
            }
            // GetComponentInParent searches the provider's own object and then its ancestors. If
            // none is found, Point and StopPoint return without a warning.
            return provider.GetComponentInParent<HighlightController>();
        }

        private void Animate(string animation)
        {
            // Without an animator, or with no name, nothing happens and isAnimating stays false.
            if (avatarAnimator == null || string.IsNullOrEmpty(animation))
            {
                return;
            }
            // The animation name is used directly as the animator's trigger parameter.
            avatarAnimator.SetTrigger(animation);
            isAnimating = true;
        }

        private void StopAnimation()
        {
            if (avatarAnimator == null)
            {
                return;
            }
            avatarAnimator.SetTrigger(stopAnimationTrigger);
            isAnimating = false;
        }

        /// <summary>
        /// Goes to the start room once the app's room controller is there.
        /// </summary>
        private static void EnterSpace(string type)
        {
            // The type is trimmed and compared without regard to case, so " StartRoom " matches;
            // null does not.
            if (!string.Equals(type?.Trim(), "startRoom", StringComparison.OrdinalIgnoreCase))
            {
                Debug.LogWarning($"[ClaraFunctionExecutor] Unknown space type '{type}'.");
                return;
            }
            // Passing true also finds a room controller on an inactive object.
            RoomController rooms = FindObjectOfType<RoomController>(true);
            if (rooms == null)
            {
                Debug.LogWarning("[ClaraFunctionExecutor] No RoomController to go to the start room.");
                return;
            }
            rooms.GotoStartroom(false);
        }

        /// <summary>
        /// Saves a screenshot under the app's data folder.
        /// </summary>
        private static void TakeScreenshot()
        {
            string folder = Path.Combine(Application.persistentDataPath, "Screenshots");
            Directory.CreateDirectory(folder);
            // The timestamp runs to milliseconds, so two shots in the same second still get
            // different files.
            string file = Path.Combine(folder, $"clara_{DateTime.Now:yyyyMMdd_HHmmss_fff}.png");
            // The capture is written later in the frame, so the file may not exist yet when the
            // next line logs its path.
            ScreenCapture.CaptureScreenshot(file);
            Debug.Log($"[ClaraFunctionExecutor] Screenshot saved: {file}");
        }

        private void Log(string message)
        {
            // Only this trace depends on debugMode; the warnings above are always logged.
            if (debugMode)
            {
                Debug.Log($"[ClaraFunctionExecutor] {message}");
            }
        }
    }
}
