/*
 * Talks to a remote gateway over HTTP for three jobs: a streaming chat turn, text-to-speech and
 * speech-to-text. Each job is a Unity coroutine that reports through callbacks instead of return
 * values, and nothing is sent until the caller iterates the returned enumerator, for example with
 * StartCoroutine. A chat turn works in four steps. It gathers runtime context from a scene
 * component, which is found once and cached in static fields shared by every instance. It
 * serializes the request with JsonUtility and posts it to the chat endpoint. The nested stream
 * handler then parses server-sent events as bytes arrive and forwards text, audio and markers to
 * the callbacks. When the request ends, status 429 becomes a GatewayLimitError, other failures
 * become an error string, and success yields the accumulated text. The TTS and STT calls each post
 * one JSON body and read one buffered JSON reply.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Melritec.Spaces.ClaraContext;

namespace Melritec.Spaces.Clara {
    /// <summary>
    /// Gateway client for Clara's local function tools runtime contract.
    /// Routes requests through the configured gateway.
    ///
    /// The gateway accepts:
    /// - local_function_tools: actual local function declarations/definitions.
    /// - world: stable current-place facts.
    /// - situation: dynamic current-turn state.
    /// </summary>
    public class ClaraGatewayClient
    {
        /// <summary>
        /// Base address of the gateway. Each call trims trailing slashes and appends /chat, /tts or
        /// /stt, so a base with or without a final slash gives the same endpoint. An empty value
        /// makes every call fail through onError before any request is built.
        /// </summary>
        private readonly string gatewayUrl;
        /// <summary>
        /// Sent as the X-API-Key header on every request. If it is empty, every call stops early
        /// with an error.
        /// </summary>
        private readonly string apiKey;
        /// <summary>
        /// Optional. It is sent as X-User-Id only when non-empty, on all three kinds of request.
        /// </summary>
        private readonly string userId;
        /// <summary>
        /// Gates verbose logging: request sizes, timings, stream status and parse warnings. Error
        /// and usage-limit messages are logged regardless of this flag.
        /// </summary>
        private readonly bool debugMode;

        // Backend identification headers. Both are optional and are only sent
        // when the provider returns a value.
        private readonly Func<string> spacesBackendUrlProvider;
        /// <summary>
        /// Invoked on each chat request just before sending, not at construction, so the returned
        /// values may change between turns. The TTS and STT requests never send these headers.
        /// </summary>
        private readonly Func<string> spacesUserUuidProvider;

        // Content and workspace identifiers sent with each chat request.
        // Both are optional.
        private readonly Func<string> contentIdProvider;
        /// <summary>
        /// Invoked while building each chat payload. A null provider leaves the matching request
        /// field null.
        /// </summary>
        private readonly Func<string> workspaceIdProvider;

        // Spaces auth token storage key
        private const string SpacesAuthTokenPlayerPrefsKey = "Spaces.Authorization.Token";

        // Cached context aggregator reference (used when runtime prompt context is not passed inline)
        private static IClaraContextAggregator cachedAggregator;
        /// <summary>
        /// Set to true after a scene scan even when that scan found nothing. This stops repeated
        /// scans until ClearCachedAggregator runs or a cached aggregator turns out to be destroyed.
        /// </summary>
        private static bool aggregatorSearched;

        /// <summary>
        /// Only stores the settings. Nothing is validated here; each request method checks the URL
        /// and key itself.
        /// </summary>
        public ClaraGatewayClient(
            string gatewayUrl,
            string apiKey,
            string userId = null,
            bool debugMode = false,
            Func<string> spacesBackendUrlProvider = null,
            Func<string> spacesUserUuidProvider = null,
            Func<string> contentIdProvider = null,
            Func<string> workspaceIdProvider = null)
        {
            this.gatewayUrl = gatewayUrl;
            this.apiKey = apiKey;
            this.userId = userId;
            this.debugMode = debugMode;
            this.spacesBackendUrlProvider = spacesBackendUrlProvider;
            this.spacesUserUuidProvider = spacesUserUuidProvider;
            this.contentIdProvider = contentIdProvider;
            this.workspaceIdProvider = workspaceIdProvider;
        }

        /// <summary>
        /// Send a message with conversation history and get streaming response from the gateway.
        /// </summary>
        /// <param name="contextMode">
        /// Conversation-scope override for this SINGLE chat turn (e.g. "reset", "recall").
        /// Leave null / empty to send "default".
        /// </param>
        /// <param name="recallableContexts">
        /// Contexts sent with the request for the "recall" context mode.
        /// Omitted from the payload when null.
        /// </param>
        /// <param name="enabledTools">
        /// White-list of tool names the backend should expose for this chat turn.
        /// Null = no whitelist (omitted from the payload).
        /// </param>
        /// <param name="voiceLanguage">
        /// Language for system voice output in this Space. Null/empty = gateway default.
        /// </param>
        public IEnumerator SendMessageStreaming(
            string userMessage,
            List<ChatMessage> conversationHistory,
            Action<string> onToken,
            Action<string> onComplete,
            Action<string> onError,
            Action<bool> onRagDecision = null,
            bool ttsEnabled = false,
            Action<string, string, ClaraFunctionMark[]> onAudioChunk = null,
            Action onAudioComplete = null,
            string systemPrompt = null,
            string voicePreset = null,
            bool skipRag = false,
            string runtimeContextOverride = null,
            Action<GatewayLimitError> onLimitReached = null,
            Action onMessageEnd = null,
            string contextMode = null,
            RecallableContext[] recallableContexts = null,
            string[] enabledTools = null,
            string voiceLanguage = null)
        {
            // These guards run on the first MoveNext, before any yield. A misconfigured client
            // therefore reports through onError at once and never builds a request.
            if (string.IsNullOrEmpty(gatewayUrl))
            {
                Debug.LogWarning("[ClaraGateway] Gateway URL not configured");
                onError?.Invoke("Gateway URL not configured");
                yield break;
            }

            if (string.IsNullOrEmpty(apiKey))
            {
                Debug.LogWarning("[ClaraGateway] Gateway API key not configured");
                onError?.Invoke("Gateway API key not configured");
                yield break;
            }

            // Build history array for the request
            var historyList = new List<GatewayHistoryMessage>();
            // conversationHistory must not be null, because it is enumerated here without a check.
            // Each entry is copied, in order, into the wire-format role/content pair.
            foreach (var msg in conversationHistory)
            {
                historyList.Add(new GatewayHistoryMessage { role = msg.role, content = msg.content });
            }

            // Runtime context comes from the scene's context aggregator unless
            // an override is passed in. The system prompt rides separately via system_prompt.
            string localFunctionTools = null;
            string world = null;
            string situation = null;
            ContextSlices contextSlices = null;
            // A non-null override, even an empty string, skips the aggregator entirely. In that
            // case local_function_tools, world, situation and context_slices stay null and the
            // override goes out as runtime_context. With a null override, runtime_context stays
            // null instead.
            if (runtimeContextOverride == null)
            {
                // Any exception from the lookup or the aggregator is swallowed so the turn still
                // goes out. Parts assigned before the throw are kept. For example, if
                // GetContextSlices throws, tools, world and situation are still sent, with null
                // slices.
                try
                {
                    var aggregator = FindContextAggregator();
                    if (aggregator != null)
                    {
                        var runtimeParts = aggregator.BuildRuntimeContextParts();
                        localFunctionTools = runtimeParts.LocalFunctionTools;
                        world = runtimeParts.World;
                        situation = runtimeParts.Situation;
                        if (debugMode)
                        {
                            // Logs only the lengths of the three parts, not their contents; a
                            // missing part shows as 0.
                            Debug.Log($"[ClaraGateway] Runtime context: local_function_tools={localFunctionTools?.Length ?? 0}, world={world?.Length ?? 0}, situation={situation?.Length ?? 0}");
                        }
                        contextSlices = aggregator.GetContextSlices();
                    }
                }
                catch (Exception e)
                {
                    if (debugMode)
                    {
                        Debug.LogWarning($"[ClaraGateway] Failed to get runtime context: {e.Message}");
                    }
                }
            }

            // Create request payload
            var requestData = new GatewayRequest
            {
                message = userMessage,
                history = historyList.ToArray(),
                tts_enabled = ttsEnabled,
                runtime_context = runtimeContextOverride,
                local_function_tools = localFunctionTools,
                world = world,
                situation = situation,
                system_prompt = systemPrompt,
                voice_preset = voicePreset,
                voice_language = voiceLanguage,
                skip_rag = skipRag,
                context_slices = contextSlices,
                context_mode = string.IsNullOrEmpty(contextMode) ? "default" : contextMode,
                recallable_contexts = recallableContexts,
                enabled_tools = enabledTools,
                content_id = contentIdProvider?.Invoke(),
                workspace_id = workspaceIdProvider?.Invoke(),
            };

            // JsonUtility writes a null array as an empty array. When a parameter was null, the
            // regex therefore strips that key together with its preceding comma. For example,
            // `...,"enabled_tools":[],"content_id":...` becomes `...,"content_id":...`. A non-null
            // empty array is left in place and sent as [].
            var json = JsonUtility.ToJson(requestData);
            if (enabledTools == null)
            {
                json = System.Text.RegularExpressions.Regex.Replace(json, @",?""enabled_tools"":\[\]", "");
            }
            if (recallableContexts == null)
            {
                json = System.Text.RegularExpressions.Regex.Replace(json, @",?""recallable_contexts"":\[\]", "");
            }
            // Trailing slashes are trimmed so joining never produces a double slash before chat.
            var endpoint = $"{gatewayUrl.TrimEnd('/')}/chat";

            // Structured per-turn diagnostics for the debug log. The user's
            // original question is recorded, not the full request payload.
            if (ClaraDebugLog.Active)
            {
                var historyForLog = new List<KeyValuePair<string, string>>(conversationHistory.Count);
                foreach (var msg in conversationHistory)
                {
                    historyForLog.Add(new KeyValuePair<string, string>(msg.role, msg.content));
                }
                // Only the user message, history, world and situation are recorded. Local function
                // tools, the system prompt and the JSON payload are not.
                ClaraDebugLog.RecordRequest(userMessage, historyForLog, world, situation);
            }

            if (debugMode)
            {
                Debug.Log($"[ClaraGateway] Sending request to: {endpoint}");
                Debug.Log($"[ClaraGateway] History: {conversationHistory.Count} messages, payload: {json.Length} chars");
            }

            // realtimeSinceStartup ignores Time.timeScale, so time to first token and total time
            // stay in wall-clock seconds even while the game is paused.
            float startTime = Time.realtimeSinceStartup;
            // Captured by the lambda below and flipped on the first forwarded chunk. The handler
            // forwards only non-empty chunk content, so empty chunks do not count as the first
            // token.
            bool firstTokenReceived = false;

            using (var request = new UnityWebRequest(endpoint, "POST"))
            {
                var bodyRaw = Encoding.UTF8.GetBytes(json);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                // The handler parses the stream while it downloads, so onToken, onRagDecision,
                // onAudioChunk, onAudioComplete and onMessageEnd fire during the yield on
                // SendWebRequest, before the request completes. onError is passed in as well, so a
                // stream error event is reported immediately.
                request.downloadHandler = new GatewayStreamHandler(
                    (chunk) =>
                    {
                        if (!firstTokenReceived)
                        {
                            firstTokenReceived = true;
                            if (debugMode)
                            {
                                float ttft = Time.realtimeSinceStartup - startTime;
                                Debug.Log($"[ClaraGateway] Time to first token: {ttft:F2}s");
                            }
                        }
                        onToken?.Invoke(chunk);
                    },
                    onRagDecision,
                    onError,
                    onAudioChunk,
                    onAudioComplete,
                    debugMode,
                    onMessageEnd
                );

                request.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                request.SetRequestHeader("X-API-Key", apiKey);

                if (!string.IsNullOrEmpty(userId))
                {
                    request.SetRequestHeader("X-User-Id", userId);
                }

                // An empty default means a missing PlayerPrefs entry is treated the same as an
                // empty one: no header.
                var spacesAuthToken = PlayerPrefs.GetString(SpacesAuthTokenPlayerPrefsKey, "");
                if (!string.IsNullOrEmpty(spacesAuthToken))
                {
                    request.SetRequestHeader("X-Spaces-Token", spacesAuthToken);
                }

                var spacesBackendUrl = spacesBackendUrlProvider?.Invoke();
                if (!string.IsNullOrEmpty(spacesBackendUrl))
                {
                    request.SetRequestHeader("X-Spaces-Backend-Url", spacesBackendUrl);
                }

                var spacesUserUuid = spacesUserUuidProvider?.Invoke();
                if (!string.IsNullOrEmpty(spacesUserUuid))
                {
                    request.SetRequestHeader("X-Spaces-User-Uuid", spacesUserUuid);
                }

                // The coroutine resumes only after the whole stream has finished or the request
                // has failed. Everything below runs once per turn.
                yield return request.SendWebRequest();

                // Checked before request.result because a 429 also counts as a failed request.
                // Testing it first keeps limit responses out of the generic error branch.
                if (request.responseCode == 429)
                {
                    // Rate limit / usage exhausted — parse limit info from response
                    var handler = request.downloadHandler as GatewayStreamHandler;
                    // The handler's raw text holds every decoded byte of the body, including a
                    // non-SSE JSON error body.
                    string responseBody = handler?.GetRawResponse();
                    if (string.IsNullOrEmpty(responseBody))
                    {
                        // Fallback: try downloadHandler.text if raw buffer is empty
                        responseBody = request.downloadHandler?.text;
                    }

                    GatewayLimitError limitError = null;
                    if (!string.IsNullOrEmpty(responseBody))
                    {
                        limitError = TryParseLimitError(responseBody);
                    }

                    // TryParseLimitError returns null for a body whose type is neither known limit
                    // type, for example {"error":"x"}. That case, like an empty body, falls back
                    // to a generic user limit with a retry of 0 seconds.
                    if (limitError == null)
                    {
                        // Couldn't parse — treat as user limit
                        limitError = new GatewayLimitError
                        {
                            error = "Usage limit reached",
                            type = "user_limit",
                            scope = "user",
                            retry_after_seconds = 0
                        };
                    }

                    Debug.LogWarning($"[ClaraGateway] Usage limit reached ({limitError.type}): {limitError.error} — retry in {limitError.retry_after_seconds}s");

                    // Flush pending answer segment to ClaraDebugLog.
                    handler?.FlushAnswerSegment();

                    // Notify caller about the limit before the error callback
                    onLimitReached?.Invoke(limitError);
                    // onLimitReached always runs before onError, and onError receives the limit's
                    // error message.
                    onError?.Invoke(limitError.error);
                }
                else if (request.result != UnityWebRequest.Result.Success)
                {
                    // The transport error is the default message, and it is kept unless the body
                    // supplies something better.
                    var errorMessage = request.error;
                    var handler = request.downloadHandler as GatewayStreamHandler;
                    var rawResponse = handler?.GetRawResponse();

                    // Try to parse error from response body
                    if (!string.IsNullOrEmpty(rawResponse))
                    {
                        try
                        {
                            // If the body is valid JSON without an error field, request.error is
                            // kept. If parsing throws, the first 500 characters of the raw body
                            // are used instead; a 1200-character HTML page would be cut to 500.
                            var errorResponse = JsonUtility.FromJson<GatewayErrorResponse>(rawResponse);
                            if (!string.IsNullOrEmpty(errorResponse?.error))
                            {
                                errorMessage = errorResponse.error;
                            }
                        }
                        catch
                        {
                            // If JSON parsing fails, use raw response truncated
                            errorMessage = rawResponse.Length > 500 ? rawResponse.Substring(0, 500) : rawResponse;
                        }
                    }

                    Debug.LogError($"[ClaraGateway] Request failed ({request.responseCode}): {errorMessage}");
                    Debug.LogError($"[ClaraGateway] Request payload was {json.Length} chars with {conversationHistory.Count} history messages");

                    // Flush the partial answer buffer to ClaraDebugLog.
                    handler?.FlushAnswerSegment();

                    onError?.Invoke(errorMessage);
                }
                else
                {
                    // fullResponse is the concatenation of every non-empty chunk's content, in
                    // arrival order. If the stream carried error events, onError has already run
                    // during streaming, and onComplete still runs here.
                    var handler = request.downloadHandler as GatewayStreamHandler;
                    string fullResponse = handler?.GetFullResponse() ?? "";
                    if (debugMode)
                    {
                        float totalTime = Time.realtimeSinceStartup - startTime;
                        Debug.Log($"[ClaraGateway] Total time: {totalTime:F2}s");
                    }

                    // Flush any buffered answer text as a final record (covers
                    // responses that did not end with a message_end marker).
                    handler?.FlushAnswerSegment();

                    onComplete?.Invoke(fullResponse);
                }
            }
        }

        /// <summary>
        /// Clear the cached context aggregator, forcing a re-search on next request.
        /// Call this when the space scene changes.
        /// </summary>
        public static void ClearCachedAggregator()
        {
            // Clearing both fields makes the next FindContextAggregator call scan the scene again,
            // even after an earlier scan found nothing.
            cachedAggregator = null;
            aggregatorSearched = false;
        }

        /// <summary>
        /// Returns the cached aggregator while its Unity object is alive. If none is cached, or the
        /// cached one was destroyed, it scans loaded MonoBehaviours at most once until the next
        /// reset, and caches the first one that implements the interface.
        /// </summary>
        private IClaraContextAggregator FindContextAggregator()
        {
            // Return cached aggregator if still valid
            // Unity overloads == so destroyed objects show as null
            if (cachedAggregator != null)
            {
                // This comparison returns true if the underlying Unity object was destroyed
                if (cachedAggregator is UnityEngine.Object unityObj && unityObj == null)
                {
                    // A destroyed aggregator is dropped and the searched flag is reset, so this
                    // same call falls through to a fresh scan.
                    cachedAggregator = null;
                    aggregatorSearched = false;
                }
                else
                {
                    return cachedAggregator;
                }
            }

            // After a scan that found nothing, this returns null without scanning again. An
            // aggregator added to the scene later stays unseen until ClearCachedAggregator is
            // called.
            if (aggregatorSearched)
            {
                return null; // Already searched, nothing found
            }

            aggregatorSearched = true;

            // With default arguments, FindObjectsOfType skips inactive objects. If several
            // components qualify, the first one in the returned order wins.
            foreach (var component in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (component is IClaraContextAggregator aggregator)
                {
                    cachedAggregator = aggregator;
                    return cachedAggregator;
                }
            }

            return null;
        }

        #region Rate Limit Handling

        /// <summary>
        /// Returns the parsed object only when its type is user_limit or client_limit. Any other
        /// type, null output or parse exception yields null, and every caller replaces that null
        /// with a generic user limit.
        /// </summary>
        private static GatewayLimitError TryParseLimitError(string json)
        {
            try
            {
                // Fields missing from the JSON keep their defaults: null for strings and 0 for the
                // counts and retry seconds.
                var parsed = JsonUtility.FromJson<GatewayLimitError>(json);
                if (parsed != null)
                {
                    // Accept either per-user or client-scope limit responses.
                    if (parsed.type == "user_limit" || parsed.type == "client_limit")
                    {
                        return parsed;
                    }
                }
            }
            catch
            {
                // JSON parse failed — not a structured limit response
            }
            return null;
        }

        #endregion

        #region TTS Methods

        /// <summary>
        /// Request TTS audio for a text string via the gateway.
        /// Returns base64-encoded audio data on success.
        /// </summary>
        public IEnumerator RequestTTS(
            string text,
            Action<string> onSuccess,
            Action<string> onError,
            string voicePreset = null,
            Action<GatewayLimitError> onLimitReached = null,
            string voiceLanguage = null)
        {
            if (string.IsNullOrEmpty(gatewayUrl))
            {
                Debug.LogWarning("[ClaraGateway] Gateway URL not configured");
                onError?.Invoke("Gateway URL not configured");
                yield break;
            }

            if (string.IsNullOrEmpty(apiKey))
            {
                Debug.LogWarning("[ClaraGateway] Gateway API key not configured");
                onError?.Invoke("Gateway API key not configured");
                yield break;
            }

            // Empty or null text is rejected locally, so no request is sent for it.
            if (string.IsNullOrEmpty(text))
            {
                onError?.Invoke("Text cannot be empty");
                yield break;
            }

            var jsonPayload = JsonUtility.ToJson(new TTSRequest
            {
                text = text,
                voice_preset = voicePreset,
                voice_language = voiceLanguage
            });
            var endpoint = $"{gatewayUrl.TrimEnd('/')}/tts";

            if (debugMode)
            {
                // Logs at most the first 50 characters. The ellipsis is appended even when the
                // text is shorter than that.
                Debug.Log($"[ClaraGateway] TTS request for: {text.Substring(0, Math.Min(50, text.Length))}...");
            }

            using (var request = new UnityWebRequest(endpoint, "POST"))
            {
                var bodyRaw = Encoding.UTF8.GetBytes(jsonPayload);
                request.uploadHandler = new UploadHandlerRaw(bodyRaw);
                // A buffer handler is used because the TTS reply is one JSON object, read only
                // after the request completes.
                request.downloadHandler = new DownloadHandlerBuffer();

                request.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                request.SetRequestHeader("X-API-Key", apiKey);

                // Only the API key and optional user ID are sent here; the token and backend
                // headers from the chat request are not.
                if (!string.IsNullOrEmpty(userId))
                {
                    request.SetRequestHeader("X-User-Id", userId);
                }

                yield return request.SendWebRequest();

                if (request.result != UnityWebRequest.Result.Success)
                {
                    string errorMessage = request.error;
                    string responseBody = request.downloadHandler?.text;

                    // A 429 always lands inside the failure branch because its result is a
                    // protocol error. The limit handling mirrors the chat path: parse the body,
                    // fall back to a generic user limit, then call onLimitReached before onError.
                    if (request.responseCode == 429)
                    {
                        GatewayLimitError limitError = null;
                        if (!string.IsNullOrEmpty(responseBody))
                        {
                            limitError = TryParseLimitError(responseBody);
                        }

                        if (limitError == null)
                        {
                            limitError = new GatewayLimitError
                            {
                                error = "Usage limit reached",
                                type = "user_limit",
                                scope = "user",
                                retry_after_seconds = 0
                            };
                        }

                        Debug.LogWarning($"[ClaraGateway] TTS usage limit reached ({limitError.type}): {limitError.error} — retry in {limitError.retry_after_seconds}s");
                        onLimitReached?.Invoke(limitError);
                        onError?.Invoke(limitError.error);
                    }
                    else
                    {
                        // Unlike the chat path, an unparseable body is not truncated into the
                        // message; request.error is kept as is.
                        if (!string.IsNullOrEmpty(responseBody))
                        {
                            try
                            {
                                var errorResponse = JsonUtility.FromJson<GatewayErrorResponse>(responseBody);
                                if (!string.IsNullOrEmpty(errorResponse?.error))
                                {
                                    errorMessage = errorResponse.error;
                                }
                            }
                            catch
                            {
                                // Use raw error if JSON parsing fails
                            }
                        }

                        Debug.LogError($"[ClaraGateway] TTS request failed: {errorMessage}");
                        onError?.Invoke(errorMessage);
                    }
                }
                else
                {
                    try
                    {
                        // Success needs both success set to true and non-empty audio. A reply of
                        // {"success":true,"audio":""} is therefore reported as missing audio.
                        // Invalid JSON is caught and reported as a parse failure.
                        var response = JsonUtility.FromJson<TTSResponse>(request.downloadHandler.text);
                        if (response.success && !string.IsNullOrEmpty(response.audio))
                        {
                            if (debugMode)
                            {
                                Debug.Log($"[ClaraGateway] TTS response received: {response.audio.Length} chars base64");
                            }
                            onSuccess?.Invoke(response.audio);
                        }
                        else
                        {
                            onError?.Invoke("TTS response missing audio data");
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogError($"[ClaraGateway] Failed to parse TTS response: {e.Message}");
                        onError?.Invoke($"Failed to parse TTS response: {e.Message}");
                    }
                }
            }
        }

        #endregion

        #region STT Methods

        /// <summary>
        /// Request a transcript of a recording via the gateway. The samples go as base64-encoded
        /// 16-bit PCM mono WAV; an empty transcript means no speech was heard.
        /// </summary>
        public IEnumerator RequestSTT(
            float[] samples,
            int sampleRate,
            Action<string> onSuccess,
            Action<string> onError,
            Action<GatewayLimitError> onLimitReached = null)
        {
            // One combined guard. When both values are missing, only the URL is named in the
            // message.
            if (string.IsNullOrEmpty(gatewayUrl) || string.IsNullOrEmpty(apiKey))
            {
                string missing = string.IsNullOrEmpty(gatewayUrl) ? "Gateway URL" : "Gateway API key";
                Debug.LogWarning($"[ClaraGateway] {missing} not configured");
                onError?.Invoke($"{missing} not configured");
                yield break;
            }

            // The whole recording is encoded before the request is created, so its size fixes the
            // body size.
            var jsonPayload = JsonUtility.ToJson(new STTRequest { audio = EncodeWav(samples, sampleRate) });

            using (var request = new UnityWebRequest($"{gatewayUrl.TrimEnd('/')}/stt", "POST"))
            {
                request.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(jsonPayload));
                request.downloadHandler = new DownloadHandlerBuffer();
                request.SetRequestHeader("Content-Type", "application/json; charset=utf-8");
                request.SetRequestHeader("X-API-Key", apiKey);
                if (!string.IsNullOrEmpty(userId))
                {
                    request.SetRequestHeader("X-User-Id", userId);
                }

                yield return request.SendWebRequest();

                // The body is read once and shared by the limit, error and success branches below.
                string responseBody = request.downloadHandler?.text;
                // Checked before request.result, as in the chat path. The fallback leaves
                // retry_after_seconds at 0, and yield break ends the coroutine after the two
                // callbacks.
                if (request.responseCode == 429)
                {
                    GatewayLimitError limitError = TryParseLimitError(responseBody)
                        ?? new GatewayLimitError { error = "Usage limit reached", type = "user_limit", scope = "user" };
                    Debug.LogWarning($"[ClaraGateway] STT usage limit reached ({limitError.type}): {limitError.error}");
                    onLimitReached?.Invoke(limitError);
                    onError?.Invoke(limitError.error);
                    yield break;
                }

                if (request.result != UnityWebRequest.Result.Success)
                {
                    string errorMessage = request.error;
                    try
                    {
                        // An empty or invalid body either parses to null or throws. In both cases
                        // errorMessage stays as request.error.
                        string bodyError = JsonUtility.FromJson<GatewayErrorResponse>(responseBody)?.error;
                        errorMessage = string.IsNullOrEmpty(bodyError) ? errorMessage : bodyError;
                    }
                    catch
                    {
                        // Use raw error if JSON parsing fails
                    }
                    Debug.LogError($"[ClaraGateway] STT request failed: {errorMessage}");
                    onError?.Invoke(errorMessage);
                    yield break;
                }

                try
                {
                    // A successful reply with a null text field is passed on as an empty string,
                    // never as null.
                    var response = JsonUtility.FromJson<STTResponse>(responseBody);
                    if (response.success)
                    {
                        onSuccess?.Invoke(response.text ?? string.Empty);
                    }
                    else
                    {
                        onError?.Invoke("STT response was not successful");
                    }
                }
                catch (Exception e)
                {
                    Debug.LogError($"[ClaraGateway] Failed to parse STT response: {e.Message}");
                    onError?.Invoke($"Failed to parse STT response: {e.Message}");
                }
            }
        }

        /// <summary>
        /// A recording as base64-encoded 16-bit PCM mono WAV, the form TTS audio comes back in.
        /// </summary>
        private static string EncodeWav(float[] samples, int sampleRate)
        {
            // Builds a standard 44-byte WAV header followed by the samples. BinaryWriter writes
            // each integer little-endian, as the format requires.
            using (var memory = new System.IO.MemoryStream())
            using (var writer = new System.IO.BinaryWriter(memory))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // RIFF chunk size is the file length minus 8, which is 36 header bytes plus 2
                // bytes per sample. For example, 1 second at 16000 Hz is 16000 samples: 32000 data
                // bytes, 32036 written here, a 32044-byte file and 42728 base64 characters.
                writer.Write(36 + samples.Length * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                // The fmt chunk has 16 bytes of body, audio format 1 (integer PCM) and a channel
                // count of 1.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                // Byte rate is sampleRate * 2 because one channel of 2-byte samples fills 2 bytes
                // per frame. Block align is 2 and bit depth is 16.
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Length * 2);
                foreach (float sample in samples)
                {
                    // Samples are clamped to -1..1 and then scaled, and the cast truncates toward
                    // zero. So 0.5 becomes 16383, 1.5 clamps to 32767, and -1 becomes -32767,
                    // never -32768.
                    writer.Write((short)(Mathf.Clamp(sample, -1f, 1f) * short.MaxValue));
                }
                writer.Flush();
                // Flushing first ensures every written byte is in the stream before ToArray copies
                // it for encoding.
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        #endregion

        #region Data Classes

        /// <summary>
        /// Custom download handler that parses SSE events from the gateway
        /// </summary>
        private class GatewayStreamHandler : DownloadHandlerScript
        {
            /// <summary>
            /// fullResponse holds only chunk-event text. rawResponse holds every decoded character,
            /// including event and data lines, and is used for error and limit bodies.
            /// </summary>
            private readonly System.Text.StringBuilder fullResponse = new System.Text.StringBuilder();
            private readonly System.Text.StringBuilder rawResponse = new System.Text.StringBuilder();
            /// <summary>
            /// Holds the trailing partial line until its newline arrives in a later read.
            /// </summary>
            private string buffer = "";
            /// <summary>
            /// One decoder for the whole download, so its carry-over state spans ReceiveData calls.
            /// </summary>
            private readonly System.Text.Decoder utf8Decoder = Encoding.UTF8.GetDecoder();
            private readonly System.Action<string> onChunk;
            private readonly System.Action<bool> onRagDecision;
            private readonly System.Action<string> onGatewayError;
            private readonly System.Action<string, string, ClaraFunctionMark[]> onAudioChunk;
            private readonly System.Action onAudioComplete;
            private readonly System.Action onMessageEnd;
            private readonly bool debugMode;
            // Buffer the user-visible answer text since the last message_end /
            // completion. Powers ClaraDebugLog's "Answer" segment per gateway
            // message_end event. Only populated by `chunk` events.
            private readonly System.Text.StringBuilder answerSegment = new System.Text.StringBuilder();
            /// <summary>
            /// Stamped when the first chunk of each answer segment arrives and passed along when
            /// the segment is recorded.
            /// </summary>
            private System.DateTime answerStartedAt;

            public GatewayStreamHandler(
                System.Action<string> onChunk,
                System.Action<bool> onRagDecision,
                System.Action<string> onGatewayError,
                System.Action<string, string, ClaraFunctionMark[]> onAudioChunk,
                System.Action onAudioComplete,
                bool debugMode,
                System.Action onMessageEnd = null)
            {
                this.onChunk = onChunk;
                this.onRagDecision = onRagDecision;
                this.onGatewayError = onGatewayError;
                this.onAudioChunk = onAudioChunk;
                this.onAudioComplete = onAudioComplete;
                this.onMessageEnd = onMessageEnd;
                this.debugMode = debugMode;
            }
            /// <summary>
            /// Kept across ReceiveData calls because an event line and its data line can arrive in
            /// different network reads. A blank line resets it.
            /// </summary>
            private string currentEvent = "";

            protected override bool ReceiveData(byte[] data, int dataLength)
            {
                // Returning true keeps the download running; returning false would abort it.
                if (data == null || dataLength == 0)
                {
                    return true;
                }

                // The decoder keeps the first bytes of a multi-byte UTF-8 character split across
                // two chunks until the rest arrives.
                var chars = new char[utf8Decoder.GetCharCount(data, 0, dataLength)];
                // For example, a 3-byte character split 2 + 1 across reads yields no character
                // from the first read and the whole character from the second.
                var chunk = new string(chars, 0, utf8Decoder.GetChars(data, 0, dataLength, chars, 0));

                // Keep raw response for error handling
                rawResponse.Append(chunk);

                // For example, if buffer becomes `data: {...}\n\nevent: ch`, the loop handles the
                // data line and the blank line, then leaves `event: ch` for the next read.
                buffer += chunk;

                // Process complete lines
                while (buffer.Contains("\n"))
                {
                    int lineEnd = buffer.IndexOf('\n');
                    // Trim removes a trailing carriage return, so streams with CRLF line endings
                    // parse the same as LF streams.
                    var line = buffer.Substring(0, lineEnd).Trim();
                    buffer = buffer.Substring(lineEnd + 1);

                    ProcessSSELine(line);
                }

                return true;
            }

            private void ProcessSSELine(string line)
            {
                // A blank line clears the event name, so a data line without a new event line
                // after it is ignored.
                if (string.IsNullOrEmpty(line))
                {
                    // Empty line marks end of event
                    currentEvent = "";
                    return;
                }

                // The prefix must have exactly one space after the colon. A line such as
                // event:chunk matches neither prefix and is dropped.
                if (line.StartsWith("event: "))
                {
                    currentEvent = line.Substring(7);
                    return;
                }

                if (line.StartsWith("data: "))
                {
                    // Each data line is parsed as a separate JSON value; consecutive data lines
                    // are never joined.
                    var jsonData = line.Substring(6);

                    try
                    {
                        // Unknown event names, and data arriving before any event line, match no
                        // case and are ignored.
                        switch (currentEvent)
                        {
                            case "rag_decision":
                                // Gateway tells us if RAG was used
                                var ragData = JsonUtility.FromJson<RagDecisionData>(jsonData);
                                if (debugMode)
                                {
                                    Debug.Log($"[ClaraGateway] RAG decision: {ragData.use_rag}");
                                }
                                onRagDecision?.Invoke(ragData.use_rag);
                                break;

                            case "chunk":
                                // Text chunk from the LLM
                                var chunkData = JsonUtility.FromJson<ChunkData>(jsonData);
                                // Empty content fires nothing and does not start a new answer
                                // segment or its timestamp.
                                if (!string.IsNullOrEmpty(chunkData?.content))
                                {
                                    fullResponse.Append(chunkData.content);
                                    if (answerSegment.Length == 0)
                                    {
                                        answerStartedAt = System.DateTime.Now;
                                    }
                                    answerSegment.Append(chunkData.content);
                                    onChunk?.Invoke(chunkData.content);
                                }
                                break;

                            case "error":
                                // Server error
                                var errorData = JsonUtility.FromJson<GatewayErrorEvent>(jsonData);
                                Debug.LogError($"[ClaraGateway] Server error: {errorData.message} ({errorData.type})");
                                // Calls the chat caller's onError during streaming. Parsing
                                // continues, so later chunks still arrive.
                                onGatewayError?.Invoke(errorData.message);
                                break;

                            case "status":
                                // Status updates
                                if (debugMode)
                                {
                                    // The payload is parsed only when debugging, because it is
                                    // used only for the log line.
                                    var statusData = JsonUtility.FromJson<StatusData>(jsonData);
                                    Debug.Log($"[ClaraGateway] Status: {statusData.message}");
                                }
                                break;

                            case "start":
                                // Stream started - reports the model used
                                if (debugMode)
                                {
                                    var startData = JsonUtility.FromJson<StartData>(jsonData);
                                    Debug.Log($"[ClaraGateway] Using model: {startData.model}");
                                }
                                break;

                            case "audio_chunk":
                                // Audio data for a sentence
                                var audioData = JsonUtility.FromJson<AudioChunkData>(jsonData);
                                if (!string.IsNullOrEmpty(audioData?.audio))
                                {
                                    if (debugMode)
                                    {
                                        Debug.Log($"[ClaraGateway] Audio chunk received: {audioData.sentence?.Substring(0, Math.Min(30, audioData.sentence?.Length ?? 0))}...");
                                    }

                                    // Convert function marks
                                    ClaraFunctionMark[] marks = null;
                                    // marks stays null when the event has no function marks.
                                    // Otherwise each wire mark is copied into a ClaraFunctionMark
                                    // in the same order.
                                    if (audioData.function_marks != null && audioData.function_marks.Length > 0)
                                    {
                                        marks = new ClaraFunctionMark[audioData.function_marks.Length];
                                        for (int i = 0; i < audioData.function_marks.Length; i++)
                                        {
                                            marks[i] = new ClaraFunctionMark
                                            {
                                                TimeSeconds = audioData.function_marks[i].time_seconds,
                                                FunctionCall = audioData.function_marks[i].function_call
                                            };
                                        }
                                    }

                                    // Audio is forwarded only when non-empty, together with its
                                    // sentence, which may be null.
                                    onAudioChunk?.Invoke(audioData.audio, audioData.sentence, marks);
                                }
                                break;

                            case "audio_complete":
                                // All audio chunks sent
                                if (debugMode)
                                {
                                    Debug.Log("[ClaraGateway] Audio complete");
                                }
                                onAudioComplete?.Invoke();
                                break;

                            case "message_end":
                                // Gateway delimited a message inside a longer response.
                                // Flush the per-message buffered text to ClaraDebugLog
                                // as one Answer entry and notify the caller; the next
                                // chunk starts a fresh Answer segment.
                                if (debugMode)
                                {
                                    Debug.Log("[ClaraGateway] Message end (thinking continues)");
                                }
                                // Flushing before onMessageEnd puts the finished answer into the
                                // debug log before the caller reacts. The next chunk then starts a
                                // new segment with a fresh timestamp.
                                FlushAnswerSegment();
                                onMessageEnd?.Invoke();
                                break;
                        }
                    }
                    catch (Exception e)
                    {
                        // A malformed data line is dropped on its own. The stream and the current
                        // event name are unaffected.
                        if (debugMode)
                        {
                            Debug.LogWarning($"[ClaraGateway] Failed to parse SSE data: {e.Message}");
                        }
                    }
                }
            }

            /// <summary>
            /// Does nothing when the segment is empty. The final flush after a trailing message_end
            /// therefore records nothing twice.
            /// </summary>
            public void FlushAnswerSegment()
            {
                if (answerSegment.Length == 0)
                {
                    return;
                }
                ClaraDebugLog.RecordAnswer(answerSegment.ToString(), answerStartedAt);
                answerSegment.Clear();
            }

            public string GetFullResponse()
            {
                return fullResponse.ToString();
            }

            public string GetRawResponse()
            {
                return rawResponse.ToString();
            }

            /// <summary>
            /// Overriding GetText makes downloadHandler.text return the same raw text as
            /// GetRawResponse.
            /// </summary>
            protected override string GetText()
            {
                return rawResponse.ToString();
            }
        }

        // Gateway request/response structures
        [System.Serializable]
        private class GatewayRequest
        {
            /// <summary>
            /// JsonUtility uses the field names as JSON keys, so renaming a field changes the wire
            /// format. enabled_tools and recallable_contexts must not become the first field,
            /// because the strip regex removes only a comma before the key.
            /// </summary>
            public string message;
            public GatewayHistoryMessage[] history;
            public bool tts_enabled;
            public string runtime_context;
            public string local_function_tools;
            public string world;
            public string situation;
            public string system_prompt;
            public string voice_preset;
            public string voice_language;
            public bool skip_rag;
            public ContextSlices context_slices;
            /// <summary>
            /// Per-request conversation-scope override.
            /// Sent as "default" when no mode is given.
            /// </summary>
            public string context_mode;

            /// <summary>
            /// Contexts for the "recall" context mode. Removed from the
            /// payload when not supplied.
            /// </summary>
            public ClaraGatewayClient.RecallableContext[] recallable_contexts;

            /// <summary>
            /// Whitelist of tool names the backend should expose for this chat turn.
            /// Removed from the payload when not supplied (no whitelist).
            /// </summary>
            public string[] enabled_tools;

            /// <summary>
            /// Content identifier from the content id provider; null when none is supplied.
            /// </summary>
            public string content_id;

            /// <summary>
            /// Workspace identifier from the workspace id provider; null when none is supplied.
            /// </summary>
            public string workspace_id;
        }

        /// <summary>
        /// One context the assistant may request for recall.
        /// </summary>
        [System.Serializable]
        public class RecallableContext
        {
            /// <summary>The context key.</summary>
            public string key;
            /// <summary>Human-readable label for the context.</summary>
            public string label;
        }

        /// <summary>
        /// Wire form of one history entry, holding only role and content.
        /// </summary>
        [System.Serializable]
        private class GatewayHistoryMessage
        {
            public string role;
            public string content;
        }

        [System.Serializable]
        private class GatewayErrorResponse
        {
            public string error;
        }

        /// <summary>
        /// Built from a 429 body, or filled with generic values when that body cannot be parsed.
        /// Counts and retry seconds are 0 when the server omits them.
        /// </summary>
        [System.Serializable]
        public class GatewayLimitError
        {
            public string error;
            public string type;            // "user_limit" or "client_limit"
            public string scope;           // "user" or "client"
            public string limit_name;
            public int max;
            public int window_seconds;
            public int current;
            public int retry_after_seconds;
            public string reset_at;

            /// <summary>
            /// These compare exact, case-sensitive strings, so any other type makes both properties
            /// false.
            /// </summary>
            public bool IsUserLimit => type == "user_limit";
            public bool IsClientLimit => type == "client_limit";
        }

        /// <summary>
        /// Payload of the rag_decision event.
        /// </summary>
        [System.Serializable]
        private class RagDecisionData
        {
            public bool use_rag;
        }

        /// <summary>
        /// Payload of a chunk event. Its content is appended to the full response and to the
        /// current answer segment.
        /// </summary>
        [System.Serializable]
        private class ChunkData
        {
            public string content;
        }

        /// <summary>
        /// Payload of a stream error event. Only message reaches the caller; type is used only in
        /// the log line.
        /// </summary>
        [System.Serializable]
        private class GatewayErrorEvent
        {
            public string message;
            public string type;
        }

        [System.Serializable]
        private class StatusData
        {
            public string message;
        }

        [System.Serializable]
        private class StartData
        {
            public string model;
        }

        [System.Serializable]
        private class AudioChunkData
        {
            public string audio;           // base64-encoded audio
            public string sentence;        // The sentence this audio represents
            public AudioFunctionMarkData[] function_marks;
        }

        [System.Serializable]
        private class AudioFunctionMarkData
        {
            /// <summary>
            /// Copied into ClaraFunctionMark.TimeSeconds and FunctionCall for each audio chunk.
            /// </summary>
            public float time_seconds;
            public string function_call;
        }

        // TTS request/response structures
        [System.Serializable]
        private class TTSRequest
        {
            public string text;
            public string voice_preset;
            public string voice_language;
        }

        /// <summary>
        /// Success needs success set to true and non-empty audio. The text field is parsed but
        /// never read.
        /// </summary>
        [System.Serializable]
        private class TTSResponse
        {
            public string audio;   // base64-encoded audio
            public string text;
            public bool success;
        }

        // STT request/response structures
        [System.Serializable]
        private class STTRequest
        {
            public string audio;   // base64-encoded 16-bit PCM mono WAV
        }

        /// <summary>
        /// A null text field is turned into an empty string before it reaches onSuccess.
        /// </summary>
        [System.Serializable]
        private class STTResponse
        {
            public string text;
            public bool success;
        }

        #endregion
    }
}
