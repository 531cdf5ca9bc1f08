// Stand-in for the Unity engine (networking): UnityWebRequest doing real HTTP through one shared
// HttpClient on a task; a coroutine that yields on SendWebRequest resumes on a frame after it is done.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        static readonly HttpClient s_Client = new HttpClient(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            AutomaticDecompression = DecompressionMethods.None,
            UseCookies = false,
            UseProxy = false,
        }) { Timeout = Timeout.InfiniteTimeSpan };

        readonly List<KeyValuePair<string, string>> m_Headers = new List<KeyValuePair<string, string>>();
        readonly CancellationTokenSource m_Cancel = new CancellationTokenSource();
        Dictionary<string, string> m_ResponseHeaders;
        UnityWebRequestAsyncOperation m_Operation;
        volatile bool m_Done;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public int redirectLimit { get; set; } = 32;
        public bool disposeDownloadHandlerOnDispose { get; set; } = true;
        public bool chunkedTransfer { get; set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }
        public bool isDone => m_Done;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        public void SetRequestHeader(string name, string value) => m_Headers.Add(new KeyValuePair<string, string>(name, value));

        // Header names are case-insensitive; values are the server's own text.
        public Dictionary<string, string> GetResponseHeaders() => m_ResponseHeaders;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Operation != null)
            {
                throw new InvalidOperationException("UnityWebRequest has already been sent; its request cannot be sent again.");
            }
            m_Operation = new UnityWebRequestAsyncOperation(this);
            Task.Run(Send);
            return m_Operation;
        }

        async Task Send()
        {
            try
            {
                var uri = new Uri(url);
                for (int redirects = 0; ; redirects++)
                {
                    using var request = new HttpRequestMessage(new HttpMethod(method), uri);
                    foreach (var h in m_Headers)
                    {
                        // Content headers such as Content-Type are refused on a request message
                        // and are silently dropped, since no body is ever attached here; Unity
                        // sends every header set through SetRequestHeader.
                        request.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                    using var response = await s_Client.SendAsync(request, m_Cancel.Token);
                    int code = (int)response.StatusCode;
                    var location = response.Headers.Location;
                    if (code >= 300 && code < 400 && location != null && redirects < redirectLimit)
                    {
                        uri = new Uri(uri, location);
                        continue;
                    }
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var h in response.Headers.NonValidated)
                    {
                        headers[h.Key] = h.Value.ToString();
                    }
                    foreach (var h in response.Content.Headers.NonValidated)
                    {
                        headers[h.Key] = h.Value.ToString();
                    }
                    var body = await response.Content.ReadAsByteArrayAsync(m_Cancel.Token);
                    m_ResponseHeaders = headers;
                    responseCode = code;
                    downloadHandler?.Receive(body);
                    if (code >= 300 && code < 400 && location != null)
                    {
                        error = "Redirect limit exceeded";
                    }
                    else if (code >= 400)
                    {
                        error = "HTTP/" + response.Version + " " + code + " " + response.ReasonPhrase;
                    }
                    return;
                }
            }
            catch (Exception e)
            {
                error = Describe(e);
            }
            finally
            {
                m_Done = true;
            }
        }

        static string Describe(Exception e)
        {
            var socket = (e.InnerException as SocketException)?.SocketErrorCode;
            return e is OperationCanceledException ? "Request aborted" : e is UriFormatException ? "Malformed URL"
                : socket == SocketError.HostNotFound || socket == SocketError.TryAgain ? "Cannot resolve destination host"
                : socket != null ? "Cannot connect to destination host" : e.Message;
        }

        public void Dispose()
        {
            if (!m_Done)
            {
                m_Cancel.Cancel();
            }
            if (disposeDownloadHandlerOnDispose)
            {
                downloadHandler?.Dispose();
            }
        }
    }

    public sealed class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }
        public UnityWebRequest webRequest { get; }
        public override bool isDone => webRequest.isDone;
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }

    public abstract class DownloadHandler : IDisposable
    {
        byte[] m_Data;
        public byte[] data => m_Data;
        public string text => m_Data == null ? null : Encoding.UTF8.GetString(m_Data);
        internal virtual void Receive(byte[] bytes) => m_Data = bytes;
        public virtual void Dispose() => m_Data = null;
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler { }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        Texture2D m_Texture;

        // Made on first use, on the caller's thread.
        public Texture2D texture
        {
            get
            {
                if (m_Texture == null && data != null)
                {
                    m_Texture = new Texture2D(2, 2);
                    m_Texture.LoadImage(data);
                }
                return m_Texture;
            }
        }
    }
}
