namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Origin of the current Clara assistant request.
    /// </summary>
    public enum ClaraRequestOrigin
    {
        /// <summary>Personal Clara instance.</summary>
        Personal,

        /// <summary>Stationary Clara instance.</summary>
        Stationary,
    }
}
