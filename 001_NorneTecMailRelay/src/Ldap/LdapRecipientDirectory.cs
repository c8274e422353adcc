using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Ldap
{
    /// <summary>LDAP(S) lookup with Windows authentication (bind with the
    /// configured account or, on a domain-joined machine, the server's own
    /// identity). One cached connection.</summary>
    public sealed class LdapRecipientDirectory : IRecipientDirectory
    {
        // Every blocking .NET call uses the built-in timeout so a stuck
        // directory cannot hold the connection lock forever.
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(5);
        private readonly LdapRoutingConfig _cfg;
        private readonly object _sync = new object();
        private LdapConnection _conn;
        private string _baseDn;

        public LdapRecipientDirectory(LdapRoutingConfig cfg) { _cfg = cfg; }

        public DirectoryLookupResult Lookup(string address)
        {
            // Bounded wait: a concurrent lookup that already hit the full
            // timeout must not pile up more waiters behind this lock.
            if (!Monitor.TryEnter(_sync, Timeout))
                throw new TimeoutException("LDAP lookup timed out (the directory connection is busy).");
            try
            {
                // Only a connection reused from an earlier call can be stale, so the retry is
                // allowed just in that case; a fresh connection's failure is rethrown after
                // closing it.
                bool cached = _conn != null;
                try { return Search(address); }
                catch when (cached) { Close(); return Search(address); }  // one retry on a stale connection
                catch { Close(); throw; }
            }
            finally { Monitor.Exit(_sync); }
        }

        private DirectoryLookupResult Search(string address)
        {
            var conn = Connection();
            string escaped = Escape(address);
            // Exchange addresses may live only in proxyAddresses; the "smtp:" prefix matches
            // primary and secondary addresses because LDAP attribute matching there is
            // case-insensitive.
            string filter = _cfg.Schema == LdapSchema.Exchange
                ? "(|(mail=" + escaped + ")(proxyAddresses=smtp:" + escaped + "))"
                : "(mail=" + escaped + ")";
            // SizeLimit 2 keeps the answer small while still returning a first entry; only
            // Entries[0] is used.
            var req = new SearchRequest(_baseDn, filter, SearchScope.Subtree, "mail", "proxyAddresses", "targetAddress") { SizeLimit = 2, TimeLimit = Timeout };
            var resp = (SearchResponse)conn.SendRequest(req, Timeout);
            // No entry means the recipient does not exist, which the resolver reports as NotFound
            // rather than an error.
            if (resp.Entries.Count == 0) return new DirectoryLookupResult { Found = false };
            var e = resp.Entries[0];
            var r = new DirectoryLookupResult { Found = true, DistinguishedName = e.DistinguishedName };
            if (_cfg.Schema == LdapSchema.Exchange && e.Attributes.Contains("targetAddress"))
            {
                // Only an "SMTP:" targetAddress is used as the forwarding address; other address
                // types leave TargetAddress unset.
                var v = (e.Attributes["targetAddress"].GetValues(typeof(string)).Cast<string>()).FirstOrDefault() ?? "";
                if (v.StartsWith("SMTP:", StringComparison.OrdinalIgnoreCase))
                    r.TargetAddress = v.Substring("SMTP:".Length).Trim();
            }
            return r;
        }

        private LdapConnection Connection()
        {
            if (_conn != null) return _conn;
            // A null host lets the LDAP client locate a domain controller of the machine's own
            // domain.
            string host = string.IsNullOrWhiteSpace(_cfg.Server) ? null : _cfg.Server.Trim();
            int port = _cfg.Port > 0 ? _cfg.Port : (_cfg.UseSsl ? 636 : 389);
            // With SSL on, an explicit 389 is moved to 636, so LDAPS is never attempted on the
            // plain port.
            if (_cfg.UseSsl && port == 389) port = 636;
            var id = new LdapDirectoryIdentifier(host, port, fullyQualifiedDnsHostName: false, connectionless: false);
            NetworkCredential cred = null;
            if (!string.IsNullOrWhiteSpace(_cfg.BindUser))
            {
                string user = _cfg.BindUser.Trim(), domain = null;
                int bs = user.IndexOf('\\');
                if (bs > 0) { domain = user.Substring(0, bs); user = user.Substring(bs + 1); }
                cred = new NetworkCredential(user, ConfigStore.UnprotectSecret(_cfg.ProtectedBindPassword), domain);
            }
            // Without credentials the bind uses the service account's own Windows identity.
            var conn = cred == null ? new LdapConnection(id) : new LdapConnection(id, cred);
            try
            {
                // Off Windows OpenLDAP's client offers neither SPNEGO nor signing/sealing: a simple bind
                // with the BindUser as a DN (LDAPS protects it where configured).
                bool windows = OperatingSystem.IsWindows();
                conn.AuthType = windows ? AuthType.Negotiate : AuthType.Basic;   // Windows authentication (SPNEGO): Kerberos or NTLM
                conn.Timeout = Timeout;
                conn.SessionOptions.ProtocolVersion = 3;
                // Referrals are not followed, so a search never waits on a second server.
                conn.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
                if (_cfg.UseSsl)
                    conn.SessionOptions.SecureSocketLayer = true;   // LDAPS: encrypted from the start
                else if (windows)
                {
                    // Sign and seal the (non-TLS) LDAP session, so neither bind
                    // credentials nor lookups cross the network in plain text.
                    conn.SessionOptions.Signing = true;
                    conn.SessionOptions.Sealing = true;
                }
                conn.Bind();
                // An empty search base is taken from the rootDSE on every new connection.
                _baseDn = string.IsNullOrWhiteSpace(_cfg.BaseDn) ? DefaultNamingContext(conn) : _cfg.BaseDn.Trim();
            }
            catch
            {
                // A failed option, bind or rootDSE query disposes the connection so _conn is only set
                // once it is usable.
                conn.Dispose();
                throw;
            }
            _conn = conn;
            return conn;
        }

        private static string DefaultNamingContext(LdapConnection conn)
        {
            // Base search on the empty DN reads the rootDSE.
            var req = new SearchRequest("", "(objectClass=*)", SearchScope.Base, "defaultNamingContext");
            var resp = (SearchResponse)conn.SendRequest(req, Timeout);
            if (resp.Entries.Count == 1 && resp.Entries[0].Attributes.Contains("defaultNamingContext"))
                return (string)resp.Entries[0].Attributes["defaultNamingContext"][0];
            throw new InvalidOperationException("The directory has no defaultNamingContext; configure the search base.");
        }

        /// <summary>RFC 4515 filter-value escaping.</summary>
        public static string Escape(string value)
        {
            var sb = new StringBuilder();
            foreach (char c in value ?? "")
            {
                switch (c)
                {
                    // Escapes the five characters RFC 4515 reserves; for example "a*b" becomes
                    // "a\2ab", so a wildcard in an address cannot widen the search.
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\\': sb.Append("\\5c"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private void Close()
        {
            // Callers hold _sync; Close itself takes no lock.
            try { _conn?.Dispose(); } catch { }
            _conn = null;
        }

        public void Dispose() { lock (_sync) Close(); }
    }
}
