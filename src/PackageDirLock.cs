/*
 * Tells whether a package directory is in use and finds which processes hold it. IsBusy probes by
 * renaming the directory to a side name and back, after first restoring a side-named copy left by
 * an earlier probe. WaitFree repeats that probe until it passes or time runs out. Find lists
 * processes whose executable path or command line points into the directory, using a PowerShell
 * script and falling back to wmic, then drops the current process. Kill ends the found processes
 * by PID, and the two Describe methods turn the list into text for users and logs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TorleNix
{
    /// <summary>
    /// 目录级文件锁检测：谁在拿着 elvarix 包目录里的文件不放手。
    ///
    /// 占用探测：把目录改名为临时名（dir + .elvarix-lockprobe）再改回来；改名失败即视为被占用。
    /// 上次探测残留的临时目录会先改回原名。
    ///
    /// 占用者查找：枚举进程清单（PowerShell Get-CimInstance，失败再用 wmic），
    /// 可执行文件路径或命令行里含包目录的进程即为可疑占用者；按 PID 用 taskkill 结束。
    /// </summary>
    internal sealed class LockHolder
    {
        /// <summary>
        /// Pid, Name and Path are filled from the process listing. Name and Path may be empty, for
        /// example when wmic gives no executable path, and Describe then falls back to 进程.
        /// </summary>
        public int Pid;
        public string Name;
        public string Path;

        public string Describe()
        {
            return (string.IsNullOrEmpty(Name) ? "进程" : Name)
                + "（PID " + Pid.ToString(CultureInfo.InvariantCulture) + "）";
        }
    }

    internal static class PackageDirLock
    {
        // 探测用临时名，用独立后缀。
        private const string ProbeSuffix = ".elvarix-lockprobe";

        /// <summary>
        /// 目录能否改名。true 表示被占用（改名失败）；目录不存在或为空参数时返回 false。
        /// </summary>
        public static bool IsBusy(string dir)
        {
            if (string.IsNullOrEmpty(dir)) return false;
            // probeName trims trailing backslashes before appending the suffix, so "C:\pkg\"
            // probes as "C:\pkg.elvarix-lockprobe".
            string probe = probeName(dir);
            // This runs before the existence check so that a directory stranded under the probe
            // name by an earlier failed rename-back is moved home and then probed normally.
            recoverLeftover(dir, probe);
            if (!Directory.Exists(dir)) return false;
            try { Directory.Move(dir, probe); }     // 独占改名；出现句柄即 IOException
            catch { return true; }
            try { Directory.Move(probe, dir); }     // 复原
            catch (Exception e)
            {
                // The method still returns false here. The directory now sits under the probe
                // name, and the next IsBusy call on it moves it back through recoverLeftover.
                AppLog.Write("locked: 目录改回失败，请手工把 " + probe + " 改名回 " + dir
                    + "（" + e.Message + "）");
            }
            return false;
        }

        private static void recoverLeftover(string dir, string probe)
        {
            try
            {
                // It acts only when the probe name exists and the real name does not, so it never
                // moves onto a directory that has reappeared.
                if (!Directory.Exists(probe) || Directory.Exists(dir)) return;
                Directory.Move(probe, dir);
                AppLog.Write("locked: 发现上次探测残留的 " + probe + "，已改回 " + dir);
            }
            catch (Exception e)
            {
                AppLog.Write("locked: 复原探测目录失败（" + probe + "）: " + e.Message);
            }
        }

        private static string probeName(string dir) { return dir.TrimEnd('\\') + ProbeSuffix; }

        /// <summary>每 200ms 探测一次，直到目录可改名或超时。</summary>
        public static bool WaitFree(string dir, int timeoutMs)
        {
            int waited = 0;
            while (true)
            {
                // waited counts only the sleeps, not the time spent probing. With timeoutMs 1000
                // the directory is probed after 0, 200, ... 1000 ms of sleeping, six times in all;
                // a zero or negative timeout gives a single probe.
                if (!IsBusy(dir)) return true;
                if (waited >= timeoutMs)
                {
                    AppLog.Write("locked: 等待 " + timeoutMs + "ms 后目录仍不可改名 " + dir);
                    return false;
                }
                Thread.Sleep(200);
                waited += 200;
            }
        }

        /// <summary>
        /// 枚举占用目录的进程。返回 null 表示探测本身失败（查不到进程清单 / PowerShell 不可用），
        /// 调用方别把"查不出来"当"没有占用者"。排除当前进程自己。
        /// </summary>
        public static List<LockHolder> Find(string packageDir)
        {
            // An empty path yields an empty list, not null, so it reads as no holders rather than
            // a failed search.
            if (string.IsNullOrEmpty(packageDir)) return new List<LockHolder>();

            List<LockHolder> hits = FindByPowerShell(packageDir);
            if (hits == null) hits = FindByWmic(packageDir);    // wmic 在新 Win11 被屏蔽，旧 Win7/8 仍有
            if (hits == null) return null;

            // The PowerShell script already skips this process, but wmic output does not, so this
            // filter is applied to both.
            int self = Process.GetCurrentProcess().Id;
            List<LockHolder> kept = new List<LockHolder>();
            for (int i = 0; i < hits.Count; ++i) if (hits[i].Pid != self) kept.Add(hits[i]);
            return kept;
        }

        /// <summary>
        /// 按 PID 结束进程（含子进程），返回退出码为 0 的个数。
        /// </summary>
        public static int Kill(List<LockHolder> holders)
        {
            // Each taskkill gets 8 seconds; /T also ends child processes and /F forces them. Only
            // exit code 0 is counted, and every attempt is logged whatever its result.
            if (holders == null) return 0;
            int killed = 0;
            for (int i = 0; i < holders.Count; ++i)
            {
                int code;
                ProcessRunner.Run("taskkill.exe",
                    "/PID " + holders[i].Pid.ToString(CultureInfo.InvariantCulture) + " /T /F",
                    8000, out code);
                if (code == 0) killed++;
                AppLog.Write("locked: 结束占用进程 " + holders[i].Describe() + " path=" + holders[i].Path
                    + " exitCode=" + code);
            }
            return killed;
        }

        /// <summary>把占用者列表拼成给用户看的短文。</summary>
        public static string Describe(List<LockHolder> holders)
        {
            if (holders == null || holders.Count == 0) return "";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < holders.Count; ++i)
            {
                sb.Append("  · ");
                sb.Append(holders[i].Describe());
                if (!string.IsNullOrEmpty(holders[i].Path))
                {
                    sb.Append("  ");
                    sb.Append(holders[i].Path);
                }
                sb.AppendLine();
            }
            return sb.ToString();
        }

        /// <summary>一行式表述，给弹窗标题栏 / 日志用。</summary>
        public static string DescribeOneLine(List<LockHolder> holders)
        {
            if (holders == null || holders.Count == 0) return "（未发现可疑进程）";
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < holders.Count; ++i)
            {
                if (i > 0) sb.Append(", ");
                sb.Append(holders[i].Describe());
            }
            return sb.ToString();
        }

        // ---------------- 探测实现 ----------------

        private static List<LockHolder> FindByPowerShell(string packageDir)
        {
            // 路径从环境变量读进来，避免打进命令行引号出错。
            string script =
                "$ErrorActionPreference = 'SilentlyContinue'\n" +
                "[Console]::OutputEncoding = [System.Text.Encoding]::UTF8\n" +
                "$d = $env:ELVARIX_LOCK_DIR\n" +
                "if ([string]::IsNullOrEmpty($d)) { exit 2 }\n" +
                "$d = $d.TrimEnd('\\')\n" +
                "$self = 0\n" +
                "[int]::TryParse($env:ELVARIX_LOCK_SELF, [ref]$self) | Out-Null\n" +
                "if (-not (Get-Command Get-CimInstance -ErrorAction SilentlyContinue)) { exit 3 }\n" +
                "try { $procs = @(Get-CimInstance Win32_Process -ErrorAction Stop) } catch { exit 4 }\n" +
                "foreach ($p in $procs) {\n" +
                "  if ($p.ProcessId -eq $self) { continue }\n" +
                "  $exeHit = $p.ExecutablePath -and $p.ExecutablePath.StartsWith($d + '\\', [StringComparison]::OrdinalIgnoreCase)\n" +
                "  $cmdHit = $p.CommandLine -and $p.CommandLine -match ([regex]::Escape($d) + '([\\\\/\",\\s]|$)')\n" +
                "  if ($exeHit -or $cmdHit) { '{0}|{1}|{2}' -f $p.ProcessId, $p.Name, $p.ExecutablePath }\n" +
                "}\n";

            // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces, so
            // the script needs no quoting on the command line.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));
            string self = Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);

            int code;
            string outText;
            // The previous values are saved and put back in finally, so this process's environment
            // is left as it was found. A null previous value removes the variable again.
            string prevDir = Environment.GetEnvironmentVariable("ELVARIX_LOCK_DIR");
            string prevSelf = Environment.GetEnvironmentVariable("ELVARIX_LOCK_SELF");
            try
            {
                Environment.SetEnvironmentVariable("ELVARIX_LOCK_DIR", packageDir);
                Environment.SetEnvironmentVariable("ELVARIX_LOCK_SELF", self);
                string powershell = findPowerShell();
                if (string.IsNullOrEmpty(powershell)) return null;
                outText = ProcessRunner.Run(powershell,
                    "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded,
                    25000, out code, Encoding.UTF8);
            }
            catch (Exception e)
            {
                AppLog.Write("locked: PowerShell 枚举进程失败: " + e.Message);
                return null;
            }
            finally
            {
                Environment.SetEnvironmentVariable("ELVARIX_LOCK_DIR", prevDir);
                Environment.SetEnvironmentVariable("ELVARIX_LOCK_SELF", prevSelf);
            }

            // A non-zero exit covers the script's own failures (2 for no directory, 3 for missing
            // Get-CimInstance, 4 for a failed query). It is treated as a failed search, which
            // sends Find on to wmic.
            if (code != 0) return null;

            List<LockHolder> list = new List<LockHolder>();
            string[] lines = outText == null ? new string[0] : outText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < lines.Length; ++i)
            {
                string line = lines[i].Trim();
                if (line.Length == 0) continue;
                // Each output line is PID|Name|Path. Lines with fewer than two parts or a
                // non-numeric PID are skipped, and a missing third part leaves Path empty.
                string[] parts = line.Split(new[] { '|' });
                int pid;
                if (parts.Length >= 2 && int.TryParse(parts[0].Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out pid))
                {
                    LockHolder h = new LockHolder();
                    h.Pid = pid;
                    h.Name = parts[1].Trim();
                    h.Path = parts.Length > 2 ? parts[2].Trim() : "";
                    list.Add(h);
                }
            }
            return list;
        }

        private static List<LockHolder> FindByWmic(string packageDir)
        {
            // CSV 结果；wmic 失败或无输出时返回 null。
            int code;
            string outText = ProcessRunner.Run("wmic.exe",
                "process get ProcessId,ExecutablePath,CommandLine /format:csv",
                25000, out code, Encoding.Default);
            // Encoding.Default reads the output in the system ANSI code page. A non-zero exit or
            // empty output returns null, which Find reports as a failed search.
            if (code != 0 || string.IsNullOrEmpty(outText)) return null;

            List<LockHolder> list = new List<LockHolder>();
            string[] lines = outText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            for (int li = 0; li < lines.Length; ++li)
            {
                string line = lines[li].Trim();
                if (line.Length == 0) continue;
                // 大小写不敏感匹配包目录，其后须是分隔符或行尾，免得把同名前缀的兄弟目录算进来
                if (!Regex.IsMatch(line, Regex.Escape(packageDir.TrimEnd('\\', '/')) + @"([\\/"",\s]|$)", RegexOptions.IgnoreCase)) continue;
                // The PID comes from the last column and the path from the one before it, counting
                // from the end because a command line can itself contain commas. For example,
                // "node,C:\pkg\x.exe --a,C:\pkg\x.exe,1234" gives PID 1234 and name x.exe.
                string[] parts = line.Split(new[] { ',' });
                int pid;
                if (parts.Length >= 3 && int.TryParse(parts[parts.Length - 1].Trim(),
                        NumberStyles.Integer, CultureInfo.InvariantCulture, out pid))
                {
                    LockHolder h = new LockHolder();
                    h.Pid = pid;
                    h.Path = parts[parts.Length - 2].Trim();
                    h.Name = Path.GetFileName(h.Path);
                    list.Add(h);
                }
            }
            return list;
        }

        private static string findPowerShell()
        {
            // Uses the path ProcessRunner.Where returns when it is non-empty, otherwise the
            // standard Windows PowerShell path under the Windows folder. It returns null when
            // neither exists, which FindByPowerShell turns into a failed search.
            string found = ProcessRunner.Where("powershell.exe");
            if (!string.IsNullOrEmpty(found)) return found;
            string stock = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                "System32", "WindowsPowerShell", "v1.0", "powershell.exe");
            return File.Exists(stock) ? stock : null;
        }
    }
}
