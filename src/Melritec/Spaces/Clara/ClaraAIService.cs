using System;
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.ClaraContext;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Sends the user's messages to the Clara gateway with the kept history and raises the
    /// streamed reply as events. The kept history is also the conversation log.
    /// </summary>
    public class ClaraAIService : MonoBehaviour, IClaraConversationLogger
    {
        [Header("Debug")]
        [SerializeField] private bool debugMode = false;

        private readonly List<ChatMessage> history = new List<ChatMessage>();
        private ClaraGatewayClient client;
        private int conversation;

        public event Action<string> OnTokenReceived;
        public event Action<string> OnResponseComplete;
        public event Action<string> OnError;
        public event Action<ClaraGatewayClient.GatewayLimitError> OnLimitReached;
        public event Action OnMessageEnd;

        public int MessageCount => history.Count;

        /// <summary>
        /// Sends one user message. A stationary Clara answers with her zone's context as system
        /// prompt; with Clara's voice in the scene the reply comes with its speech. On completion
        /// the message and the reply join the history.
        /// </summary>
        public void ProcessMessage(string message, ClaraRequestOrigin origin)
        {
            ClaraDebugLog.BeginTurn();

            string systemPrompt = null;
            if (origin == ClaraRequestOrigin.Stationary)
            {
                StationaryClaraZone zone = FindObjectOfType<StationaryClaraZone>();
                systemPrompt = zone != null ? zone.StationaryContext : null;
            }

            Send(message, new List<ChatMessage>(history), systemPrompt, null, true);
        }

        /// <summary>
        /// Sends a scripted speech as a turn: the instruction is the system prompt unless Clara's
        /// own prompt is asked for; the runtime context holds only the chosen layers; the history
        /// goes with it only for OwnHistory. The reply joins the history either way.
        /// </summary>
        public void ProcessScriptedSpeech(ClaraScriptedSpeechRequest request)
        {
            ClaraDebugLog.BeginTurn();

            var parts = new List<string>();
            if (request.IncludeDefaultSystemPrompt)
            {
                parts.Add(request.Instruction);
            }
            parts.AddRange(new[] { request.DynamicData, request.NpcConversationsContext }.Where(p => !string.IsNullOrEmpty(p)));
            string message = parts.Count > 0 ? string.Join("\n\n", parts) : request.Instruction;

            ClaraContextAggregator aggregator = FindObjectOfType<ClaraContextAggregator>();
            string runtimeContext = aggregator != null ? aggregator.BuildRuntimeContext(request.Layers) : string.Empty;
            bool ownHistory = request.Layers.HasFlag(ClaraScriptedContextLayers.OwnHistory);

            Send(message, ownHistory ? new List<ChatMessage>(history) : new List<ChatMessage>(),
                request.IncludeDefaultSystemPrompt ? null : request.Instruction, runtimeContext, false);
        }

        /// <summary>
        /// Streams one turn from the gateway, with speech when Clara's voice is in the scene. On
        /// completion the reply (and, when asked, the message) joins the history.
        /// </summary>
        private void Send(string message, List<ChatMessage> sentHistory, string systemPrompt, string runtimeContextOverride, bool keepMessage)
        {
            ClaraTTSService voice = FindObjectOfType<ClaraTTSService>();
            client ??= CreateGatewayClient(debugMode);
            // A reply sent before ClearHistory belongs to the cleared conversation: it reaches no one.
            int sentIn = conversation;
            Action<Action> ifCurrent = action => { if (sentIn == conversation) action(); };
            StartCoroutine(client.SendMessageStreaming(
                message,
                sentHistory,
                token => ifCurrent(() => OnTokenReceived?.Invoke(token)),
                response => ifCurrent(() =>
                {
                    if (keepMessage)
                    {
                        AddUserMessage(message);
                    }
                    AddAssistantMessage(response);
                    OnResponseComplete?.Invoke(response);
                }),
                error => ifCurrent(() => OnError?.Invoke(error)),
                ttsEnabled: voice != null,
                onAudioChunk: voice != null ? (audio, sentence, marks) => ifCurrent(() => voice.QueueAudioChunk(audio, sentence, marks)) : null,
                systemPrompt: systemPrompt,
                runtimeContextOverride: runtimeContextOverride,
                onLimitReached: limit => ifCurrent(() => OnLimitReached?.Invoke(limit)),
                onMessageEnd: () => ifCurrent(() => OnMessageEnd?.Invoke())));
        }

        /// <summary>
        /// A gateway client from the scene's gateway settings.
        /// </summary>
        internal static ClaraGatewayClient CreateGatewayClient(bool debugMode)
        {
            IClaraGatewayConfig config = ClaraServiceLocator.FindByInterface<IClaraGatewayConfig>();
            if (config == null)
            {
                Debug.LogWarning("[ClaraAIService] No IClaraGatewayConfig found in scene.");
            }
            return new ClaraGatewayClient(
                config?.ClaraGatewayUrl,
                config?.ClaraGatewayApiKey,
                ClaraUserIdentity.GetOrCreate(),
                debugMode,
                () => config?.SpacesBackendUrl,
                () => config?.SpacesUserUuid);
        }

        public void LogClaraMessage(string content, bool fromPlayMaker = false)
        {
            AddAssistantMessage(content);
        }

        public void AddUserMessage(string content)
        {
            history.Add(new ChatMessage("user", content));
        }

        public void AddAssistantMessage(string content)
        {
            history.Add(new ChatMessage("assistant", content));
        }

        public ConversationHistoryMessage[] GetMessagesForAPI()
        {
            var messages = new ConversationHistoryMessage[history.Count];
            for (int i = 0; i < history.Count; i++)
            {
                messages[i] = new ConversationHistoryMessage { Role = history[i].role, Content = history[i].content };
            }
            return messages;
        }

        public void ClearHistory()
        {
            history.Clear();
            conversation++;
        }
    }
}
