/*
 * Checks a downloaded Node.js zip against the SHA256 listed for it in that release's
 * SHASUMS256.txt. VerifyNodeZip takes the file name from the zip path and has FetchShasum look it
 * up in the manifest. It then hashes the local file with Sha256 and compares the two hex strings
 * ignoring case; any failure returns false with a reason in error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;

namespace TorleNix
{
    /// <summary>
    /// 下载后完整性校验（SHA256）。
    ///
    /// 只防"传输途中被篡改 / 下载损坏"，不防远端被攻破：清单与 zip 一起被换掉时校验照过。
    /// Node.js 运行时 zip 用官方每个版本的清单 SHASUMS256.txt 校验，先取镜像上的清单，
    /// 取不到再退回 nodejs.org。
    /// </summary>
    internal static class DownloadVerifier
    {
        /// <summary>计算文件 SHA256，全小写十六进制。</summary>
        public static string Sha256(string path)
        {
            using (var fs = File.OpenRead(path))
            using (var sha = SHA256.Create())
            {
                // The whole stream is hashed. Each of the 32 digest bytes becomes two lowercase
                // hex digits, giving 64 characters, which is the length FetchShasum requires of a
                // manifest entry.
                byte[] h = sha.ComputeHash(fs);
                var sb = new System.Text.StringBuilder(h.Length * 2);
                for (int i = 0; i < h.Length; i++) sb.Append(h[i].ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// 用官方 SHASUMS256.txt 校验 Node zip。文件名取自 zipPath
        /// （如 node-v24.4.0-win-x64.zip）。mirror 是清单所在的镜像地址；
        /// 镜像没有 SHASUMS 时退回 nodejs.org。
        /// error 写明原因。返回 true = 校验通过；false = 拒绝。
        /// </summary>
        public static bool VerifyNodeZip(string zipPath, string version, string mirror, out string error)
        {
            error = null;
            string fileName = Path.GetFileName(zipPath);
            string expect = FetchShasum(version, mirror, fileName, out error);   // error 写明取哪一次失败的
            // A null or empty expectation means no manifest listed the file. error already holds
            // FetchShasum's reason, so the zip is rejected without being hashed.
            if (string.IsNullOrEmpty(expect)) return false;
            string actual;
            try { actual = Sha256(zipPath); }
            catch (Exception e) { error = "计算 SHA256 失败: " + e.Message; return false; }
            if (!string.Equals(expect, actual, StringComparison.OrdinalIgnoreCase))
            {
                error = "SHA256 与官方清单不一致（期望 " + Short(expect) + "，实际 " + Short(actual) + "）";
                return false;
            }
            return true;
        }

        /// <summary>日志和错误串里别把整串十六进制刷出来，看前 12 位就够对照了。</summary>
        private static string Short(string hash)
        {
            if (string.IsNullOrEmpty(hash)) return "?";
            // For example, a 64-character hash prints as its first 12 characters followed by an
            // ellipsis; null or empty prints as ?.
            return hash.Length <= 12 ? hash : hash.Substring(0, 12) + "…";
        }

        private static string FetchShasum(string version, string mirror, string fileName, out string why)
        {
            why = null;
            // 先镜像、再 nodejs.org
            List<string> bases = new List<string>();
            // A trailing slash is trimmed, so mirror "m/" with version 24.4.0 yields
            // "m/v24.4.0/SHASUMS256.txt". The built-in official base is always tried last.
            if (!string.IsNullOrEmpty(mirror)) bases.Add(mirror.TrimEnd('/'));
            bases.Add("https://nodejs.org/dist");
            foreach (string b in bases)
            {
                string url = b + "/v" + version + "/SHASUMS256.txt";
                try
                {
                    using (var web = new WebClient())
                    {
                        web.Headers.Add("User-Agent", "torlenix/" + Program.AppVersion);
                        string txt = web.DownloadString(url);
                        foreach (string line in txt.Split('\n'))
                        {
                            string l = line.Trim();
                            // A line qualifies when it ends with the file name. Its first
                            // whitespace-separated token is returned only if it is 64 characters
                            // long; otherwise the scan goes on.
                            if (!l.EndsWith(fileName, StringComparison.OrdinalIgnoreCase)) continue;
                            string[] p = l.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                            if (p.Length >= 1 && p[0].Length == 64) return p[0];
                        }
                        // why is overwritten on each failed base, so when every source fails it
                        // describes the last one, the official site.
                        why = url + " 里没有 " + fileName;
                    }
                }
                catch (Exception e) { why = url + ": " + e.Message; }
            }
            return null;
        }
    }
}
