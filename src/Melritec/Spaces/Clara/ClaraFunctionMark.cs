using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// A function call scheduled at a point in time.
    /// </summary>
    [Serializable]
    public struct ClaraFunctionMark
    {
        /// <summary>
        /// The point in time at which the call should run, in seconds.
        /// </summary>
        public float TimeSeconds;
        public string FunctionCall;
    }
}
