using System;
using System.Collections.Generic;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Owns the conversation-history concerns for the two paths that don't
    /// originate from the local user's typed input or mic:
    ///
    /// 1. Remote user messages — text from another participant, added to the
    ///    history and the chat.
    ///
    /// 2. Streaming Clara answer lifecycle — start, per-token append, finalize
    ///    (update history, restore input).
    /// </summary>
    internal sealed class ClaraRemoteMessageHandler
    {
        private readonly ClaraChatUI chatUI;
        private readonly ClaraStreamingMessageHandler streaming;
        private readonly List<ClaraChatMessage> history;
        private readonly Action<ClaraChatMessage> onRemoteUserMessageReceived;
        private readonly Action<bool> setInputEnabled;
        private readonly Action onClaraStreamingStarted;
        private readonly Action<string> onClaraStreamingToken;
        private readonly Action<ClaraChatMessage> onClaraMessageSent;

        public ClaraRemoteMessageHandler(
            ClaraChatUI chatUI,
            ClaraStreamingMessageHandler streaming,
            List<ClaraChatMessage> history,
            Action<ClaraChatMessage> onRemoteUserMessageReceived,
            Action<bool> setInputEnabled,
            Action onClaraStreamingStarted,
            Action<string> onClaraStreamingToken,
            Action<ClaraChatMessage> onClaraMessageSent)
        {
            this.chatUI = chatUI;
            this.streaming = streaming;
            this.history = history;
            this.onRemoteUserMessageReceived = onRemoteUserMessageReceived;
            this.setInputEnabled = setInputEnabled;
            this.onClaraStreamingStarted = onClaraStreamingStarted;
            this.onClaraStreamingToken = onClaraStreamingToken;
            this.onClaraMessageSent = onClaraMessageSent;
        }

        public void AddUserMessage(string senderName, string content)
        {
            // Blank remote messages are dropped before they reach history or the chat.
            if (string.IsNullOrWhiteSpace(content)) return;

            var msg = new ClaraChatMessage(ClaraChatMessage.Sender.User, content)
            {
                SenderName = senderName
            };
            // History first, then UI, then the callback, so listeners see the message already
            // recorded.
            history.Add(msg);
            chatUI.AddMessage(msg);
            onRemoteUserMessageReceived?.Invoke(msg);
        }

        public void StartStreamingMessage()
        {
            // BeginStream clears the bubble pointer, so AttachBubble has to come after it.
            streaming.BeginStream();
            onClaraStreamingStarted?.Invoke();
            var msg = new ClaraChatMessage(ClaraChatMessage.Sender.Clara, string.Empty);
            // Empty placeholder entry; FinalizeStreamingMessage later fills it in through
            // ReplaceLastClaraEntry.
            history.Add(msg);
            var bubble = chatUI.AddMessage(msg);
            streaming.AttachBubble(bubble);
            // Input stays off until FinalizeStreamingMessage turns it back on.
            setInputEnabled?.Invoke(false);
        }

        public void AppendToken(string token)
        {
            if (streaming.IsStreaming)
            {
                // Tokens after the stream has ended are not drawn but are still passed on to
                // listeners.
                streaming.AppendRemoteToken(token);
            }
            onClaraStreamingToken?.Invoke(token);
        }

        public void FinalizeStreamingMessage(string fullResponse)
        {
            // FinalizeRemoteResponse ends the stream whether or not a bubble exists.
            var bubble = streaming.FinalizeRemoteResponse(fullResponse);
            if (bubble == null)
            {
                // If we somehow didn't have an active bubble, fall back to adding a final message.
                var msg = new ClaraChatMessage(ClaraChatMessage.Sender.Clara, fullResponse);
                history.Add(msg);
                chatUI.AddMessage(msg);
            }
            else
            {
                // Update the existing history entry so transcripts aren't duplicated.
                ClaraChatMessage.ReplaceLastClaraEntry(history, fullResponse);
            }

            setInputEnabled?.Invoke(true);
            // A new message instance, separate from the one stored in history.
            onClaraMessageSent?.Invoke(new ClaraChatMessage(ClaraChatMessage.Sender.Clara, fullResponse));
        }
    }
}
