/*
 * Exercises ServerManager end to end with the programs that Stubs.OnPath puts on PATH: starting,
 * restarting and stopping a server, reporting one that fails, refusing to start without Node.js or
 * the package, stopping a server another tray launched, and going through the Windows service when
 * one is registered. Each test uses a free port and moves the state forward by calling Refresh
 * with fresh health snapshots, as the tray's timer does.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace TorleNix.Tests {
    // The server jobs as the tray drives them, with the stand-ins of stubs/ on PATH.
    public class ServerManagerTests {
        public ServerManagerTests() {
            // xUnit builds a new instance for each test, so PATH is prepared before every one.
            Stubs.OnPath();
        }

        private static TrayConfig Config() {
            TrayConfig config = new TrayConfig();
            config.Port = Stubs.FreePort();
            return config;
        }

        // Refreshes as the tray's timer does until the state is reached or 10 s pass.
        private static ServerState WaitFor(ServerManager manager, TrayConfig config, ServerState state,
                Func<bool> also = null) {
            // 50 tries with 200 ms sleeps make about 10 s; the final state is returned so the
            // caller's assertion shows what was reached.
            for (int i = 0; i < 50; i++) {
                // also lets a caller wait for a further condition besides the state.
                if (manager.Refresh(HealthSnapshot.Take(config.Port)) == state && (also == null || also())) {
                    break;
                }
                Thread.Sleep(200);
            }
            return manager.State;
        }

        private static int PidFile() {
            // The pid file holds the pid as plain decimal text.
            return int.Parse(File.ReadAllText(Paths.PidPath));
        }

        private static bool Gone(int pid) {
            try {
                // GetProcessById throws ArgumentException when no process has that id.
                Process.GetProcessById(pid);
                return false;
            } catch (ArgumentException) {
                return true;
            }
        }

        [Fact]
        public void StartRunsTheServerWithItsOutputAndStopEndsIt() {
            TrayConfig config = Config();
            ServerManager manager = new ServerManager(config);
            manager.Start();
            // Start returns before any health check, so the state is Starting straight away.
            Assert.Equal(ServerState.Starting, manager.State);
            Assert.Equal(ServerState.Running, WaitFor(manager, config, ServerState.Running));
            int pid = PidFile();
            Assert.Contains("listening on http://127.0.0.1:" + config.Port, manager.Tail);
            string log = Path.Combine(Paths.LogDir, "server-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
            // Opened with ReadWrite sharing because the manager may still hold the server log open
            // for writing.
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite))) {
                Assert.Contains("listening on http://127.0.0.1:" + config.Port, reader.ReadToEnd());
            }
            // StopSync returns only once the stop is done, after which the process and the pid
            // file are both gone.
            manager.StopSync();
            Assert.Equal(ServerState.Stopped, manager.State);
            Assert.True(Gone(pid));
            Assert.False(File.Exists(Paths.PidPath));
        }

        [Fact]
        public void RestartBringsTheServerBackWithANewPid() {
            TrayConfig config = Config();
            ServerManager manager = new ServerManager(config);
            manager.Start();
            WaitFor(manager, config, ServerState.Running);
            int first = PidFile();
            manager.RestartAsync();
            // RestartAsync returns at once, in Stopping.
            Assert.Equal(ServerState.Stopping, manager.State);
            // Waiting also for a different pid keeps the old server, if still answering, from
            // satisfying the wait.
            Assert.Equal(ServerState.Running, WaitFor(manager, config, ServerState.Running,
                () => File.Exists(Paths.PidPath) && PidFile() != first));
            Assert.True(Gone(first));
            manager.StopSync();
        }

        [Fact]
        public void ServerThatExitsWithAnErrorShowsError() {
            TrayConfig config = Config();
            // A config file that does not exist makes the server exit with code 1.
            config.ConfigFile = Path.Combine(Path.GetTempPath(), "no-such-config.json");
            ServerManager manager = new ServerManager(config);
            manager.Start();
            Assert.Equal(ServerState.Error, WaitFor(manager, config, ServerState.Error));
            Assert.Contains("退出码 1", manager.LastError);
            // The same error text must reach LastError, the tray log and the server output tail.
            Assert.Contains(manager.LastError, File.ReadAllText(Path.Combine(Paths.LogDir,
                "tray-" + DateTime.Now.ToString("yyyyMMdd") + ".log")));
            Assert.Contains("cannot read config file", manager.Tail);
        }

        [Fact]
        public void StartWithoutNodeOrPackageGivesTheMessageForTheUser() {
            string path = Environment.GetEnvironmentVariable("PATH");
            string prefix = Environment.GetEnvironmentVariable("NPM_CONFIG_PREFIX");
            try {
                // An empty temp folder as the npm prefix leaves npm's global folder without the
                // package.
                Environment.SetEnvironmentVariable("NPM_CONFIG_PREFIX", Stubs.TempDir());
                TrayException noPackage = Assert.Throws<TrayException>(() => new ServerManager(Config()).Start());
                Assert.Contains("npm install -g @elvarix/mcp", noPackage.Message);
                // With the first PATH folder removed as well, the message must now be about
                // Node.js rather than the package.
                Environment.SetEnvironmentVariable("PATH", path.Substring(path.IndexOf(Path.PathSeparator) + 1));
                TrayException noNode = Assert.Throws<TrayException>(() => new ServerManager(Config()).Start());
                Assert.Contains("未检测到 Node.js", noNode.Message);
            } finally {
                // Both variables are restored so later tests see the environment they expect.
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("NPM_CONFIG_PREFIX", prefix);
            }
        }

        // A server left by a tray that has exited is found by its pid file, else its lock file,
        // else the port it listens on.
        [Theory]
        [InlineData("pid file")]
        [InlineData("lock file")]
        [InlineData("port")]
        public void StopFindsAServerThisTrayDidNotLaunch(string clue) {
            TrayConfig config = Config();
            ServerManager first = new ServerManager(config);
            first.Start();
            WaitFor(first, config, ServerState.Running);
            int pid = PidFile();
            string lockPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".elvarix", "locks", "elvarix-mcp-" + config.Port + ".lock");
            // The lock file named by the port records the server's pid.
            Assert.Contains("\"pid\":" + pid, File.ReadAllText(lockPath));
            // The cases take away clues in turn: "pid file" keeps both files, "lock file" removes
            // the pid file, and "port" removes both.
            if (clue != "pid file") {
                File.Delete(Paths.PidPath);
            }
            if (clue == "port") {
                File.Delete(lockPath);
            }
            ServerManager second = new ServerManager(config);
            // A manager that never started anything reports Running from the health probe alone.
            Assert.Equal(ServerState.Running, second.Refresh(HealthSnapshot.Take(config.Port)));
            second.StopSync();
            Assert.Equal(ServerState.Stopped, second.State);
            Assert.True(Gone(pid));
            // Stopping also removes the lock file.
            Assert.False(File.Exists(lockPath));
            // Holding the first handle lets Mono reap the ended child in this one test process.
            GC.KeepAlive(first);
        }

        [Fact]
        public void InstalledServiceIsStartedAndStoppedThroughSc() {
            TrayConfig config = Config();
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                ".sc-stub", ServiceHelper.ServiceName);
            Directory.CreateDirectory(dir);
            // The service's command line is written under a folder named after the service; the
            // test then expects Start to use the service rather than a child process.
            File.WriteAllText(Path.Combine(dir, "command"), "node.exe " +
                ServerLocator.Resolve(config, true).ScriptPath + " --transport http --port " + config.Port);
            try {
                ServerManager manager = new ServerManager(config);
                manager.Start();
                // False here shows the tray itself launched no server process.
                Assert.False(manager.IsTrayProcessAlive());
                Assert.Equal(ServerState.Running, WaitFor(manager, config, ServerState.Running));
                manager.StopSync();
                Assert.Equal(ServerState.Stopped, manager.State);
                bool installed, running;
                // fresh bypasses the 3 s cache so the query sees the service after the stop.
                ServiceHelper.Query(out installed, out running, true);
                Assert.True(installed);
                Assert.False(running);
            } finally {
                // Removed even when an assertion fails, so the service does not remain registered
                // for later tests.
                Directory.Delete(dir, true);
            }
        }
    }
}
