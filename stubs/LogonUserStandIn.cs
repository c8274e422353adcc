// Stand-in for the Windows LogonUser call (advapi32, network logon) that WindowsAuth uses for SMTP
// AUTH PLAIN/LOGIN, on systems without it: the file named by the environment variable
// MAILRELAY_USERS_FILE holds "user:password" lines (the user as "name", "DOMAIN\name" or a UPN).
// No variable or no file: no logon succeeds.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NorneTec.MailRelay.Smtp
{
    internal static class LogonUserStandIn
    {
        public const string UsersFileVariable = "MAILRELAY_USERS_FILE";

        /// <summary>The account name from the file, or null when the logon fails.</summary>
        public static string Logon(string account, string domain, string password)
        {
            string file = Environment.GetEnvironmentVariable(UsersFileVariable);
            if (string.IsNullOrEmpty(file) || !File.Exists(file)) return null;
            // "." is the local machine and a UPN carries its own domain: both use the plain name.
            string user = domain == null || domain == "." ? account : domain + "\\" + account;
            try
            {
                foreach (string line in File.ReadLines(file))
                {
                    int colon = line.IndexOf(':');
                    if (colon <= 0 || !string.Equals(line.Substring(0, colon).Trim(), user, StringComparison.OrdinalIgnoreCase)) continue;
                    return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(line.Substring(colon + 1)), Encoding.UTF8.GetBytes(password))
                        ? line.Substring(0, colon).Trim() : null;
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            return null;
        }
    }
}
