using UnityEngine.EventSystems;

namespace Pritatec
{
    /// <summary>
    /// Pointer event data of a controller's far ray.
    /// </summary>
    public class SWX_VRPointerEventData : PointerEventData
    {
        public SWX_VRPointerEventData(EventSystem eventSystem, SWX_Controller controller) : base(eventSystem)
        {
            Controller = controller;
        }

        public SWX_Controller Controller { get; }
    }
}
