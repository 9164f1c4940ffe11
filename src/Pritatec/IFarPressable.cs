namespace Pritatec
{
    /// <summary>
    /// A button a controller can press from afar with its ray.
    /// </summary>
    public interface IFarPressable
    {
        bool AllowFarInteraction { get; }
        void OnFarHoverEnter();
        void OnFarHoverExit(SWX_Controller controller);
        void OnFarAnalogPress(float pressure, SWX_Controller controller);
        void OnFarRelease(SWX_Controller controller);
    }
}
