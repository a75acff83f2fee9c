// Stand-in for UnityEngine.Networking.UnityWebRequest (+ download/upload handlers), UnityEngine.WWW and
// UnityEngine.Caching (Unity is not here): real HTTP through System.Net.Http.HttpClient on a background task,
// reported done through isDone, which the player loop polls (a frame waits for a pending request up to its length).
// file:// URLs read the file. Only this machine (localhost / 127.x / ::1) is reached unless SCRIBE_ONLINE=1; another
// host fails as a connection error.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public const string kHttpVerbGET = "GET";
        public const string kHttpVerbHEAD = "HEAD";
        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";
        public const string kHttpVerbCREATE = "CREATE";
        public const string kHttpVerbDELETE = "DELETE";

        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        static readonly HttpClient s_Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = true, UseCookies = false })
        {
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };

        readonly Dictionary<string, string> m_RequestHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, string> m_ResponseHeaders;
        CancellationTokenSource m_Cancel;
        UnityWebRequestAsyncOperation m_Operation;
        volatile bool m_Done;
        bool m_Sent;
        string m_Error;
        long m_ResponseCode;
        Result m_Result = Result.InProgress;

        public UnityWebRequest() { method = kHttpVerbGET; }

        public UnityWebRequest(string url) : this() { this.url = url; }

        public UnityWebRequest(string url, string method) { this.url = url; this.method = method; }

        public UnityWebRequest(string url, string method, DownloadHandler downloadHandler, UploadHandler uploadHandler)
        {
            this.url = url;
            this.method = method;
            this.downloadHandler = downloadHandler;
            this.uploadHandler = uploadHandler;
        }

        public static UnityWebRequest Get(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbGET, new DownloadHandlerBuffer(), null);
        }

        public static UnityWebRequest Delete(string uri)
        {
            return new UnityWebRequest(uri, kHttpVerbDELETE);
        }

        /// <summary>POST of a form-encoded string, as Unity sends it.</summary>
        public static UnityWebRequest Post(string uri, string postData)
        {
            UnityWebRequest request = new UnityWebRequest(uri, kHttpVerbPOST, new DownloadHandlerBuffer(), null);
            if (!string.IsNullOrEmpty(postData))
            {
                byte[] data = Encoding.UTF8.GetBytes(EscapeURL(postData, Encoding.UTF8));
                request.uploadHandler = new UploadHandlerRaw(data) { contentType = "application/x-www-form-urlencoded" };
            }
            return request;
        }

        public static UnityWebRequest Put(string uri, byte[] bodyData)
        {
            return new UnityWebRequest(uri, kHttpVerbPUT, new DownloadHandlerBuffer(), new UploadHandlerRaw(bodyData));
        }

        public static UnityWebRequest Put(string uri, string bodyData)
        {
            return Put(uri, Encoding.UTF8.GetBytes(bodyData ?? ""));
        }

        public static string EscapeURL(string s) { return EscapeURL(s, Encoding.UTF8); }

        public static string EscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            if (s.Length == 0) return "";
            return WebUtility.UrlEncode(s);
        }

        public static string UnEscapeURL(string s) { return UnEscapeURL(s, Encoding.UTF8); }

        public static string UnEscapeURL(string s, Encoding e)
        {
            if (s == null) return null;
            if (s.IndexOf('%') < 0 && s.IndexOf('+') < 0) return s;
            return WebUtility.UrlDecode(s);
        }

        public string url { get; set; }

        public string method { get; set; }

        /// <summary>Seconds before the request is aborted; 0 = no time-out.</summary>
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        public UploadHandler uploadHandler { get; set; }

        public bool disposeDownloadHandlerOnDispose { get; set; } = true;

        public bool disposeUploadHandlerOnDispose { get; set; } = true;

        public bool isDone { get { return m_Done; } }

        readonly ManualResetEventSlim m_DoneEvent = new ManualResetEventSlim();
        static int s_WaitFrame = -1;
        static DateTime s_FrameEnd;

        // A frame of a running player takes real time (Host.deltaTime): a request still pending when the player loop
        // polls it is waited for until that much real time of the frame has passed, so that an answer of this machine
        // comes within frames as in Unity, however fast the stand-in runs its frames.
        internal bool IsDoneWithinFrame()
        {
            if (m_Done || !m_Sent) return m_Done;
            if (Time.frameCount != s_WaitFrame)
            {
                s_WaitFrame = Time.frameCount;
                s_FrameEnd = DateTime.UtcNow.AddSeconds(Host.deltaTime);
            }
            TimeSpan left = s_FrameEnd - DateTime.UtcNow;
            if (left > TimeSpan.Zero) m_DoneEvent.Wait(left);
            return m_Done;
        }

        public Result result { get { return m_Done ? m_Result : Result.InProgress; } }

        public bool isNetworkError { get { return result == Result.ConnectionError || result == Result.DataProcessingError; } }

        public bool isHttpError { get { return result == Result.ProtocolError; } }

        /// <summary>null while all is well; else what went wrong, as Unity words it.</summary>
        public string error { get { return m_Done ? m_Error : null; } }

        public long responseCode { get { return m_Done ? m_ResponseCode : 0; } }

        public float downloadProgress
        {
            get
            {
                if (m_Done) return 1f;
                return m_Sent && downloadHandler != null ? downloadHandler.GetProgress() : -1f;
            }
        }

        public float uploadProgress { get { return m_Done ? 1f : (m_Sent ? 0f : -1f); } }

        public void SetRequestHeader(string name, string value)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("Cannot set a Request Header with a null or empty name");
            m_RequestHeaders[name] = value;
        }

        public string GetResponseHeader(string name)
        {
            string v;
            return m_ResponseHeaders != null && m_ResponseHeaders.TryGetValue(name, out v) ? v : null;
        }

        public Dictionary<string, string> GetResponseHeaders()
        {
            return m_ResponseHeaders == null ? null : new Dictionary<string, string>(m_ResponseHeaders);
        }

        /// <summary>Starts the request on a background task; the operation is done when the response is in.</summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            if (m_Sent) throw new InvalidOperationException("UnityWebRequest has already been sent; cannot begin sending the request again");
            m_Sent = true;
            m_Operation = new UnityWebRequestAsyncOperation(this);
            m_Cancel = new CancellationTokenSource();
            if (timeout > 0) m_Cancel.CancelAfter(TimeSpan.FromSeconds(timeout));
            string target = url;
            string verb = string.IsNullOrEmpty(method) ? kHttpVerbGET : method;
            byte[] body = uploadHandler != null ? uploadHandler.data : null;
            string contentType = uploadHandler != null ? uploadHandler.contentType : null;
            Dictionary<string, string> headers = new Dictionary<string, string>(m_RequestHeaders, StringComparer.OrdinalIgnoreCase);
            CancellationToken token = m_Cancel.Token;
            Task.Run(() => Run(target, verb, body, contentType, headers, token));
            return m_Operation;
        }

        async Task Run(string target, string verb, byte[] body, string contentType, Dictionary<string, string> headers, CancellationToken token)
        {
            try
            {
                Uri address;
                if (string.IsNullOrEmpty(target) || !Uri.TryCreate(target, UriKind.Absolute, out address))
                {
                    Finish(Result.ConnectionError, "Cannot resolve destination host", 0, null, null);
                    return;
                }
                if (address.IsFile)
                {
                    string path = address.LocalPath;
                    if (!File.Exists(path))
                    {
                        Finish(Result.ConnectionError, "Cannot connect to destination host", 0, null, null);
                        return;
                    }
                    Finish(Result.Success, null, 0, File.ReadAllBytes(path), null);
                    return;
                }
                if (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps)
                {
                    Finish(Result.ConnectionError, "Unsupported Protocol", 0, null, null);
                    return;
                }
                if (!HostAllowed(address))
                {
                    Finish(Result.ConnectionError, "Cannot connect to destination host", 0, null, null);
                    return;
                }
                using (HttpRequestMessage message = new HttpRequestMessage(new HttpMethod(verb), address))
                {
                    if (body != null)
                    {
                        message.Content = new ByteArrayContent(body);
                        if (!string.IsNullOrEmpty(contentType))
                            message.Content.Headers.TryAddWithoutValidation("Content-Type", contentType);
                    }
                    foreach (KeyValuePair<string, string> h in headers)
                    {
                        if (!message.Headers.TryAddWithoutValidation(h.Key, h.Value))
                        {
                            if (message.Content == null) message.Content = new ByteArrayContent(new byte[0]);
                            message.Content.Headers.Remove(h.Key);
                            message.Content.Headers.TryAddWithoutValidation(h.Key, h.Value);
                        }
                    }
                    using (HttpResponseMessage response = await s_Client.SendAsync(message, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                    {
                        Dictionary<string, string> responseHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        foreach (KeyValuePair<string, IEnumerable<string>> h in response.Headers)
                            responseHeaders[h.Key] = string.Join(", ", h.Value);
                        foreach (KeyValuePair<string, IEnumerable<string>> h in response.Content.Headers)
                            responseHeaders[h.Key] = string.Join(", ", h.Value);
                        DownloadHandler handler = downloadHandler;
                        long? length = response.Content.Headers.ContentLength;
                        if (handler != null && length.HasValue) handler.m_ExpectedLength = length.Value;
                        byte[] data;
                        using (Stream stream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                        using (MemoryStream buffer = new MemoryStream())
                        {
                            byte[] chunk = new byte[81920];
                            int n;
                            while ((n = await stream.ReadAsync(chunk, 0, chunk.Length, token).ConfigureAwait(false)) > 0)
                            {
                                buffer.Write(chunk, 0, n);
                                if (handler != null) handler.m_Received = buffer.Length;
                            }
                            data = buffer.ToArray();
                        }
                        int code = (int)response.StatusCode;
                        if (code >= 400)
                            Finish(Result.ProtocolError, "HTTP/1.1 " + code + " " + response.ReasonPhrase, code, data, responseHeaders);
                        else
                            Finish(Result.Success, null, code, data, responseHeaders);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Finish(Result.ConnectionError, m_Aborted ? "Request aborted" : "Request timeout", 0, null, null);
            }
            catch (HttpRequestException e)
            {
                bool dns = e.InnerException is System.Net.Sockets.SocketException se && se.SocketErrorCode == System.Net.Sockets.SocketError.HostNotFound;
                Finish(Result.ConnectionError, dns ? "Cannot resolve destination host" : "Cannot connect to destination host", 0, null, null);
            }
            catch (Exception e)
            {
                Finish(Result.ConnectionError, "Cannot connect to destination host (" + e.Message + ")", 0, null, null);
            }
        }

        volatile bool m_Aborted;

        // Only this machine unless SCRIBE_ONLINE=1: no run or test reaches another host.
        static bool HostAllowed(Uri address)
        {
            if (Environment.GetEnvironmentVariable("SCRIBE_ONLINE") == "1") return true;
            if (address.IsLoopback) return true;
            IPAddress ip;
            return IPAddress.TryParse(address.Host.Trim('[', ']'), out ip) && IPAddress.IsLoopback(ip);
        }

        void Finish(Result outcome, string errorText, long code, byte[] data, Dictionary<string, string> responseHeaders)
        {
            if (m_Done) return;
            m_Result = outcome;
            m_Error = errorText;
            m_ResponseCode = code;
            m_ResponseHeaders = responseHeaders;
            if (downloadHandler != null) downloadHandler.Receive(data ?? new byte[0], outcome == Result.Success || outcome == Result.ProtocolError);
            m_Done = true;
            m_DoneEvent.Set();
        }

        /// <summary>Stops the request: it ends as a connection error ("Request aborted").</summary>
        public void Abort()
        {
            if (m_Done) return;
            m_Aborted = true;
            if (m_Cancel != null) m_Cancel.Cancel();
            else Finish(Result.ConnectionError, "Request aborted", 0, null, null);
        }

        public void Dispose()
        {
            if (!m_Done) Abort();
            if (disposeDownloadHandlerOnDispose && downloadHandler != null) downloadHandler.Dispose();
            if (disposeUploadHandlerOnDispose && uploadHandler != null) uploadHandler.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        bool m_Reported;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request) { webRequest = request; }

        public UnityWebRequest webRequest { get; private set; }

        // Done when the request is; the completed handlers run on the main thread the first time that is seen.
        internal override bool IsDoneNow()
        {
            if (!webRequest.IsDoneWithinFrame()) return false;
            if (!m_Reported)
            {
                m_Reported = true;
                InvokeCompleted();
            }
            return true;
        }

        internal override float Progress() { return Mathf.Max(0f, webRequest.downloadProgress); }
    }

    public class DownloadHandler : IDisposable
    {
        byte[] m_Data;
        internal long m_ExpectedLength = -1;
        internal long m_Received;
        volatile bool m_IsDone;

        internal float GetProgress()
        {
            return m_ExpectedLength > 0 ? Mathf.Clamp01((float)m_Received / m_ExpectedLength) : 0f;
        }

        internal virtual void Receive(byte[] data, bool complete)
        {
            m_Data = data;
            m_IsDone = true;
        }

        public bool isDone { get { return m_IsDone; } }

        public byte[] data { get { return GetData(); } }

        public string text { get { return GetText(); } }

        public string error { get; internal set; }

        protected virtual byte[] GetData() { return m_Data; }

        protected virtual string GetText()
        {
            byte[] d = GetData();
            if (d == null) return null;
            int skip = d.Length >= 3 && d[0] == 0xEF && d[1] == 0xBB && d[2] == 0xBF ? 3 : 0;
            return Encoding.UTF8.GetString(d, skip, d.Length - skip);
        }

        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
        public DownloadHandlerBuffer() { }

        public static string GetContent(UnityWebRequest www) { return www.downloadHandler.text; }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        readonly bool m_Readable;
        Texture2D m_Texture;

        public DownloadHandlerTexture() : this(true) { }

        public DownloadHandlerTexture(bool readable) { m_Readable = readable; }

        /// <summary>The downloaded image as a texture (PNG is decoded; other data gives null).</summary>
        public Texture2D texture
        {
            get
            {
                if (m_Texture == null && isDone)
                {
                    byte[] d = data;
                    if (d == null || d.Length == 0) return null;
                    Texture2D t = new Texture2D(2, 2);
                    if (t.LoadImage(d)) m_Texture = t;
                    else error = "Failed to decode the image";
                }
                return m_Texture;
            }
        }

        public static Texture2D GetContent(UnityWebRequest www)
        {
            DownloadHandlerTexture handler = www.downloadHandler as DownloadHandlerTexture;
            if (handler == null) throw new InvalidOperationException("The UnityWebRequest's download handler is not a DownloadHandlerTexture");
            return handler.texture;
        }
    }

    public sealed class DownloadHandlerAssetBundle : DownloadHandler
    {
        AssetBundle m_Bundle;
        bool m_Read;

        public DownloadHandlerAssetBundle(string url, uint crc) { }

        public DownloadHandlerAssetBundle(string url, uint version, uint crc) { }

        /// <summary>The bundle, if the data is a bundle that this stand-in can read (else null).</summary>
        public AssetBundle assetBundle
        {
            get
            {
                if (!m_Read && isDone)
                {
                    m_Read = true;
                    m_Bundle = AssetBundle.LoadFromMemory(base.GetData());
                    if (m_Bundle == null) error = "Failed to decompress data for the AssetBundle";
                }
                return m_Bundle;
            }
        }

        protected override byte[] GetData() { throw new NotSupportedException("Raw data access is not supported for asset bundles"); }

        protected override string GetText() { throw new NotSupportedException("String access is not supported for asset bundles"); }

        public static AssetBundle GetContent(UnityWebRequest www)
        {
            DownloadHandlerAssetBundle handler = www.downloadHandler as DownloadHandlerAssetBundle;
            if (handler == null) throw new InvalidOperationException("The UnityWebRequest's download handler is not a DownloadHandlerAssetBundle");
            return handler.assetBundle;
        }
    }

    public class UploadHandler : IDisposable
    {
        internal byte[] m_Data;

        public byte[] data { get { return m_Data; } }

        public string contentType { get; set; } = "application/octet-stream";

        public float progress { get; internal set; }

        public virtual void Dispose() { }
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) { m_Data = data; }
    }

    public static class UnityWebRequestTexture
    {
        public static UnityWebRequest GetTexture(string uri) { return GetTexture(uri, false); }

        public static UnityWebRequest GetTexture(string uri, bool nonReadable)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerTexture(!nonReadable), null);
        }
    }

    public static class UnityWebRequestAssetBundle
    {
        public static UnityWebRequest GetAssetBundle(string uri) { return GetAssetBundle(uri, 0u); }

        public static UnityWebRequest GetAssetBundle(string uri, uint crc)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, crc), null);
        }

        public static UnityWebRequest GetAssetBundle(string uri, uint version, uint crc)
        {
            return new UnityWebRequest(uri, UnityWebRequest.kHttpVerbGET, new DownloadHandlerAssetBundle(uri, version, crc), null);
        }
    }
}

