/*
 * Appends timestamped lines to a per-day UTF-8 log file under Paths.LogDir and swallows every
 * failure, so logging never throws into its caller. A static lock serialises writes arriving from
 * any thread.
 */
using System;
using System.IO;
using System.Text;

namespace TorleNix {
    // The tray's own log: one file a day in Paths.LogDir.
    static class AppLog {
        private static readonly object Sync = new object();

        public static void Init() {
            try {
                Directory.CreateDirectory(Paths.LogDir);
            } catch {
            }
        }

        public static void Write(string message) {
            try {
                lock (Sync) {
                    Directory.CreateDirectory(Paths.LogDir);
                    string path = Path.Combine(Paths.LogDir,
                        "tray-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                    // The file name and the line stamp come from two separate DateTime.Now reads,
                    // so a write made exactly at midnight can land in either day's file.
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") +
                        message + Environment.NewLine, new UTF8Encoding(false));
                }
            } catch {
            }
        }
    }
}
