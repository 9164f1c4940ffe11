using System;
using UnityEngine;
using UnityEngine.Events;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>Language an NPC's voice speaks. Determines the voice_language sent to the gateway.</summary>
    public enum NPCVoiceLanguage
    {
        German,
        English
    }

    /// <summary>
    /// Which workspace context layers flow into this NPC's per-request workspace prompt.
    /// Bitmask so each NPC can tune independently. Payload-heavy layers (<see cref="Objects"/>,
    /// <see cref="EventStream"/>) are excluded by default to keep shared-gateway requests small.
    /// </summary>
    [Flags]
    public enum NPCContextLayers
    {
        /// <summary>
        /// Combine layers with bitwise OR. None (0) selects no layers.
        /// </summary>
        None        = 0,
        Session     = 1 << 0,
        Workspace   = 1 << 1,
        Step        = 1 << 2,
        Focus       = 1 << 3,
        Functions   = 1 << 4,
        Objects     = 1 << 5, // heavier — full object text payload
        EventStream = 1 << 6, // heavier — live telemetry summary
    }

    /// <summary>
    /// Defines an NPC's identity — name, persona, voice, and Clara personality toggles.
    /// Attach to a prefab; the Spaces app instantiates it once per workspace and the NPC
    /// drives its own backend session through that workspace's Clara instance.
    /// </summary>
    [AddComponentMenu("Clara/Spaces NPC")]
    public class SpacesNPC : MonoBehaviour, IClaraConversationSource, IClaraScriptedSpeechTarget, IClaraManualSpeechTarget
    {
        [SerializeField]
        [Tooltip("Display name for this NPC (e.g. 'Professor Schmidt'). Max 50 characters.")]
        private string npcName = "NPC";

        [SerializeField]
        [Tooltip("Full system prompt for this NPC. Replaces Clara's prompt entirely. Max 5000 characters.")]
        [TextArea(5, 15)]
        private string personaDescription = "";

        [SerializeField]
        [Tooltip("Language the voice speaks. Sent to the gateway together with the voice preset.")]
        private NPCVoiceLanguage voiceLanguage = NPCVoiceLanguage.German;

        [SerializeField]
        [Tooltip("Voice preset name sent to gateway (e.g. 'Aoede'). The gateway maps this to the actual voice.")]
        private string voicePreset = "Aoede";

        [SerializeField]
        [Tooltip("Transform where the input button / world UI will be placed. If not set, defaults to 2m above the NPC.")]
        private Transform worldUIAnchor;

        [SerializeField]
        [Tooltip("Bottom-center point where text bubbles spawn (newest bubble's bottom edge sits here, older bubbles stack upward). " +
            "If not set, defaults to ~0.55m above WorldUIAnchor, or ~2.6m above the NPC if neither is set.")]
        private Transform bubbleAnchor;

        [SerializeField]
        [Tooltip("Whether the microphone / input world UI is shown. Toggle at runtime via SetMicrophoneUIVisible.")]
        private bool showMicrophoneUI = true;

        [SerializeField]
        [Tooltip("AudioSource used for NPC TTS playback. Positioned on the NPC for 3D spatial audio.")]
        private AudioSource audioSource;

        /// <summary>
        /// There is no initializer, so the default is None and no context layers are included until
        /// this is set.
        /// </summary>
        [SerializeField]
        [Tooltip("Which workspace context layers to include in this NPC's runtime context.")]
        private NPCContextLayers contextLayers;

        [SerializeField]
        [Tooltip("Fired when the NPC starts talking (TTS audio begins playing).")]
        private UnityEvent onTalkingStarted = new UnityEvent();

        [SerializeField]
        [Tooltip("Fired when the NPC stops talking (TTS audio finished or was interrupted).")]
        private UnityEvent onTalkingStopped = new UnityEvent();

        [SerializeField]
        [Tooltip("Fired after RestartConversation() clears this NPC's history. Use to reset " +
            "world UI bubbles or clear chat displays bound to this NPC.")]
        private UnityEvent onConversationRestarted = new UnityEvent();

        // Public accessors kept as PascalCase vars for external code that depends on them
        public string NpcName            { get => npcName; }
        public string PersonaDescription { get => personaDescription; }
        public string VoicePreset        { get => voicePreset; }
        public NPCVoiceLanguage VoiceLanguage
        {
            get => voiceLanguage;
        }
        public string VoiceLanguageCode
        {
            // Every value other than English maps to "de". A new language member would silently
            // report German unless this is extended.
            get => voiceLanguage == NPCVoiceLanguage.English ? "en" : "de";
        }
        public Transform WorldUIAnchor   { get => worldUIAnchor; }
        public bool ShowMicrophoneUI     { get => showMicrophoneUI; }
        public Transform BubbleAnchor    { get => bubbleAnchor; }
        public AudioSource AudioSource   { get => audioSource; }
        public NPCContextLayers ContextLayers => contextLayers;

        /// <summary>
        /// These limits are enforced by the setters and OnValidate. Text past the limit is cut off
        /// without a warning.
        /// </summary>
        private const int MaxNameLength = 100;
        private const int MaxPersonaLength = 10000;

        // ── C# setter API ────────────────────────────────────────────────────────
        // Programmatic equivalent of Inspector edits. Setters write through with
        // validation.

        public void SetNpcName(string value)
        {
            // Null becomes an empty name. SourceId then falls back to the GameObject name.
            npcName = value ?? "";
            if (npcName.Length > MaxNameLength) npcName = npcName.Substring(0, MaxNameLength);
        }

        public void SetPersonaDescription(string value)
        {
            personaDescription = value ?? "";
            if (personaDescription.Length > MaxPersonaLength) personaDescription = personaDescription.Substring(0, MaxPersonaLength);
        }

        /// <summary>
        /// Null becomes empty. Unlike name and persona, no length limit is applied.
        /// </summary>
        public void SetVoicePreset(string value) => voicePreset = value ?? "";
        public void SetVoiceLanguage(NPCVoiceLanguage value) => voiceLanguage = value;
        public void SetVoiceLanguageCode(string languageCode)
        {
            // The comparison is exact and case-sensitive, so "EN" is rejected. On a rejected code
            // the current language stays unchanged.
            if (languageCode == "en")
                voiceLanguage = NPCVoiceLanguage.English;
            else if (languageCode == "de")
                voiceLanguage = NPCVoiceLanguage.German;
            else
                Debug.LogWarning($"[SpacesNPC] '{NpcName}': Unsupported voice language '{languageCode}'. Use 'de' or 'en'.");
        }

        /// <summary>Raised when this NPC begins talking (TTS audio starts playing).</summary>
        public UnityEvent OnTalkingStarted { get => onTalkingStarted; }
        /// <summary>Raised when this NPC stops talking (TTS audio ended or was interrupted).</summary>
        public UnityEvent OnTalkingStopped { get => onTalkingStopped; }
        /// <summary>
        /// Raised after <see cref="RestartConversation"/> clears this NPC's conversation
        /// history. Use to reset world UI bubbles or clear chat displays bound to this NPC.
        /// </summary>
        public UnityEvent OnConversationRestarted { get => onConversationRestarted; }

        /// <summary>
        /// Plain flags. Unlike IsSpeaking, changing them raises no event.
        /// </summary>
        public bool IsListening { get; set; }

        private bool isSpeaking;
        public bool IsSpeaking
        {
            get => isSpeaking;
            set
            {
                // This guard makes the events fire only on real transitions. Setting the same
                // value twice raises nothing.
                if (isSpeaking == value) return;
                isSpeaking = value;
                if (isSpeaking)
                    onTalkingStarted?.Invoke();
                else
                    onTalkingStopped?.Invoke();
            }
        }

        public bool IsResponding { get; set; }

        // ── IClaraConversationSource ──────────────────────────────────────────────
        // Exposes the NPC's conversation history and persona for reference by other sessions.

        /// <summary>Unique identifier for routing. Falls back to GameObject name if <see cref="NpcName"/> is empty.</summary>
        public string SourceId => string.IsNullOrEmpty(npcName) ? gameObject.name : npcName;

        /// <summary>Human-readable name shown in the "Claras to reference" picker.</summary>
        public string DisplayName => SourceId;

        /// <summary>Short persona preview for picker subtitles. Truncates.</summary>
        public string PersonaSummary
        {
            get
            {
                if (string.IsNullOrEmpty(personaDescription)) return string.Empty;
                // Cuts at 240 chars and appends an ellipsis. A 300-char persona becomes 240 chars
                // plus "…", 241 in all.
                return personaDescription.Length <= 240
                    ? personaDescription
                    : personaDescription.Substring(0, 240) + "…";
            }
        }

        /// <summary>True once this NPC has produced or received at least one utterance.</summary>
        public bool HasConversation => GetConversationHistory().Length > 0;

        /// <summary>
        /// Delegate the manager wires on Instantiate to snapshot this NPC's gateway-side
        /// conversation into the role/content shape the backend expects.
        /// </summary>
        [NonSerialized]
        public Func<ConversationHistoryMessage[]> ConversationHistoryProvider;

        public ConversationHistoryMessage[] GetConversationHistory()
        {
            // A missing provider, or one that returns null, yields an empty array, never null.
            return ConversationHistoryProvider?.Invoke() ?? Array.Empty<ConversationHistoryMessage>();
        }

        /// <summary>
        /// Delegate the manager wires on Instantiate. Forwards a synthetic scripted speech
        /// request into this NPC's gateway session.
        /// </summary>
        [NonSerialized]
        public Action<ClaraScriptedSpeechRequest> DeliverScriptedSpeechHandler;

        public void DeliverScriptedSpeech(ClaraScriptedSpeechRequest request)
        {
            // With no handler the request is dropped after a warning, and the caller gets no
            // callback.
            if (DeliverScriptedSpeechHandler == null)
            {
                Debug.LogWarning($"[SpacesNPC] '{NpcName}': DeliverScriptedSpeech called but no handler is wired. Is SpacesNPCManager active in the scene?");
                return;
            }
            DeliverScriptedSpeechHandler(request);
        }

        /// <summary>
        /// Wired on Instantiate to let the NPC reset its gateway session and, optionally,
        /// its visible chat/transcript output.
        /// </summary>
        [NonSerialized]
        public Action RestartConversationHandler;

        /// <summary>
        /// Invokes the wired restart handler to clear this NPC's gateway-side conversation
        /// history, then raises <see cref="OnConversationRestarted"/>.
        /// </summary>
        public void RestartConversation()
        {
            if (RestartConversationHandler == null)
            {
                Debug.LogWarning($"[SpacesNPC] '{NpcName}': RestartConversation called but no handler is wired. Is SpacesNPCManager active in the scene?");
                return;
            }
            // The event is raised only after the handler returns. If the handler throws, the event
            // does not fire.
            RestartConversationHandler();
            onConversationRestarted?.Invoke();
        }

        // ── IClaraManualSpeechTarget ──────────────────────────────────────────────

        /// <summary>
        /// Speaks the given text through the NPC's manual speech path and appends it to history.
        /// </summary>
        /// <param name="text">Spoken utterance.</param>
        public void Say(string text)
        {
            // The one-argument form always appends to history.
            Say(text, true);
        }

        /// <summary>
        /// Speaks the given text through the NPC's manual speech path without an LLM call.
        /// </summary>
        /// <param name="text">Spoken utterance. Empty text is rejected with a warning.</param>
        /// <param name="appendToHistory">
        /// True appends both the synthetic USER framing and the ASSISTANT utterance
        /// to the NPC's local conversation history. False keeps the call transparent.
        /// </param>
        public void Say(string text, bool appendToHistory)
        {
            DeliverManualSpeech(new ClaraManualSpeechRequest
            {
                Text = text,
                AppendToHistory = appendToHistory,
            });
        }

        /// <summary>
        /// Delegate the manager wires on Instantiate. Forwards a synthetic manual speech
        /// request into this NPC's gateway session.
        /// </summary>
        [NonSerialized]
        public Action<ClaraManualSpeechRequest> ManualSpeechHandler;

        public void DeliverManualSpeech(ClaraManualSpeechRequest request)
        {
            // Whitespace-only text counts as empty. A null request only logs, because there is no
            // OnError to call.
            if (request == null || string.IsNullOrWhiteSpace(request.Text))
            {
                Debug.LogWarning($"[SpacesNPC] '{NpcName}': DeliverManualSpeech called with empty text.");
                request?.OnError?.Invoke("Text is empty");
                return;
            }
            // The caller's OnError is invoked here with a reason, so awaiting code is not left
            // hanging.
            if (ManualSpeechHandler == null)
            {
                Debug.LogWarning($"[SpacesNPC] '{NpcName}': DeliverManualSpeech called but no handler is wired. Is SpacesNPCManager active in the scene?");
                request.OnError?.Invoke("No manual speech handler wired");
                return;
            }
            ManualSpeechHandler(request);
        }

        /// <summary>
        /// Toggles the world-anchored microphone UI at runtime. Sets
        /// <see cref="ShowMicrophoneUI"/> and notifies any wired visibility handler.
        /// </summary>
        [NonSerialized]
        public Action<bool> MicrophoneUIVisibilityHandler;

        public void SetMicrophoneUIVisible(bool visible)
        {
            // The field is updated even when no visibility handler is wired, so ShowMicrophoneUI
            // always reflects the last call.
            showMicrophoneUI = visible;
            MicrophoneUIVisibilityHandler?.Invoke(visible);
        }

        private void OnValidate()
        {
            // This runs only in the editor. Null strings are left as null here, unlike the
            // setters, which turn null into an empty string.
            if (npcName != null && npcName.Length > MaxNameLength)
                npcName = npcName.Substring(0, MaxNameLength);
            if (personaDescription != null && personaDescription.Length > MaxPersonaLength)
                personaDescription = personaDescription.Substring(0, MaxPersonaLength);
        }

    }
}
