/*
 * Entry point: reads the switches, gives the self-update steps a chance to take over and end this
 * process, and otherwise loads the config and runs the tray's message loop. The order matters: a
 * staged update is tried before logging starts, a process named by --wait-pid is awaited,
 * relocation and the package update follow, and only then is TrayContext created with the notices
 * collected along the way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;

namespace TorleNix {
    static class Program {
        public static string AppVersion { get { return BuildInfo.TrayVersion; } }

        public static bool SilentMode { get; private set; }

        public static bool StartServerRequested { get; private set; }

        [STAThread]
        static void Main(string[] args) {
            ReadSwitches(args);
            // A true result ends this process at once, before logging is even initialised.
            if (TraySelfUpdate.TryApplyStagedUpdate(args)) {
                return;
            }
            AppLog.Init();
            AppLog.Write("托盘启动 v" + AppVersion + " " + string.Join(" ", args));
            int waitPid = WaitPid(args);
            if (waitPid > 0) {
                // Waits at most 30 s for the process given by --wait-pid before going on.
                TraySelfUpdate.WaitForExit(waitPid, TimeSpan.FromSeconds(30));
            }
            // Messages of steps that let the tray go on are shown in its balloon.
            List<string> notices = new List<string>();
            string message;
            // A true result from either update step ends this run; false may still leave a
            // message, which Note passes on.
            if (TraySelfUpdate.TryRelocate(out message)) {
                AppLog.Write(message);
                return;
            }
            Note(notices, message);
            TraySelfUpdate.CleanupLegacyScript();
            TrayConfig config = TrayConfig.Load();
            // Resolve is forced fresh so the update check sees the package folder as it is now.
            if (TraySelfUpdate.TryApplyUpdate(ServerLocator.Resolve(config, true),
                    StartServerRequested, out message)) {
                AppLog.Write(message);
                return;
            }
            Note(notices, message);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new TrayContext(config, notices));
        }

        internal static void ReadSwitches(string[] args) {
            // Each switch counts wherever it appears in args, matched case-insensitively.
            SilentMode = Array.Exists(args, a => string.Equals(a, "--silent", StringComparison.OrdinalIgnoreCase));
            StartServerRequested = Array.Exists(args, a => string.Equals(a, "--start-server", StringComparison.OrdinalIgnoreCase));
        }

        // The pid after --wait-pid, or 0.
        internal static int WaitPid(string[] args) {
            // For example, --wait-pid 1234 gives 1234; a missing or non-numeric value gives 0,
            // which Main treats as nothing to wait for.
            int index = Array.FindIndex(args, a => string.Equals(a, "--wait-pid", StringComparison.OrdinalIgnoreCase));
            int pid;
            if (index >= 0 && index + 1 < args.Length && int.TryParse(args[index + 1],
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)) {
                return pid;
            }
            return 0;
        }

        private static void Note(List<string> notices, string message) {
            if (!string.IsNullOrEmpty(message)) {
                AppLog.Write(message);
                notices.Add(message);
            }
        }
    }
}
