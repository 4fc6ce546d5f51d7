// Stand-in for the FSLib.Network.Http library, which no registry serves here. Written from this
// project's callers, with only the members they call; the HTTP work is done for real by
// System.Net.HttpWebRequest.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;

namespace FSLib.Network.Http {
    public enum HttpMethod { GET, POST }

    public class HttpSetting {
        public bool AllowAutoDirect { get; set; } = true;
        public string Accept { get; set; }
    }

    public class AfterRequestEventArgs : EventArgs {
        public HttpResponseMessage Response { get; internal set; }
    }

    public class HttpClient {
        internal readonly Encoding encoding;

        /// <param name="encoding">how a string result is decoded; null is UTF-8</param>
        public HttpClient(HttpSetting setting, CookieContainer cookieContainer, Encoding encoding) {
            Setting = setting ?? new HttpSetting();
            CookieContainer = cookieContainer ?? new CookieContainer();
            this.encoding = encoding ?? Encoding.UTF8;
        }

        public HttpSetting Setting { get; }
        public CookieContainer CookieContainer { get; }
        public event EventHandler<AfterRequestEventArgs> AfterRequest;

        /// <param name="refer">unused: every caller passes null</param>
        /// <param name="contentType">unused: every caller passes null</param>
        /// <param name="saveToFile">when set, the body is written to this file instead of the result</param>
        public HttpContext<T> Create<T>(HttpMethod method, string url, Uri refer = null, object data = null, string contentType = null, string saveToFile = null) {
            return new HttpContext<T>(this, method, url, data, saveToFile);
        }

        internal void OnAfterRequest(HttpResponseMessage response) {
            AfterRequest?.Invoke(this, new AfterRequestEventArgs { Response = response });
        }
    }

    public class HttpContext<T> : IDisposable {
        readonly HttpClient client;
        readonly HttpMethod method;
        readonly string url, saveToFile;
        readonly object data;
        int timeout = -1;
        bool speedMeter;
        HttpWebResponse webResponse;

        internal HttpContext(HttpClient client, HttpMethod method, string url, object data, string saveToFile) {
            this.client = client; this.method = method; this.url = url; this.data = data; this.saveToFile = saveToFile;
        }

        public Exception Exception { get; private set; }
        public HttpStatusCode Status { get; private set; }
        public HttpResponseMessage Response { get; private set; }
        public T Result { get; private set; }
        public HttpPerformance Performance { get; private set; }
        public event EventHandler PerformanceObjectCreated;

        public HttpContext<T> Timeout(int milliseconds) { timeout = milliseconds; return this; }
        public HttpContext<T> WithSpeedMeter() { speedMeter = true; return this; }

        /// <summary>a response with a 2xx or 3xx status came back without an exception</summary>
        public bool IsValid() => Exception == null && Response != null && (int)Status >= 200 && (int)Status < 400;

        public void Send() {
            var watch = Stopwatch.StartNew();
            try {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = method.ToString();
                request.AllowAutoRedirect = client.Setting.AllowAutoDirect;
                request.CookieContainer = client.CookieContainer;
                request.Accept = client.Setting.Accept;
                if (timeout != -1) { request.Timeout = request.ReadWriteTimeout = timeout; }
                if (data != null) {
                    var body = data as byte[] ?? Encoding.UTF8.GetBytes(data.ToString());
                    request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
                    using (var stream = request.GetRequestStream()) { stream.Write(body, 0, body.Length); }
                }
                try { webResponse = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e) when (e.Response != null) { webResponse = (HttpWebResponse)e.Response; Exception = e; }
                Status = webResponse.StatusCode;
                Response = new HttpResponseMessage(webResponse);
                client.OnAfterRequest(Response);
                if (Exception != null) { return; }
                if (speedMeter) {
                    Performance = new HttpPerformance(watch, webResponse.ContentLength);
                    PerformanceObjectCreated?.Invoke(this, EventArgs.Empty);
                }
                using (var body = webResponse.GetResponseStream())
                using (var target = saveToFile == null ? new MemoryStream() : (Stream)File.Create(saveToFile)) {
                    var buffer = new byte[81920];
                    long total = 0;
                    for (int count; (count = body.Read(buffer, 0, buffer.Length)) > 0;) {
                        target.Write(buffer, 0, count);
                        Performance?.Update(total += count);
                    }
                    Performance?.Update(total);
                    if (target is MemoryStream memory) {
                        var bytes = memory.ToArray();
                        Result = (T)(typeof(T) == typeof(string) ? client.encoding.GetString(bytes) : (object)bytes);
                    }
                }
            }
            catch (Exception e) { Exception = e; }
        }

        public void Dispose() { webResponse?.Close(); }
    }

    public class HttpResponseMessage {
        internal HttpResponseMessage(HttpWebResponse response) {
            Headers = response.Headers;
            Cookies = response.Cookies;
            var location = response.Headers[HttpResponseHeader.Location];
            Redirection = new HttpRedirection(location == null ? null : new Uri(response.ResponseUri, location));
        }

        public WebHeaderCollection Headers { get; }
        public CookieCollection Cookies { get; }
        public HttpRedirection Redirection { get; }
    }

    public class HttpRedirection {
        internal HttpRedirection(Uri current) { Current = current; }
        public Uri Current { get; }
    }

    public class HttpPerformance {
        readonly Stopwatch watch;

        internal HttpPerformance(Stopwatch watch, long responseLength) {
            this.watch = watch;
            ResponseLength = responseLength;
        }

        public long ResponseLength { get; }
        public long ResponseLengthProcessed { get; private set; }
        public TimeSpan? ElapsedTime { get; private set; }
        /// <summary>the time left at the average speed</summary>
        public TimeSpan? DownloadResetTime { get; private set; }
        public double? InstantDownloadSpeed { get; private set; }
        public double? AverageDownloadSpeed { get; private set; }
        public event EventHandler PerformanceUpdated;

        internal void Update(long processed) {
            var now = watch.Elapsed;
            var seconds = (now - (ElapsedTime ?? TimeSpan.Zero)).TotalSeconds;
            if (seconds > 0) { InstantDownloadSpeed = (processed - ResponseLengthProcessed) / seconds; }
            ResponseLengthProcessed = processed;
            ElapsedTime = now;
            AverageDownloadSpeed = processed / now.TotalSeconds;
            if (ResponseLength > 0 && AverageDownloadSpeed > 0) {
                DownloadResetTime = TimeSpan.FromSeconds((ResponseLength - processed) / AverageDownloadSpeed.Value);
            }
            PerformanceUpdated?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace FSLib.Network.Http.ResponseStreamContent {
    /// <summary>as a result type: the body is written to the file given as saveToFile</summary>
    public class ResponseFileContent { }
}
