using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Suppress means no Clara plays the clip.
    /// </summary>
    public enum SpeechClipTarget
    {
        PersonalClara,
        StationaryClara,
        Suppress,
    }

    /// <summary>
    /// Decides which Clara should play a speech clip emitted at a world position.
    /// </summary>
    public interface ISpeechClipRouter
    {
        /// <summary>
        /// Routes by the world position where the clip was emitted.
        /// </summary>
        SpeechClipTarget GetSpeechClipTarget(Vector3 fsmPosition);
    }
}
