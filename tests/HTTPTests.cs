/*
 * Tests the HTTP class against a local 测试服务器 whose routes sleep, echo the body or headers, set a
 * cookie, redirect or stream a 300000-byte body. The tests check return values, response text,
 * elapsed time, download progress, cookie paths, timeouts and whether exceptions are kept. Each
 * test starts its own server and disposes it at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace RenroLix.Tests {
    /// <summary>
    /// HTTP 类：像调用者那样使用它，对着本机的测试服务器
    /// </summary>
    public class HTTP测试 {
        static void 回复(HttpListenerContext 上下文, string 内容, int 状态 = 200) {
            测试服务器.回复(上下文, Encoding.UTF8.GetBytes(内容), 状态);
        }

        static 测试服务器 服务器() {
            return new 测试服务器(c => {
                switch (c.Request.Url.AbsolutePath) {
                    // The 200 ms sleep gives the timed GET a lower bound, which the 150 to 5000
                    // range checks with 50 ms of slack.
                    case "/ok": Thread.Sleep(200); 回复(c, "好"); break;
                    case "/echo": 回复(c, new StreamReader(c.Request.InputStream).ReadToEnd()); break;
                    case "/accept": 回复(c, c.Request.Headers["Accept"] ?? ""); break;
                    case "/cookie": 回复(c, c.Request.Headers["Cookie"] ?? ""); break;
                    // The cookie has no Path attribute, so it defaults to the request's directory
                    // under /a/b and is not sent to /cookie unless HTTP.Path widens it.
                    case "/a/b/login": c.Response.AppendHeader("Set-Cookie", "sid=1"); 回复(c, ""); break;
                    case "/slow": Thread.Sleep(1500); 回复(c, "慢"); break;
                    // The relative Location lets one test follow the redirect to /file, while
                    // another test turns redirects off and reads the 跳转 body instead.
                    case "/move": c.Response.RedirectLocation = "/file"; 回复(c, "跳转", 302); break;
                    case "/file":
                        // The length is set first so the client knows the total size, and 300
                        // writes of 1000 zero bytes with short sleeps spread the body over time,
                        // so progress is reported more than once.
                        c.Response.ContentLength64 = 300000;
                        for (int i = 0; i < 300; i++) { c.Response.OutputStream.Write(new byte[1000], 0, 1000); Thread.Sleep(1); }
                        break;
                    default: 回复(c, "", 404); break;
                }
            });
        }

        [Fact]
        public void GET和POST返回成功与否和响应内容() {
            using (var 服务器 = HTTP测试.服务器()) {
                var http = new HTTP();
                Assert.True(http.GET(服务器.地址 + "ok"));
                Assert.False(http.GET(服务器.地址 + "missing"));
                // Nothing listens on a port that 空闲端口 has already released, so the connection
                // fails and GET must return false rather than throw.
                Assert.False(http.GET("http://127.0.0.1:" + 测试服务器.空闲端口() + "/"));
                Assert.True(http.GET(服务器.地址 + "ok", out string 内容));
                Assert.Equal("好", 内容);
                // The Chinese character checks that the form body and the reply both keep UTF-8.
                Assert.True(http.POST(服务器.地址 + "echo", "a=1&b=中", out 内容));
                Assert.Equal("a=1&b=中", 内容);
                Assert.True(http.GET(服务器.地址 + "ok", 5000, out int 消耗毫秒));
                Assert.InRange(消耗毫秒, 150, 5000);
            }
        }

        [Fact]
        public void 下载文件跟随跳转并报告进度() {
            using (var 服务器 = HTTP测试.服务器()) {
                var 路径 = Path.GetTempFileName();
                // Old content is written first, to show that the download replaces the file rather
                // than adding to it.
                File.WriteAllText(路径, "旧文件");
                var 进度 = new List<long[]>();
                Assert.True(new HTTP().Down(服务器.地址 + "move", 路径, p => 进度.Add(new[] { p.已经下载, p.总共大小 })));
                Assert.Equal(new byte[300000], File.ReadAllBytes(路径));
                Assert.True(进度.Count > 1);
                // The last report must show 300000 bytes downloaded out of a total of 300000.
                Assert.Equal(new long[] { 300000, 300000 }, 进度[进度.Count - 1]);
            }
        }

        [Fact]
        public void Path把Cookie改到根目录() {
            using (var 服务器 = HTTP测试.服务器()) {
                var http = new HTTP();
                http.Path();
                Assert.True(http.GET(服务器.地址 + "a/b/login"));
                Assert.True(http.GET(服务器.地址 + "cookie", out string 内容));
                Assert.Equal("sid=1", 内容);
            }
        }

        [Fact]
        public void 超时_内容类型_重定向_保留异常() {
            using (var 服务器 = HTTP测试.服务器()) {
                var http = new HTTP { 超时毫秒 = 500, 内容类型 = "text/plain", 重定向 = false };
                // The 500 ms timeout is shorter than the route's 1500 ms sleep, and with 保留异常
                // still off the failure keeps no exception.
                Assert.False(http.GET(服务器.地址 + "slow"));
                Assert.Null(http.请求异常);
                Assert.True(http.GET(服务器.地址 + "accept", out string 内容));
                // /accept echoes the Accept header, so this shows that 内容类型 is sent as Accept.
                Assert.Equal("text/plain", 内容);
                // With 重定向 off, the 302 counts as success and its own body is returned.
                Assert.True(http.GET(服务器.地址 + "move", out 内容));
                Assert.Equal("跳转", 内容);

                http.保留异常 = true;
                Assert.False(http.GET(服务器.地址 + "slow"));
                Assert.IsType<WebException>(http.请求异常);
                http.删除异常();
                Assert.Null(http.请求异常);
            }
        }
    }
}
