/*
 * Starts helper programs without a window and collects their standard output and error through
 * asynchronous line events. Run reports the exit code, using -1 for a program that could not start
 * or ran past its timeout. Quote builds argument text for callers, and Where looks a program up in
 * the PATH folders in order.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace TorleNix {
    // Runs short helper programs (sc, taskkill, netstat, npm) hidden and collects their output.
    static class ProcessRunner {
        // Quotes one argument by the Windows command-line rules (CommandLineToArgvW).
        public static string Quote(string arg) {
            // An empty or null argument must still take a slot, so it becomes a pair of quotes.
            if (string.IsNullOrEmpty(arg)) {
                return "\"\"";
            }
            // Text with no space, tab or quote passes through unchanged, backslashes included.
            if (arg.IndexOfAny(new char[] { ' ', '\t', '"' }) < 0) {
                return arg;
            }
            StringBuilder sb = new StringBuilder("\"");
            // Counts backslashes read but not yet written, since how many to write depends on what
            // follows them.
            int slashes = 0;
            foreach (char c in arg) {
                if (c == '\\') {
                    slashes++;
                    continue;
                }
                // Backslashes are doubled only where a quote follows them.
                sb.Append('\\', c == '"' ? slashes * 2 + 1 : slashes);
                slashes = 0;
                sb.Append(c);
            }
            // Trailing backslashes are doubled because the closing quote follows them: my dir\
            // becomes "my dir\\".
            sb.Append('\\', slashes * 2);
            return sb.Append('"').ToString();
        }

        public static string Run(string file, string args, int timeoutMs, out int exitCode) {
            return Run(file, args, timeoutMs, out exitCode, null);
        }

        // Standard output then standard error. A program that cannot start or runs past the
        // timeout gives exit code -1; this never throws.
        public static string Run(string file, string args, int timeoutMs, out int exitCode,
                Encoding encoding) {
            // Starts at -1 so the timeout return and the catch path both report it.
            exitCode = -1;
            StringBuilder output = new StringBuilder();
            StringBuilder errors = new StringBuilder();
            try {
                using (Process p = new Process()) {
                    p.StartInfo.FileName = file;
                    p.StartInfo.Arguments = args ?? "";
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.CreateNoWindow = true;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.RedirectStandardError = true;
                    if (encoding != null) {
                        p.StartInfo.StandardOutputEncoding = encoding;
                        p.StartInfo.StandardErrorEncoding = encoding;
                    }
                    // These handlers run off the calling thread, so each builder is locked while a
                    // line is appended.
                    p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (output) output.AppendLine(e.Data); };
                    p.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (errors) errors.AppendLine(e.Data); };
                    p.Start();
                    p.BeginOutputReadLine();
                    p.BeginErrorReadLine();
                    // On timeout the process is killed and whatever output has arrived is
                    // returned, with exitCode still -1.
                    if (!p.WaitForExit(timeoutMs)) {
                        try {
                            p.Kill();
                        } catch {
                        }
                        AppLog.Write("命令超时: " + file + " " + args);
                        return output.ToString() + errors.ToString();
                    }
                    // The parameterless wait lets the output callbacks finish.
                    p.WaitForExit();
                    exitCode = p.ExitCode;
                }
            } catch (Exception ex) {
                // A failed start, such as a missing program, is logged and falls through to return
                // the output gathered so far, usually empty.
                AppLog.Write("无法运行 " + file + ": " + ex.Message);
            }
            return output.ToString() + errors.ToString();
        }

        // The full path of name in a PATH folder, or null.
        public static string Where(string name) {
            string path = Environment.GetEnvironmentVariable("PATH") ?? "";
            foreach (string dir in path.Split(Path.PathSeparator)) {
                try {
                    // Quotes around a PATH entry are stripped; Path.Combine can throw on invalid
                    // characters, and the catch skips just that entry.
                    string candidate = Path.Combine(dir.Trim().Trim('"'), name);
                    // Empty entries are skipped so a stray separator does not search the current
                    // folder.
                    if (dir.Trim().Length > 0 && File.Exists(candidate)) {
                        return Path.GetFullPath(candidate);
                    }
                } catch {
                }
            }
            return null;
        }
    }
}
