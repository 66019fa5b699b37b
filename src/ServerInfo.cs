using System.IO;

namespace TorleNix {
    // Where node.exe and the server package are on this machine.
    sealed class ServerInfo {
        public string NodePath;
        public string PackageDir;
        public string ScriptPath;

        public bool IsInstalled {
            get { return !string.IsNullOrEmpty(ScriptPath) && File.Exists(ScriptPath); }
        }
    }
}
