using System.IO;

namespace TorleNix {
    // Finds node.exe on PATH and the server package in npm's global folder.
    static class ServerLocator {
        private static readonly object Sync = new object();
        private static ServerInfo _last;

        // npm is slow, so without fresh the last result is reused.
        public static ServerInfo Resolve(TrayConfig config, bool fresh) {
            lock (Sync) {
                if (!fresh && _last != null) {
                    return _last;
                }
                ServerInfo info = new ServerInfo();
                info.NodePath = ProcessRunner.Where("node.exe");
                int exitCode;
                string root = ProcessRunner.Run("npm.cmd", "root -g", 15000, out exitCode).Trim();
                if (exitCode == 0 && root.Length > 0) {
                    // The last line is the folder; npm may print warnings above it.
                    string[] lines = root.Split('\n');
                    info.PackageDir = Path.Combine(lines[lines.Length - 1].Trim(), "@elvarix", "mcp");
                    info.ScriptPath = Path.Combine(info.PackageDir, "dist", "index.js");
                }
                _last = info;
                return info;
            }
        }
    }
}
