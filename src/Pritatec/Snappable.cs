namespace Pritatec
{
    /// <summary>
    /// A Grabbable that can be snapped to a SnapField.
    /// </summary>
    public class Snappable : Grabbable
    {
        /// <summary>
        /// The SnapField this object is snapped to, if any.
        /// </summary>
        public SnapField CurrentSnapField { get; internal set; }
    }
}