namespace UnityEngine
{
    using UnityEngine.Networking;

    /// <summary>The old download class: a yield instruction done when the download is.</summary>
    public class WWW : CustomYieldInstruction, IDisposable
    {
        readonly UnityWebRequest m_Request;
        Texture2D m_Texture;
        AssetBundle m_Bundle;
        bool m_BundleRead;

        public WWW(string url)
        {
            this.url = url;
            m_Request = UnityWebRequest.Get(url);
            m_Request.SendWebRequest();
        }

        public WWW(string url, byte[] postData) : this(url, postData, null) { }

        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            this.url = url;
            string verb = postData != null ? UnityWebRequest.kHttpVerbPOST : UnityWebRequest.kHttpVerbGET;
            UploadHandler upload = postData != null ? new UploadHandlerRaw(postData) { contentType = "application/x-www-form-urlencoded" } : null;
            m_Request = new UnityWebRequest(url, verb, new DownloadHandlerBuffer(), upload);
            if (headers != null)
                foreach (KeyValuePair<string, string> h in headers) m_Request.SetRequestHeader(h.Key, h.Value);
            m_Request.SendWebRequest();
        }

        /// <summary>Downloads the URL; nothing is cached here (Caching.IsVersionCached stays false).</summary>
        public static WWW LoadFromCacheOrDownload(string url, int version) { return new WWW(url); }

