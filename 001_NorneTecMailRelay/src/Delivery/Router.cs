using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Ldap;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace NorneTec.MailRelay.Delivery
{
    public enum RouteKind { Local, Folder, Drop, SmartHost, Mx }

    /// <summary>Where a group of recipients should be sent. <c>Target</c>: folder/host/domain;
    /// for outbound delivery there is also the <c>Security</c> profile and the HELO choice.</summary>
    public sealed class Route
    {
        public RouteKind Kind { get; set; }
        public string Target { get; set; }
        public OutboundSecurityConfig Security { get; set; }
        public bool UseHelo { get; set; }
        public string FallbackSmartHost { get; set; }
        public bool HoldForEtrn { get; set; }
        /// <summary>LDAP target address (forwarding) or null.</summary>
        public string ForwardTo { get; set; }
        public bool IsLocal { get { return Kind == RouteKind.Local || Kind == RouteKind.Folder || Kind == RouteKind.Drop; } }

        /// <summary>
        /// This key identifies the routes whose recipients can share one delivery. Every field that
        /// affects how or where the mail is sent takes part in it, so two recipients that differ in
        /// any of them are never batched together.
        /// </summary>
        public string Key
        {
            get
            {
                return Kind.ToString() + "|" + (Target ?? "").ToLowerInvariant()
                    + "|" + FallbackSmartHost + "|" + UseHelo
                    + "|" + SecurityKey(Security)
                    + "|" + string.Join(";", SmartHosts.Select(h => h.Host + "/" + h.Priority))
                    + "|" + HoldForEtrn
                    + "|" + ForwardTo;
            }
        }

        private static string SecurityKey(OutboundSecurityConfig s)
            => s == null ? "" : s.Auth + ";" + s.UserName + ";" + s.CredentialCertificateCheck + ";" + s.Tls + ";" + s.ImplicitTls + ";" + s.ClientCertificate?.ToString() + ";" + s.PinnedThumbprints + ";" + s.OAuth2?.ClientId + ";" + s.OAuth2?.Mailbox;

        public override string ToString()
        {
            // A forward route reports its target address first, whatever its Kind.
            if (ForwardTo != null) return "LDAP forward to " + ForwardTo;
            string etrn = HoldForEtrn ? " (held for ETRN)" : "";
            switch (Kind)
            {
                case RouteKind.Drop: return "drop folder " + Target;
                case RouteKind.Folder: return "folder " + Target;
                case RouteKind.SmartHost:
                    return "smart host " + Target + (SmartHosts.Count > 0 ? " (+" + SmartHosts.Count + " failover)" : "") + etrn;
                default: return "MX of " + Target + (FallbackSmartHost != null ? " (then smart host " + FallbackSmartHost + ")" : "") + etrn;
            }
        }

        /// <summary>More smart hosts for failover (besides the primary one <see cref="Target"/>); only with a Pro.</summary>
        public List<SmartHostEntry> SmartHosts { get; set; } = new List<SmartHostEntry>();
    }

    /// <summary>Recipient -> route (whether things are local, which mailbox folder, whether to a smart host or via MX).</summary>
    public sealed class Router
    {
        private readonly VirtualServerConfig _server;
        private readonly Lazy<LdapRecipientResolver> _ldap;

        public Router(VirtualServerConfig server)
        {
            _server = server;
            _ldap = new Lazy<LdapRecipientResolver>(() =>
            {
                if (server.Ldap == null || !server.Ldap.Enabled) return null;
                return new LdapRecipientResolver(server.Ldap, null);
            });
        }

        /// <summary>Directory-based routing (Pro); test/diagnostics.</summary>
        public LdapRecipientResolver Ldap => _ldap.Value;

        /// <summary>
        /// Returns the best configured domain entry for the given domain, or null when none
        /// matches. Blank names are skipped.
        /// </summary>
        public DomainConfig FindDomain(string domain)
        {
            domain = (domain ?? "").ToLowerInvariant();
            DomainConfig best = null;
            int bestSpecificity = -1;
            foreach (var d in _server.Domains)
            {
                string name = (d.Name ?? "").Trim().ToLowerInvariant();
                if (name.Length == 0) continue;
                if (!Address.DomainMatches(name, domain)) continue;
                // the most specific wins: exact > parent (foreign.example > *.example) > catch-all (*)
                int specificity = name == "*" ? 0 : (name.StartsWith("*.") ? name.Length : 100000);
                // Because the comparison is strict, the first entry wins when two entries tie.
                if (specificity > bestSpecificity) { best = d; bestSpecificity = specificity; }
            }
            return best;
        }

        public bool AcceptsWithoutRelayRight(string domain)
        {
            var d = FindDomain(domain);
            if (d == null) return false;
            return d.Type == DomainType.Local || d.Type == DomainType.Alias || d.AllowRelay;
        }

        /// <summary>Is the domain one we deliver into (Local or Alias)?</summary>
        public bool IsLocalDomain(string domain)
        {
            var d = FindDomain(domain);
            return d != null && (d.Type == DomainType.Local || d.Type == DomainType.Alias);
        }
        public bool IsEtrnDomain(string domain)
        {
            var d = FindDomain(domain);
            return d != null && d.Type == DomainType.Remote && d.QueueForEtrn;
        }

        /// <summary>LDAP recipient verification on RCPT TO (Pro): the address exists in the directory; otherwise reason 550.</summary>
        public bool ValidateLocalRecipient(string address, out string reason)
        {
            reason = null;
            var ldap = _server.Ldap;
            // When the check is disabled, or the domain is not local, every recipient is accepted.
            if (ldap == null || !ldap.Enabled || !ldap.RejectUnknownRecipients) return true;
            if (!IsLocalDomain(Address.Domain(address))) return true;
            var resolver = Ldap;
            if (resolver == null) return true;
            // The final argument is false here, while the GUI test in DescribeLdap passes true.
            var r = resolver.Lookup(address, out _, out _, false);
            if (r == LdapCheck.NotFound) { reason = "550 5.1.1 <" + address + ">: recipient not found in the directory"; return false; }
            if (r == LdapCheck.Found) return true;
            return true; // directory error -> accept (mail is not lost over an LDAP failure)
        }

        /// <summary>Test report of LDAP routing/verification for an address (the GUI "LDAP test" button); no message goes anywhere.</summary>
        public string DescribeLdap(string address)
        {
            var resolver = Ldap;
            if (resolver == null) return "LDAP routing is disabled for this virtual server.";
            var r = resolver.Lookup(address, out var res, out var msg, true);
            switch (r)
            {
                case LdapCheck.Found:
                    return "Found: " + (res.DistinguishedName ?? address)
                        + (res.TargetAddress != null ? "; target address " + res.TargetAddress : "")
                        + ". Route: " + Resolve(address);
                case LdapCheck.NotFound:
                    return "Not found in the directory." + (resolver.Config.RejectUnknownRecipients && IsLocalDomain(Address.Domain(address)) ? " RCPT TO would be rejected (550 5.1.1)." : "");
                default:
                    return "Directory error: " + msg;
            }
        }

        /// <summary>Resolves where mail for the recipient should go.</summary>
        public Route Resolve(string recipient)
        {
            string domain = Address.Domain(recipient);
            var dom = FindDomain(domain);
            var defaultSec = _server.Delivery.OutboundSecurity;

            if (dom != null && (dom.Type == DomainType.Local || dom.Type == DomainType.Alias))
            {
                // LDAP forwarding (Pro): if the directory has a targetAddress for the recipient, the local mail goes to that target address.
                string forward = LdapForward(recipient);
                if (forward != null)
                    return new Route { Kind = RouteKind.SmartHost, Target = "", ForwardTo = forward };
                // Delivery goes into the domain's folder, or the server's drop folder.
                string folder = string.IsNullOrWhiteSpace(dom.Folder) ? ConfigStore.Expand(_server.Folders.Drop)
                                                                      : ConfigStore.Expand(dom.Folder);
                return new Route { Kind = RouteKind.Drop, Target = folder };
            }

            var sec = dom?.OutboundSecurity ?? defaultSec;
            bool useHelo = dom?.UseHelo == true;
            bool attemptDirect = _server.Delivery.AttemptDirectBeforeSmartHost;
            bool etrnHold = dom != null && dom.Type == DomainType.Remote && dom.QueueForEtrn;

            var route = dom?.Route ?? RouteType.Default;
            // ETRN hold (Pro): the remote-domain mail sits in the queue until a client asks for it
            // (outbound routes carry this attribute, so the hold applies).
            switch (route)
            {
                case RouteType.Folder:
                    return new Route { Kind = RouteKind.Folder, Target = string.IsNullOrWhiteSpace(dom.Folder)
                        ? ConfigStore.Expand(_server.Folders.Drop) : ConfigStore.Expand(dom.Folder) };
                case RouteType.SmartHost:
                    // An empty domain-level SmartHost falls back to the server default
                    // unless there are failovers — in that case we use those.
                    if (string.IsNullOrWhiteSpace(dom.SmartHost) && !(LicenseState.Has(ProFeature.SmartHostFailover) && dom.SmartHosts.Any(h => !string.IsNullOrWhiteSpace(h.Host)))) break;
                    return new Route
                    {
                        Kind = RouteKind.SmartHost,
                        Target = (dom.SmartHost ?? "").Trim(),
                        Security = sec,
                        UseHelo = useHelo,
                        HoldForEtrn = etrnHold,
                        SmartHosts = LicenseState.Has(ProFeature.SmartHostFailover) ? dom.SmartHosts.ToList() : new List<SmartHostEntry>()
                    };
                case RouteType.Dns:
                    return new Route { Kind = RouteKind.Mx, Target = domain, Security = sec, UseHelo = useHelo, HoldForEtrn = etrnHold };
            }

            // RouteType.Default
            string defaultHost = (_server.Delivery.SmartHost ?? "").Trim();
            var defaultExtra = LicenseState.Has(ProFeature.SmartHostFailover)
                ? _server.Delivery.SmartHosts.Where(h => !string.IsNullOrWhiteSpace(h.Host)).ToList()
                : new List<SmartHostEntry>();
            // With no smart host configured at all, the mail goes straight to the MX.
            if (defaultHost.Length == 0 && defaultExtra.Count == 0) return new Route { Kind = RouteKind.Mx, Target = domain, Security = sec, UseHelo = useHelo, HoldForEtrn = etrnHold };
            if (attemptDirect)
                return new Route { Kind = RouteKind.Mx, Target = domain, Security = sec, UseHelo = useHelo, FallbackSmartHost = defaultHost, SmartHosts = defaultExtra, HoldForEtrn = etrnHold };
            return new Route { Kind = RouteKind.SmartHost, Target = defaultHost, Security = sec, UseHelo = useHelo, SmartHosts = defaultExtra, HoldForEtrn = etrnHold };
        }

        /// <summary>targetAddress forwarding (Pro): LDAP target for the recipient, or <c>null</c> (directory disabled/unavailable/no valid, different target).</summary>
        private string LdapForward(string recipient)
        {
            var ldap = _server.Ldap;
            if (ldap == null || !ldap.Enabled || !ldap.UseTargetAddress) return null;
            var resolver = Ldap;
            if (resolver == null) return null;
            if (resolver.Lookup(recipient, out var res, out _, false) != LdapCheck.Found) return null;
            var target = res.TargetAddress;
            if (string.IsNullOrEmpty(target) || Address.IsValid(target) == false) return null;
            // A target equal to the recipient itself, ignoring case, is not treated as a forward,
            // which avoids a loop back to the same address.
            if (string.Equals(target, recipient, StringComparison.OrdinalIgnoreCase)) return null;
            return target;
        }

        /// <summary>Parses host, host:port or [ipv6]:port; without a port suffix the default port is used.</summary>
        public static void ParseHost(string spec, int defaultPort, out string host, out int port)
        {
            // Only the first entry of a ";" or "," separated list is parsed.
            spec = (spec ?? "").Split(';', ',')[0].Trim(); // if there are several: the first; the effective failover list is Order/SmartHostSelector
            port = defaultPort;
            if (spec.StartsWith("["))
            {
                int c = spec.IndexOf(']');
                // A "[" without a matching "]" yields the bracket-trimmed text as the host and
                // keeps the default port.
                host = c > 0 ? spec.Substring(1, c - 1) : spec.Trim('[', ']');
                string rest = c > 0 ? spec.Substring(c + 1) : "";
                if (rest.StartsWith(":") && int.TryParse(rest.Substring(1), out int vp)) port = vp;
                return;
            }
            int i = spec.LastIndexOf(':');
            // Exactly one colon is required. A bare IPv6 address such as "::1" has several, so it
            // is taken as a host with no port.
            if (i > 0 && spec.IndexOf(':') == i && int.TryParse(spec.Substring(i + 1), out int p))
            {
                host = spec.Substring(0, i); port = p; return;
            }
            host = spec;
        }
    }
}
