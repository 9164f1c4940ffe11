using System;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace Melritec.Spaces.Clara
{
    internal readonly struct ClaraAnswerSegment
    {
        /// <summary>
        /// Display has function calls stripped; Raw keeps the markup.
        /// </summary>
        public readonly string Display;
        public readonly string Raw;
        /// <summary>
        /// Local time of the first raw token in the segment.
        /// </summary>
        public readonly DateTime StartedAt;

        public ClaraAnswerSegment(string display, string raw, DateTime startedAt)
        {
            Display = display;
            Raw = raw;
            StartedAt = startedAt;
        }
    }

    /// <summary>
    /// Owns the streaming-Clara-message state: the streaming flag, the current bubble
    /// pointer, the streaming function-call parser, and the deferred dispatch lists
    /// for speech-synced and end-of-speech calls.
    ///
    /// Holding all of this in one place keeps the bubble pointer and parser state
    /// from being cleared or overwritten by unrelated handlers.
    /// </summary>
    internal sealed class ClaraStreamingMessageHandler
    {
        private readonly ClaraChatUI chatUI;
        private readonly IClaraFunctionExecutor functionExecutor;
        private readonly bool debugMode;

        private readonly ClaraFunctionParser parser;
        private readonly List<ClaraFunctionCall> deferredSpeechSyncedCalls = new List<ClaraFunctionCall>();
        private readonly List<ClaraFunctionCall> deferredEndOfSpeechCalls = new List<ClaraFunctionCall>();

        private ClaraChatMessageUI currentBubble;

        // Answer segment the bubble currently shows. Reset on each user turn
        // (BeginStream) and on each continuation (FlushAndResetForContinuation).
        private readonly StringBuilder segmentDisplay = new StringBuilder();
        private readonly StringBuilder segmentRaw = new StringBuilder();
        private DateTime segmentStartedAt;

        public ClaraAnswerSegment CurrentSegment =>
            new ClaraAnswerSegment(
                segmentDisplay.ToString().Trim(),
                segmentRaw.ToString().Trim(),
                segmentStartedAt);

        private void ResetSegment()
        {
            segmentDisplay.Clear();
            segmentRaw.Clear();
            // Temporary start time; AppendLocalToken restamps it when the first raw token arrives.
            segmentStartedAt = DateTime.Now;
        }

        public ClaraStreamingMessageHandler(
            ClaraChatUI chatUI,
            IClaraFunctionExecutor executor,
            bool debugMode)
        {
            this.chatUI = chatUI;
            functionExecutor = executor;
            this.debugMode = debugMode;
            parser = new ClaraFunctionParser(debugMode);
        }

        /// <summary>
        /// True between BeginStream() and the next EndStream()/Finalize*. No string sniffing.
        /// </summary>
        public bool IsStreaming { get; private set; }

        // ---- Local (own-mic) streaming ----

        /// <summary>
        /// Open a bubble for the local user's response. Resets parser + deferred list state,
        /// clears pointer + flag — the bubble itself is supplied via <see cref="AttachBubble"/>.
        /// </summary>
        public void BeginStream()
        {
            // A new user turn drops any parser state and deferred calls left from the last turn.
            parser.Reset();
            deferredSpeechSyncedCalls.Clear();
            deferredEndOfSpeechCalls.Clear();
            ResetSegment();
            // The stream is on but has no bubble until AttachBubble, so text appended in between
            // is dropped from the UI and kept only in the segment.
            currentBubble = null;
            IsStreaming = true;
        }

        public void AttachBubble(ClaraChatMessageUI bubble)
        {
            currentBubble = bubble;
        }

        /// <summary>
        /// Feed a streaming chunk from our own AI service. Parses function calls, immediately
        /// dispatches the ones without deferred timing, defers the rest, and writes any visible
        /// text to the current bubble.
        /// Returns the cleaned-up plain-text portion of this chunk so callers that also want
        /// it (e.g. to forward to remote players) don't need to re-parse.
        /// </summary>
        public string AppendLocalToken(string token)
        {
            // Raw streaming text, recorded before parsing so the segment keeps the
            // function-call markup.
            if (segmentRaw.Length == 0) segmentStartedAt = DateTime.Now;
            // Raw is recorded even when the chunk ends inside an unfinished call.
            segmentRaw.Append(token);

            ClaraFunctionParser.ParseResult result = parser.ParseStreamingChunk(token);

            if (result.Functions.Count > 0)
            {
                List<ClaraFunctionCall> immediate = null;
                foreach (var fn in result.Functions)
                {
                    // Each call goes to exactly one bucket; deferred calls wait for
                    // DispatchSpeechSyncedCall, FlushUnsyncedSpeechCalls or FlushEndOfSpeechCalls.
                    switch (ClassifyTiming(fn))
                    {
                        case Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming.SpeechPosition:
                            deferredSpeechSyncedCalls.Add(fn);
                            break;
                        case Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming.EndOfSpeech:
                            deferredEndOfSpeechCalls.Add(fn);
                            break;
                        default:
                            immediate ??= new List<ClaraFunctionCall>();
                            immediate.Add(fn);
                            break;
                    }
                }
                if (immediate != null)
                {
                    // Instant calls run before this chunk's text reaches the bubble.
                    functionExecutor?.ExecuteAll(immediate);
                }
            }

            if (!string.IsNullOrEmpty(result.DisplayText))
            {
                segmentDisplay.Append(result.DisplayText);
                AppendToBubble(result.DisplayText);
            }

            return result.DisplayText;
        }

        /// <summary>
        /// Map a single function call to its timing bucket.
        ///
        /// - <c>enter_space</c> with <c>type</c> "campus" or "startRoom" waits for
        ///   the end of speech; any other <c>enter_space</c> runs immediately.
        /// - <c>trigger_event</c> uses the timing of the named trigger in
        ///   <see cref="Melritec.Spaces.ClaraContext.ClaraEventTrigger"/>, falling back
        ///   to SpeechPosition when no trigger matches.
        /// - Visible action functions are synced to the transcript render.
        /// - Everything else runs immediately.
        /// </summary>
        private static Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming ClassifyTiming(ClaraFunctionCall fn)
        {
            // Names are compared in lowercase; a null name falls through to Instant.
            string name = fn.FunctionName?.ToLowerInvariant();

            if (name == "enter_space")
            {
                // A missing type becomes empty and runs immediately. Example: "StartRoom " matches
                // "startroom".
                string type = (fn.GetParameter("type", null) ?? string.Empty).Trim().ToLowerInvariant();
                bool isBubbleExempt = type == "campus" || type == "startroom";
                return isBubbleExempt
                    ? Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming.EndOfSpeech
                    : Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming.Instant;
            }

            if (name == "trigger_event")
            {
                var trigger = ResolveTrigger(fn.GetParameter("target", null));
                // A known trigger supplies its own timing, which may be Instant.
                return trigger != null
                    ? trigger.TriggerTiming
                    : Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming.SpeechPosition;
            }

            if (IsVisibleActionFunction(name))
                return Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming.SpeechPosition;
            return Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming.Instant;
        }

        /// <summary>
        /// Function names that go to SpeechPosition as top-level calls
        /// (the <c>enter_space</c> + <c>trigger_event</c> cases are handled
        /// before this in <see cref="ClassifyTiming"/>).
        /// </summary>
        private static bool IsVisibleActionFunction(string lower)
        {
            return lower == "point"
                || lower == "stop_point"
                || lower == "stoppoint"
                || lower == "animate"
                || lower == "stop_animation";
        }

        /// <summary>
        /// Look up an <see cref="Melritec.Spaces.ClaraContext.ClaraEventTrigger"/>
        /// by the <c>target</c> string of a <c>trigger_event</c> call. Three tiers:
        ///
        ///   1. Exact match against <c>TargetId</c>.
        ///   2. Normalized match (letters and digits only, lowercase) against
        ///      <c>TargetId</c> or <c>EventName</c>.
        ///   3. Token containment against <c>EventName</c>: one token list must
        ///      contain every token of the other, and the candidate whose token
        ///      count is closest to the target's wins.
        ///
        /// Returns null when nothing matches — caller defaults to SpeechPosition.
        /// </summary>
        internal static Melritec.Spaces.ClaraContext.ClaraEventTrigger ResolveTrigger(string targetId)
        {
            if (string.IsNullOrEmpty(targetId)) return null;

            var triggers = Melritec.Spaces.ClaraContext.ClaraEventTrigger.ActiveTriggers;

            // Tier 1: exact TargetId.
            foreach (var t in triggers)
                if (t != null && t.TargetId == targetId) return t;

            // Example: "Lobby-Door_1" normalizes to "lobbydoor1".
            string normalizedTarget = NormalizeForMatch(targetId);

            // Tier 2: normalized equality on TargetId or EventName.
            foreach (var t in triggers)
            {
                if (t == null) continue;
                if (NormalizeForMatch(t.TargetId) == normalizedTarget
                    || NormalizeForMatch(t.EventName) == normalizedTarget)
                    return t;
            }

            // Tier 3: token containment. Both strings need at least 1 token.
            var targetTokens = Tokenize(targetId);
            // A target made only of punctuation cannot match in tier 3.
            if (targetTokens.Count == 0) return null;

            Melritec.Spaces.ClaraContext.ClaraEventTrigger best = null;
            int bestTokenDelta = int.MaxValue;
            foreach (var t in triggers)
            {
                if (t == null) continue;
                var candidateTokens = Tokenize(t.EventName);
                if (candidateTokens.Count == 0) continue;

                bool candidateCoversTarget = ContainsAllTokens(candidateTokens, targetTokens);
                bool targetCoversCandidate = ContainsAllTokens(targetTokens, candidateTokens);
                // Either direction counts: target "main stage" matches the event "main stage
                // show", and target "stage show now" matches "stage show".
                if (!candidateCoversTarget && !targetCoversCandidate) continue;

                // Prefer the candidate whose token-count is closest to the target token-count.
                int delta = Math.Abs(candidateTokens.Count - targetTokens.Count);
                // Strict less-than, so on equal delta the earlier trigger in ActiveTriggers wins.
                if (delta < bestTokenDelta)
                {
                    bestTokenDelta = delta;
                    best = t;
                }
            }
            return best;
        }

        /// <summary>Lowercases and removes every char that isn't a letter or digit.</summary>
        private static string NormalizeForMatch(string s)
        {
            if (string.IsNullOrEmpty(s)) return string.Empty;

            var sb = new StringBuilder(s.Length);
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>Lowercase tokens, dropping empties. Splits on anything non-alphanumeric.</summary>
        private static List<string> Tokenize(string s)
        {
            var tokens = new List<string>();
            if (string.IsNullOrEmpty(s)) return tokens;

            var current = new StringBuilder();
            foreach (char c in s)
            {
                if (char.IsLetterOrDigit(c))
                {
                    current.Append(char.ToLowerInvariant(c));
                }
                else if (current.Length > 0)
                {
                    tokens.Add(current.ToString());
                    current.Clear();
                }
            }
            if (current.Length > 0) tokens.Add(current.ToString());
            return tokens;
        }

        /// <summary>True when every needle token appears in the haystack token list.</summary>
        private static bool ContainsAllTokens(List<string> haystack, List<string> needles)
        {
            foreach (var n in needles)
                if (!haystack.Contains(n)) return false;
            return true;
        }

        /// <summary>
        /// Drop a deferred SpeechSynced call once the gateway has released it to voice.
        /// </summary>
        public void OnSpeechSyncedCallScheduled(string rawCallText)
        {
            if (string.IsNullOrEmpty(rawCallText)) return;
            // Searches from the end and removes only one match, so one of two identical calls
            // stays queued.
            for (int i = deferredSpeechSyncedCalls.Count - 1; i >= 0; i--)
            {
                if (deferredSpeechSyncedCalls[i].RawText == rawCallText)
                {
                    deferredSpeechSyncedCalls.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Dispatch a single SpeechSynced call by its raw text, so calls can be paced
        /// one at a time as voice catches up instead of firing the whole backlog.
        ///
        /// Parses with the existing parser (so earlier streamed context stays available)
        /// and uses ParseComplete, since this call already is the dispatch trigger.
        /// </summary>
        public void DispatchSpeechSyncedCall(string rawCallText)
        {
            if (string.IsNullOrEmpty(rawCallText) || functionExecutor == null) return;
            // Uses the shared parser, so this parse can change its state during a stream.
            var result = parser.ParseComplete(rawCallText);
            if (result.Functions.Count == 0) return;
            // Filter to SpeechSynced — anything outside that classification stays with its
            // own dispatch path (immediate stays in AppendLocalToken, end-of-speech
            // stays in FlushEndOfSpeechCalls). This path only handles the tagged subset.
            List<ClaraFunctionCall> spoken = null;
            foreach (var fn in result.Functions)
            {
                // Only calls that classify as SpeechPosition run; others in the text are ignored
                // here.
                if (ClassifyTiming(fn) == Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming.SpeechPosition)
                {
                    spoken ??= new List<ClaraFunctionCall>();
                    spoken.Add(fn);
                }
            }
            // Does not remove the call from the deferred list; OnSpeechSyncedCallScheduled does
            // that, or the call runs again at the final flush.
            if (spoken != null) functionExecutor.ExecuteAll(spoken);
        }

        /// <summary>
        /// Fire any deferred SpeechSynced calls that never received a schedule signal,
        /// so they aren't lost when no voice pipeline releases them.
        /// </summary>
        public void FlushUnsyncedSpeechCalls()
        {
            if (deferredSpeechSyncedCalls.Count == 0) return;
            // The list is passed to the executor and cleared after, so the executor must not keep
            // the reference.
            functionExecutor?.ExecuteAll(deferredSpeechSyncedCalls);
            deferredSpeechSyncedCalls.Clear();
        }

        /// <summary>
        /// Fire deferred end-of-speech calls (timing declared via
        /// <see cref="Melritec.Spaces.ClaraContext.ClaraEventTriggerTiming"/>).
        /// Intended to be called once the spoken response has finished playing.
        /// </summary>
        public void FlushEndOfSpeechCalls()
        {
            if (deferredEndOfSpeechCalls.Count == 0) return;
            functionExecutor?.ExecuteAll(deferredEndOfSpeechCalls);
            deferredEndOfSpeechCalls.Clear();
        }

        /// <summary>
        /// Continuation turn after a function-only response: flush the pending parser
        /// buffer, trim trailing whitespace, hand the controller the raw+display pair
        /// for the segment that just finished, then reset for the new continuation.
        /// Keeps IsStreaming=true and the bubble reference intact so the next
        /// AppendLocalToken calls write into the same bubble. The deferred call lists
        /// stay populated across continuation turns.
        /// </summary>
        public ClaraAnswerSegment FlushAndResetForContinuation()
        {
            // Held back text is written into the bubble before the segment is captured, so the
            // segment gets all the display text.
            FlushParserBuffer();
            currentBubble?.TrimTrailingWhitespace();
            var segment = CurrentSegment;
            ResetSegment();
            // Parser is reset but the deferred lists are not, so calls from earlier segments still
            // fire later.
            parser.Reset();
            return segment;
        }

        /// <summary>
        /// Finish the local response: flush token buffer, trim the bubble text, fire any
        /// deferred SpeechSynced calls that were never scheduled, and tear down streaming state.
        /// Returns the cleaned display text so callers can append it to history.
        /// </summary>
        public string FinalizeLocalResponse(string rawFullResponse)
        {
            // Flush before the trim so trailing whitespace from the buffer gets trimmed too.
            FlushParserBuffer();
            currentBubble?.TrimTrailingWhitespace();

            // Safety net: dispatch whatever SpeechSynced calls are left so no callbacks are lost.
            FlushUnsyncedSpeechCalls();
            // Reset before EndStream so a leftover unfinished call does not carry into the next
            // stream.
            parser.Reset();
            // Note: EndOfSpeech calls stay queued until FlushEndOfSpeechCalls.
            EndStream();

            // Reparse the full raw response with a fresh parser to derive the clean
            // display text for the history append.
            var fresh = new ClaraFunctionParser(debugMode);
            return fresh.ParseComplete(rawFullResponse).DisplayText;
        }

        // ---- Remote (other participant) streaming ----

        /// <summary>
        /// Append a token from a remote streaming response chunk to the current bubble.
        /// Performs no function parsing.
        /// </summary>
        public void AppendRemoteToken(string token)
        {
            AppendToBubble(token);
        }

        /// <summary>
        /// Replace the bubble with the canonical full response and tear down streaming state.
        /// Returns the bubble UI so callers can update history bookkeeping.
        /// </summary>
        public ClaraChatMessageUI FinalizeRemoteResponse(string fullResponse)
        {
            var bubble = currentBubble;
            if (bubble != null)
            {
                // Full text replaces any tokens that were missed or arrived out of order during
                // streaming.
                bubble.SetText(fullResponse);
                chatUI.ScrollToBottom();
            }
            EndStream();
            return bubble;
        }

        /// <summary>
        /// Overwrite the current bubble's text without touching streaming, parser or
        /// deferred-call state. Used by error handling so the player sees the
        /// human-readable error in place of the partial response.
        /// </summary>
        public void OverwriteCurrentBubble(string text)
        {
            // With no bubble this does nothing; the caller decides whether to append instead.
            currentBubble?.SetText(text);
        }

        /// <summary>
        /// Close the current streaming turn without finalizing.
        /// Leaves parser buffers and deferred call lists intact so they can still fire
        /// on their natural schedule.
        /// </summary>
        public void EndStream()
        {
            IsStreaming = false;
            // Clearing the pointer means later appends are dropped until a new bubble is attached.
            currentBubble = null;
        }

        // ---- Utilities ----

        /// <summary>
        /// Strip <call ...> blocks from a finished response, returning just the prose
        /// users see in the chat history. Display-only — never re-dispatches.
        /// </summary>
        public string StripFunctionCalls(string raw)
        {
            // Uses the shared parser, so calling this during a stream can change its state.
            return parser.ParseComplete(raw).DisplayText;
        }

        /// <summary>
        /// Reset all streaming/parser/deferred state. Called when starting a new turn
        /// or restarting a session so previous-turn leftovers don't leak forward.
        /// </summary>
        public void Reset()
        {
            parser.Reset();
            deferredSpeechSyncedCalls.Clear();
            deferredEndOfSpeechCalls.Clear();
            ResetSegment();
            // EndStream comes last, so IsStreaming is false once everything is cleared.
            EndStream();
        }

        // ---- Internals ----

        private void FlushParserBuffer()
        {
            string buffered = parser.FlushBuffer();
            if (!string.IsNullOrEmpty(buffered))
            {
                segmentDisplay.Append(buffered);
                AppendToBubble(buffered);
            }
        }

        private void AppendToBubble(string text)
        {
            // Text with no bubble is dropped from the UI only; the segment builders have already
            // kept it.
            if (currentBubble == null) return;
            currentBubble.AppendText(text);
            chatUI.ScrollToBottom();
        }
    }
}
