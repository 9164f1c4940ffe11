using System;
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Defines the possible trigger timing for events.
    /// </summary>
    public enum ClaraEventTriggerTiming
    {
        /// <summary>
        /// Names when an event fires relative to speech.
        /// </summary>
        SpeechPosition,
        Instant,
        EndOfSpeech
    }

    /// <summary>
    /// Defines the possible parameter types for events.
    /// </summary>
    public enum ClaraEventParameterType
    {
        /// <summary>
        /// None marks an event that takes no parameter.
        /// </summary>
        None,
        Int,
        Float,
        String,
        Bool
    }
}