        public static WWW LoadFromCacheOrDownload(string url, int version, uint crc) { return new WWW(url); }

        public string url { get; private set; }

        public override bool keepWaiting { get { return !m_Request.IsDoneWithinFrame(); } }

        public bool isDone { get { return m_Request.isDone; } }

        public float progress { get { return m_Request.isDone ? 1f : Mathf.Max(0f, m_Request.downloadProgress); } }

        public float uploadProgress { get { return m_Request.uploadProgress < 0f ? 0f : m_Request.uploadProgress; } }

        /// <summary>null when all went well; else the error.</summary>
        public string error
        {
            get
            {
                if (!m_Request.isDone) return null;
                if (m_Request.isNetworkError) return m_Request.error;
                if (m_Request.responseCode >= 400) return m_Request.responseCode + " " + StatusText(m_Request.responseCode);
                return null;
            }
        }

        static string StatusText(long code)
        {
            string text = ((HttpStatusCode)code).ToString();
            StringBuilder sb = new StringBuilder();
            foreach (char c in text)
            {
                if (char.IsUpper(c) && sb.Length > 0) sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString();
        }

        public byte[] bytes
        {
            get
            {
                if (!m_Request.isDone) return new byte[0];
                return m_Request.downloadHandler.data ?? new byte[0];
            }
        }

        public string text
        {
            get
            {
                if (!m_Request.isDone) return "";
                return m_Request.downloadHandler.text ?? "";
            }
        }

        /// <summary>The downloaded image (PNG decoded; other data leaves Unity's 8x8 stand-in texture); null before done or on error.</summary>
        public Texture2D texture
        {
            get
            {
                if (!m_Request.isDone || error != null) return null;
                if (m_Texture == null)
                {
                    m_Texture = new Texture2D(8, 8);
                    m_Texture.LoadImage(bytes);
                }
                return m_Texture;
            }
        }

        /// <summary>The downloaded bundle, if the data is one this stand-in can read (else null).</summary>
        public AssetBundle assetBundle
        {
            get
            {
                if (!m_Request.isDone || error != null) return null;
                if (!m_BundleRead)
                {
                    m_BundleRead = true;
                    m_Bundle = AssetBundle.LoadFromMemory(bytes);
                }
                return m_Bundle;
            }
        }

        public void Dispose() { m_Request.Dispose(); }
    }

    public static class Caching
    {
        /// <summary>Always ready: there is no cache to open.</summary>
        public static bool ready { get { return true; } }

        /// <summary>Nothing is cached here.</summary>
        public static bool IsVersionCached(string url, int version) { return false; }

        public static bool ClearCache() { return true; }
    }
}
