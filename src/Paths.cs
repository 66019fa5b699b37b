using System;
using System.IO;

namespace TorleNix {
    // %LOCALAPPDATA%\elvarix-mcp holds the tray's settings, logs and the server's pid file.
    static class Paths {
        public static string DataDir {
            get {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "elvarix-mcp");
            }
        }

        public static string LogDir { get { return Path.Combine(DataDir, "logs"); } }

        public static string PidPath { get { return Path.Combine(DataDir, "server.pid"); } }
    }
}
