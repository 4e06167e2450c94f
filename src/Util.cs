/*
 * Small helpers: atomic file replacement, German-formatted sizes and relative times, SHA-256 file
 * hashes as hex, and Unix millisecond conversion.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.IO;

namespace PelveLia
{
    static class Util
    {
        /// Schreibt atomar: erst .tmp, dann umbenennen – unterbrochene Schreibvorgänge hinterlassen keinen
        /// halb fertigen Zustand.
        public static void WriteAtomic(string path, byte[] data)
        {
            var tmp = path + ".tmp";
            File.WriteAllBytes(tmp, data);
            // File.Replace needs an existing target, so the first write uses Move instead.
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }

        public static string FormatBytes(long b)
        {
            var de = CultureInfo.GetCultureInfo("de-DE");
            if (b < 1024) return b + " B";
            // 1536 bytes is 1.5 KB, which rounds to "2 KB"; the de-DE culture uses a decimal
            // comma.
            if (b < 1024L * 1024) return (b / 1024.0).ToString("0", de) + " KB";
            // 5767168 bytes gives "5,5 MB".
            if (b < 1024L * 1024 * 1024) return (b / 1048576.0).ToString("0.#", de) + " MB";
            return (b / 1073741824.0).ToString("0.##", de) + " GB";
        }

        public static string Ago(DateTime t)
        {
            var d = DateTime.Now - t;
            // Compares against local time, so t is expected in local time.
            if (d.TotalSeconds < 60) return "gerade eben";
            if (d.TotalMinutes < 60) return "vor " + (int)d.TotalMinutes + " Min.";
            if (d.TotalHours < 24) return "vor " + (int)d.TotalHours + " Std.";
            return t.ToString("dd.MM.yyyy HH:mm");
        }

        public static string Sha256File(string path)
        {
            // Sharing ReadWrite and Delete lets files that other programs hold open be hashed; the
            // buffer is 1 MB.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20))
            using (var sha = SHA256.Create())
                return Hex(sha.ComputeHash(fs));
        }

        public static string Hex(byte[] b)
        {
            var sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte.
            foreach (var x in b) sb.Append(x.ToString("x2"));
            return sb.ToString();
        }

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        public static long ToUnixMs(DateTime utc) { return (long)(utc - Epoch).TotalMilliseconds; }
        /// <summary>
        /// The result has Kind Utc.
        /// </summary>
        public static DateTime FromUnixMs(long ms) { return Epoch.AddMilliseconds(ms); }
    }
}
