/*
 * Checks a file's Authenticode signature in two steps and can also require a particular signer.
 * Verify first reads the signing certificate with X509Certificate.CreateFromSignedFile to get the
 * subject. It then has VerifyFile ask WinVerifyTrust whether the signature and chain verify, with
 * no UI and no revocation checks. VerifyBy runs Verify and then requires one subject value to
 * equal a keyword. VerifyFile builds the native WINTRUST structures in unmanaged memory, calls
 * verify and then close on the same block, and frees everything afterwards.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TorleNix
{
    /// <summary>
    /// 校验 Authenticode 签名 + 证书主体。
    ///  - 校验失败（无签名 / 签名坏 / 被篡改 / 证书链不被信任）→ 返回 false，error 里有原因
    ///  - 校验通过但签名主体不是预期 → 返回 false（证书被盗用的情形）
    ///
    /// 依赖：WinVerifyTrust（wintrust.dll），不做吊销检查，不需要联网验证 CRL。
    /// </summary>
    internal static class CodeSignature
    {
        /// <summary>
        /// Each enum holds only the native constant values this class passes; they are cast to int
        /// when WINTRUST_DATA is filled.
        /// </summary>
        [Flags]
        private enum WinTrustDataUIChoice : int { None = 2 }
        [Flags]
        private enum WinTrustDataRevocationChecks : int { None = 0 }
        [Flags]
        private enum WinTrustDataUnionChoice : int { File = 1 }
        [Flags]
        private enum WinTrustDataStateAction : int { Verify = 1, Close = 2 }

        /// <summary>
        /// Sequential layout keeps the fields in the order declared, because the struct is copied
        /// to unmanaged memory and read by wintrust.dll as the native WINTRUST_DATA; cbStruct
        /// carries its marshaled size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WINTRUST_DATA
        {
            public int cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public int dwUIChoice;
            public int fdwRevocationChecks;
            public int dwUnionChoice;
            public IntPtr pFile;
            public int dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public int dwProvFlags;
            public int dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WINTRUST_FILE_INFO
        {
            public int cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        // WINTRUST_ACTION_GENERIC_VERIFY_V2（Authenticode）
        private static readonly Guid ActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid actionId, IntPtr data);

        /// <summary>返回 true 表示签名有效且未被篡改；false 表示签名无效/未签名/被篡改，error 里有原因。</summary>
        public static bool Verify(string filePath, out string signer, out string error)
        {
            // Both out values start as null so every early return leaves them defined. signer is
            // filled in the first step and kept even when the second step fails, so callers can
            // still report who signed a rejected file.
            signer = null; error = null;
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) { error = "文件不存在"; return false; }

            // 第一关：看有没有签名（从 X509Certificate.CreateFromSignedFile 读出来）
            try
            {
                // A null result and any exception here are both reported as 未签名, so a file with no
                // readable certificate never reaches WinVerifyTrust.
                X509Certificate cert = X509Certificate.CreateFromSignedFile(filePath);
                if (cert == null) { error = "未签名"; return false; }
                signer = new X509Certificate2(cert).Subject;
            }
            catch (Exception)
            {
                error = "未签名";
                return false;
            }

            // 第二关：校验证书 + 签名完整性（WinVerifyTrust），用 UI_NONE + 不吊销模式。
            try
            {
                // Only 0 from WinVerifyTrust counts as success. Any other value is shown as eight
                // hex digits, so for example -1 appears as 0xFFFFFFFF.
                int r = VerifyFile(filePath);
                if (r == 0) { error = null; return true; }
                error = "签名校验失败 (0x" + r.ToString("X8") + ")";
                return false;
            }
            catch (Exception e)
            {
                error = "签名校验异常: " + e.Message;
                return false;
            }
        }

        /// <summary>校验文件是否由预期主体签发（主体里某一项，如 CN、O，整项等于给定关键词）。</summary>
        public static bool VerifyBy(string filePath, string subjectKeyword, out string signer, out string error)
        {
            if (!Verify(filePath, out signer, out error)) return false;
            if (string.IsNullOrEmpty(subjectKeyword)) return true; // 只校签名，不校主体
            // The keyword must equal a whole value of the subject, so "Foo" does not accept "CN=Foobar Ltd".
            if (string.IsNullOrEmpty(signer) || !Array.Exists(new X500DistinguishedName(signer).Decode(
                    X500DistinguishedNameFlags.UseNewLines | X500DistinguishedNameFlags.DoNotUseQuotes).Split('\n'),
                    rdn => string.Equals(rdn.Substring(rdn.IndexOf('=') + 1).Trim(), subjectKeyword, StringComparison.OrdinalIgnoreCase)))
            {
                // Reached when no subject value equals the keyword. Each line of the decoded name
                // is cut after its first '=', trimmed (which also drops a carriage return left by
                // splitting on '\n') and compared ignoring case. For subject "CN=Foo, O=Bar" the
                // values are Foo and Bar, so keyword "bar" passes and "Ba" fails.
                error = "签名主体不是 " + subjectKeyword + "（实际：" + (signer ?? "未知") + "）";
                return false;
            }
            return true;
        }

        // ---------------- WinVerifyTrust P/Invoke ----------------
        private static int VerifyFile(string filePath)
        {
            // Three unmanaged blocks are used: the path string, the file-info struct and the
            // trust-data struct. The trust data points at the file info, which points at the
            // string, so all must stay alive until both WinVerifyTrust calls return; they are
            // freed only in the finally block.
            IntPtr wf = IntPtr.Zero, wfData = IntPtr.Zero, dataPtr = IntPtr.Zero;
            try
            {
                wf = Marshal.StringToHGlobalUni(filePath);

                var fileInfo = new WINTRUST_FILE_INFO();
                fileInfo.cbStruct = Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                fileInfo.pcwszFilePath = wf;
                fileInfo.hFile = IntPtr.Zero;
                fileInfo.pgKnownSubject = IntPtr.Zero;

                wfData = Marshal.AllocHGlobal(fileInfo.cbStruct);
                Marshal.StructureToPtr(fileInfo, wfData, false);

                var data = new WINTRUST_DATA();
                data.cbStruct = Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = (int)WinTrustDataUIChoice.None;
                data.fdwRevocationChecks = (int)WinTrustDataRevocationChecks.None;
                data.dwUnionChoice = (int)WinTrustDataUnionChoice.File;
                data.pFile = wfData;
                data.dwStateAction = (int)WinTrustDataStateAction.Verify;

                dataPtr = Marshal.AllocHGlobal(data.cbStruct);
                Marshal.StructureToPtr(data, dataPtr, false);

                // The action GUID selects Authenticode verification. This result is kept for the
                // caller before the state is closed.
                int result = WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, dataPtr);

                // 再来一次 Close，释放 wintrust_data 里留着的 stateData
                data = (WINTRUST_DATA)Marshal.PtrToStructure(dataPtr, typeof(WINTRUST_DATA));
                data.dwStateAction = (int)WinTrustDataStateAction.Close;
                // The Close call must reuse the struct read back above, because the Verify call set
                // hWVTStateData there. Its result is ignored so that it cannot overwrite the verify
                // result.
                Marshal.StructureToPtr(data, dataPtr, false);
                WinVerifyTrust(IntPtr.Zero, ActionGenericVerifyV2, dataPtr);

                return result;
            }
            finally
            {
                if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
                if (wfData != IntPtr.Zero) Marshal.FreeHGlobal(wfData);
                if (wf != IntPtr.Zero) Marshal.FreeHGlobal(wf);
            }
        }
    }
}
