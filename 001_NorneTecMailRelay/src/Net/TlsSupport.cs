using System;
using System.Security.Authentication;
using Microsoft.Win32;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Net
{
    /// <summary>TLS 1.3 detection from the Windows build, the installed .NET Framework release and SCHANNEL's registry setting:
    /// .NET won't negotiate TLS 1.3 unless all three allow it.</summary>
    public static class TlsSupport
    {
        /// <summary>True if Windows and .NET Framework support TLS 1.3 *and* SCHANNEL isn't disabled for it.
        /// Set at first use, not afterwards, so every caller gets the same answer.</summary>
        public static bool IsTls13Available => Tls13Lazy.Value;

        private static readonly Lazy<bool> Tls13Lazy = new Lazy<bool>(DetectTls13);

        /// <summary>Human explanation for the log of whether TLS 1.3 is offered; Windows build 20348 is Server 2022.</summary>
        public static string Tls13Explanation => IsTls13Available
            ? "TLS 1.3 is supported by this server (Windows and .NET Framework)."
            : "TLS 1.3 is not available on this server. It needs Windows Server 2022 or later and .NET Framework 4.8 or later.";

        private static bool DetectTls13()
        {
            // Off Windows TLS 1.3 comes from the system's OpenSSL, not SCHANNEL.
            if (!OperatingSystem.IsWindows()) return true;
            try
            {
                // 20348 is the first build counted as Server 2022.
                if (OsBuild() < 20348) return false;
                using (RegistryKey dotNet = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
                    if ((dotNet?.GetValue("Release") as int? ?? 0) < 528040) return false;
                using (RegistryKey scTls = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\SecurityProviders\SCHANNEL\Protocols\TLS 1.3\Server"))
                {
                    object enabled = scTls?.GetValue("Enabled");
                    // Only an explicit Enabled value of 0 disables TLS 1.3; a missing key or value
                    // leaves it on.
                    if (enabled is int mode && mode == 0) return false;
                }
                return true;
            }
            catch (Exception)
            {
                // Any registry failure is treated as no TLS 1.3, so the Tls12And13 option falls
                // back to TLS 1.2 only.
                return false;
            }
        }

        /// <summary>Windows build number from the registry; Environment.OSVersion only as the fallback, since without a
        /// manifest it can report an older version.</summary>
        public static int OsBuild()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                return int.TryParse(key?.GetValue("CurrentBuildNumber") as string, out int build) ? build : Environment.OSVersion.Version.Build;
        }

        /// <summary>The protocols for the TLS setting option: by default TLS 1.0, 1.1 and 1.2.
        /// Tls12And13 falls back to Tls12 silently if TLS 1.3 isn't available.</summary>
        public static SslProtocols Protocols(TlsProtocolOption option)
        {
            switch (option)
            {
                case TlsProtocolOption.Tls12:        return SslProtocols.Tls12;
                case TlsProtocolOption.Tls12And13:   return IsTls13Available ? (SslProtocols.Tls13 | SslProtocols.Tls12) : SslProtocols.Tls12;
                case TlsProtocolOption.RequireTls13: return SslProtocols.Tls13;
                default:                             return SslProtocols.Tls | SslProtocols.Tls11 | SslProtocols.Tls12;
            }
        }

        /// <summary>TLS version name(s) for the log lines.</summary>
        public static string Describe(SslProtocols p)
        {
            if (p == SslProtocols.Tls13) return "TLSv1.3";
            switch (p)
            {
                case SslProtocols.Tls11: return "TLSv1.1";
                case SslProtocols.Tls:   return "TLSv1.0";
            }
            if (p == SslProtocols.Tls12) return "TLSv1.2";
            // Combined flag values end up here, as their enum text or as a number.
            return p.ToString();
        }
    }
}
