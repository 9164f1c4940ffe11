// Stand-in for the outside Clara gateway server the program talks to. It is no language model:
// Clara's reply is computed from what the request sent (the user's message echoed with its
// markers, the number of history messages, the runtime context parts that came with it). Its /stt
// route is a plain stand-in too: no speech recognizer can be had here, so it answers from the
// recording itself (silence, or how long the sound lasts).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Melritec.Spaces.Gateway
{
    /// <summary>
    /// The stand-in Clara gateway: an HTTP server on 127.0.0.1 answering <c>POST /chat</c> with a
    /// server-sent event stream, <c>POST /tts</c> with a WAV and <c>POST /stt</c> with a transcript, checking the API key and a
    /// per-user usage limit (requests per fixed window) on every route.
    /// </summary>
    public class GatewayServer : IDisposable
    {
        private const string ModelName = "gateway-stand-in";
        private const int ChunkLength = 10;
        private const int ChunkDelayMilliseconds = 15;
        private const int SampleRate = 16000;
        private const double SecondsPerCharacter = 0.06;
        private const double MinimumSpeechSeconds = 0.3;
        private const double ToneFrequency = 220.0;
        private const double ToneAmplitude = 600.0;
        private const int SilenceThreshold = 300;

        // The marker pattern of the client's ClaraFunctionParser: [[name]] or [[name:key=value,...]].
        private static readonly Regex MarkerPattern = new Regex(
            @"\[\[([a-zA-Z_][a-zA-Z0-9_]*):?([^\]]*)\]\]",
            RegexOptions.Compiled);

        private static readonly Regex WhitespacePattern = new Regex(@"\s+", RegexOptions.Compiled);

        // Fields are read as the client's JsonUtility writes them. Writing keeps the default
        // escaping, which writes every non-ASCII character as \uXXXX, so no network read of the
        // stream can split a multi-byte character.
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { IncludeFields = true };

        private readonly int requestedPort;
        private readonly string apiKey;
        private readonly int usageLimit;
        private readonly int windowSeconds;
        private readonly Dictionary<string, UsageWindow> usageByUser = new Dictionary<string, UsageWindow>();
        private readonly object usageLock = new object();
        private readonly Dictionary<string, JsonElement> workspaces = new Dictionary<string, JsonElement>();
        private const string WorkspacesPath = "/workspaces/";
        private HttpListener listener;
        private Task acceptLoop;

        /// <summary>
        /// Creates the server; it listens only once <see cref="Start"/> is called.
        /// </summary>
        /// <param name="port">Loopback port to bind; 0 picks a free one.</param>
        /// <param name="apiKey">The key every request must carry in <c>X-API-Key</c>.</param>
        /// <param name="usageLimit">Requests each user (<c>X-User-Id</c>) may make per window.</param>
        /// <param name="windowSeconds">Length of a user's fixed usage window, starting at the user's first request in it.</param>
        public GatewayServer(int port, string apiKey, int usageLimit, int windowSeconds)
        {
            requestedPort = port;
            this.apiKey = apiKey;
            this.usageLimit = usageLimit;
            this.windowSeconds = windowSeconds;
        }

        /// <summary>The port the server is bound to (0 before <see cref="Start"/>).</summary>
        public int Port { get; private set; }

        /// <summary>The base address, <c>http://127.0.0.1:PORT</c>, without a trailing slash.</summary>
        public string Url => $"http://127.0.0.1:{Port}";

        /// <summary>
        /// Binds the port on 127.0.0.1 and starts answering requests, each on its own task.
        /// </summary>
        public void Start()
        {
            // A free port found by probing may be taken before it is bound again, so a picked port
            // is tried a few times.
            int attempts = requestedPort == 0 ? 10 : 1;
            for (int attempt = 1; ; attempt++)
            {
                int port = requestedPort == 0 ? FindFreePort() : requestedPort;
                var candidate = new HttpListener();
                candidate.Prefixes.Add($"http://127.0.0.1:{port}/");
                try
                {
                    candidate.Start();
                    listener = candidate;
                    Port = port;
                    break;
                }
                catch (HttpListenerException) when (attempt < attempts)
                {
                    candidate.Close();
                }
            }

            HttpListener active = listener;
            acceptLoop = Task.Run(() => AcceptLoopAsync(active));
        }

        /// <summary>
        /// Stops listening and closes open connections; a stream still being written ends there.
        /// </summary>
        public void Stop()
        {
            HttpListener active = listener;
            if (active == null)
            {
                return;
            }
            listener = null;
            active.Close();
            try
            {
                acceptLoop?.Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
                // The loop ends by the listener's closing; how it ends does not matter here.
            }
            acceptLoop = null;
        }

        /// <summary>Stops the server.</summary>
        public void Dispose()
        {
            Stop();
        }

        private static int FindFreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private async Task AcceptLoopAsync(HttpListener active)
        {
            while (active.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await active.GetContextAsync().ConfigureAwait(false);
                }
                catch (HttpListenerException)
                {
                    break;
                }
                catch (ObjectDisposedException)
                {
                    break;
                }
                catch (InvalidOperationException)
                {
                    break;
                }
                _ = Task.Run(() => HandleAsync(context));
            }
        }

        private async Task HandleAsync(HttpListenerContext context)
        {
            HttpListenerResponse response = context.Response;
            try
            {
                HttpListenerRequest request = context.Request;
                if (request.Headers["X-API-Key"] != apiKey)
                {
                    await WriteJsonAsync(response, 401, new { error = "Invalid API key" }).ConfigureAwait(false);
                    return;
                }

                string userId = request.Headers["X-User-Id"];
                object limitBody = CountRequest(string.IsNullOrEmpty(userId) ? "anonymous" : userId);
                if (limitBody != null)
                {
                    await WriteJsonAsync(response, 429, limitBody).ConfigureAwait(false);
                    return;
                }

                string route = request.HttpMethod + " " + request.Url.AbsolutePath;
                if (route == "POST /chat")
                {
                    await HandleChatAsync(request, response).ConfigureAwait(false);
                }
                else if (route == "POST /tts")
                {
                    await HandleTtsAsync(request, response).ConfigureAwait(false);
                }
                else if (route == "POST /stt")
                {
                    await HandleSttAsync(request, response).ConfigureAwait(false);
                }
                else if (request.Url.AbsolutePath.StartsWith(WorkspacesPath) && (request.HttpMethod == "GET" || request.HttpMethod == "PUT"))
                {
                    await HandleWorkspaceAsync(request, response, request.Url.AbsolutePath.Substring(WorkspacesPath.Length)).ConfigureAwait(false);
                }
                else
                {
                    await WriteJsonAsync(response, 404, new { error = $"Unknown route: {route}" }).ConfigureAwait(false);
                }
            }
            catch (Exception e)
            {
                // A client that went away, or the server stopping mid-stream, ends up here; a
                // status can still be sent only when nothing was written yet.
                try
                {
                    await WriteJsonAsync(response, 500, new { error = e.Message }).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // Headers already sent or the connection is gone.
                }
            }
            finally
            {
                try
                {
                    response.Close();
                }
                catch (Exception)
                {
                    // The connection is gone.
                }
            }
        }

        /// <summary>
        /// Counts one request for the user; returns the 429 limit body when the user has used up
        /// the window, else null.
        /// </summary>
        private object CountRequest(string userId)
        {
            lock (usageLock)
            {
                DateTime now = DateTime.UtcNow;
                if (!usageByUser.TryGetValue(userId, out UsageWindow usage) || now >= usage.ResetAt)
                {
                    usage = new UsageWindow { ResetAt = now.AddSeconds(windowSeconds) };
                    usageByUser[userId] = usage;
                }

                if (usage.Count >= usageLimit)
                {
                    int retryAfterSeconds = Math.Max(1, (int)Math.Ceiling((usage.ResetAt - now).TotalSeconds));
                    return new
                    {
                        error = "Usage limit reached",
                        type = "user_limit",
                        scope = "user",
                        limit_name = "requests_per_window",
                        max = usageLimit,
                        window_seconds = windowSeconds,
                        current = usage.Count,
                        retry_after_seconds = retryAfterSeconds,
                        reset_at = usage.ResetAt.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture),
                    };
                }

                usage.Count++;
                return null;
            }
        }

        private async Task HandleChatAsync(HttpListenerRequest request, HttpListenerResponse response)
        {
            ChatRequest chat;
            try
            {
                chat = await ReadJsonAsync<ChatRequest>(request).ConfigureAwait(false);
            }
            catch (JsonException e)
            {
                await WriteJsonAsync(response, 400, new { error = $"Malformed JSON: {e.Message}" }).ConfigureAwait(false);
                return;
            }

            var messages = new List<string> { BuildEchoMessage(chat) };
            string contextMessage = BuildContextMessage(chat);
            if (contextMessage != null)
            {
                messages.Add(contextMessage);
            }

            response.StatusCode = 200;
            response.ContentType = "text/event-stream";
            response.SendChunked = true;
            response.Headers["Cache-Control"] = "no-cache";
            Stream stream = response.OutputStream;

            await WriteEventAsync(stream, "start", new { model = ModelName }).ConfigureAwait(false);
            for (int index = 0; index < messages.Count; index++)
            {
                if (index > 0)
                {
                    await WriteEventAsync(stream, "message_end", new { }).ConfigureAwait(false);
                }
                foreach (string piece in CutIntoChunks(messages[index]))
                {
                    await WriteEventAsync(stream, "chunk", new { content = piece }).ConfigureAwait(false);
                    await Task.Delay(ChunkDelayMilliseconds).ConfigureAwait(false);
                }
            }

            if (chat.tts_enabled)
            {
                foreach (string message in messages)
                {
                    foreach (string sentence in SplitSentences(message))
                    {
                        await WriteEventAsync(stream, "audio_chunk", BuildAudioChunk(sentence)).ConfigureAwait(false);
                    }
                }
                await WriteEventAsync(stream, "audio_complete", new { }).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// The Spaces backend's workspaces: PUT stores the message it is sent under the
        /// workspace's identifier, GET answers with what was stored.
        /// </summary>
        private async Task HandleWorkspaceAsync(HttpListenerRequest request, HttpListenerResponse response, string identifier)
        {
            if (request.HttpMethod == "PUT")
            {
                JsonElement message;
                try
                {
                    message = (await ReadJsonAsync<JsonDocument>(request).ConfigureAwait(false)).RootElement.Clone();
                }
                catch (JsonException e)
                {
                    await WriteJsonAsync(response, 400, new { error = $"Malformed JSON: {e.Message}" }).ConfigureAwait(false);
                    return;
                }
                lock (workspaces)
                {
                    workspaces[identifier] = message;
                }
                await WriteJsonAsync(response, 200, message).ConfigureAwait(false);
                return;
            }

            JsonElement stored;
            bool found;
            lock (workspaces)
            {
                found = workspaces.TryGetValue(identifier, out stored);
            }
            if (found)
            {
                await WriteJsonAsync(response, 200, stored).ConfigureAwait(false);
            }
            else
            {
                await WriteJsonAsync(response, 404, new { error = $"Unknown workspace: {identifier}" }).ConfigureAwait(false);
            }
        }

        private async Task HandleTtsAsync(HttpListenerRequest request, HttpListenerResponse response)
        {
            TtsRequest tts;
            try
            {
                tts = await ReadJsonAsync<TtsRequest>(request).ConfigureAwait(false);
            }
            catch (JsonException e)
            {
                await WriteJsonAsync(response, 400, new { error = $"Malformed JSON: {e.Message}" }).ConfigureAwait(false);
                return;
            }

            if (string.IsNullOrWhiteSpace(tts.text))
            {
                await WriteJsonAsync(response, 400, new { error = "Text cannot be empty" }).ConfigureAwait(false);
                return;
            }

            string audio = BuildWavBase64(SpokenText(tts.text).Length);
            await WriteJsonAsync(response, 200, new { success = true, audio, text = tts.text }).ConfigureAwait(false);
        }

        /// <summary>
        /// A stand-in for speech recognition: an empty text when every sample is near silence,
        /// else the length of the sound heard; audio that is no 16-bit PCM WAV is a 400.
        /// </summary>
        private async Task HandleSttAsync(HttpListenerRequest request, HttpListenerResponse response)
        {
            SttRequest stt;
            try
            {
                stt = await ReadJsonAsync<SttRequest>(request).ConfigureAwait(false);
            }
            catch (JsonException e)
            {
                await WriteJsonAsync(response, 400, new { error = $"Malformed JSON: {e.Message}" }).ConfigureAwait(false);
                return;
            }

            double seconds = ReadWav(stt.audio, out bool silent);
            if (seconds < 0)
            {
                await WriteJsonAsync(response, 400, new { error = "Audio is not a 16-bit PCM WAV" }).ConfigureAwait(false);
                return;
            }

            string text = silent ? "" : string.Format(CultureInfo.InvariantCulture, "({0:0.0} s of speech)", seconds);
            await WriteJsonAsync(response, 200, new { success = true, text }).ConfigureAwait(false);
        }

        /// <summary>
        /// Reads a base64 16-bit PCM WAV: its length in seconds and whether every sample is near
        /// silence; -1 when it is no such WAV.
        /// </summary>
        private static double ReadWav(string base64, out bool silent)
        {
            silent = true;
            byte[] wav;
            try
            {
                wav = Convert.FromBase64String(base64 ?? "");
            }
            catch (FormatException)
            {
                return -1;
            }
            if (wav.Length < 12 || Encoding.ASCII.GetString(wav, 0, 4) != "RIFF" || Encoding.ASCII.GetString(wav, 8, 4) != "WAVE")
            {
                return -1;
            }

            int bytesPerSecond = 0;
            for (int position = 12; position + 8 <= wav.Length; position += 8 + BitConverter.ToInt32(wav, position + 4))
            {
                string chunkId = Encoding.ASCII.GetString(wav, position, 4);
                if (chunkId == "fmt " && BitConverter.ToInt16(wav, position + 22) == 16)
                {
                    bytesPerSecond = BitConverter.ToInt32(wav, position + 16);
                }
                else if (chunkId == "data" && bytesPerSecond > 0)
                {
                    int end = Math.Min(wav.Length, position + 8 + BitConverter.ToInt32(wav, position + 4));
                    for (int sample = position + 8; sample + 1 < end; sample += 2)
                    {
                        silent &= Math.Abs((int)BitConverter.ToInt16(wav, sample)) < SilenceThreshold;
                    }
                    return (double)(end - position - 8) / bytesPerSecond;
                }
            }
            return -1;
        }

        /// <summary>Clara's first message: the history count, then the user's message with its markers.</summary>
        private static string BuildEchoMessage(ChatRequest chat)
        {
            int historyCount = chat.history?.Length ?? 0;
            string noun = historyCount == 1 ? "message" : "messages";
            return $"I have {historyCount} earlier {noun}. You said: {chat.message}";
        }

        /// <summary>Clara's second message, when a system prompt or runtime context came: its parts and their sizes.</summary>
        private static string BuildContextMessage(ChatRequest chat)
        {
            var parts = new List<string>();
            AddContextPart(parts, "system_prompt", chat.system_prompt);
            AddContextPart(parts, "runtime_context", chat.runtime_context);
            AddContextPart(parts, "world", chat.world);
            AddContextPart(parts, "situation", chat.situation);
            AddContextPart(parts, "local_function_tools", chat.local_function_tools);
            return parts.Count == 0 ? null : $"Context received: {string.Join(", ", parts)}.";
        }

        private static void AddContextPart(List<string> parts, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                parts.Add($"{name} ({value.Length} {(value.Length == 1 ? "char" : "chars")})");
            }
        }

        /// <summary>
        /// Cuts text into pieces of about <see cref="ChunkLength"/> characters, with one cut inside
        /// every marker so each marker straddles two chunks.
        /// </summary>
        private static List<string> CutIntoChunks(string text)
        {
            var cuts = new SortedSet<int>();
            for (int position = ChunkLength; position < text.Length; position += ChunkLength)
            {
                cuts.Add(position);
            }
            foreach (Match marker in MarkerPattern.Matches(text))
            {
                if (cuts.GetViewBetween(marker.Index + 1, marker.Index + marker.Length - 1).Count == 0)
                {
                    cuts.Add(marker.Index + marker.Length / 2);
                }
            }
            cuts.Add(text.Length);

            var pieces = new List<string>();
            int start = 0;
            foreach (int cut in cuts)
            {
                int end = cut;
                // Never split a surrogate pair.
                if (end < text.Length && char.IsLowSurrogate(text[end]))
                {
                    end++;
                }
                if (end > start)
                {
                    pieces.Add(text.Substring(start, end - start));
                    start = end;
                }
            }
            return pieces;
        }

        /// <summary>
        /// Splits text into sentences ending at '.', '!' or '?' followed by whitespace or the end;
        /// such a character inside a marker ends nothing.
        /// </summary>
        private static List<string> SplitSentences(string text)
        {
            var markerEnds = new Dictionary<int, int>();
            foreach (Match marker in MarkerPattern.Matches(text))
            {
                markerEnds[marker.Index] = marker.Index + marker.Length;
            }

            var sentences = new List<string>();
            int start = 0;
            for (int index = 0; index < text.Length; index++)
            {
                if (markerEnds.TryGetValue(index, out int markerEnd))
                {
                    index = markerEnd - 1;
                    continue;
                }
                char character = text[index];
                bool ends = character == '.' || character == '!' || character == '?';
                if (ends && (index + 1 == text.Length || char.IsWhiteSpace(text[index + 1])))
                {
                    AddSentence(sentences, text.Substring(start, index + 1 - start));
                    start = index + 1;
                }
            }
            AddSentence(sentences, text.Substring(start));
            return sentences;
        }

        /// <summary>
        /// Adds a sentence; one with nothing to say (only markers and punctuation) joins the
        /// sentence before it, so its markers fall at that sentence's end.
        /// </summary>
        private static void AddSentence(List<string> sentences, string sentence)
        {
            string trimmed = sentence.Trim();
            if (trimmed.Length == 0)
            {
                return;
            }
            bool saysSomething = false;
            foreach (char character in SpokenText(trimmed))
            {
                saysSomething |= char.IsLetterOrDigit(character);
            }
            if (!saysSomething && sentences.Count > 0)
            {
                sentences[sentences.Count - 1] += " " + trimmed;
            }
            else
            {
                sentences.Add(trimmed);
            }
        }

        /// <summary>
        /// One audio_chunk: the sentence's speech (length following the spoken text), the sentence
        /// without markers, and each marker at its position's share of the speech.
        /// </summary>
        private static object BuildAudioChunk(string sentence)
        {
            string spoken = SpokenText(sentence);
            double seconds = SpeechSeconds(spoken.Length);
            var marks = new List<object>();
            foreach (Match marker in MarkerPattern.Matches(sentence))
            {
                int position = SpokenText(sentence.Substring(0, marker.Index)).Length;
                double share = spoken.Length == 0 ? 0.0 : Math.Min(1.0, (double)position / spoken.Length);
                marks.Add(new { time_seconds = Math.Round(share * seconds, 3), function_call = marker.Value });
            }
            return new { audio = BuildWavBase64(spoken.Length), sentence = spoken, function_marks = marks };
        }

        /// <summary>The text as spoken: markers removed, whitespace runs made one space, trimmed.</summary>
        private static string SpokenText(string text)
        {
            return WhitespacePattern.Replace(MarkerPattern.Replace(text, ""), " ").Trim();
        }

        private static double SpeechSeconds(int characterCount)
        {
            return Math.Max(MinimumSpeechSeconds, characterCount * SecondsPerCharacter);
        }

        /// <summary>
        /// A 16-bit PCM mono WAV of a quiet tone lasting as long as the given number of characters
        /// takes to say, base64-encoded.
        /// </summary>
        private static string BuildWavBase64(int characterCount)
        {
            int sampleCount = (int)Math.Round(SpeechSeconds(characterCount) * SampleRate);
            int dataLength = sampleCount * 2;
            using (var memory = new MemoryStream(44 + dataLength))
            using (var writer = new BinaryWriter(memory))
            {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(36 + dataLength);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(SampleRate);
                writer.Write(SampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataLength);
                for (int sample = 0; sample < sampleCount; sample++)
                {
                    writer.Write((short)(ToneAmplitude * Math.Sin(2.0 * Math.PI * ToneFrequency * sample / SampleRate)));
                }
                writer.Flush();
                return Convert.ToBase64String(memory.ToArray());
            }
        }

        /// <summary>Reads the body as a JSON object; throws JsonException when it is not one.</summary>
        private static async Task<T> ReadJsonAsync<T>(HttpListenerRequest request) where T : class
        {
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            {
                body = await reader.ReadToEndAsync().ConfigureAwait(false);
            }
            T value = JsonSerializer.Deserialize<T>(body, JsonOptions);
            if (value == null)
            {
                throw new JsonException("The body is not a JSON object.");
            }
            return value;
        }

        private static async Task WriteJsonAsync(HttpListenerResponse response, int statusCode, object body)
        {
            byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), JsonOptions);
            response.StatusCode = statusCode;
            response.ContentType = "application/json";
            response.ContentLength64 = bytes.Length;
            await response.OutputStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
        }

        private static async Task WriteEventAsync(Stream stream, string name, object data)
        {
            string json = JsonSerializer.Serialize(data, data.GetType(), JsonOptions);
            byte[] bytes = Encoding.UTF8.GetBytes($"event: {name}\ndata: {json}\n\n");
            await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);
        }

        private class UsageWindow
        {
            public DateTime ResetAt;
            public int Count;
        }

        // The GatewayRequest fields Clara's reply is computed from; the other fields the client
        // sends are accepted and ignored.
        private class ChatRequest
        {
            public string message;
            public JsonElement[] history;
            public bool tts_enabled;
            public string system_prompt;
            public string runtime_context;
            public string world;
            public string situation;
            public string local_function_tools;
        }

        // The voice_preset and voice_language the client sends are accepted and ignored: the
        // stand-in has one voice.
        private class TtsRequest
        {
            public string text;
        }

        private class SttRequest
        {
            public string audio;
        }
    }
}
