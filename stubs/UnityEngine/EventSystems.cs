// Stand-in for the Unity engine's event system (outside code). Nothing is raycast: the host
// delivers pointer events by calling the handlers with a PointerEventData it makes.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>The UI input dispatcher; the host plays its part, so it only names the current one.</summary>
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }

        /// <summary>Nothing is drawn, so no UI element is under the pointer: the list is left empty.</summary>
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults) => raycastResults.Clear();
    }

    /// <summary>A UI element found under the pointer.</summary>
    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }

        public float distance { get; set; }
    }

    /// <summary>One pointer event: which button it concerns and where the pointer is.</summary>
    public class PointerEventData
    {
        /// <summary>The pointer's buttons.</summary>
        public enum InputButton
        {
            Left,
            Right,
            Middle,
        }

        public PointerEventData(EventSystem eventSystem) { }

        public InputButton button { get; set; }

        /// <summary>The pointer's screen position in pixels.</summary>
        public Vector2 position { get; set; }
    }

    /// <summary>Told when the pointer enters the object.</summary>
    public interface IPointerEnterHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    /// <summary>Told when the pointer leaves the object.</summary>
    public interface IPointerExitHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    /// <summary>Told when a pointer button goes down on the object.</summary>
    public interface IPointerDownHandler
    {
        void OnPointerDown(PointerEventData eventData);
    }

    /// <summary>Told when a pointer button pressed on the object goes up.</summary>
    public interface IPointerUpHandler
    {
        void OnPointerUp(PointerEventData eventData);
    }

    /// <summary>Told while the pointer moves with a button pressed on the object.</summary>
    public interface IDragHandler
    {
        void OnDrag(PointerEventData eventData);
    }
}
