using System;

namespace Melritec.Spaces.Clara
{
    /// <summary>
    /// Presents gateway errors and limit-exceeded events to the player in Clara's
    /// chat. Three failure buckets are routed independently:
    ///
    ///   - AI: streaming-time errors. If a bubble is currently open the error
    ///         replaces the partial response; otherwise the error is appended
    ///         as Clara's message.
    ///   - STT: speech-to-text. After an STT limit message the next STT error
    ///         is suppressed so the player doesn't see the same failure twice.
    ///   - NPC: per-NPC limit hit or error. Always a scoped one-liner naming the NPC.
    ///
    /// Pure C# helper — no UI or MonoBehaviour dependency.
    /// </summary>
    internal sealed class ClaraGatewayErrorReporter
    {
        /// <summary>
        /// Shared with the chat controller, so a live bubble here is the same bubble the stream is
        /// writing into.
        /// </summary>
        private readonly ClaraStreamingMessageHandler streaming;
        private readonly Action<string> addClaraMessage;

        /// <summary>
        /// Set by MarkSuppressNextAIError and cleared only by TryConsumeAIErrorSuppression;
        /// ShowAIError itself never reads it, so the caller must consume it before showing an
        /// error.
        /// </summary>
        private bool suppressNextAIError;
        /// <summary>
        /// One-shot: covers exactly one following STT error, then clears itself.
        /// </summary>
        private bool suppressNextSTTError;

        public ClaraGatewayErrorReporter(
            ClaraStreamingMessageHandler streaming,
            Action<string> addClaraMessage)
        {
            this.streaming = streaming;
            this.addClaraMessage = addClaraMessage;
        }

        /// <summary>
        /// Returns true (and clears the flag) if the next AI-error callback was
        /// already handled by a limit message and should be ignored.
        /// </summary>
        public bool TryConsumeAIErrorSuppression()
        {
            // Reading clears the flag, so a second call for the same error returns false.
            if (!suppressNextAIError) return false;
            suppressNextAIError = false;
            return true;
        }

        /// <summary>
        /// Mark the next AI error as already-handled (downstream of a limit
        /// message), so the subsequent stream error doesn't produce a second bubble.
        /// </summary>
        public void MarkSuppressNextAIError()
        {
            suppressNextAIError = true;
        }

        /// <summary>
        /// Present an AI-stream error. Inside a live bubble, overwrites the
        /// current response; otherwise appends as a new Clara message.
        /// </summary>
        public void ShowAIError(string error)
        {
            UnityEngine.Debug.LogError($"[ClaraGatewayErrorReporter] AI Error: {error}");

            string message = ClaraStrings.Get(ClaraStrings.ErrorAI, error);

            // Overwriting keeps the partial answer from staying next to the error; the stream
            // state is left as is, so the caller still ends the stream.
            if (streaming.IsStreaming)
            {
                streaming.OverwriteCurrentBubble(message);
            }
            else
            {
                addClaraMessage(message);
            }
        }

        /// <summary>
        /// Present an AI-stream limit_exceeded. Distinct from a generic error
        /// so the player gets actionable feedback (try again later).
        /// </summary>
        public void ShowAILimit(ClaraGatewayClient.GatewayLimitError limit)
        {
            string message = ClaraGatewayLimitFormatter.Format(limit);
            UnityEngine.Debug.LogWarning($"[ClaraGatewayErrorReporter] AI limit reached ({limit.type}): {message}");

            // Same routing as ShowAIError: replace the partial answer if a bubble is open,
            // otherwise append.
            if (streaming.IsStreaming)
            {
                streaming.OverwriteCurrentBubble(message);
            }
            else
            {
                addClaraMessage(message);
            }
        }

        /// <summary>
        /// Present an STT (speech-to-text) error, unless it was already covered
        /// by a preceding STT limit message.
        /// </summary>
        public void ShowSTTError(string error)
        {
            // Skips only this one error; a later STT error is shown again.
            if (suppressNextSTTError)
            {
                suppressNextSTTError = false;
                return;
            }

            UnityEngine.Debug.LogError($"[ClaraGatewayErrorReporter] STT Error: {error}");
            addClaraMessage(ClaraStrings.Get(ClaraStrings.ErrorVoice, error));
        }

        /// <summary>
        /// Present an STT limit. Also marks the next STT error as suppressed
        /// because the same condition also surfaces as a transcription error.
        /// </summary>
        public void ShowSTTLimit(ClaraGatewayClient.GatewayLimitError limit)
        {
            string message = ClaraGatewayLimitFormatter.Format(limit);
            UnityEngine.Debug.LogWarning($"[ClaraGatewayErrorReporter] STT limit reached ({limit.type}): {message}");
            addClaraMessage(message);
            // Set after the message is shown, so only an error that arrives after the limit is
            // hidden.
            suppressNextSTTError = true;
        }

        /// <summary>
        /// Present an NPC limit hit. Names the NPC explicitly because NPC
        /// limits only affect that specific NPC.
        /// </summary>
        public void ShowNpcLimit(string npcName, ClaraGatewayClient.GatewayLimitError limit)
        {
            string message = ClaraGatewayLimitFormatter.FormatForNpc(npcName, limit);
            UnityEngine.Debug.LogWarning($"[ClaraGatewayErrorReporter] NPC limit reached: {message}");
            addClaraMessage(message);
        }

        /// <summary>
        /// Present an NPC error.
        /// </summary>
        public void ShowNpcError(string npcName, string error)
        {
            // An empty error shows nothing, even when an NPC name is given.
            if (string.IsNullOrEmpty(error)) return;

            // Without a name the error is shown bare, matching FormatForNpc.
            string message = string.IsNullOrEmpty(npcName)
                ? error
                : $"[{npcName}] {error}";

            UnityEngine.Debug.LogError($"[ClaraGatewayErrorReporter] NPC error: {message}");
            addClaraMessage(message);
        }
    }
}
