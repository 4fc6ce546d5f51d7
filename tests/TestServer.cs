/*
 * Serves HTTP for tests on a loopback port chosen at construction. Each request's path and query
 * is queued in arrival order before the request goes to the given handler on a thread-pool thread,
 * which then closes the response. A background thread accepts requests until Dispose closes the
 * listener, which makes GetContext throw and ends the loop.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace RenroLix.Tests {
    /// <summary>
    /// 测试用的 HTTP 服务器：只在 127.0.0.1 的空闲端口上监听，Dispose 时停止
    /// </summary>
    sealed class 测试服务器 : IDisposable {
        readonly HttpListener 监听器 = new HttpListener();
        public string 地址 { get; }
        /// <summary>
        /// 收到的请求（路径和查询）
        /// </summary>
        public ConcurrentQueue<string> 请求 { get; } = new ConcurrentQueue<string>();

        public 测试服务器(Action<HttpListenerContext> 处理) {
            地址 = "http://127.0.0.1:" + 空闲端口() + "/";
            监听器.Prefixes.Add(地址);
            监听器.Start();
            new Thread(() => {
                while (true) {
                    HttpListenerContext 上下文;
                    try { 上下文 = 监听器.GetContext(); } catch { return; }
                    请求.Enqueue(上下文.Request.Url.PathAndQuery);
                    ThreadPool.QueueUserWorkItem(_ => {
                        // A handler that throws skips Close, and the exception is swallowed, so
                        // the request thread does not crash the test run.
                        try { 处理(上下文); 上下文.Response.Close(); } catch { }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        public static int 空闲端口() {
            var 端口 = new TcpListener(IPAddress.Loopback, 0);
            端口.Start();
            // Port 0 makes the system pick a free port, and stopping the listener releases it for
            // the caller to bind.
            try { return ((IPEndPoint)端口.LocalEndpoint).Port; } finally { 端口.Stop(); }
        }

        public static void 回复(HttpListenerContext 上下文, byte[] 内容, int 状态 = 200) {
            上下文.Response.StatusCode = 状态;
            // The length is set before writing, so the body goes out with a fixed Content-Length.
            上下文.Response.ContentLength64 = 内容.Length;
            上下文.Response.OutputStream.Write(内容, 0, 内容.Length);
        }

        public void Dispose() { 监听器.Close(); }
    }
}
