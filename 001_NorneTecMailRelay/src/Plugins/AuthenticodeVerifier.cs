using System;
using System.IO;
using System.Runtime.InteropServices;

namespace NorneTec.MailRelay.Plugins {
    /// <summary>Whether a file carries a valid Authenticode signature, checked through
    /// WinVerifyTrust with the generic WinTrust v2 action.</summary>
    public static class AuthenticodeVerifier {
        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_NONE = 0;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        // No network access while checking: an unanswered request would stall startup.
        private const uint WTD_CACHE_ONLY_URL_RETRIEVAL = 0x1000;
        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo {
            public uint cbStruct;
            public IntPtr pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData, pSIPClientData;
            public uint dwUIChoice, fdwRevocationChecks, dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData, pwszURLReference;
            public uint dwProvFlags, dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WinTrustData data);

        /// <summary>
        /// True only when WinVerifyTrust returns 0.
        /// </summary>
        public static bool IsSigned(string path) => Verify(path) == 0;

        /// <summary>Checks an already-open file by its handle: the file evaluated is the one the
        /// caller holds, so it cannot be swapped for another between verification and loading.</summary>
        public static bool IsSigned(FileStream file) => file != null && Verify(file.Name, file.SafeFileHandle) == 0;

        /// <returns>0 when the file has a valid Authenticode signature, otherwise the error code
        /// (a negative HRESULT, such as TRUST_E_NOSIGNATURE for an unsigned file).</returns>
        public static int Verify(string path) => Verify(path, null);

        private static int Verify(string path, Microsoft.Win32.SafeHandles.SafeFileHandle handle) {
            // 0x800B0100 is TRUST_E_NOSIGNATURE, so an empty path reads as unsigned.
            if (string.IsNullOrEmpty(path)) return unchecked((int)0x800B0100);
            var fileInfo = new WinTrustFileInfo {
                cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustFileInfo)),
                pcwszFilePath = Marshal.StringToHGlobalUni(path),
                hFile = handle != null && !handle.IsInvalid ? handle.DangerousGetHandle() : IntPtr.Zero
            };
            IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WinTrustFileInfo)));
            bool addedRef = false;
            try {
                // The added reference keeps the handle open for the whole unmanaged call below.
                if (handle != null) handle.DangerousAddRef(ref addedRef);
                Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
                var data = new WinTrustData {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WinTrustData)),
                    dwUIChoice = WTD_UI_NONE,
                    fdwRevocationChecks = WTD_REVOKE_NONE,
                    dwUnionChoice = WTD_CHOICE_FILE,
                    pFile = fileInfoPtr,
                    dwStateAction = WTD_STATEACTION_VERIFY,
                    dwProvFlags = WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                // The result is kept before closing; the close call's return value is ignored.
                int result = WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                // The close call releases the state data the verify call allocated, and must
                // follow every verify.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
                return result;
            } finally {
                if (addedRef) handle.DangerousRelease();
                // Runs even if marshalling throws, so neither unmanaged buffer leaks.
                Marshal.FreeHGlobal(fileInfoPtr);
                Marshal.FreeHGlobal(fileInfo.pcwszFilePath);
            }
        }
    }
}
