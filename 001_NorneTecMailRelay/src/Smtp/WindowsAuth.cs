/*
 * Checks a user name and password by logging the account on with a network logon, and returns the
 * resulting account name while refusing anonymous and guest accounts. Validate splits the user
 * name into account and domain, calls LogonUser and builds a WindowsIdentity from the token.
 * IsAnonymousOrGuest and IsAnonymousOrGuestSid hold the anonymous and guest rules, which
 * SspiContext also applies to its server-side identity.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace NorneTec.MailRelay.Smtp
{
    // Validates a user name and password by logging the account in with a
    // Windows network logon.
    public static class WindowsAuth
    {
        private const int LOGON32_LOGON_NETWORK = 3;        // network, no desktop access
        private const int LOGON32_PROVIDER_DEFAULT = 0;
        /// <summary>
        /// Matched against the end of a domain SID string: a SID of the form S-1-5-21-a-b-c-501
        /// matches, while one ending in -1501 does not, because the hyphen is part of the suffix.
        /// </summary>
        private const string GuestRid = "-501";             // good for any domain

        // Returns the authenticated identity name, or null when the credential
        // is wrong or the account is anonymous/guest.
        public static string Validate(string userName, string password, string defaultDomain)
        {
            // A null password is refused, but an empty one is passed on to the logon.
            if (string.IsNullOrWhiteSpace(userName) || password == null)
            {
                return null;
            }

            userName = userName.Trim();
            string account, domain;
            // Example: CORP\alice gives domain CORP and account alice; a backslash at index 0 is
            // not a separator, so that name falls through to the later checks unchanged.
            int bs = userName.IndexOf('\\');
            if (bs > 0)
            {
                domain = userName.Substring(0, bs);
                account = userName.Substring(bs + 1);
            }
            else if (userName.IndexOf('@') > 0)
            {
                domain = null;                              // UPN carries its own domain
                account = userName;
            }
            else
            {
                // A bare name uses defaultDomain, or "." when none is set, which LogonUser reads
                // as the local account database.
                domain = string.IsNullOrWhiteSpace(defaultDomain) ? "." : defaultDomain.Trim();
                account = userName;
            }

            if (!OperatingSystem.IsWindows())
            {
                return LogonUserStandIn.Logon(account, domain, password);
            }

            SafeAccessTokenHandle token;
            // A failed logon returns null without reading the error code.
            if (!LogonUser(account, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out token))
            {
                return null;
            }

            using (token)
            {
                try
                {
                    using (var id = new WindowsIdentity(token.DangerousGetHandle()))
                    {
                        // An empty identity name counts as a failed check, and the token is
                        // disposed once the identity has been built and checked.
                        return IsAnonymousOrGuest(id) || string.IsNullOrEmpty(id.Name)
                            ? null : id.Name;
                    }
                }
                catch (Exception) { return null; }
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(
            string user, string domain, string password,
            int logonType, int provider, out SafeAccessTokenHandle token);

        public static bool IsAnonymousOrGuest(WindowsIdentity id)
        {
            if (id == null || id.IsAnonymous || id.IsGuest)
            {
                return true;
            }
            return IsAnonymousOrGuestSid(id.User);
        }

        // Anonymous, guest and Guests SIDs, and the RID-501 guest account of
        // any domain (<domain SID>-501).
        public static bool IsAnonymousOrGuestSid(SecurityIdentifier sid)
        {
            if (sid == null)
            {
                return true;
            }
            if (sid.IsWellKnown(WellKnownSidType.AnonymousSid) ||
                sid.IsWellKnown(WellKnownSidType.AccountGuestSid) ||
                sid.IsWellKnown(WellKnownSidType.BuiltinGuestsSid))
            {
                return true;
            }
            string sv = sid.Value;
            // Only domain-account SIDs under S-1-5-21- are tested for the guest RID, so other SID
            // kinds ending in -501 do not match.
            return sv.StartsWith("S-1-5-21-", StringComparison.OrdinalIgnoreCase)
                   && sv.EndsWith(GuestRid, StringComparison.Ordinal);
        }
    }
}
