/*
 * Carries the inputs for one scripted speech request, plus a bit-flag set choosing which context
 * layers go with it.
 */
using System;
using UnityEngine;

namespace Melritec.Spaces.ClaraContext
{
    public class ClaraScriptedSpeechRequest
    {
        public string Instruction;
        public string DynamicData;
        public string NpcConversationsContext;
        public ClaraScriptedContextLayers Layers;
        public Vector3 SourcePosition;
        public bool IncludeDefaultSystemPrompt;
    }

    /// <summary>
    /// Each layer owns one bit, so layers combine with bitwise OR; None (zero) selects none.
    /// </summary>
    [Flags]
    public enum ClaraScriptedContextLayers
    {
        None = 0,
        Session = 1 << 0,
        Workspace = 1 << 1,
        Functions = 1 << 2,
        Objects = 1 << 3,
        OwnHistory = 1 << 4,
    }
}
