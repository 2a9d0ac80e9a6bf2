// Stand-in for UnityEngine.Networking's UnityWebRequest (Unity is not on this machine): real HTTP through
// System.Net.Http on a background task, finished on the main thread through Host.Post. URLs are rewritten by the
// env var UNITY_URL_MAP="prefix=replacement;..." (longest prefix wins); a URL that does not then point at this
// machine (127.0.0.1 / localhost) is not contacted and ends in ConnectionError, so the game runs offline by default.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine.StandIn;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] bytes;
    }

    public class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { bytes = data; }
    }

    public class DownloadHandler
    {
        internal byte[] bytes;
        public string text => bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    /// <summary>Yielded by a coroutine; the host's coroutine runner waits until isDone.</summary>
    public class UnityWebRequestAsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        /// <summary>
        /// This stub has no DataProcessingError, which Unity's Result enum also has; a failed
        /// request here ends only as ConnectionError or ProtocolError.
        /// </summary>
        public enum Result { InProgress, Success, ConnectionError, ProtocolError }

        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false }) { Timeout = Timeout.InfiniteTimeSpan };

        public string url;
        public string method;
        public UploadHandler uploadHandler;
        public DownloadHandler downloadHandler;
        public int timeout;                       // seconds, 0 = none
        public Result result = Result.InProgress;
        public long responseCode;
        public string error;

        readonly List<(string name, string value)> headers = new List<(string, string)>();
        Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public static UnityWebRequest Get(string url) => new UnityWebRequest(url, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => headers.Add((name, value));

        public string GetResponseHeader(string name) => responseHeaders.TryGetValue(name, out var v) ? v : null;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            string target = Map(url);
            if (!IsLocal(target))
            {
                Host.Post(() => { result = Result.ConnectionError; error = "Cannot resolve destination host"; op.isDone = true; });
                return op;
            }
            Task.Run(async () =>
            {
                Result r; long code = 0; string err = null; byte[] body = null;
                var heads = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                try
                {
                    var msg = new HttpRequestMessage(new HttpMethod(method), target);
                    if (uploadHandler?.bytes != null) msg.Content = new ByteArrayContent(uploadHandler.bytes);
                    foreach (var (n, v) in headers)
                        if (!msg.Headers.TryAddWithoutValidation(n, v) && msg.Content != null)
                        { msg.Content.Headers.Remove(n); msg.Content.Headers.TryAddWithoutValidation(n, v); }
                    using var resp = await client.SendAsync(msg, cts.Token);
                    code = (long)resp.StatusCode;
                    foreach (var h in resp.Headers.Concat(resp.Content.Headers)) heads[h.Key] = string.Join(", ", h.Value);
                    body = await resp.Content.ReadAsByteArrayAsync(cts.Token);
                    r = code >= 400 ? Result.ProtocolError : Result.Success;
                    if (r == Result.ProtocolError) err = "HTTP/1.1 " + code + " " + resp.ReasonPhrase;
                }
                catch (OperationCanceledException) { r = Result.ConnectionError; err = "Request timeout"; }
                catch (Exception e) { r = Result.ConnectionError; err = e.Message; }
                Host.Post(() =>
                {
                    result = r; responseCode = code; error = err; responseHeaders = heads;
                    if (downloadHandler != null) downloadHandler.bytes = body;
                    op.isDone = true;
                });
            });
            return op;
        }

        static string Map(string u)
        {
            string env = Environment.GetEnvironmentVariable("UNITY_URL_MAP") ?? "";
            var best = env.Split(';').Select(p => p.Split('=', 2)).Where(p => p.Length == 2 && p[0].Length > 0 && u.StartsWith(p[0]))
                          .OrderByDescending(p => p[0].Length).FirstOrDefault();
            return best == null ? u : best[1] + u.Substring(best[0].Length);
        }

        static bool IsLocal(string u) =>
            Uri.TryCreate(u, UriKind.Absolute, out var uri) && (uri.Host == "127.0.0.1" || uri.Host == "localhost" || uri.Host == "[::1]");

        /// <summary>
        /// Dispose does nothing in this stub, whereas Unity's Dispose releases the resources the
        /// request holds.
        /// </summary>
        public void Dispose() { }
    }
}
