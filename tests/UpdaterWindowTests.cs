/*
 * Starts the updater window the way Program does, through the assembly entry point on an STA
 * thread inside a chosen working directory. It reads the window's private controls by reflection
 * to check the version, changelog and download-progress text. Helpers build zip packages in memory
 * and compile tiny main programs that write a marker file, so a test can tell which program was
 * restarted after an upgrade. 升级 serves the package only at the URL without a query, so the
 * md5-tagged request gets 404.
 */
using System;
using System.Collections.Concurrent;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Microsoft.CSharp;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RenroLix.Tests {
    /// <summary>
    /// 自动升级窗口：像 Program 那样带四个参数启动（同一类中的测试依次运行，因为它们共用工作目录和 app.zip）
    /// </summary>
    public class 自动升级窗口测试 {
        static string 新目录() {
            var 目录 = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(目录);
            return 目录;
        }

        static Control 控件(窗口_自动升级 窗口, string 名称) {
            // The control is looked up as a private field by name, so a renamed field makes
            // GetField return null and this line throws.
            return (Control)typeof(窗口_自动升级).GetField(名称, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(窗口);
        }

        static string MD5值(byte[] 数据) {
            // Lower-case hex digits, compared against the checksum the window receives as its
            // second argument.
            using (var md5 = MD5.Create()) { return string.Concat(md5.ComputeHash(数据).Select(b => b.ToString("x2"))); }
        }

        /// <summary>
        /// 名称和内容成对给出；内容为 null 的是目录条目
        /// </summary>
        static byte[] 压缩包(params object[] 名称和内容) {
            using (var 流 = new MemoryStream()) {
                // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is
                // when the archive finishes writing, so ToArray comes after that.
                using (var 包 = new ZipArchive(流, ZipArchiveMode.Create, true)) {
                    for (int i = 0; i < 名称和内容.Length; i += 2) {
                        // Null content becomes an empty entry, and the caller marks directory
                        // entries by ending their names with "/".
                        var 内容 = 名称和内容[i + 1] as byte[] ?? Encoding.UTF8.GetBytes((string)名称和内容[i + 1] ?? "");
                        using (var 流入 = 包.CreateEntry((string)名称和内容[i]).Open()) { 流入.Write(内容, 0, 内容.Length); }
                    }
                }
                return 流.ToArray();
            }
        }

        /// <summary>
        /// 编译一个主程序：运行时把“内容”写到标记文件（Mono 把它当托管程序启动，不需要可执行权限）
        /// </summary>
        static byte[] 主程序(string 标记, string 内容) {
            var 路径 = Path.Combine(新目录(), "主程序.exe");
            // The marker path is placed inside a verbatim string literal in the generated source,
            // and the content inside a normal literal.
            var 结果 = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = 路径 },
                "class P { static void Main() { System.IO.File.WriteAllText(@\"" + 标记 + "\", \"" + 内容 + "\"); } }");
            Assert.Empty(结果.Errors);
            return File.ReadAllBytes(路径);
        }

        /// <summary>
        /// 在工作目录中像 Program 那样启动窗口，等到条件成立或窗口自行关闭；仍开着的窗口由测试关闭。
        /// 返回窗口，以及它是否自行关闭
        /// </summary>
        static Tuple<窗口_自动升级, bool> 运行窗口(string 工作目录, string[] 参数, Func<窗口_自动升级, bool> 条件,
                                                  Action<窗口_自动升级> 打开时 = null, bool 检查跨线程 = false) {
            // The current directory is process-wide, and the window reads 更新日志.txt from it.
            Environment.CurrentDirectory = 工作目录;
            // 检查跨线程：像在调试器下那样，在别的线程上改控件即抛异常（Mono 的 MessageBox 也会因此抛异常，所以只在需要时打开）
            Control.CheckForIllegalCrossThreadCalls = 检查跨线程;
            Exception 异常 = null;
            var 线程 = new Thread(() => {
                // EntryPoint is Program.Main, so the arguments reach the window through args[0] to
                // args[3], as they would from the command line.
                try { typeof(窗口_自动升级).Assembly.EntryPoint.Invoke(null, new object[] { 参数 }); }
                catch (Exception e) { 异常 = e; }
            });
            线程.SetApartmentState(ApartmentState.STA);
            线程.IsBackground = true;
            线程.Start();
            var 计时 = Stopwatch.StartNew();
            窗口_自动升级 窗口 = null;
            // The window is polled for up to 30 s, stopping early if the UI thread has already
            // ended.
            while (窗口 == null && 线程.IsAlive && 计时.Elapsed.TotalSeconds < 30) {
                窗口 = Application.OpenForms.OfType<窗口_自动升级>().FirstOrDefault();
                Thread.Sleep(5);
            }
            Assert.NotNull(窗口);
            打开时?.Invoke(窗口);
            // Both deadlines use the same stopwatch, so the condition gets what is left of 60 s
            // from the start.
            while (线程.IsAlive && !条件(窗口) && 计时.Elapsed.TotalSeconds < 60) {
                Thread.Sleep(50);
            }
            // A finished thread means Application.Run returned, that is, the window closed itself.
            bool 自行关闭 = !线程.IsAlive;
            // Close is marshalled to the window's own thread through Invoke.
            if (!自行关闭) { 窗口.Invoke(new Action(窗口.Close)); }
            Assert.True(线程.Join(10000));
            Assert.Null(异常);
            return Tuple.Create(窗口, 自行关闭);
        }

        [Fact]
        public void 显示新版本和更新日志_数据不足时不下载() {
            using (var 服务器 = new 测试服务器(c => 测试服务器.回复(c, new byte[0], 404))) {
                var 工作目录 = 新目录();
                var 参数 = new[] { Path.Combine(新目录(), "主程序"), "0123", 服务器.地址 + "app.zip", "ALL" };
                // The first line is the version, and the remaining non-blank lines are joined with
                // CRLF, so the whitespace-only line drops out, as the assertion below shows.
                File.WriteAllText(Path.Combine(工作目录, "更新日志.txt"), "2.0.1\n\n修复下载\n \n新增日志\n");
                var 窗口 = 运行窗口(工作目录, 参数, w => 控件(w, "标签_下载进度").Text.StartsWith("下载过程发生错误")).Item1;
                Assert.Equal("2.0.1", 控件(窗口, "标签_下载版本").Text);
                Assert.Equal("修复下载\r\n新增日志", 控件(窗口, "编辑框_更新日志").Text);

                // A file holding only a version line is rejected. The 1500 ms wait leaves room for
                // a request, and the request count shows none was made.
                File.WriteAllText(Path.Combine(工作目录, "更新日志.txt"), "2.0.2\n");
                int 请求数 = 服务器.请求.Count;
                var 计时 = Stopwatch.StartNew();
                窗口 = 运行窗口(工作目录, 参数, w => 计时.ElapsedMilliseconds > 1500).Item1;
                Assert.Equal("更新日志.txt 文件数据不正确！", 控件(窗口, "编辑框_更新日志").Text);
                Assert.Equal(请求数, 服务器.请求.Count);
            }
        }

        [Fact]
        public void 下载升级包显示进度_校验值不符时取消() {
            var 包 = 压缩包("a.txt", "新");
            using (var 服务器 = new 测试服务器(c => { Thread.Sleep(300); 测试服务器.回复(c, 包); })) {
                var 工作目录 = 新目录();
                var 主目录 = 新目录();
                File.WriteAllText(Path.Combine(工作目录, "更新日志.txt"), "2.0.1\n修复下载\n");
                File.WriteAllText(Path.Combine(主目录, "a.txt"), "旧");
                // This is the checksum of a single byte, not of the package, so the downloaded
                // file never matches.
                var 校验值 = MD5值(new byte[] { 1 });
                var 参数 = new[] { Path.Combine(主目录, "主程序"), 校验值, 服务器.地址 + "app.zip", "ALL" };
                var 进度 = new ConcurrentQueue<string>();
                var 窗口 = 运行窗口(工作目录, 参数, w => 控件(w, "标签_下载进度").Text.StartsWith("下载过程发生错误"),
                    w => 控件(w, "标签_下载进度").TextChanged += (s, e) => 进度.Enqueue(((Control)s).Text), 检查跨线程: true).Item1;
                Assert.Equal("下载过程发生错误，本次自动更新已被取消...", 控件(窗口, "标签_下载进度").Text);
                // A package under 1024 bytes of, say, 120 bytes would read "100.00% (120.00 B)".
                Assert.Contains(进度, 文本 => 文本.StartsWith("100.00% (" + 包.LongLength.ToSizeDescription() + ")"));
                // The md5-tagged URL is asked first and the plain URL second, in exactly that
                // order.
                Assert.Equal(new[] { "/app.zip?md5=" + 校验值, "/app.zip" }, 服务器.请求);
                Assert.Equal(new[] { Path.Combine(主目录, "a.txt") }, Directory.GetFileSystemEntries(主目录));
                Assert.Equal("旧", File.ReadAllText(Path.Combine(主目录, "a.txt")));
            }
        }

        /// <summary>
        /// 只有不带 md5 的地址提供升级包：下载、应用它，并等待窗口自行关闭。返回留在 exe 旁边的新目录
        /// </summary>
        static string[] 升级(string 类型, string 主程路径, byte[] 包, Func<窗口_自动升级, bool> 条件 = null) {
            using (var 服务器 = new 测试服务器(c => {
                // Only the plain URL has an empty query.
                if (c.Request.Url.Query == "") { 测试服务器.回复(c, 包); } else { 测试服务器.回复(c, new byte[0], 404); }
            })) {
                var 工作目录 = 新目录();
                File.WriteAllText(Path.Combine(工作目录, "更新日志.txt"), "2.0.1\n修复下载\n");
                var 参数 = new[] { 主程路径, MD5值(包), 服务器.地址 + "app.zip", 类型 };
                // Directories beside the test executable are compared before and after, and the
                // difference is what the upgrade left there.
                var 之前 = Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory);
                // The default condition is never true, so the window must close itself within 60
                // s.
                Assert.True(运行窗口(工作目录, 参数, 条件 ?? (w => false)).Item2);
                return Directory.GetDirectories(AppDomain.CurrentDomain.BaseDirectory).Except(之前).ToArray();
            }
        }

        static void 等待标记(string 标记, string 内容) {
            // The marker is awaited for up to 100 × 50 ms = 5 s, then 100 ms more so the write can
            // finish.
            for (int i = 0; i < 100 && !File.Exists(标记); i++) { Thread.Sleep(50); }
            Thread.Sleep(100);
            Assert.Equal(内容, File.ReadAllText(标记));
        }

        [Fact]
        public void 应用升级包并重启主程序() {
            // ALL：不同的文件和目录覆盖到主程序目录，相同的不动
            var 主目录 = 新目录();
            var 标记 = Path.Combine(主目录, "重启标记");
            var 主程路径 = Path.Combine(主目录, "主程序");
            File.WriteAllBytes(主程路径, 主程序(标记, "旧"));
            File.WriteAllText(Path.Combine(主目录, "相同.txt"), "相同");
            // The old timestamp, checked again after the upgrade, shows that a file with equal
            // content is not rewritten.
            File.SetLastWriteTime(Path.Combine(主目录, "相同.txt"), new DateTime(2000, 1, 1));
            File.WriteAllText(Path.Combine(主目录, "旧.txt"), "旧");
            Assert.Empty(升级("ALL", 主程路径, 压缩包("相同.txt", "相同", "旧.txt", "新", "子目录/", null, "子目录/新.txt", "新文件", "空目录/", null)));
            Assert.Equal(new DateTime(2000, 1, 1), File.GetLastWriteTime(Path.Combine(主目录, "相同.txt")));
            Assert.Equal("新", File.ReadAllText(Path.Combine(主目录, "旧.txt")));
            Assert.Equal("新文件", File.ReadAllText(Path.Combine(主目录, "子目录", "新.txt")));
            Assert.True(Directory.Exists(Path.Combine(主目录, "空目录")));
            // The marker reads 旧 because the unchanged main program was started again.
            等待标记(标记, "旧");

            // PK10：只有对应的程序替换主程序
            File.Delete(标记);
            File.WriteAllBytes(主程路径, 主程序(标记, "旧"));
            // For PK10, only PK10缩水.exe is used, replacing the main program. Marker 新 shows the
            // new build ran, and 其他.txt is never extracted.
            Assert.Empty(升级("PK10", 主程路径, 压缩包("PK10缩水.exe", 主程序(标记, "新"), "其他.txt", "其他")));
            Assert.False(File.Exists(Path.Combine(主目录, "其他.txt")));
            等待标记(标记, "新");
        }

        [Fact]
        public void 拒绝超出主程序目录的压缩包条目() {
            var 上级目录 = 新目录();
            var 主程路径 = Path.Combine(上级目录, "主", "主程序");
            Directory.CreateDirectory(Path.GetDirectoryName(主程路径));
            var 标记 = Path.Combine(上级目录, "重启标记");
            File.WriteAllBytes(主程路径, 主程序(标记, "旧"));
            Form 提示 = null;
            // The entry's ../ prefix points one level above the main program's directory.
            var 残留 = 升级("ALL", 主程路径, 压缩包("../逃逸.txt", "逃逸"), w => {
                // 解压失败时窗口弹出 MessageBox：由测试关掉它，窗口随后自行关闭
                if (提示 != null) { return false; }
                // The message box is found by its title and closed on its own thread.
                提示 = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "解压失败!");
                提示?.Invoke(new Action(提示.Close));
                return false;
            });
            Assert.NotNull(提示);
            Assert.False(File.Exists(Path.Combine(上级目录, "逃逸.txt")));
            // The test waits, then checks that the failed upgrade did not restart the main
            // program.
            Thread.Sleep(500);
            Assert.False(File.Exists(标记));
            // The directories the failed upgrade left beside the executable are removed here.
            foreach (var 目录 in 残留) { Directory.Delete(目录, true); }
        }
    }
}
