using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Events;

namespace Melritec.Spaces.ClaraContext
{
    /// <summary>
    /// Attach to any GameObject that should make Clara speak (or run an evaluation
    /// flow) when <see cref="Trigger"/> is invoked. The instruction is delivered as
    /// a <see cref="ClaraScriptedSpeechRequest"/>, either to the Target NPC's
    /// IClaraScriptedSpeechTarget or to the scene's IClaraScriptedSpeechService.
    ///
    /// NPC Selection controls which NPC conversation transcripts are included:
    /// none, all in the scene, or only those listed by Source Id. Every selected
    /// NPC's conversation is surfaced even when empty.
    ///
    /// DynamicData is passed along with the request.
    /// </summary>
    [AddComponentMenu("Clara/Scripted Speech")]
    public class ClaraScriptedSpeech : MonoBehaviour
    {
        public enum NpcSelectionMode
        {
            None,
            AllInScene,
            BySourceId,
        }

        [SerializeField]
        [TextArea(4, 12)]
        [Tooltip("What Clara should say or do. For an evaluation, write the rubric here.")]
        private string instruction;

        [SerializeField]
        [Tooltip("Whether to include NPC conversation transcripts. Empty conversations are always surfaced — Clara decides what to make of them.")]
        private NpcSelectionMode npcSelection = NpcSelectionMode.None;

        [SerializeField]
        [Tooltip("When NPC Selection is By Source Id, the Source Id of each NPC to include.")]
        private string[] npcSourceIds;

        [SerializeField]
        [Tooltip("If on, Clara's default system prompt (her full persona) is used. Off by default: only your instruction and the runtime-context preamble guide the response. Ignored when Target NPC is set — the NPC always uses its own persona.")]
        private bool includeDefaultSystemPrompt;

        [SerializeField]
        [Tooltip("Optional. If set to a GameObject with a component implementing IClaraScriptedSpeechTarget (e.g. a SpacesNPC), the scripted speech is delivered through that target's own AI service / voice / history instead of Clara. Leave empty to route to Clara (default).")]
        private GameObject targetNpc;

        [NonSerialized]
        public string DynamicData;

        [SerializeField]
        [Tooltip("Which Clara context layers to include. Own History is off by default; the response is still written back so the user can ask follow-ups.")]
        private ClaraScriptedContextLayers layers =
            ClaraScriptedContextLayers.Session |
            ClaraScriptedContextLayers.Functions;

        [SerializeField] private UnityEvent onSpeechStarted;
        [SerializeField] private UnityEvent onSpeechCompleted;

        /// <summary>
        /// Client-side rate limit: a token bucket shared by all instances.
        /// One token is consumed per Trigger() call; tokens refill at one per
        /// TokenRefillSeconds up to BucketCapacity.
        /// </summary>
        public const int BucketCapacity = 3;
        public const float TokenRefillSeconds = 20f;
        /// <summary>
        /// The bucket starts full, so three triggers can fire at once and a fourth needs to wait 20
        /// seconds.
        /// </summary>
        private static float tokens = BucketCapacity;
        /// <summary>
        /// Starts at zero, so the first refill covers the time since startup, capped at
        /// BucketCapacity.
        /// </summary>
        private static float lastRefillTime;

        public UnityEvent OnSpeechStarted => onSpeechStarted ??= new UnityEvent();
        public UnityEvent OnSpeechCompleted => onSpeechCompleted ??= new UnityEvent();

        public string Instruction
        {
            get => instruction;
            set => instruction = value;
        }

        public bool IncludeDefaultSystemPrompt
        {
            get => includeDefaultSystemPrompt;
            set => includeDefaultSystemPrompt = value;
        }

        public GameObject TargetNpc
        {
            get => targetNpc;
            set => targetNpc = value;
        }

        private static bool TryConsumeToken()
        {
            var now = Time.time;
            // Refill is fractional: 10 seconds after emptying, tokens is 0.5 and the next call
            // still fails.
            tokens = Mathf.Min(BucketCapacity, tokens + (now - lastRefillTime) / TokenRefillSeconds);
            lastRefillTime = now;
            if (tokens < 1f) return false;
            tokens -= 1f;
            return true;
        }

