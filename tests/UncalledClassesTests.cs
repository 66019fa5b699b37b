/*
 * Tests three helpers against real local resources. DownloadVerifier checks a Node zip against a
 * checksum list from an in-process HTTP listener. CodeSignature verifies a copy of the program
 * signed through openssl and osslsigncode with a throwaway CA. PackageDirLock finds, describes and
 * ends a process that has a file open inside a folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace TorleNix.Tests {
    // DownloadVerifier, CodeSignature and PackageDirLock, which the tray does not call.
    public class UncalledClassesTests {
        [Fact]
        public void NodeZipIsCheckedAgainstTheMirrorsShasums() {
            string zip = Path.Combine(Stubs.TempDir(), "node-v24.4.0-win-x64.zip");
            File.WriteAllText(zip, "node zip");
            string expected = DownloadVerifier.Sha256(zip);
            int port = Stubs.FreePort();
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // Serves the checksum list only at /v24.4.0/SHASUMS256.txt, and an empty 404 at any
            // other path.
            Thread server = new Thread(() => {
                while (listener.IsListening) {
                    try {
                        // GetContext throws once listener.Stop runs; the exception is swallowed
                        // and the loop ends because IsListening is then false.
                        HttpListenerContext context = listener.GetContext();
                        // The list puts a 64-zero hash for another file first, so the check passes
                        // only if it picks the line that names this zip.
                        byte[] body = Encoding.ASCII.GetBytes(context.Request.Url.AbsolutePath == "/v24.4.0/SHASUMS256.txt"
                            ? new string('0', 64) + "  node-v24.4.0-x64.msi\n" + expected + "  node-v24.4.0-win-x64.zip\n" : "");
                        context.Response.StatusCode = body.Length > 0 ? 200 : 404;
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    } catch (Exception) {
                    }
                }
            });
            // A background thread does not keep the test process alive while GetContext is still
            // blocked.
            server.IsBackground = true;
            server.Start();
            try {
                string error;
                // The base URL has a trailing slash here and none below; both must reach the same
                // path.
                Assert.True(DownloadVerifier.VerifyNodeZip(zip, "24.4.0", "http://127.0.0.1:" + port + "/", out error));
                Assert.Null(error);
                // Appending changes the hash, so the next check fails and its message shows the
                // first 12 characters of both the expected and the actual hash, each followed by
                // an ellipsis.
                File.AppendAllText(zip, "changed");
                Assert.False(DownloadVerifier.VerifyNodeZip(zip, "24.4.0", "http://127.0.0.1:" + port, out error));
                Assert.Contains("不一致", error);
                Assert.Contains(expected.Substring(0, 12) + "…", error);
                Assert.Contains(DownloadVerifier.Sha256(zip).Substring(0, 12) + "…", error);
            } finally {
                listener.Stop();
            }
        }

        /// <summary>
        /// Runs a tool with a 30000 ms limit and fails the test, showing the command and its
        /// output, when the exit code is not 0.
        /// </summary>
        private static void Run(string file, string args) {
            int code;
            string output = ProcessRunner.Run(file, args, 30000, out code);
            Assert.True(code == 0, file + " " + args + ": " + output);
        }

        [Fact]
        public void SignatureIsVerifiedWithItsSignerAndChangesAreCaught() {
            string dir = Stubs.TempDir();
            Func<string, string> at = name => ProcessRunner.Quote(Path.Combine(dir, name));
            // A self-signed CA certificate, valid for two days, that is allowed to sign other
            // certificates.
            Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj \"/CN=TorleNix Test CA\" -keyout " + at("ca.key") +
                " -out " + at("ca.pem") + " -addext basicConstraints=critical,CA:TRUE -addext keyUsage=critical,keyCertSign");
            Run("openssl", "req -newkey rsa:2048 -nodes -subj \"/CN=TorleNix Test Signer\" -keyout " + at("signer.key") +
                " -out " + at("signer.csr"));
            // The CA adds the code-signing extended key usage from this file when it issues the
            // signer certificate.
            File.WriteAllText(Path.Combine(dir, "ext.cnf"), "extendedKeyUsage=codeSigning\nkeyUsage=critical,digitalSignature\n");
            Run("openssl", "x509 -req -days 2 -CAcreateserial -in " + at("signer.csr") + " -CA " + at("ca.pem") + " -CAkey " +
                at("ca.key") + " -extfile " + at("ext.cnf") + " -out " + at("signer.pem"));
            string plain = Path.Combine(dir, "plain.exe");
            // A copy of the Program assembly is signed into signed.exe, while plain.exe stays
            // unsigned for the unsigned case.
            File.Copy(typeof(Program).Assembly.Location, plain);
            Run("osslsigncode", "sign -certs " + at("signer.pem") + " -key " + at("signer.key") + " -in " + at("plain.exe") +
                " -out " + at("signed.exe"));
            string signed = Path.Combine(dir, "signed.exe");
            // Points at the test CA for the checks below; it is cleared in finally so that later
            // tests do not see it.
            Environment.SetEnvironmentVariable("WINTRUST_CAFILE", Path.Combine(dir, "ca.pem"));
            try {
                string signer, error;
                Assert.True(CodeSignature.Verify(signed, out signer, out error), error);
                Assert.Contains("CN=TorleNix Test Signer", signer);
                Assert.True(CodeSignature.VerifyBy(signed, "TorleNix Test Signer", out signer, out error));
                // A name that is only a leading part of the signer's CN is rejected.
                Assert.False(CodeSignature.VerifyBy(signed, "TorleNix Test", out signer, out error));
                Assert.False(CodeSignature.VerifyBy(signed, "Another Publisher", out signer, out error));
                Assert.StartsWith("签名主体不是 Another Publisher", error);
                Assert.False(CodeSignature.Verify(plain, out signer, out error));
                Assert.Equal("未签名", error);
                byte[] bytes = File.ReadAllBytes(signed);
                // Flipping one byte at offset 1024 alters the signed content, so Verify must fail
                // with a message that carries a hexadecimal code.
                bytes[1024] ^= 0xFF;
                File.WriteAllBytes(signed, bytes);
                Assert.False(CodeSignature.Verify(signed, out signer, out error));
                Assert.StartsWith("签名校验失败 (0x", error);
            } finally {
                Environment.SetEnvironmentVariable("WINTRUST_CAFILE", null);
            }
        }

        [Fact]
        public void ProbedFolderStaysAndALeftoverProbeIsMovedBack() {
            string dir = Stubs.TempDir();
            File.WriteAllText(Path.Combine(dir, "index.js"), "");
            // A folder that nothing holds is not busy, and the check leaves the folder and its
            // files where they were.
            Assert.False(PackageDirLock.IsBusy(dir));
            // With a wait of 0, a free folder still counts as free.
            Assert.True(PackageDirLock.WaitFree(dir, 0));
            Assert.True(File.Exists(Path.Combine(dir, "index.js")));
            // Renaming the folder to its .elvarix-lockprobe name recreates a leftover probe;
            // IsBusy must move it back to the original name.
            Directory.Move(dir, dir + ".elvarix-lockprobe");
            Assert.False(PackageDirLock.IsBusy(dir));
            Assert.True(File.Exists(Path.Combine(dir, "index.js")));
            Assert.False(Directory.Exists(dir + ".elvarix-lockprobe"));
        }

        [Fact]
        public void ProcessHoldingTheFolderIsFoundDescribedAndEnded() {
            // Puts the stub tools first on PATH before any process is started below.
            Stubs.OnPath();
            string dir = Stubs.TempDir();
            File.WriteAllText(Path.Combine(dir, "server.log"), "");
            // The sibling folder's name begins with the same text, and a process holding a file
            // there must not count as holding dir.
            Directory.CreateDirectory(dir + "-old");
            File.WriteAllText(Path.Combine(dir + "-old", "server.log"), "");
            Process sibling = Process.Start(new ProcessStartInfo("tail", "-f " + Path.Combine(dir + "-old", "server.log")) {
                UseShellExecute = false });
            Process holder = null;
            try {
                Assert.Empty(PackageDirLock.Find(dir));
                Assert.Equal("（未发现可疑进程）", PackageDirLock.DescribeOneLine(new List<LockHolder>()));
                holder = Process.Start(new ProcessStartInfo("tail", "-f " + Path.Combine(dir, "server.log")) {
                    UseShellExecute = false });
                List<LockHolder> found = PackageDirLock.Find(dir);
                Assert.Single(found);
                Assert.Equal(holder.Id, found[0].Pid);
                // A single holder is described as its process name followed by its PID.
                Assert.Equal("tail（PID " + holder.Id + "）", PackageDirLock.DescribeOneLine(found));
                Assert.Contains(found[0].Path, PackageDirLock.Describe(found));
                // Kill returns how many processes it ended, and the holder must then exit within
                // five seconds.
                Assert.Equal(1, PackageDirLock.Kill(found));
                Assert.True(holder.WaitForExit(5000));
            } finally {
                // Both tail processes are ended whatever the assertions did, so that neither
                // outlives the test.
                sibling.Kill();
                if (holder != null && !holder.HasExited) {
                    holder.Kill();
                }
            }
        }
    }
}
