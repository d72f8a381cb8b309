// Stand-in for UnityEngine.Networking's UnityWebRequest: sends the request for real over HTTP, always to this machine: the environment variable UNITY_WEB_HOST (say http://127.0.0.1:9000), or else DefaultHost (the stand-in reply service's place), replaces the scheme and host of every request, and no proxy is used.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UploadHandler : IDisposable { internal byte[] data; public void Dispose() { } }
    public class UploadHandlerRaw : UploadHandler { public UploadHandlerRaw(byte[] d) { data = d; } }
    public class DownloadHandler : IDisposable { public string text { get; internal set; } public byte[] data { get; internal set; } public void Dispose() { } }
    public class DownloadHandlerBuffer : DownloadHandler { }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal Task task;
        public override bool isDone => task.IsCompleted;
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }
        private static readonly HttpClient Client = new HttpClient(new HttpClientHandler { UseProxy = false });
        /// <summary>Where requests go when UNITY_WEB_HOST is not set; nothing listens there until the reply service starts.</summary>
        public const string DefaultHost = "http://127.0.0.1:8787";
        private readonly Dictionary<string, string> _headers = new();
        public string url, method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;
        public long responseCode { get; private set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public bool isDone => result != Result.InProgress;

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }
        public void SetRequestHeader(string name, string value) => _headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest() => new UnityWebRequestAsyncOperation { task = Send() };

        private async Task Send()
        {
            try
            {
                var target = new Uri(url);
                var host = Environment.GetEnvironmentVariable("UNITY_WEB_HOST");
                // Every request goes to UNITY_WEB_HOST or DefaultHost, keeping only the path and
                // query, whereas Unity sends it to the host named in url.
                target = new Uri(new Uri(string.IsNullOrEmpty(host) ? DefaultHost : host), target.PathAndQuery);
                using var msg = new HttpRequestMessage(new HttpMethod(method), target);
                if (uploadHandler != null)
                {
                    msg.Content = new ByteArrayContent(uploadHandler.data);
                    if (_headers.TryGetValue("content-type", out var ct)) msg.Content.Headers.TryAddWithoutValidation("Content-Type", ct);
                }
                foreach (var h in _headers) if (h.Key != "content-type") msg.Headers.TryAddWithoutValidation(h.Key, h.Value);
                // A timeout of 0 gives 100 seconds here, whereas in Unity 0 means no timeout.
                using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeout > 0 ? timeout : 100));
                using var resp = await Client.SendAsync(msg, cts.Token);
                responseCode = (long)resp.StatusCode;
                var bytes = await resp.Content.ReadAsByteArrayAsync();
                if (downloadHandler != null) { downloadHandler.data = bytes; downloadHandler.text = System.Text.Encoding.UTF8.GetString(bytes); }
                if (resp.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + resp.ReasonPhrase; }
            }
            catch (Exception e)
            {
                result = Result.ConnectionError;
                error = e is TaskCanceledException ? "Request timeout" : "Cannot connect to destination host";
            }
        }

        /// <summary>
        /// This does nothing, whereas Unity's Dispose also disposes the request's upload and
        /// download handlers by default.
        /// </summary>
        public void Dispose() { }
    }
}