        /// <summary>
        /// Routing is decided at call time: if TargetNpc is set and a component
        /// implementing IClaraScriptedSpeechTarget is found on that GameObject, the
        /// scripted speech is delivered through that target's own pipeline (its own
        /// AI service, voice, and history). Otherwise — the default — it goes
        /// through the discovered IClaraScriptedSpeechService (Clara).
        /// </summary>
        public void Trigger()
        {
            // A token is used before the instruction is checked, so empty-instruction or
            // undeliverable calls still count against the limit.
            if (!TryConsumeToken())
            {
                Debug.LogWarning($"[ClaraScriptedSpeech] '{name}': dropped — global token bucket exhausted.");
                return;
            }

            if (string.IsNullOrWhiteSpace(instruction))
            {
                Debug.LogWarning($"[ClaraScriptedSpeech] '{name}': dropped — instruction is empty.");
                return;
            }

            var request = new ClaraScriptedSpeechRequest
            {
                Instruction = instruction,
                DynamicData = DynamicData,
                NpcConversationsContext = BuildNpcConversationsContext(),
                Layers = layers,
                SourcePosition = transform.position,
                IncludeDefaultSystemPrompt = includeDefaultSystemPrompt,
            };

            if (targetNpc != null)
            {
                // Only the TargetNpc GameObject itself is searched, not its children.
                var target = targetNpc.GetComponent<IClaraScriptedSpeechTarget>();
                if (target != null)
                {
                    // NPC target owns its own AI service + voice + conversation history.
                    onSpeechStarted?.Invoke();
                    target.DeliverScriptedSpeech(request);
                    // Completed is raised as soon as delivery returns, not when the audio ends.
                    onSpeechCompleted?.Invoke();
                    return;
                }
                Debug.LogWarning($"[ClaraScriptedSpeech] '{name}': Target NPC '{targetNpc.name}' has no IClaraScriptedSpeechTarget component — falling back to Clara.");
            }

            var service = FindService();
            if (service == null)
            {
                Debug.LogWarning("[ClaraScriptedSpeech] No IClaraScriptedSpeechService available — scripted speech cannot be delivered.");
                return;
            }

            onSpeechStarted?.Invoke();
            service.Speak(request);
            onSpeechCompleted?.Invoke();
        }

        private string BuildNpcConversationsContext()
        {
            // Null means the request carries no NPC section at all.
            if (npcSelection == NpcSelectionMode.None) return null;

            // Passing true also includes inactive objects, so NPCs that are disabled still appear
            // in the transcript.
            var sources = FindObjectsOfType<MonoBehaviour>(true)
                .OfType<IClaraConversationSource>()
                .ToList();

            if (npcSelection == NpcSelectionMode.BySourceId)
            {
                // BySourceId with an empty list includes nothing, rather than falling back to all
                // NPCs.
                if (npcSourceIds == null || npcSourceIds.Length == 0) return null;
                // Matching is exact and case-sensitive; duplicate IDs in the list are harmless.
                var allowed = new HashSet<string>(npcSourceIds);
                sources = sources.Where(s => allowed.Contains(s.SourceId)).ToList();
            }

            if (sources.Count == 0) return null;

            var body = new StringBuilder();
            body.AppendLine("## NPC Conversations");
            body.AppendLine();

            // Empty conversations are surfaced, not skipped: an NPC the user never
            // spoke with is itself evaluation signal. Personas are included so the
            // grader can judge whether behavior matched the assigned persona.
            foreach (var npc in sources)
            {
                body.Append("### ").Append(npc.DisplayName).Append(" (id: ").Append(npc.SourceId).AppendLine(")");
                if (!string.IsNullOrEmpty(npc.PersonaSummary))
                {
                    body.AppendLine(npc.PersonaSummary);
                }
                body.AppendLine();
                var turns = npc.GetConversationHistory();
                if (turns == null || turns.Length == 0)
                {
                    body.AppendLine("_(no conversation — the user did not speak with this NPC)_");
                }
                else
                {
                    foreach (var turn in turns)
                    {
                        body.Append("- **").Append(turn.Role).Append(":** ").AppendLine(turn.Content);
                    }
                }
                body.AppendLine();
            }

            return body.ToString();
        }

        private static IClaraScriptedSpeechService FindService()
        {
            foreach (var mb in FindObjectsOfType<MonoBehaviour>())
            {
                // The first matching service in FindObjectsOfType order is used; nothing is
                // cached, so each trigger searches the scene again.
                if (mb is IClaraScriptedSpeechService svc) return svc;
            }
            return null;
        }
    }
}
