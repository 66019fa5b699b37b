using System;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TorleNix {
    // Login autostart via the per-user HKCU Run key (no admin needed). The
    // command line carries --silent so the tray stays in the background.
    static class AutostartHelper {
        /// <summary>
        /// Per-user key, so writing it needs no elevation.
        /// </summary>
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "elvarix-mcp-tray";

        public static bool IsEnabled() {
            try {
                // A missing key or value means disabled. Read errors are logged and also reported
                // as disabled.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKey, false)) {
                    if (key == null) {
                        return false;
                    }
                    return key.GetValue(ValueName) != null;
                }
            } catch (Exception ex) {
                AppLog.Write("读取自启动项失败: " + ex.Message);
                return false;
            }
        }

        public static void SetEnabled(bool enabled) {
            SetEnabled(enabled, Application.ExecutablePath);
        }

        public static void SetEnabled(bool enabled, string executablePath) {
            // Opens or creates the key. Unlike IsEnabled, failures here reach the caller.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey)) {
                if (key == null) {
                    throw new TrayException("无法写入注册表自启动项。");
                }
                if (enabled) {
                    // The path is quoted so directories with spaces survive, for example
                    // "<dir>\TorleNix.exe" --silent.
                    string command = ProcessRunner.Quote(executablePath)
                        + " --silent";
                    key.SetValue(ValueName, command, RegistryValueKind.String);
                } else {
                    // Passing false means removing a value that is already absent does not throw.
                    key.DeleteValue(ValueName, false);
                }
            }
        }
    }
}
