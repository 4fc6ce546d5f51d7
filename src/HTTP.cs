/*
 * Wraps one FSLib HttpClient so that GET, POST and download calls return a bool success flag and
 * hand any response content back through out parameters. Every failure goes through 全局异常, which
 * keeps the last exception only when 保留异常 is true. Overloads without a timeout argument use the
 * 超时毫秒 property, and the value -1 skips setting a timeout on the request. Cookies and settings
 * carry across calls because requests are built from the same 客户端. Down is the exception: it
 * builds a fresh client for each call and follows a 301 or 302 by calling itself with the redirect
 * target.
 */
using FSLib.Network.Http;
using FSLib.Network.Http.ResponseStreamContent;
using System;
using System.IO;
using System.Linq;
using System.Net;

namespace RenroLix {
    public class HTTP {


        /// <summary>
        /// 是否将异常保留到公共变量，可能会占用巨大内存，默认不保留
        /// </summary>
        public bool 保留异常 { set; get; } = false;
        /// <summary>
        /// 请求过程中的异常，需要设置【保留异常】才会保留请求异常
        /// </summary>
        public Exception 请求异常 { private set; get; }

        /// <summary>
        /// 设置超时毫秒数，-1就是永不超时
        /// </summary>
        public int 超时毫秒 { set; get; } = -1;



        /// <summary>
        /// 是否重定向
        /// </summary>
        public bool 重定向 {
            get { return 客户端.Setting.AllowAutoDirect; }
            set { 客户端.Setting.AllowAutoDirect = value; }
        }

        /// <summary>
        /// Each read of NEW builds a separate client, whereas 客户端 is created once per instance.
        /// </summary>
        public static HttpClient NEW { get => new HttpClient(null, null, null); }

        /// <summary>
        /// 客户端
        /// </summary>
        public HttpClient 客户端 { get; } = new HttpClient(null, null, null);
        /// <summary>
        /// 请求类
        /// </summary>
        public static HTTP OBJ { get; } = new HTTP();


        /// <summary>
        /// 创建请求申请
        /// </summary>
        public HTTP() {

        }
        /// <summary>
        /// 创建请求申请
        /// </summary>
        /// <param name="超时毫秒">设置超时毫秒数，-1就是永不超时</param>
        public HTTP(int 超时毫秒) {
            this.超时毫秒 = 超时毫秒;
        }

        /// <summary>
        /// 接受的内容类型（Accept）
        /// </summary>
        public string 内容类型 {
            get {
                return 客户端.Setting.Accept;
            }
            set {
                客户端.Setting.Accept = value;
            }
        }


        /// <summary>
        /// 把path改成根目录
        /// 现在的Cookie在请求任何页面的时候都会重新设置一遍为当前页面，有时候会影响后续业务
        /// </summary>
        public void Path() {
            // Each call adds another handler, so call Path once and before the requests it should
            // affect. If any Set-Cookie header lacks "Path=", every cookie in the response gets
            // path "/" and is re-added, so it is sent to all paths on the host. The ?. together
            // with == true treats a null header list as no match.
            客户端.AfterRequest += (s, e) =>
            {
                HttpResponseMessage res = e.Response;
                if (res.Headers.GetValues("Set-Cookie")?.Any(b => b.IndexOf("Path=") == -1) == true) {
                    var cc = res.Cookies;
                    cc.Cast<Cookie>().ForEach(a => a.Path = "/");
                    客户端.CookieContainer.Add(cc);
                }
            };
        }

        /// <summary>
        /// 删除请求异常
        /// </summary>
        public void 删除异常() {
            请求异常 = null;
        }

        /// <summary>
        /// 全局异常处理，主要是能保存大量异常时可能用掉很多内存
        /// </summary>
        private void 全局异常(Exception 请求异常) {
            // When 保留异常 is false this stores null, so it also clears an exception kept from an
            // earlier call.
            this.请求异常 = 保留异常 ? 请求异常 : null;
        }

        /// <summary>
        /// 这种方式是用于GET请求1个文件回来  返回请求是否成功
        /// </summary>
        public bool GET(string URL) {
            using (var http = 客户端.Create<byte[]>(HttpMethod.GET, URL)) {
                // With -1 the Timeout call is skipped, so the request keeps whatever timeout it
                // already has.
                if (超时毫秒 != -1) { http.Timeout(超时毫秒); }
                http.Send();
                if (http.IsValid()) { return true; }
                else { 全局异常(http.Exception); return false; }
            }
        }

