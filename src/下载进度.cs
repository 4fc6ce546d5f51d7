/*
 * Wraps an FSLib HttpPerformance so download progress can be read through its properties, with
 * implicit conversions both ways. Each getter reads the wrapped object on every access rather than
 * caching a value.
 */
using  FSLib.Network.Http;
using System;
using System.Windows.Forms;

namespace RenroLix {
    public class 下载进度 {

        public HttpPerformance 对象 { get; }

        public 下载进度(HttpPerformance 进度) {
            this.对象 = 进度;
        }

        public static implicit operator HttpPerformance(下载进度 对象) => 对象.对象;
        public static implicit operator 下载进度(HttpPerformance 对象) => new 下载进度(对象);


        public long 总共大小 { get => 对象.ResponseLength; }
        public long 已经下载 { get => 对象.ResponseLengthProcessed; }
        /// <summary>
        /// A null time or speed reads as zero, so callers never need null checks before formatting.
        /// </summary>
        public TimeSpan 已用时间 { get => 对象.ElapsedTime ?? TimeSpan.Zero; }
        public TimeSpan 剩余时间 { get => 对象.DownloadResetTime ?? TimeSpan.Zero; }
        public double 实时速度 { get => 对象.InstantDownloadSpeed ?? 0; }
        public double 平均速度 { get => 对象.AverageDownloadSpeed ?? 0; }

    }

}
