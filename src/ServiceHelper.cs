using System;

namespace TorleNix {
    // The server's Windows service, asked and driven through sc.exe.
    static class ServiceHelper {
        public const string ServiceName = "elvarix-mcp";
        private const int CacheMs = 3000;
        private static readonly object Sync = new object();
        private static DateTime _queriedAt = DateTime.MinValue;
        private static bool _installed;
        private static bool _running;

        // Without fresh a result up to 3 s old is reused, as Refresh asks on every tick. No
        // sc.exe, or exit code 1060, means not installed.
        public static void Query(out bool installed, out bool running, bool fresh = false) {
            lock (Sync) {
                if (fresh || (DateTime.UtcNow - _queriedAt).TotalMilliseconds > CacheMs) {
                    int exitCode;
                    string output = ProcessRunner.Run("sc.exe", "query " + ServiceName, 5000,
                        out exitCode);
                    _installed = exitCode == 0;
                    _running = _installed && output.IndexOf("RUNNING", StringComparison.Ordinal) >= 0;
                    _queriedAt = DateTime.UtcNow;
                }
                installed = _installed;
                running = _running;
            }
        }

        public static string Start() {
            return Control("start");
        }

        public static string Stop() {
            return Control("stop");
        }

        // null on success, else the error text.
        private static string Control(string verb) {
            int exitCode;
            string output = ProcessRunner.Run("sc.exe", verb + " " + ServiceName, 15000,
                out exitCode);
            lock (Sync) {
                _queriedAt = DateTime.MinValue;
            }
            if (exitCode == 0) {
                return null;
            }
            output = output.Trim();
            return output.Length > 0 ? output : "sc.exe " + verb + " 退出码 " + exitCode;
        }
    }
}