        /// <summary>
        /// 这种方式是用于GET请求1个文件回来  返回请求是否成功
        /// </summary>
        public bool GET(string URL, int 超时毫秒, out int 消耗毫秒) {
            // The 超时毫秒 parameter shadows the property, so the property is ignored in this
            // overload.
            using (var http = 客户端.Create<byte[]>(HttpMethod.GET, URL)) {
                if (超时毫秒 != -1) { http.Timeout(超时毫秒); }
                // WithSpeedMeter is what fills http.Performance, which the elapsed-time read below
                // relies on.
                http.WithSpeedMeter();
                http.Send();
                // The cast truncates, so an elapsed time of 1234.9 ms is reported as 1234.
                if (http.IsValid()) { 消耗毫秒 = (int)http.Performance.ElapsedTime.Value.TotalMilliseconds; return true; }
                else { 消耗毫秒 = 0; 全局异常(http.Exception); return false; }
            }
        }


        /// <summary>
        /// 这种方式是用于GET请求，通过响应结果返回内容
        /// </summary>
        public bool GET<TResult>(string URL, out TResult 响应结果) where TResult : class {
            // Forwards the instance's 超时毫秒 property as the timeout.
            return GET(URL, 超时毫秒, out 响应结果);
        }

        /// <summary>
        /// 这种方式是用于GET请求，通过响应结果返回内容
        /// </summary>
        public bool GET<TResult>(string URL, int 超时毫秒, out TResult 响应结果) where TResult : class {
            using (var http = 客户端.Create<TResult>(HttpMethod.GET, URL)) {
                if (超时毫秒 != -1) { http.Timeout(超时毫秒); }
                http.Send();
                // On failure 响应结果 is default, which is null under the class constraint.
                if (http.IsValid()) { 响应结果 = http.Result; return true; }
                else { 响应结果 = default; 全局异常(http.Exception); return false; }
            }
        }


        /// <summary>
        /// 这种方式是用于POST请求1个文件回来
        /// </summary>
        public bool POST(string URL, object DATA = null) {
            return POST(URL, DATA, 超时毫秒);
        }

        /// <summary>
        /// 这种方式是用于POST请求1个文件回来
        /// </summary>
        public bool POST(string URL, object DATA, int 超时毫秒) {
            // The body is read as byte[] and then discarded; only success is reported.
            using (var http = 客户端.Create<byte[]>(HttpMethod.POST, URL, null, DATA)) {
                if (超时毫秒 != -1) { http.Timeout(超时毫秒); }
                http.Send();
                if (http.IsValid()) { return true; }
                else { 全局异常(http.Exception); return false; }
            }
        }


        /// <summary>
        /// 这种方式是用于POST请求，通过响应结果返回内容
        /// </summary>
        public bool POST<TResult>(string URL, object DATA, out TResult 响应结果) where TResult : class {
            return POST(URL, DATA, 超时毫秒, out 响应结果);
        }

        /// <summary>
        /// 这种方式是用于POST请求，通过响应结果返回内容
        /// </summary>
        public bool POST<TResult>(string URL, object DATA, int 超时毫秒, out TResult 响应结果) where TResult : class {
            using (var http = 客户端.Create<TResult>(HttpMethod.POST, URL, null, DATA)) {
                if (超时毫秒 != -1) { http.Timeout(超时毫秒); }
                http.Send();
                if (http.IsValid()) { 响应结果 = http.Result; return true; }
                else { 响应结果 = default; 全局异常(http.Exception); return false; }
            }
        }



        /// <summary>
        /// 这种方式是用于下载文件
        /// </summary>
        public bool Down(string URL, string 保存路径, Action<下载进度> 下载进度) {
            try {
                // Deleting first means a failed download leaves no older file at 保存路径.
                if (File.Exists(保存路径)) { File.Delete(保存路径); }
                // This uses a new HttpClient rather than 客户端, so this instance's cookies, Accept
                // value and redirect setting do not apply.
                using (var 请求 = new HttpClient(null, null, null).Create<ResponseFileContent>(HttpMethod.GET, URL, null, null, null, 保存路径)) {
                    请求.WithSpeedMeter();
                    // Progress can only be hooked once the performance object exists. After that,
                    // every update passes the same 下载进度 object to the caller's action.
                    请求.PerformanceObjectCreated += (s, e) => {
                        var 进度 = new 下载进度(请求.Performance);
                        进度.对象.PerformanceUpdated += (_1, _2) =>
                        {
                            下载进度.Invoke(进度);
                        };
                    };
                    请求.Send();
                    if (请求.IsValid()) {
                        // A 301 or 302 counts as valid, so the call retries at the redirect
                        // target. That recursive call deletes whatever was saved here before
                        // downloading again.
                        if (请求.Status == HttpStatusCode.MovedPermanently || 请求.Status == HttpStatusCode.Found) {
                            URL = 请求.Response.Redirection.Current.ToString();
                            return Down(URL, 保存路径, 下载进度);
                        }
                        return true;
                    }
                    全局异常(请求.Exception);
                    return false;
                }
            }
            catch (Exception e) { 全局异常(e); return false; }
        }

    }
}
