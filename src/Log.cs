/*
 * Appends timestamped lines to log.txt in the data folder. Above 2 MB it rotates into a single
 * .old file. A lock serializes writers within the process, and every error is swallowed, so
 * logging never throws.
 */
using System;
using System.IO;
using System.Text;

namespace PelveLia
{
    /// Einfaches Logbuch im Datenordner – für den Support, wenn etwas hakt.
    static class Log
    {
        public static string FilePath { get { return Path.Combine(Config.AppDataDir, "log.txt"); } }

        static readonly object Lock = new object();

        public static void Write(string msg)
        {
            try
            {
                lock (Lock)
                {
                    var fi = new FileInfo(FilePath);
                    // Rotation keeps at most the current file plus one .old file, replacing the
                    // previous .old.
                    if (fi.Exists && fi.Length > 2 * 1024 * 1024)        // ab 2 MB rotieren
                    {
                        var old = FilePath + ".old";
                        if (File.Exists(old)) File.Delete(old);
                        File.Move(FilePath, old);
                    }
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + msg + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch { }
        }
    }
}
