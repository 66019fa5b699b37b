/*
 * Keeps the tray executable at a fixed per-user path and refreshes it from the copy shipped in the
 * npm package's dist folder, using only local file copies. TryRelocate copies a tray that runs
 * from inside node_modules to StablePath and starts that copy with --wait-pid. TryApplyUpdate
 * compares the SHA-256 hashes of the running exe and the packaged exe. On a difference it stages
 * the packaged exe beside the running one and starts the staged copy with --apply-update, the
 * staged path, the target path and the current pid. In that new process TryApplyStagedUpdate waits
 * for the old pid to exit, copies the staged file over the target with retries and relaunches the
 * target. A true result from any of the three tells the caller to exit.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace TorleNix {
    // 托盘 exe 自更新：
    // - 当前进程只在受管目录下替换自己：
    //   %LOCALAPPDATA%\Programs\elvarix-mcp\TorleNix.exe
    // - 若运行在 npm 包目录内（...\@elvarix\mcp\dist\TorleNix.exe），
    //   启动即把自己复制到稳定目录并重启——这是自替换的基础。
    // - 这里只从本地 dist 复制，不发起任何网络请求。
    // - 发现包内 dist 与用户目录的 exe 哈希不同，
    //   把 dist exe 暂存为 .TorleNix.update.exe 并拉起
    //   --apply-update，本进程退出后把旧 exe 替换、再启动新版。
    static class TraySelfUpdate {
        /// <summary>
        /// This file name is placed in the same directory as the running exe.
        /// </summary>
        private const string StagedName = ".TorleNix.update.exe";

        /// <summary>
        /// TryApplyStagedUpdate matches this switch case-insensitively.
        /// </summary>
        public const string ApplyUpdateSwitch = "--apply-update";

        public static string StablePath {
            get {
                // The path is built on every access; nothing here checks that the file exists.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "elvarix-mcp", "TorleNix.exe");
            }
        }

        // 包内的托盘 exe 位置：
        //   @elvarix\mcp\dist\TorleNix.exe
        public static string PackageTrayPath(ServerInfo info) {
            // Returns null when the package directory is unknown or dist\TorleNix.exe is missing.
            if (info == null || string.IsNullOrEmpty(info.PackageDir)) {
                return null;
            }
            string path = Path.Combine(info.PackageDir, "dist", "TorleNix.exe");
            if (!File.Exists(path)) {
                return null;
            }
            return path;
        }

        // 若本进程运行在 npm 包目录内，把自身复制到受管目录
        // 并以新路径重启。
        // 返回值语义：true = 已迁移且已启动新进程，调用方退出；
        //             false = 无需迁移或迁移失败（message 含原因）。
        public static bool TryRelocate(out string message) {
            message = "";
            string current = Application.ExecutablePath;
            // Already running from StablePath, or from somewhere outside node_modules, means there
            // is nothing to relocate and message stays empty.
            if (SamePath(current, StablePath)) {
                return false;
            }
            if (!IsUnderNpmPackage(current)) {
                return false;
            }
            try {
                string dir = Path.GetDirectoryName(StablePath);
                if (!string.IsNullOrEmpty(dir)) {
                    Directory.CreateDirectory(dir);
                }
                // Overwriting replaces any older copy already at StablePath.
                File.Copy(current, StablePath, true);
            } catch (Exception ex) {
                message = "复制到 " + StablePath + " 失败: " + ex.Message;
                return false;
            }
            try {
                // The autostart entry is repointed only if autostart is already on, so relocation
                // never turns it on. A failure here is only logged.
                if (AutostartHelper.IsEnabled()) {
                    AutostartHelper.SetEnabled(true, StablePath);
                }
            } catch (Exception ex) {
                AppLog.Write("tray-selfupdate: 更新自启路径失败: " + ex.Message);
            }
            string launchError;
            // The new instance gets this process's pid through --wait-pid, along with the current
            // silent and start-server flags.
            if (!StartDetached(StablePath, BuildLaunchArgs(Program.StartServerRequested), out launchError)) {
                message = "无法启动迁移后的托盘: " + launchError;
                return false;
            }
            message = "已迁移到 " + StablePath + "，正在重启托盘";
            return true;
        }

        // 若包内托盘 exe 与安装目录 exe 哈希不同，暂存新版并拉起
        // --apply-update；返回 true 时调用方应退出。
        public static bool TryApplyUpdate(ServerInfo info, bool startServer, out string message) {
            message = "";
            string current = Application.ExecutablePath;
            string packageExe = PackageTrayPath(info);
            if (packageExe == null) {
                AppLog.Write("tray-selfupdate: 包内未找到 dist\\TorleNix.exe，跳过托盘更新");
                return false;
            }
            // If the packaged exe itself is running, there is nothing to update.
            if (SamePath(current, packageExe)) {
                return false;
            }
            // Self-replacement happens only from StablePath. A tray still inside node_modules
            // reports a message because relocation should already have moved it, while other
            // locations are only logged.
            if (!SamePath(current, StablePath)) {
                if (IsUnderNpmPackage(current)) {
                    message = "托盘仍运行在 npm 包目录内（自迁移未生效），跳过自我替换";
                } else {
                    AppLog.Write("tray-selfupdate: 托盘不在受管目录，跳过自我替换（" + current + "）");
                }
                return false;
            }
            try {
                // Equal lowercase hex digests mean the installed exe is current. A read error
                // while hashing aborts with a message.
                if (string.Equals(FileHash(current), FileHash(packageExe),
                        StringComparison.OrdinalIgnoreCase)) {
                    return false;
                }
            } catch (Exception ex) {
                message = "比较托盘版本失败: " + ex.Message;
                return false;
            }
            string stagedPath = Path.Combine(Path.GetDirectoryName(current), StagedName);
            try {
                File.Copy(packageExe, stagedPath, true);
            } catch (Exception ex) {
                message = "无法写入托盘目录（" + Path.GetDirectoryName(current) + "）: " + ex.Message;
                return false;
            }
            string launchError;
            // The staged exe, which is the new version, performs the replacement. If it cannot be
            // launched, the staged file is removed.
            if (!StartDetached(stagedPath, BuildApplyUpdateArgs(stagedPath, current, startServer), out launchError)) {
                try {
                    File.Delete(stagedPath);
                } catch {
                }
                message = "无法启动托盘更新进程: " + launchError;
                return false;
            }
            message = "托盘程序已就绪，退出后自动替换并重启";
            return true;
        }

        private static bool StartDetached(string exePath, string arguments, out string error) {
            error = "";
            try {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = exePath;
                // A null argument string becomes empty.
                psi.Arguments = arguments ?? "";
                string dir = Path.GetDirectoryName(exePath);
                if (!string.IsNullOrEmpty(dir)) {
                    psi.WorkingDirectory = dir;
                }
                // The child is started without a shell or a window, and is not tracked or waited
                // on.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                Process.Start(psi);
                return true;
            } catch (Exception ex) {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// For example, silent mode with startServer true and pid 1234 gives "--silent
        /// --start-server --wait-pid 1234"; Trim drops the leading space.
        /// </summary>
        private static string BuildLaunchArgs(bool startServer) {
            string args = "";
            if (Program.SilentMode) {
                args += " --silent";
            }
            if (startServer) {
                args += " --start-server";
            }
            args += " --wait-pid " + Process.GetCurrentProcess().Id
                .ToString(CultureInfo.InvariantCulture);
            return args.Trim();
        }

        /// <summary>
        /// The order must match TryApplyStagedUpdate's positional parsing: switch, staged path,
        /// target path, pid, then optional flags. For example: --apply-update "&lt;staged&gt;"
        /// "&lt;target&gt;" 1234 --silent.
        /// </summary>
        private static string BuildApplyUpdateArgs(string staged, string target, bool startServer) {
            StringBuilder sb = new StringBuilder();
            sb.Append(ApplyUpdateSwitch);
            sb.Append(' ');
            sb.Append(ProcessRunner.Quote(staged));
            sb.Append(' ');
            sb.Append(ProcessRunner.Quote(target));
            sb.Append(' ');
            sb.Append(Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture));
            if (Program.SilentMode) {
                sb.Append(" --silent");
            }
            if (startServer) {
                sb.Append(" --start-server");
            }
            return sb.ToString();
        }

        // 等到指定 PID 退出后把 staged 复制到目标路径（带重试），
        // 再以目标路径重新拉起托盘。
        // 返回 true 表示应该退出（apply-update 模式）。
        public static bool TryApplyStagedUpdate(string[] args) {
            if (args == null) {
                return false;
            }
            int switchIndex = -1;
            for (int i = 0; i < args.Length; i++) {
                // Only the first occurrence of the switch is used.
                if (string.Equals(args[i], ApplyUpdateSwitch, StringComparison.OrdinalIgnoreCase)) {
                    switchIndex = i;
                    break;
                }
            }
            // Three values must follow the switch; with the switch at index 0, args needs at least
            // four entries.
            if (switchIndex < 0 || args.Length < switchIndex + 4) {
                return false;
            }
            string staged = args[switchIndex + 1];
            string target = args[switchIndex + 2];
            int oldPid;
            // A pid that is not an integer returns false, so the caller continues with normal
            // startup.
            if (!int.TryParse(args[switchIndex + 3], NumberStyles.Integer,
                    CultureInfo.InvariantCulture, out oldPid)) {
                return false;
            }
            bool silent = false;
            bool startServer = false;
            // The flags are accepted anywhere in args, not only after the positional values.
            for (int i = 0; i < args.Length; i++) {
                if (string.Equals(args[i], "--silent", StringComparison.OrdinalIgnoreCase)) {
                    silent = true;
                } else if (string.Equals(args[i], "--start-server", StringComparison.OrdinalIgnoreCase)) {
                    startServer = true;
                }
            }
            AppLog.Init();
            try {
                AppLog.Write("tray-selfupdate: 等待旧进程 " + oldPid + " 退出后替换 " + target);
                // It waits at most 120 seconds and then attempts the replacement anyway.
                WaitForExit(oldPid, TimeSpan.FromSeconds(120));
                if (!ReplaceWithRetry(staged, target)) {
                    // When every copy attempt fails, it still returns true, so this process exits
                    // without relaunching and the target keeps its previous contents.
                    return true;
                }
                string relaunchError;
                if (!StartDetached(target, BuildLaunchArgsFor(silent, startServer), out relaunchError)) {
                    AppLog.Write("tray-selfupdate: 启动新托盘失败: " + relaunchError);
                }
            } catch (Exception ex) {
                AppLog.Write("tray-selfupdate: 自替换失败: " + ex);
            }
            // Once the arguments parse, every path returns true, including the one that caught an
            // exception.
            return true;
        }

        /// <summary>
        /// Unlike BuildLaunchArgs, no --wait-pid is added, because the old process has already been
        /// waited for.
        /// </summary>
        private static string BuildLaunchArgsFor(bool silent, bool startServer) {
            string args = "";
            if (silent) {
                args += " --silent";
            }
            if (startServer) {
                args += " --start-server";
            }
            return args.Trim();
        }

        /// <summary>
        /// A pid that does not exist makes GetProcessById throw ArgumentException, which is treated
        /// as already exited. The 500ms sleep follows on every path.
        /// </summary>
        public static void WaitForExit(int pid, TimeSpan timeout) {
            try {
                Process process = Process.GetProcessById(pid);
                if (!process.WaitForExit((int)timeout.TotalMilliseconds)) {
                    AppLog.Write("tray-selfupdate: 等待旧进程超时，继续尝试替换");
                }
                process.Close();
            } catch (ArgumentException) {
            } catch (Exception ex) {
                AppLog.Write("tray-selfupdate: 等待旧进程失败: " + ex.Message);
            }
            System.Threading.Thread.Sleep(500);
        }

        private static bool ReplaceWithRetry(string staged, string target) {
            // Up to 30 attempts are made 500ms apart, about 14.5 seconds of waiting in total,
            // before giving up.
            for (int attempt = 0; attempt < 30; attempt++) {
                try {
                    File.Copy(staged, target, true);
                    try {
                        // A failure to delete the staged file is ignored; the replacement still
                        // counts as done.
                        File.Delete(staged);
                    } catch (Exception) {
                    }
                    AppLog.Write("tray-selfupdate: 已替换 " + target);
                    return true;
                } catch (Exception ex) {
                    if (attempt == 29) {
                        AppLog.Write("tray-selfupdate: 覆盖 " + target + " 失败: " + ex.Message +
                            "（沿用当前版本）");
                        return false;
                    }
                    System.Threading.Thread.Sleep(500);
                }
            }
            return false;
        }

        // 旧版遗留的更新脚本，若存在则清理。
        public static void CleanupLegacyScript() {
            try {
                // Only this one file in DataDir is removed, and a failure is only logged.
                string legacy = Path.Combine(Paths.DataDir, "update-tray.cmd");
                if (File.Exists(legacy)) {
                    File.Delete(legacy);
                }
            } catch (Exception ex) {
                AppLog.Write("tray-selfupdate: 清理旧更新脚本失败: " + ex.Message);
            }
        }

        public static bool IsUnderNpmPackage(string path) {
            // This is a plain substring test for \node_modules\ written with backslashes, so a
            // path that uses forward slashes does not match.
            return !string.IsNullOrEmpty(path) &&
                path.IndexOf("\\node_modules\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool SamePath(string left, string right) {
            if (string.IsNullOrEmpty(left) || string.IsNullOrEmpty(right)) {
                return false;
            }
            // GetFullPath resolves relative segments before the case-insensitive comparison.
            return string.Equals(Path.GetFullPath(left), Path.GetFullPath(right),
                StringComparison.OrdinalIgnoreCase);
        }

        private static string FileHash(string path) {
            using (Stream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create()) {
                // The 32-byte digest is rendered as 64 lowercase hex characters.
                byte[] hash = sha.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                for (int i = 0; i < hash.Length; i++) {
                    sb.Append(hash[i].ToString("x2", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }
        }
    }
}
