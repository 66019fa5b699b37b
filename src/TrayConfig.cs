/*
 * Loads tray settings from tray.conf, starting from the defaults and overriding them line by line;
 * if the file is missing the defaults stand, and a read failure is logged rather than thrown.
 */
using System;
using System.Globalization;
using System.IO;

namespace TorleNix {
    // Port 3000 and no config file, unless Paths.DataDir\tray.conf (key=value lines) says otherwise.
    sealed class TrayConfig {
        public int Port = 3000;
        public string ConfigFile;

        private static string FilePath { get { return Path.Combine(Paths.DataDir, "tray.conf"); } }

        public static TrayConfig Load() {
            TrayConfig config = new TrayConfig();
            try {
                if (!File.Exists(FilePath)) {
                    return config;
                }
                foreach (string raw in File.ReadAllLines(FilePath)) {
                    int eq = raw.IndexOf('=');
                    // Skips lines without '=', lines that start with '=', and lines whose first
                    // non-blank character is #.
                    if (eq <= 0 || raw.TrimStart().StartsWith("#")) {
                        continue;
                    }
                    // Keys are trimmed and case-insensitive, and a later line for the same key
                    // overrides an earlier one.
                    string key = raw.Substring(0, eq).Trim().ToLowerInvariant();
                    string value = raw.Substring(eq + 1).Trim();
                    int port;
                    // A port outside 1 to 65535, such as 0 or 70000, or a non-number, is ignored
                    // and the previous value kept.
                    if (key == "port" && int.TryParse(value, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out port) && port > 0 && port < 65536) {
                        config.Port = port;
                    } else if (key == "config" && value.Length > 0) {
                        config.ConfigFile = value;
                    }
                }
            } catch (Exception ex) {
                AppLog.Write("读取托盘配置失败: " + ex.Message);
            }
            return config;
        }
    }
}
