/*
 * Loads a native licence module, checks it first, and creates a licence manager from it through
 * COM. Open resolves the DLL path and has VerifyModule check it before LoadLibraryEx runs any of
 * its code. It then calls the exported LicCreateManager with an options struct built by
 * MakeOptions and wraps the returned pointer as ILicenseManager3. VerifyModule can check a
 * detached signature in a .sig file next to the DLL against the TrustAnchors roots, and it can
 * also check the Authenticode signature against Publisher. Both fields are mutable statics and
 * must be set before Open is called.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;

namespace NorneTec.License
{
    /// <summary>
    /// Helper for loading NorneTec.License and operating it via COM.
    /// Loads the DLL with LoadLibraryEx, so dependency DLLs are loaded from its own folder.
    /// </summary>
    public static class LicenseHost
    {
        public const string DllName = "NorneTec.License.dll";
        /// <summary>
        /// Works only with an absolute path, which is why Open passes the file through
        /// Path.GetFullPath before loading.
        /// </summary>
        private const uint LOAD_WITH_ALTERED_SEARCH_PATH = 0x00000008u;

        /// <summary>Base64-encoded root certificates the module signature must be issued by.</summary>
        public static string[] TrustAnchors = new string[0];

        /// <summary>Code signing publisher the host requires before loading the module.</summary>
        public static string Publisher = "NorneTec";

        /// <summary>Global deployment folder (Common Files), shared by all installations on the machine.</summary>
        public const string GlobalFolder = @"NorneTec\License\v3";

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryEx(string fileName, IntPtr reserved, uint flags);

        /// <summary>
        /// GetProcAddress exists only in an ANSI form, so the export name has to be marshalled as
        /// ANSI rather than Unicode.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        /// <summary>
        /// Must match the native export's calling convention; a mismatch would corrupt the stack in
        /// 32-bit processes.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        private delegate int LicCreateManagerFn(ref LicenseManagerOptions options, out IntPtr manager);

        /// <summary>The global copy (Common Files) is normally used.</summary>
        public static string DefaultDllPath
        {
            get
            {
                // A copy placed next to the product takes precedence; otherwise the
                // global copy from Common Files (the normal case).
                string local = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, DllName);
                // A local copy wins outright and no version comparison is made against the global
                // copy.
                if (File.Exists(local)) return local;
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), GlobalFolder, DllName);
            }
        }

        /// <summary>
        /// Prepare an options struct from the caller's data (flags, product id, phone key, server URL).
        /// </summary>
        public static LicenseManagerOptions MakeOptions(
            LicenseOptions flags, Guid productId, string phoneKeyHex, uint phoneKeyVersion, string serverUrl)
        {
            LicenseManagerOptions o = new LicenseManagerOptions();
            // Records the unmanaged marshalled size of the struct, not its managed size.
            o.cbSize = (uint)Marshal.SizeOf(typeof(LicenseManagerOptions));
            o.Flags = (uint)flags;
            o.ProductId = productId;
            // Always allocated at 32 bytes; when no hex key is given it stays at its default
            // values and PhoneKeyVersion is not assigned.
            o.PhoneKey = new byte[32];
            if (!string.IsNullOrEmpty(phoneKeyHex))
            {
                if (phoneKeyHex.Length != 64) throw new ArgumentException("Phone key must be 64 hex characters");
                // Each pair of hex characters becomes one byte, so "0a1b…" gives PhoneKey[0]=0x0A
                // and PhoneKey[1]=0x1B; a non-hex pair makes Convert.ToByte throw FormatException.
                for (int i = 0; i < 32; i++) o.PhoneKey[i] = Convert.ToByte(phoneKeyHex.Substring(i * 2, 2), 16);
                o.PhoneKeyVersion = phoneKeyVersion;
            }
            // Null becomes an empty string so the marshalled struct never carries a null URL.
            o.ServerUrl = serverUrl ?? "";
            return o;
        }

        /// <summary>Load the licence DLL and create a licence manager.</summary>
        public static ILicenseManager3 Open(LicenseManagerOptions options)
        {
            // Uses every check and the default path chosen by DefaultDllPath.
            return Open(options, LicenseHostChecks.All, null);
        }

        /// <summary>
        /// Load the licence DLL and create a licence manager. If <paramref name="dllPath"/> is empty,
        /// the default copy is used. The module is verified before its native entry point is executed.
        /// </summary>
        public static ILicenseManager3 Open(LicenseManagerOptions options, LicenseHostChecks checks, string dllPath)
        {
            string path = Path.GetFullPath(string.IsNullOrEmpty(dllPath) ? DefaultDllPath : dllPath);
            // Runs before LoadLibraryEx because loading a DLL already executes its entry code; any
            // failure throws InvalidOperationException and nothing is loaded.
            VerifyModule(path, checks);

            IntPtr module = LoadLibraryEx(path, IntPtr.Zero, LOAD_WITH_ALTERED_SEARCH_PATH);
            if (module == IntPtr.Zero) throw new Win32Exception();

            IntPtr proc = GetProcAddress(module, "LicCreateManager");
            if (proc == IntPtr.Zero) throw new InvalidOperationException(path + ": entry point missing");
            LicCreateManagerFn create = (LicCreateManagerFn)
                Marshal.GetDelegateForFunctionPointer(proc, typeof(LicCreateManagerFn));

            IntPtr raw;
            int hr = create(ref options, out raw);
            // A negative HRESULT means failure; non-negative success codes fall through.
            if (hr < 0) Marshal.ThrowExceptionForHR(hr);
            try
            {
                return (ILicenseManager3)Marshal.GetObjectForIUnknown(raw);
            }
            finally
            {
                // The runtime wrapper keeps its own reference, so the reference handed out by
                // LicCreateManager is released here; the finally also releases it when the cast to
                // ILicenseManager3 throws.
                Marshal.Release(raw);
            }
        }

        // --- module verification ---

        private static byte[] FromBase64Url(string s)
        {
            // Turns base64url into standard base64 and restores padding: a 22-character segment
            // gets "==" to reach 24, and a length of 4n+1 cannot be padded, so FromBase64String
            // throws.
            string t = s.Replace('-', '+').Replace('_', '/');
            while (t.Length % 4 != 0) t += "=";
            return Convert.FromBase64String(t);
        }

        private static string JsonString(string json, string name)
        {
            // Regex lookup of the first "name": "value" pair, with no JSON parser; values
            // containing escaped quotes are not matched, and a missing key yields null, which then
            // fails every comparison below.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + name + "\"\\s*:\\s*\"([^\"]*)\"");
            return m.Success ? m.Groups[1].Value : null;
        }

        private static long JsonLong(string json, string name)
        {
            // A missing key yields 0, so an absent "iat" becomes 1970-01-01 and fails the
            // certificate validity check unless the certificate's NotBefore is that early.
            var m = System.Text.RegularExpressions.Regex.Match(json, "\"" + name + "\"\\s*:\\s*(-?\\d+)");
            return m.Success ? long.Parse(m.Groups[1].Value) : 0;
        }

        private static void Fail(string message)
        {
            throw new InvalidOperationException(message);
        }

        /// <summary>
        /// Host-side verification of the licence DLL before loading it: the module signature
        /// (ES256, pcs-module+jws) must be issued by one of the trust anchors, the signing cert must
        /// have OU=Module Signing, the signing time must lie within the certificate's validity, and the
        /// digest, file name and architecture in the signature must match the file and the host process.
        /// Optionally the Authenticode signature and its publisher are checked. Flags choose the checks.
        /// </summary>
        public static void VerifyModule(string path, LicenseHostChecks checks)
        {
            if (!File.Exists(path)) Fail(path + " not found");
            string name = Path.GetFileName(path);

            if ((checks & LicenseHostChecks.ModuleSignature) != 0)
            {
                if (!File.Exists(path + ".sig")) Fail(name + ": module signature (.sig) missing");
                // Expects compact JWS form: header, payload and signature as three base64url
                // segments joined by dots.
                string[] parts = File.ReadAllText(path + ".sig").Trim().Split('.');
                if (parts.Length != 3) Fail(name + ": module signature invalid");
                string header = System.Text.Encoding.UTF8.GetString(FromBase64Url(parts[0]));
                string payload = System.Text.Encoding.UTF8.GetString(FromBase64Url(parts[1]));
                if (JsonString(header, "alg") != "ES256" || JsonString(header, "typ") != "pcs-module+jws")
                    Fail(name + ": module signature has an unexpected type");
                // Only the first certificate in the x5c array is used, and it is treated as the
                // signer.
                var xm = System.Text.RegularExpressions.Regex.Match(header, "\"x5c\"\\s*:\\s*\\[\\s*\"([^\"]+)\"");
                if (!xm.Success) Fail(name + ": module signature without certificate");
                var signer = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    Convert.FromBase64String(xm.Groups[1].Value.Replace("\\/", "/")));
                if (!IssuedByAnchor(signer)) Fail(name + ": module signature not issued by a trusted NorneTec root");
                if (signer.Subject.IndexOf("OU=Module Signing", StringComparison.OrdinalIgnoreCase) < 0)
                    Fail(name + ": certificate is not a module signing certificate");
                using (var key = System.Security.Cryptography.X509Certificates.ECDsaCertificateExtensions.GetECDsaPublicKey(signer))
                {
                    // The signed input is the ASCII text of the first two segments, exactly as
                    // they appear in the file; ES256 signatures are the fixed r||s form that
                    // ECDsa.VerifyData takes.
                    if (key == null || !key.VerifyData(System.Text.Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]),
                        FromBase64Url(parts[2]), System.Security.Cryptography.HashAlgorithmName.SHA256))
                        Fail(name + ": module signature invalid");
                }
                // "iat" is read as Unix seconds; for example, 1700000000 gives 2023-11-14 22:13:20
                // UTC.
                DateTime signedUtc = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(JsonLong(payload, "iat"));
                // The signing time is compared with the certificate's lifetime, not the current
                // clock, so a module signed before the certificate expired still passes.
                if (signedUtc < signer.NotBefore.ToUniversalTime() || signedUtc > signer.NotAfter.ToUniversalTime())
                    Fail(name + ": module signature outside certificate validity");
                string digest;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                using (var stream = File.OpenRead(path))
                    digest = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                string arch = Environment.Is64BitProcess ? "x64" : "x86";
                if (!string.Equals(JsonString(payload, "sha256"), digest, StringComparison.OrdinalIgnoreCase) ||
                    !string.Equals(JsonString(payload, "file"), name, StringComparison.OrdinalIgnoreCase) ||
                    JsonString(payload, "arch") != arch)
                    Fail(name + ": module signature does not match the file");
            }

            if ((checks & LicenseHostChecks.Authenticode) != 0)
            {
                // A non-zero result from WinVerifyTrust is treated as failure, whatever the
                // specific error code.
                if (WinVerifyTrustFile(path) != 0) Fail(name + ": Authenticode signature invalid");
                string who = new System.Security.Cryptography.X509Certificates.X509Certificate2(
                    System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromSignedFile(path))
                    .GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false);
                // Substring match, so any signer simple name that contains Publisher, in any case,
                // is accepted.
                if (who.IndexOf(Publisher, StringComparison.OrdinalIgnoreCase) < 0)
                    Fail(name + ": unexpected publisher \"" + who + "\"");
            }
        }

        private static bool IssuedByAnchor(System.Security.Cryptography.X509Certificates.X509Certificate2 signer)
        {
            // Each anchor gets its own chain build, and the first one that issued the signer ends
            // the search.
            foreach (string b64 in TrustAnchors ?? new string[0])
            {
                var anchor = new System.Security.Cryptography.X509Certificates.X509Certificate2(Convert.FromBase64String(b64));
                using (var chain = new System.Security.Cryptography.X509Certificates.X509Chain())
                {
                    chain.ChainPolicy.ExtraStore.Add(anchor);
                    chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags =
                        System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreNotTimeValid |
                        System.Security.Cryptography.X509Certificates.X509VerificationFlags.IgnoreCtlNotTimeValid |
                        System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllowUnknownCertificateAuthority;
                    chain.Build(signer);
                    // Exactly two elements are required, so the signer must be issued directly by
                    // the anchor; a chain through an intermediate is rejected.
                    if (chain.ChainElements.Count == 2 &&
                        chain.ChainElements[1].Certificate.Thumbprint == anchor.Thumbprint &&
                        chain.ChainElements[0].Certificate.Thumbprint == signer.Thumbprint)
                    {
                        bool clean = true;
                        // UntrustedRoot and NotTimeValid are expected given the policy above, and
                        // any other status bit rejects this anchor.
                        foreach (var status in chain.ChainStatus)
                            if ((status.Status & ~(System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.UntrustedRoot |
                                System.Security.Cryptography.X509Certificates.X509ChainStatusFlags.NotTimeValid)) != 0)
                                clean = false;
                        if (clean) return true;
                    }
                }
            }
            return false;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        /// <summary>
        /// Returns the raw WinVerifyTrust result, where 0 means the file's Authenticode signature
        /// verified.
        /// </summary>
        private static int WinVerifyTrustFile(string path)
        {
            // WINTRUST_ACTION_GENERIC_VERIFY_V2
            Guid action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
            WinTrustFileInfo info = new WinTrustFileInfo();
            info.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo));
            info.pcwszFilePath = path;
            // The file info is marshalled into unmanaged memory because WinTrustData refers to it
            // only by pointer.
            IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            try
            {
                Marshal.StructureToPtr(info, pInfo, false);
                WinTrustData data = new WinTrustData();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData));
                data.dwUIChoice = 2;       // WTD_UI_NONE
                data.dwUnionChoice = 1;    // WTD_CHOICE_FILE
                data.pFile = pInfo;
                data.dwStateAction = 1;    // WTD_STATEACTION_VERIFY
                // The handle value -1 tells WinVerifyTrust that no interactive user is present.
                int result = WinVerifyTrust(new IntPtr(-1), action, ref data);
                data.dwStateAction = 2;    // WTD_STATEACTION_CLOSE
                // The close call reuses the same struct so that it can free the state that the
                // verify call stored in hWVTStateData.
                WinVerifyTrust(new IntPtr(-1), action, ref data);
                return result;
            }
            finally
            {
                // Frees the path string that StructureToPtr allocated, and must run before the
                // block itself is freed.
                Marshal.DestroyStructure(pInfo, typeof(WinTrustFileInfo));
                Marshal.FreeHGlobal(pInfo);
            }
        }

        /// <summary>
        /// Field order must match the native WINTRUST_FILE_INFO layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Sequential layout must match the native WINTRUST_DATA; pFile sits in the position of the
        /// native union selected by dwUnionChoice.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }
    }
}
