// Stand-in for the Unity engine's event system (outside code). Nothing is raycast: the host
// delivers pointer events by calling the handlers with a PointerEventData it makes.
namespace UnityEngine.EventSystems
{
    /// <summary>The UI input dispatcher; the host plays its part, so it only names the current one.</summary>
    public class EventSystem : Behaviour
    {
        public static EventSystem current { get; set; }
    }

    /// <summary>One pointer event: which button it concerns.</summary>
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
}
