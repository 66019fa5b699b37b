/*
 * Runs the MCP node server and reports its state to the tray. When a Windows service is installed,
 * it starts and stops that service. Otherwise it spawns node as a child process, sends stdout and
 * stderr to a daily log file and a 300-line in-memory tail, and records the pid. Refresh combines
 * a health snapshot, the child's liveness and the service status into a ServerState. Start,
 * StopSync, StopAsync and RestartAsync change the state, and Stopping blocks any new stop or
 * restart until StopWorker sets Stopped or Error. _state and _stopRequested are volatile because
 * background stop and restart threads write them, while _sync guards the log writer, the tail and
 * the swapping of _process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace TorleNix {
    // Owns the elvarix-mcp node process lifecycle.
    sealed class ServerManager : IDisposable {
        private readonly TrayConfig _config;
        private Process _process;
        /// <summary>
        /// This writer is opened per Start and closed by StopWorker, Dispose or the next Start,
        /// always while _sync is held.
        /// </summary>
        private StreamWriter _logWriter;
        /// <summary>
        /// StopWorker and RestartWorker set this on background threads; volatile makes their writes
        /// visible to callers of State and Refresh.
        /// </summary>
        private volatile ServerState _state;
        /// <summary>
        /// This flag marks an exit as requested, so that a nonzero exit code from taskkill is not
        /// reported as a crash. Start and StopWorker's finally block clear it.
        /// </summary>
        private volatile bool _stopRequested;
        private string _lastError;
        private readonly object _sync = new object();
        /// <summary>
        /// Crash logging is limited to one entry every 60 seconds. MinValue lets the first crash
        /// log at once.
        /// </summary>
        private DateTime _lastCrashReport = DateTime.MinValue;
        /// <summary>
        /// This holds the most recent output lines, oldest first, capped at 300 by OnServerOutput.
        /// </summary>
        private readonly List<string> _tail = new List<string>();

        public ServerManager(TrayConfig config) {
            _config = config;
        }

        public ServerState State { get { return _state; } }

        public string LastError { get { return _lastError; } }

        public string Tail {
            get {
                lock (_sync) {
                    if (_tail.Count == 0) {
                        return "";
                    }
                    // The lines are joined with CRLF under the lock, so a reader never sees the
                    // list while it is being modified.
                    return string.Join("\r\n", _tail.ToArray());
                }
            }
        }

        public bool IsTrayProcessAlive() {
            // A local copy is needed because StopWorker can set _process to null between the null
            // check and the HasExited call.
            Process p = _process;
            if (p == null) {
                return false;
            }
            try {
                return !p.HasExited;
            } catch {
                return false;
            }
        }

        // Derive the display state from a health snapshot + process liveness.
        public ServerState Refresh(HealthSnapshot health) {
            // While Stopping, only StopWorker moves the state on, so health results are ignored
            // until then.
            if (_state == ServerState.Stopping) {
                return _state;
            }
            // A healthy response overrides every other signal and clears any earlier error.
            if (health != null && health.Ok) {
                _state = ServerState.Running;
                _lastError = null;
                return _state;
            }
            // A timeout while not Running is treated like any other failure and falls through to
            // the checks below.
            if (health != null && health.Timeout && _state == ServerState.Running) {
                // A running server may be busy with a long tool call:
                // never downgrade on a timeout.
                return _state;
            }
            // A live child that is not yet healthy is reported as Starting rather than Stopped.
            if (IsTrayProcessAlive()) {
                _state = ServerState.Starting;
                return _state;
            }
            bool installed, running;
            // A running service that fails the health check is likewise treated as still starting.
            ServiceHelper.Query(out installed, out running);
            if (running) {
                _state = ServerState.Starting;
                return _state;
            }
            Process p = _process;
            if (p != null) {
                try {
                    // Only a nonzero exit that was not requested counts as a crash; exit code 0
                    // ends in Stopped below.
                    if (p.HasExited && p.ExitCode != 0 && !_stopRequested) {
                        _lastError = "服务进程已退出（退出码 " + p.ExitCode + "）。请查看日志。";
                        // For example, a crash seen at t=0 is logged, a Refresh at t=30 only sets
                        // Error, and a Refresh at t=61 logs again.
                        if ((DateTime.UtcNow - _lastCrashReport).TotalSeconds > 60) {
                            _lastCrashReport = DateTime.UtcNow;
                            AppLog.Write(_lastError);
                        }
                        _state = ServerState.Error;
                        return _state;
                    }
                } catch {
                }
            }
            // No healthy response, no live child, no running service and no crash recorded means
            // Stopped.
            _state = ServerState.Stopped;
            return _state;
        }

        public void Start() {
            // If this tray's own child is still alive, Start does nothing.
            if (IsTrayProcessAlive()) {
                return;
            }
            bool installed, running;
            ServiceHelper.Query(out installed, out running, true);
            // An installed service takes priority over spawning node. That path leaves _process,
            // the tail and the log writer untouched.
            if (installed) {
                if (running) {
                    return;
                }
                string error = ServiceHelper.Start();
                if (error != null) {
                    throw new TrayException("启动 Windows 服务失败：" + error);
                }
                _state = ServerState.Starting;
                return;
            }
            ServerInfo info = ServerLocator.Resolve(_config, true);
            if (string.IsNullOrEmpty(info.NodePath)) {
                throw new TrayException("未检测到 Node.js。请先安装 Node.js（>= 18）。");
            }
            if (!info.IsInstalled) {
                throw new TrayException("未检测到 @lisp MCP Server。请先安装：" +
                    "npm install -g @elvarix/mcp");
            }
            // The whole launch runs under _sync, so OnServerOutput can never write to a writer
            // that is being replaced, and clearing the tail cannot race with new lines.
            lock (_sync) {
                // Closes any writer left over from an earlier run before a new one is opened.
                CloseLogWriter();
                Directory.CreateDirectory(Paths.LogDir);
                string logPath = Path.Combine(Paths.LogDir,
                    "server-" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                try {
                    FileStream fs = new FileStream(logPath, FileMode.Append,
                        FileAccess.Write, FileShare.ReadWrite);
                    _logWriter = new StreamWriter(fs, new UTF8Encoding(false));
                    _logWriter.AutoFlush = true;
                } catch (Exception ex) {
                    AppLog.Write("打开服务器日志失败: " + ex.Message);
                }
                // The tail is cleared so that it only shows output from this run.
                _tail.Clear();
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = info.NodePath;
                psi.Arguments = BuildArguments(info);
                // Redirecting the output streams requires UseShellExecute to be false.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;
                if (!string.IsNullOrEmpty(info.PackageDir)) {
                    psi.WorkingDirectory = info.PackageDir;
                }
                Process p = new Process();
                p.StartInfo = psi;
                p.EnableRaisingEvents = true;
                // Both streams feed the same handler, so stderr and stdout lines are interleaved
                // in arrival order.
                p.OutputDataReceived += OnServerOutput;
                p.ErrorDataReceived += OnServerOutput;
                try {
                    p.Start();
                    // The asynchronous reads can only begin after Start has succeeded.
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                } catch (Exception ex) {
                    try {
                        p.Dispose();
                    } catch {
                    }
                    CloseLogWriter();
                    throw new TrayException("启动服务失败：" + ex.Message);
                }
                // The previous Process object, which has already exited, is disposed before it is
                // replaced.
                if (_process != null) {
                    try {
                        _process.Dispose();
                    } catch {
                    }
                }
                _process = p;
                // Clearing the flag makes a later crash of this new process visible to Refresh.
                _stopRequested = false;
                _lastError = null;
                _state = ServerState.Starting;
                // The pid file lets a later tray instance find this process through FindServerPid.
                WritePidFile(p.Id);
                AppLog.Write("server started pid=" + p.Id + " port=" + _config.Port);
            }
        }

        // --- stop / restart ---

        public void StopAsync() {
            // Setting Stopping before the worker starts makes Refresh and any repeat stop or
            // restart calls hold off until StopWorker finishes.
            if (_state == ServerState.Stopping) {
                return;
            }
            _stopRequested = true;
            _state = ServerState.Stopping;
            // The thread is a background thread, so a stop in progress does not keep the
            // application alive at exit.
            Thread t = new Thread(StopWorker);
            t.IsBackground = true;
            t.Name = "elvarix-stop";
            t.Start();
        }

        /// <summary>
        /// This runs StopWorker on the caller's thread and can block for up to the 15-second
        /// service wait or the taskkill timeouts.
        /// </summary>
        public void StopSync() {
            if (_state == ServerState.Stopping) {
                return;
            }
            _stopRequested = true;
            _state = ServerState.Stopping;
            StopWorker();
        }

        public void RestartAsync() {
            if (_state == ServerState.Stopping) {
                return;
            }
            _stopRequested = true;
            _state = ServerState.Stopping;
            Thread t = new Thread(RestartWorker);
            t.IsBackground = true;
            t.Name = "elvarix-restart";
            t.Start();
        }

        private void RestartWorker() {
            // StopWorker has already set Stopped, or Error on failure, before Start runs. A failed
            // Start then replaces the state with Error.
            StopWorker();
            try {
                Thread.Sleep(800);
                Start();
            } catch (Exception ex) {
                AppLog.Write("重启服务失败: " + ex.Message);
                _lastError = ex.Message;
                _state = ServerState.Error;
            }
        }

        private void StopWorker() {
            try {
                bool installed, running;
                // If the service is running, it is stopped and polled for up to 15 seconds. The
                // return still passes through the finally block.
                ServiceHelper.Query(out installed, out running, true);
                if (installed && running) {
                    string error = ServiceHelper.Stop();
                    if (error != null) {
                        // This exception is caught below, so a service that refuses to stop leaves
                        // the state at Error.
                        throw new TrayException("停止 Windows 服务失败：" + error);
                    }
                    WaitForServiceStopped(15000);
                    return;
                }
                // Otherwise a pid is looked up, which also reaches servers started by an earlier
                // tray instance or another launcher.
                int pid = FindServerPid();
                if (pid > 0) {
                    KillProcess(pid);
                    // The pid file is removed only after a pid was found and killed.
                    DeletePidFile();
                    AppLog.Write("server stopped pid=" + pid);
                }
            } catch (Exception ex) {
                AppLog.Write("停止服务失败: " + ex.Message);
                _lastError = ex.Message;
                _state = ServerState.Error;
            } finally {
                // The cleanup runs on every path, so the Process object and the log writer are
                // always released after a stop attempt.
                lock (_sync) {
                    if (_process != null) {
                        try {
                            _process.Dispose();
                        } catch {
                        }
                        _process = null;
                    }
                    CloseLogWriter();
                }
                _stopRequested = false;
                // Only Stopping becomes Stopped here; an Error set by the catch block is kept.
                if (_state == ServerState.Stopping) {
                    _state = ServerState.Stopped;
                }
            }
        }
        private void WaitForServiceStopped(int timeoutMs) {
            // It polls every 300ms. With 15000 that means at most 50 checks, and on timeout it
            // returns without reporting anything.
            for (int waited = 0; waited < timeoutMs; waited += 300) {
                bool installed, running;
                ServiceHelper.Query(out installed, out running, true);
                if (!running) {
                    return;
                }
                Thread.Sleep(300);
            }
        }

        // Find the pid of the running node server: tray child process first,
        // then the pid file, the lock file, and finally the listening port.
        private int FindServerPid() {
            // The tray's own child is returned without a name check. Pids read from the pid and
            // lock files must belong to a process whose name contains node, because a stale pid
            // may now belong to another program.
            Process p = _process;
            if (p != null) {
                try {
                    if (!p.HasExited) {
                        return p.Id;
                    }
                } catch {
                }
            }
            int pid = ReadPidFile();
            if (pid > 0 && IsNodeProcess(pid)) {
                return pid;
            }
            pid = ReadLockFile();
            if (pid > 0 && IsNodeProcess(pid)) {
                return pid;
            }
            return FindListeningPid(_config.Port);
        }

        private int ReadPidFile() {
            try {
                if (File.Exists(Paths.PidPath)) {
                    // Trim removes surrounding whitespace. A missing file, unparseable text or a
                    // read error all give 0.
                    string text = File.ReadAllText(Paths.PidPath).Trim();
                    int pid;
                    if (int.TryParse(text, NumberStyles.Integer,
                            CultureInfo.InvariantCulture, out pid)) {
                        return pid;
                    }
                }
            } catch {
            }
            return 0;
        }

        private int ReadLockFile() {
            try {
                // Per-port file, for example port 3000 gives elvarix-mcp-3000.lock under
                // .elvarix\locks in the user profile.
                string lockPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                    ".elvarix", "locks", "elvarix-mcp-" + _config.Port + ".lock");
                if (File.Exists(lockPath)) {
                    string text = File.ReadAllText(lockPath, Encoding.UTF8);
                    // The first "pid": number pair is taken with a regex rather than a JSON
                    // parser; for example {"pid": 4242, "port": 3000} yields 4242.
                    System.Text.RegularExpressions.Match m =
                        System.Text.RegularExpressions.Regex.Match(text,
                        "\"pid\"\\s*:\\s*(\\d+)");
                    if (m.Success) {
                        // Digits too large for an int make Parse throw, which the catch turns into
                        // 0.
                        return int.Parse(m.Groups[1].Value,
                            CultureInfo.InvariantCulture);
                    }
                }
            } catch {
            }
            return 0;
        }

        private static bool IsNodeProcess(int pid) {
            try {
                // The match is a case-insensitive substring test on the process name. A pid that
                // no longer exists throws and yields false.
                return Process.GetProcessById(pid).ProcessName
                    .IndexOf("node", StringComparison.OrdinalIgnoreCase) >= 0;
            } catch {
                return false;
            }
        }

        private static int FindListeningPid(int port) {
            try {
                int exitCode;
                // netstat -ano -p tcp lists TCP sockets with the owning pid in the last column;
                // the run is allowed 8 seconds.
                string output = ProcessRunner.Run("netstat.exe", "-ano -p tcp",
                    8000, out exitCode);
                if (exitCode != 0) {
                    return 0;
                }
                string[] lines = output.Split(new char[] { '\r', '\n' },
                    StringSplitOptions.RemoveEmptyEntries);
                string suffix = ":" + port;
                for (int i = 0; i < lines.Length; i++) {
                    string line = lines[i].Trim();
                    if (line.IndexOf("LISTENING", StringComparison.OrdinalIgnoreCase) < 0) {
                        continue;
                    }
                    string[] cols = System.Text.RegularExpressions.Regex.Split(line, "\\s+");
                    // Only the local address column is tested, and the first matching row whose
                    // pid is a node process wins.
                    if (cols.Length >= 4 && cols[1].EndsWith(suffix, StringComparison.Ordinal)) {
                        int pid;
                        if (int.TryParse(cols[cols.Length - 1], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out pid) && IsNodeProcess(pid)) {
                            return pid;
                        }
                    }
                }
            } catch (Exception ex) {
                AppLog.Write("查找监听端口进程失败: " + ex.Message);
            }
            return 0;
        }

        private static void KillProcess(int pid) {
            int exitCode;
            // The first taskkill, without /F, asks the process tree (/T) to close. Only if the pid
            // is still present after 2 seconds is the tree killed with /F.
            ProcessRunner.Run("taskkill.exe", "/PID " + pid + " /T", 5000, out exitCode);
            if (WaitForExit(pid, 2000)) {
                return;
            }
            ProcessRunner.Run("taskkill.exe", "/PID " + pid + " /T /F", 8000, out exitCode);
            // The result of the last wait is not checked; the caller continues either way.
            WaitForExit(pid, 3000);
        }

        /// <summary>
        /// GetProcessById throws once the pid is gone, which counts as exited. It polls every
        /// 200ms.
        /// </summary>
        private static bool WaitForExit(int pid, int timeoutMs) {
            for (int waited = 0; waited < timeoutMs; waited += 200) {
                try {
                    Process.GetProcessById(pid);
                } catch {
                    return true;
                }
                Thread.Sleep(200);
            }
            return false;
        }

        private string BuildArguments(ServerInfo info) {
            StringBuilder sb = new StringBuilder();
            sb.Append(ProcessRunner.Quote(info.ScriptPath));
            sb.Append(" --transport http");
            sb.Append(" --port ");
            sb.Append(_config.Port.ToString(CultureInfo.InvariantCulture));
            if (!string.IsNullOrEmpty(_config.ConfigFile)) {
                sb.Append(" --config ");
                sb.Append(ProcessRunner.Quote(_config.ConfigFile));
            }
            return sb.ToString();
        }

        private void OnServerOutput(object sender, DataReceivedEventArgs e) {
            // A null Data value marks the end of the stream and is not recorded.
            if (e.Data == null) {
                return;
            }
            lock (_sync) {
                _tail.Add(e.Data);
                // Dropping the oldest line keeps the tail at 300 entries.
                if (_tail.Count > 300) {
                    _tail.RemoveAt(0);
                }
                if (_logWriter != null) {
                    try {
                        // Write errors are swallowed so output handling carries on even if the log
                        // file fails.
                        _logWriter.WriteLine(e.Data);
                    } catch {
                    }
                }
            }
        }

        private void WritePidFile(int pid) {
            try {
                Directory.CreateDirectory(Paths.DataDir);
                // The pid is written as bare invariant digits without a BOM, which ReadPidFile
                // parses after Trim.
                File.WriteAllText(Paths.PidPath,
                    pid.ToString(CultureInfo.InvariantCulture), new UTF8Encoding(false));
            } catch (Exception ex) {
                AppLog.Write("写入 pid 文件失败: " + ex.Message);
            }
        }

        private void DeletePidFile() {
            try {
                if (File.Exists(Paths.PidPath)) {
                    File.Delete(Paths.PidPath);
                }
            } catch {
            }
        }

        private void CloseLogWriter() {
            if (_logWriter != null) {
                try {
                    _logWriter.Dispose();
                } catch {
                }
                _logWriter = null;
            }
        }

        /// <summary>
        /// Only the writer and the Process handle are released; disposing a Process does not end
        /// it, so a running server keeps running.
        /// </summary>
        public void Dispose() {
            lock (_sync) {
                CloseLogWriter();
                if (_process != null) {
                    try {
                        _process.Dispose();
                    } catch {
                    }
                    _process = null;
                }
            }
        }
    }
}
