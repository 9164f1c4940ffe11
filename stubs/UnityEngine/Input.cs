// Stand-in for the Unity engine (outside code): input. A device: the host sets each control's
// value through EngineHost.SetInput; the scripts read them during the frames it steps.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>The keys the scripts ask for.</summary>
    public enum KeyCode
    {
        None,
        Tab,
        Escape,
    }

    /// <summary>
    /// The mouse (and, through UnityEngine.XR, the controllers) as values the host sets. A control
    /// is pressed above 0.5; it went down (or up) in the first frame it is seen pressed (or
    /// released) after a frame it was not.
    /// </summary>
    public static class Input
    {
        private static readonly Dictionary<string, float> current = new();
        private static readonly Dictionary<string, float> previous = new();

        /// <summary>The mouse's screen position in pixels from the lower left ("mouse x", "mouse y").</summary>
        public static Vector3 mousePosition => new Vector3(GetValue("mouse x"), GetValue("mouse y"), 0f);

        /// <summary>Whether the mouse button (0 left, 1 right, 2 middle) is held.</summary>
        public static bool GetMouseButton(int button) => IsPressed(current, MouseButton(button));

        /// <summary>Whether the mouse button went up this frame.</summary>
        public static bool GetMouseButtonUp(int button) =>
            !IsPressed(current, MouseButton(button)) && IsPressed(previous, MouseButton(button));

        /// <summary>Whether the key ("key Tab", "key Escape", ...) went down this frame.</summary>
        public static bool GetKeyDown(KeyCode key) =>
            IsPressed(current, "key " + key) && !IsPressed(previous, "key " + key);

        /// <summary>The control's current value, 0 when never set.</summary>
        internal static float GetValue(string control) => current.TryGetValue(control, out var value) ? value : 0f;

        internal static void SetValue(string control, float value) => current[control] = value;

        /// <summary>At the end of a frame: this frame's values become the previous frame's.</summary>
        internal static void EndFrame()
        {
            previous.Clear();
            foreach (var pair in current)
            {
                previous[pair.Key] = pair.Value;
            }
        }

        /// <summary>Every control back to 0, as when the scene is unloaded.</summary>
        internal static void Clear()
        {
            current.Clear();
            previous.Clear();
        }

        private static string MouseButton(int button) => "mouse " + button;

        private static bool IsPressed(Dictionary<string, float> values, string control) =>
            values.TryGetValue(control, out var value) && value > 0.5f;
    }
}
