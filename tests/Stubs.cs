/*
 * Prepares the process for tests that start outside tools. OnPath puts the repository's stubs
 * folder first on PATH and installs the elvarix-mcp folder with npm into a fresh global prefix,
 * once per process. FreePort and TempDir supply a loopback port and an empty folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TorleNix.Tests {
    // Puts stubs/ first on PATH and installs the server package stand-in under a temporary npm prefix.
    static class Stubs {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// Set only after a successful install, so a later call skips the install and a failed one
        /// is tried again.
        /// </summary>
        private static bool _ready;

        public static void OnPath() {
            if (_ready) {
                return;
            }
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs") + Path.PathSeparator +
                Environment.GetEnvironmentVariable("PATH"));
            // A fresh temporary prefix keeps the global install apart from the user's own global
            // packages.
            Environment.SetEnvironmentVariable("NPM_CONFIG_PREFIX", TempDir());
            int code;
            // --install-links makes npm copy the local folder rather than link to it; the run may
            // take up to 120000 ms.
            string output = ProcessRunner.Run("npm", "install -g --install-links " +
                ProcessRunner.Quote(Path.Combine(Root, "stubs", "elvarix-mcp")), 120000, out code);
            if (code != 0) {
                throw new InvalidOperationException("npm install failed: " + output);
            }
            _ready = true;
        }

        public static int FreePort() {
            // Port 0 lets the system pick an unused port, which is read back from the bound
            // endpoint before the listener is released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string TempDir() {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        private static string FindRoot() {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up one folder at a time from the test binaries until one holds a stubs folder;
            // TrimEnd drops a trailing separator so GetDirectoryName returns the parent and not
            // the same folder.
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }
            return dir;
        }
    }
}
