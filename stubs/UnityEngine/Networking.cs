// Stand-in for the Unity engine (outside code): web requests over real HTTP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    /// <summary>
    /// One HTTP request. The request runs on a background task; the body is handed to the download
    /// handler on the main thread, block by block as it arrives, while the host polls the operation.
    /// </summary>
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        private static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };

        private readonly List<KeyValuePair<string, string>> headers = new();
        private readonly CancellationTokenSource cancellation = new();

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public long responseCode { get; internal set; }
        public Result result { get; internal set; } = Result.InProgress;
        public string error { get; internal set; }

        public void SetRequestHeader(string name, string value) => headers.Add(new KeyValuePair<string, string>(name, value));

        /// <summary>Starts the request; yield the returned operation to wait until it is done.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation(this);
            var target = url;
            var verb = method;
            var body = uploadHandler?.Data;
            var headerList = headers.ToArray();
            var token = cancellation.Token;
            Task.Run(() => operation.Run(client, () => BuildMessage(target, verb, body, headerList), token));
            return operation;
        }

        /// <summary>The HTTP message: Content-Type goes on the body, the other headers on the request.</summary>
        private static HttpRequestMessage BuildMessage(string url, string method, byte[] body, KeyValuePair<string, string>[] headers)
        {
            var message = new HttpRequestMessage(new HttpMethod(method), url);
            if (body != null) message.Content = new ByteArrayContent(body);
            foreach (var header in headers)
            {
                if (string.Equals(header.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                {
                    message.Content?.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                else
                {
                    message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
            }
            return message;
        }

        /// <summary>Aborts the request if it still runs.</summary>
        public void Dispose() => cancellation.Cancel();
    }

    /// <summary>
    /// The running request: the background task queues the body's blocks, and each poll on the
    /// main thread hands the queued blocks to the download handler in order.
    /// </summary>
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        private readonly UnityWebRequest request;
        private readonly ConcurrentQueue<byte[]> blocks = new();
        private volatile int statusCode;
        private volatile string statusLine;
        private volatile string connectionError;
        private volatile bool finished;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) => this.request = request;

        internal async Task Run(HttpClient client, Func<HttpRequestMessage> buildMessage, CancellationToken token)
        {
            HttpRequestMessage message = null;
            try
            {
                message = buildMessage();
                using var response = await client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token);
                statusLine = $"HTTP/{response.Version} {(int)response.StatusCode} {response.ReasonPhrase}".TrimEnd();
                statusCode = (int)response.StatusCode;
                using var stream = await response.Content.ReadAsStreamAsync(token);
                var buffer = new byte[16384];
                int read;
                while ((read = await stream.ReadAsync(buffer, token)) > 0)
                {
                    blocks.Enqueue(buffer.AsSpan(0, read).ToArray());
                }
            }
            catch (Exception e)
            {
                connectionError = e.Message;
            }
            finally
            {
                message?.Dispose();
                finished = true;
            }
        }

        protected override bool Poll()
        {
            // Read before handing the blocks over: every block queued before the end is then delivered.
            var done = finished;
            if (statusCode > 0) request.responseCode = statusCode;
            while (blocks.TryDequeue(out var block))
            {
                try
                {
                    request.downloadHandler?.Receive(block);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            if (!done) return false;
            if (connectionError != null)
            {
                request.result = UnityWebRequest.Result.ConnectionError;
                request.error = connectionError;
            }
            else if (statusCode >= 400)
            {
                request.result = UnityWebRequest.Result.ProtocolError;
                request.error = statusLine;
            }
            else
            {
                request.result = UnityWebRequest.Result.Success;
            }
            return true;
        }
    }

    /// <summary>The request body.</summary>
    public abstract class UploadHandler
    {
        internal byte[] Data { get; set; }
    }

    /// <summary>A body given as bytes.</summary>
    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => Data = data ?? Array.Empty<byte>();
    }

    /// <summary>Receives the response body block by block on the main thread.</summary>
    public abstract class DownloadHandler
    {
        public string text => GetText();

        /// <summary>Takes one block of the body; the return value is not used here.</summary>
        protected virtual bool ReceiveData(byte[] data, int dataLength) => true;

        protected virtual string GetText() => null;

        internal void Receive(byte[] block) => ReceiveData(block, block.Length);
    }

    /// <summary>Keeps the whole body; text is the body read as UTF-8.</summary>
    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        private readonly MemoryStream body = new();

        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            body.Write(data, 0, dataLength);
            return true;
        }

        protected override string GetText() => Encoding.UTF8.GetString(body.GetBuffer(), 0, (int)body.Length);
    }

    /// <summary>A handler the project writes: it overrides ReceiveData (and GetText) itself.</summary>
    public abstract class DownloadHandlerScript : DownloadHandler { }
}
