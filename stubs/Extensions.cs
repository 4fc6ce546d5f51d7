// Stand-in for the FSLib extension methods that this project calls, which no registry serves here.
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace System {
    public static class FSLibExtensions {
        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action) {
            foreach (var item in source) { action(item); }
        }

        /// <summary>the MD5 of the bytes as 32 hex digits</summary>
        public static string Md5String(this byte[] data) {
            using (var md5 = MD5.Create()) { return string.Concat(md5.ComputeHash(data).Select(b => b.ToString("X2"))); }
        }

        /// <summary>a short human-readable size, such as "1.50 MB"</summary>
        public static string ToSizeDescription(this long size) {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double value = size;
            int unit = 0;
            for (; value >= 1024 && unit < units.Length - 1; unit++) { value /= 1024; }
            return value.ToString("F2") + " " + units[unit];
        }
    }
}
