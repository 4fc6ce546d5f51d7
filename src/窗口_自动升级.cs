/*
 * Runs a self-update inside a window. On Shown it reads 更新日志.txt and shows the version line and
 * the changelog. A thread-pool task then downloads the package, checks its MD5 against 校验的值, and
 * extracts it into a temporary GUID-named folder. Changed files are copied into the main program's
 * directory according to SSType. Finally it deletes the temporary folder, restarts 主程路径 and closes
 * the form. Every label change made from the background task goes through Invoke, which blocks
 * until the UI thread has applied it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RenroLix {
    /// <summary>
    /// 自动更新窗口
    /// </summary>
    public partial class 窗口_自动升级 : Form {


        public 窗口_自动升级(string 主程路径, string 校验的值, string 升级文件,string SSType) {
            InitializeComponent();
            this.运行目录 = AppDomain.CurrentDomain.BaseDirectory;
            this.主程路径 = 主程路径;  
            this.校验的值 = 校验的值;
            this.升级文件 = 升级文件;
            this.SSType = SSType;
        }
        private string 运行目录 { get; }
        private string 主程路径 { get; }
        private string 校验的值 { get; }
        private string 升级文件 { get; }
        private string SSType { get; }



        /// <summary>
        /// 窗口弹出
        /// </summary>
        private void 窗口_自动升级_Shown(object sender, EventArgs e) {

            // The relative path is resolved against the current working directory, not 运行目录.
            var 日志数据 = new List<string>(File.ReadLines("更新日志.txt"));
            // At least two lines are required: the version line and one or more log lines.
            if (日志数据.Count < 2) { 编辑框_更新日志.Text = "更新日志.txt 文件数据不正确！"; return; }
            // 当前新版本
            标签_下载版本.Text = 日志数据[0]; 
            // 移除第一行版本号
            日志数据.RemoveAt(0);
            // 移除所有空的
            日志数据.RemoveAll(日志 => string.IsNullOrWhiteSpace(日志));
            // 将更新日志写到编辑框
            编辑框_更新日志.Text = string.Join("\r\n", 日志数据);


            // 下载升级包
            Task.Run(() => {
                this.Invoke(new Action(() => { 标签_下载进度.Text = "自动更新过程中，请勿操作软件  正在解析中...请稍候..."; }));
                // 获取url，进入文件下载模式
                string URL = 升级文件 + "?md5=" + 校验的值;
                自动更新(URL, 运行目录 + "app.zip");
            });
        }

        /// <summary>
        /// 下载升级包并解压到目标目录
        /// </summary>
        /// <param name="下载路径">升级包的目标地址（可以有多重）</param>
        private void 自动更新(string 下载路径, string 保存路径) {
            bool 下载成功 = false;
            string 提示信息;
            List<string> 下载地址列 = new List<string>(2);
            // Called from Shown, 下载路径 always carries the "?md5=" suffix, so the list holds two
            // addresses: the query URL first, then the bare 升级文件 as a fallback.
            if (下载路径 != 升级文件) { 下载地址列.Add(下载路径); }
            下载地址列.Add(升级文件);
            for (int i = 0; i < 下载地址列.Count; i++) {
                提示信息 = "自动更新过程中，请勿操作软件  正在下载中...请稍候...";
                this.Invoke(new Action(() => { this.标签_下载进度.Text = 提示信息; }));
                下载路径 = 下载地址列[i];
                // Every attempt writes to the same 保存路径, so a later attempt overwrites a rejected
                // earlier file. Progress reports arrive at 下载进度Event.
                下载成功 = HTTP.OBJ.Down(下载路径, 保存路径, 下载进度Event);
                if (下载成功) {
                    // 校验压缩包文件
                    // 提示给用户
                    this.Invoke(new Action(校验下载的文件));
                    var bytes = File.ReadAllBytes(保存路径);
                    // The computed hash is lowercased, but 校验的值 is compared as given. A match
                    // stops the loop with 下载成功 still true. A mismatch clears the flag and moves on
                    // to the next address.
                    if (bytes.Md5String().ToLower() == 校验的值) { break; }
                    else { 下载成功 = false; }
                }
            }
            // Reached when every address either failed to download or failed the hash check.
            if (!下载成功) {
                提示信息 = "下载过程发生错误，本次自动更新已被取消...";
                this.Invoke(new Action(() => { this.标签_下载进度.Text = 提示信息; }));
                return;
            }
            提示信息 = "正在解压下载的升级压缩包文件到目录...";
            this.Invoke(new Action(() => { this.标签_下载进度.Text = 提示信息; }));
            try {
                Thread.Sleep(5000);
                更新并解压压缩包(保存路径);
            }catch (Exception e) {
                提示信息 = "文件已经下载到:updater\\app.zip";
                提示信息 += "\r\n请手动复制压缩包到FAFAFA缩水运行目录进行解压";
                提示信息 += $"\r\n\r\nFAFAFA缩水在解压时发生错误,异常原因如下：\r\n\r\n{e}";
                MessageBox.Show(提示信息, "解压失败!");
            }
            this.Invoke(new Action(() => { Close(); }));
        }

        /// <summary>
        /// 显示校验文件的提示
        /// </summary>
        private void 校验下载的文件() {
            this.标签_下载进度.Text = "正在校验下载的升级压缩包文件完整性...";
        }

        /// <summary>
        /// 监听下载进度
        /// </summary>
        private void 下载进度Event(下载进度 进度) {
            string 已下载 = 进度.已经下载.ToSizeDescription();
            string 总共大小 = 进度.总共大小.ToSizeDescription();
            // The escaped colon is required in a custom TimeSpan format. "mm" shows only the
            // minutes component, so 1h05m prints as 05:00.
            string 剩余时间 = 进度.剩余时间.ToString("mm\\:ss");
            // An unknown total of 0 skips the update entirely, which also avoids dividing by zero.
            if (进度.总共大小 > 0L) {
                // For example, 512 KB of 2048 KB gives 25.00%.
                var 百分比 = (float)进度.已经下载 / 进度.总共大小 * 100f;
                if (百分比 < 100.0f) {
                    if (String.IsNullOrEmpty(剩余时间)) { 剩余时间 = "--:--"; }
                    this.Invoke(new Action(() => { this.标签_下载进度.Text = 百分比.ToString("f2") + "% (" + 已下载 + "/" + 总共大小 + ")，估计剩余时间：" + 剩余时间; }));
                    return;
                }
                // Once the download is complete, the label shows elapsed time instead of remaining
                // time.
                string Time = 进度.已用时间.ToString("mm\\:ss");
                this.Invoke(new Action(() => { this.标签_下载进度.Text = "100.00% (" + 总共大小 + ") 下载耗时：" + Time + " 解压中...请稍候..."; }));
            }
        }



        /// <summary>
        /// 解压压缩包到指定目录
        /// </summary>
        /// <param name="文件路径">压缩包地址</param>
        private void 更新并解压压缩包(string 文件路径) {
            string 新档路径, 待替路径;
            string Iexe = "";
            // Any other SSType, including "ALL", leaves Iexe empty.
            if (SSType == "时时彩")
            {
                Iexe = "时时彩缩水.exe";
            }
            else if (SSType == "PK10")
            {
                Iexe = "PK10缩水.exe";
            }
            else if (SSType == "十一选五")
            {
                Iexe = "11选5缩水.exe";
            }

            string MainDir = Path.GetDirectoryName(主程路径) + @"\";
            // Uses a fresh uppercase hex GUID folder under the run directory, so two runs never
            // share a staging area.
            string 落脚目标 = 运行目录 + @"\" + Guid.NewGuid().ToString("N").ToUpper() + @"\";
            Directory.CreateDirectory(落脚目标);
            using (var Zipper = System.IO.Compression.ZipFile.OpenRead(文件路径)) {
                foreach (var 节点 in Zipper.Entries) {
                    // Both paths are checked by 目录内路径. An entry resolving outside either directory
                    // throws and aborts the whole extraction.
                    新档路径 = 目录内路径(MainDir, 节点.FullName);
                    待替路径 = 目录内路径(落脚目标, 节点.FullName);
                    // An empty Name marks a directory entry, one whose full name ends in a slash.
                    if (节点.Name == string.Empty) {
                        Directory.CreateDirectory(新档路径);
                        Directory.CreateDirectory(待替路径);
                    }
                    else {
                        // Each entry is staged in the temporary folder first, overwriting any
                        // existing file there.
                        节点.ExtractToFile(待替路径, true);
                        if (File.Exists(新档路径)) {
                            // If an existing file has the same MD5 as the staged copy, nothing is
                            // copied.
                            string 新档 = File.ReadAllBytes(新档路径).Md5String(),
                                   待替 = File.ReadAllBytes(待替路径).Md5String();
                            if (新档 == 待替) { continue; }
                        }
                        else { Directory.CreateDirectory(Path.GetDirectoryName(新档路径)); }

                        // "ALL" copies every changed file to its matching relative path. Other
                        // types copy only an entry whose full name case-insensitively equals Iexe
                        // or the main program's file name, and that entry replaces 主程路径 itself.
                        // Entries inside subfolders never match.
                        if (SSType == "ALL") {
                            File.Copy(待替路径, 新档路径, true);
                        }
                        else if (节点.FullName.ToLower() == Iexe.ToLower() || 节点.FullName.ToLower() == Path.GetFileName(主程路径).ToLower()) {
                            File.Copy(待替路径, 主程路径, true);
                        }
                    }
                }
            }
            // 清空目录残余
            清空目录(落脚目标);
            this.Invoke(new Action(() => { 标签_下载进度.Text = "更新包已经解压完成，即将重启FAFAFA缩水软件..."; }));
            // The main program is started before the form closes.
            System.Diagnostics.Process.Start(主程路径);
        }



        /// <summary>
        /// 拼接压缩包条目路径，并确认结果位于目标目录之内
        /// </summary>
        private static string 目录内路径(string 目录, string 条目名称) {
            string 基准 = Path.GetFullPath(目录);
            // The trailing separator keeps "C:\a" from matching a sibling such as "C:\ab\x".
            if (!基准.EndsWith(Path.DirectorySeparatorChar.ToString())) { 基准 += Path.DirectorySeparatorChar; }
            string 完整路径 = Path.GetFullPath(Path.Combine(基准, 条目名称));
            // The prefix test ignores case, matching how Windows treats paths.
            if (!完整路径.StartsWith(基准, StringComparison.OrdinalIgnoreCase)) {
                throw new IOException("压缩包条目超出目标目录：" + 条目名称);
            }
            return 完整路径;
        }

        /// <summary>
        /// Does nothing if the folder is missing. Otherwise it empties the folder and then removes
        /// it.
        /// </summary>
        internal static void 清空目录(string 目录路径) {
            if (!Directory.Exists(目录路径)) { return; }
            删除目录下所有文件(目录路径);
            Directory.Delete(目录路径);
        }

        internal static void 删除目录下所有文件(string 目录路径) {
            if (!Directory.Exists(目录路径)) { return; }
            string[] 目录下所有内容 = Directory.GetFileSystemEntries(目录路径);
            foreach (string 内容路径 in 目录下所有内容) {
                if (File.Exists(内容路径)) {
                    FileInfo info = new FileInfo(内容路径);
                    // The read-only flag is cleared because File.Delete refuses read-only files.
                    // The flags are detected through the enum's text form.
                    if (info.Attributes.ToString().IndexOf("ReadOnly") != -1) { info.Attributes = FileAttributes.Normal; }
                    File.Delete(内容路径);
                }
                else {
                    // Works depth-first, emptying each subfolder before deleting it, because
                    // Directory.Delete without recursion needs an empty folder.
                    删除目录下所有文件(内容路径);
                    Directory.Delete(内容路径);
                }
            }
        }

        private void 图片框_Logo_Click(object sender, EventArgs e) {

        }

        private void 链接框_下载地址_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e) {

        }
    }
}
