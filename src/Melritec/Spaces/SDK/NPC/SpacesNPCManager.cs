using System;
using System.Collections.Generic;
using System.Linq;
using Melritec.Spaces.Clara;
using Melritec.Spaces.Clara.TTS;
using Melritec.Spaces.ClaraContext;
using UnityEngine;

namespace Melritec.Spaces.SDK.NPC
{
    /// <summary>
    /// Wires every SpacesNPC in the scene to its own conversation: its history, its gateway
    /// session for scripted speech (its persona, voice and context layers), its manual speech and
    /// its restart. Each NPC speaks through a playback queue on its own AudioSource; limits and
    /// errors are posted in Clara's chat under the NPC's name.
    /// </summary>
    [AddComponentMenu("Clara/Spaces NPC Manager")]
    public class SpacesNPCManager : MonoBehaviour
    {
        /// <summary>
        /// The user turn recorded before a line the NPC was told to say.
        /// </summary>
        private const string ManualSpeechFraming = "(Say your line.)";

        [SerializeField] private bool debugMode = false;

        private ClaraGatewayClient client;

        private void Start()
        {
            foreach (SpacesNPC npc in FindObjectsOfType<SpacesNPC>(true))
            {
                Wire(npc);
            }
        }

        private void Wire(SpacesNPC npc)
        {
            var history = new List<ChatMessage>();
            AudioPlaybackQueue voice = npc.gameObject.AddComponent<AudioPlaybackQueue>();
            voice.Initialize(npc.AudioSource != null ? npc.AudioSource : npc.gameObject.AddComponent<AudioSource>(), debugMode);
            voice.OnClipStarted += clip => npc.IsSpeaking = true;
            voice.OnQueueEmpty += () => npc.IsSpeaking = false;

            npc.ConversationHistoryProvider = () => history
                .Select(m => new ConversationHistoryMessage { Role = m.role, Content = m.content })
                .ToArray();
            npc.DeliverScriptedSpeechHandler = request => DeliverScriptedSpeech(npc, history, voice, request);
            npc.ManualSpeechHandler = request => DeliverManualSpeech(npc, history, voice, request);
            npc.RestartConversationHandler = () => history.Clear();
        }

        /// <summary>
        /// The instruction goes to the NPC's own session with its persona as system prompt; the
        /// reply is spoken in its voice and kept in its history.
        /// </summary>
        private void DeliverScriptedSpeech(SpacesNPC npc, List<ChatMessage> history, AudioPlaybackQueue voice, ClaraScriptedSpeechRequest request)
        {
            string message = string.Join("\n\n", new[] { request.Instruction, request.DynamicData, request.NpcConversationsContext }
                .Where(p => !string.IsNullOrEmpty(p)));
            ClaraContextAggregator aggregator = FindObjectOfType<ClaraContextAggregator>();
            string runtimeContext = aggregator != null ? aggregator.BuildRuntimeContext(ToScriptedLayers(npc.ContextLayers)) : string.Empty;
            bool limited = false;

            npc.IsResponding = true;
            StartCoroutine(GetClient().SendMessageStreaming(
                message,
                new List<ChatMessage>(history),
                null,
                response =>
                {
                    npc.IsResponding = false;
                    history.Add(new ChatMessage("user", message));
                    history.Add(new ChatMessage("assistant", response));
                },
                error =>
                {
                    npc.IsResponding = false;
                    if (!limited)
                    {
                        FindObjectOfType<ClaraChatManager>()?.ShowNpcErrorMessage(npc.NpcName, error);
                    }
                },
                ttsEnabled: true,
                onAudioChunk: (audio, sentence, marks) => voice.Enqueue(ClaraTTSService.CreateClip(audio), true, sentence),
                systemPrompt: npc.PersonaDescription,
                voicePreset: npc.VoicePreset,
                runtimeContextOverride: runtimeContext,
                onLimitReached: limit =>
                {
                    limited = true;
                    FindObjectOfType<ClaraChatManager>()?.ShowNpcLimitMessage(npc.NpcName, limit);
                },
                voiceLanguage: npc.VoiceLanguageCode));
        }

        /// <summary>
        /// Speaks the text as it is, in the NPC's voice; the history takes it only when asked.
        /// </summary>
        private void DeliverManualSpeech(SpacesNPC npc, List<ChatMessage> history, AudioPlaybackQueue voice, ClaraManualSpeechRequest request)
        {
            StartCoroutine(GetClient().RequestTTS(
                request.Text,
                audio =>
                {
                    voice.Enqueue(ClaraTTSService.CreateClip(audio), true, request.Text);
                    if (request.AppendToHistory)
                    {
                        history.Add(new ChatMessage("user", ManualSpeechFraming));
                        history.Add(new ChatMessage("assistant", request.Text));
                    }
                },
                error => request.OnError?.Invoke(error),
                npc.VoicePreset,
                limit => FindObjectOfType<ClaraChatManager>()?.ShowNpcLimitMessage(npc.NpcName, limit),
                npc.VoiceLanguageCode));
        }

        /// <summary>
        /// The NPC's layers that the scene has sources for; the step is part of the session.
        /// </summary>
        private static ClaraScriptedContextLayers ToScriptedLayers(NPCContextLayers layers)
        {
            var scripted = ClaraScriptedContextLayers.None;
            if ((layers & (NPCContextLayers.Session | NPCContextLayers.Step)) != 0) scripted |= ClaraScriptedContextLayers.Session;
            if (layers.HasFlag(NPCContextLayers.Workspace)) scripted |= ClaraScriptedContextLayers.Workspace;
            if (layers.HasFlag(NPCContextLayers.Functions)) scripted |= ClaraScriptedContextLayers.Functions;
            if (layers.HasFlag(NPCContextLayers.Objects)) scripted |= ClaraScriptedContextLayers.Objects;
            return scripted;
        }

        private ClaraGatewayClient GetClient()
        {
            return client ??= ClaraAIService.CreateGatewayClient(debugMode);
        }
    }
}
