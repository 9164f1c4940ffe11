// Stand-in for the Unity engine's UI (outside code). A screen is a device: nothing is drawn; the
// components hold the values the scripts set, and the host presses a button by invoking its onClick.
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>Fades a UI subtree and lets it take clicks or not: plain values, nothing is drawn.</summary>
    public class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;

        public bool blocksRaycasts { get; set; } = true;

        public bool interactable { get; set; } = true;
    }

    /// <summary>A transform laid out in a UI rectangle; only its size and offsets are kept.</summary>
    public class RectTransform : Transform
    {
        public Vector2 offsetMax { get; set; }

        public Vector2 sizeDelta { get; set; }

        /// <summary>The rectangle of sizeDelta's width and height, centred on the pivot.</summary>
        public Rect rect => new Rect(-sizeDelta.x * 0.5f, -sizeDelta.y * 0.5f, sizeDelta.x, sizeDelta.y);
    }

    /// <summary>Where a canvas is drawn.</summary>
    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    /// <summary>The root of a UI subtree; nothing is drawn or laid out.</summary>
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;

        /// <summary>Nothing is laid out, so there is nothing to bring up to date.</summary>
        public static void ForceUpdateCanvases() { }
    }
}

namespace UnityEngine.UI
{
    /// <summary>A UI control the user can operate while it is interactable.</summary>
    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    /// <summary>A button; the host clicks it by invoking onClick.</summary>
    public class Button : Selectable
    {
        /// <summary>The event raised when the button is clicked.</summary>
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    /// <summary>An on/off switch.</summary>
    public class Toggle : Selectable
    {
        public bool isOn { get; set; }
    }

    /// <summary>A UI picture: a sprite with a tint.</summary>
    public class Image : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public Sprite sprite { get; set; }

        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    /// <summary>A scrolled view; only its scroll position is kept (0 is the bottom).</summary>
    public class ScrollRect : Behaviour
    {
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
}
