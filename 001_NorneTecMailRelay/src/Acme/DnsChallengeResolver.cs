/*
 * Finds where a DNS-01 challenge TXT record lives and waits until its values are published.
 * QueryPublic sends recursive queries through the public resolver list and moves on to the next
 * resolver when one fails. FollowCname and FindAuthoritative use it to walk CNAME chains and to
 * find the nearest zone that has NS records, together with those servers' IPv4 addresses.
 * WaitVisible then polls each address directly through QueryTxt, without recursion, until every
 * expected value is seen or a deadline passes. All network traffic goes through the one
 * IDnsTransport fixed at construction, and all timing goes through the replaceable Clock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>
    /// Result of FindAuthoritative: the zone name, its distinct normalized name server hosts, and
    /// the distinct IPv4 addresses taken from glue or A lookups. Addresses can be empty when no
    /// host resolved.
    /// </summary>
    public sealed class AuthoritativeZone
    {
        public string Zone { get; set; } = "";
        public List<string> NameServers { get; } = new List<string>();
        public List<IPAddress> Addresses { get; } = new List<IPAddress>();
        public override string ToString() => Zone + " (" + string.Join(", ", NameServers) + ")";
    }

    public sealed class DnsChallengeResolver
    {
        // Cloudflare, Google, Quad9
        public static readonly IPAddress[] DefaultPublicResolvers =
        {
            IPAddress.Parse("1.1.1.1"),
            IPAddress.Parse("8.8.8.8"),
            IPAddress.Parse("9.9.9.9")
        };

        /// <summary>
        /// Shared by every query. A null reply from Query means no answer: QueryPublic then tries
        /// the next resolver, and QueryTxt returns null.
        /// </summary>
        readonly IDnsTransport _transport;

        public IList<IPAddress> PublicResolvers { get; set; } = DefaultPublicResolvers;
        public AcmeClock Clock { get; set; } = AcmeClock.Real;
        public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);
        /// <summary>
        /// Deadline for WaitVisible, counted from its start on Clock. It is checked only after each
        /// full pass over the pending servers, so one pass can run past it.
        /// </summary>
        public TimeSpan VisibleTimeout { get; set; } = TimeSpan.FromMinutes(10);

        public DnsChallengeResolver(IDnsTransport transport = null)
        {
            _transport = transport ?? new UdpDnsTransport();
        }

        // first resolver that delivers an answer (failover — otherwise one
        // unreachable resolver in the chain stalls the whole order)
        public DnsMessage QueryPublic(string name, DnsType type)
        {
            foreach (var r in PublicResolvers)
            {
                var msg = _transport.Query(r, name, type, recursionDesired: true);
                // Rcode 0 (NOERROR) and 3 (NXDOMAIN) are definite answers and end the search. Any
                // other code, or no reply, moves on to the next resolver, and null means no
                // resolver answered.
                if (msg != null && (msg.Rcode == 0 || msg.Rcode == 3))
                    return msg;
            }
            return null;
        }

        // returns the name at the end of the CNAME chain, which carries the TXT
        public string FollowCname(string name)
        {
            string cur = DnsWire.NormalizeName(name);
            var seen = new HashSet<string>(StringComparer.Ordinal) { cur };
            // At most eight lookups. A name with no CNAME answer, or an empty target, is returned
            // as it stands, which is the input itself when there is no alias. If the eighth lookup
            // still yields a new target, the chain counts as too long.
            for (int guard = 0; guard < 8; guard++)
            {
                var r = QueryPublic(cur, DnsType.CNAME);
                var c = r?.Answers.FirstOrDefault(x => x.Type == DnsType.CNAME && x.Name == cur);
                if (c == null || string.IsNullOrEmpty(c.Data)) return cur;
                cur = DnsWire.NormalizeName(c.Data);
                // seen starts with the input, so a chain a -> b -> a is caught on the second hop.
                if (!seen.Add(cur)) throw new AcmeException("CNAME loop at " + name + ".");
            }
            throw new AcmeException("CNAME chain for " + name + " is too long.");
        }

        // longest name first: co.uk before uk, which would find the TLD servers
        public AuthoritativeZone FindAuthoritative(string name)
        {
            var labels = DnsWire.NormalizeName(name).Split('.');
            // Stops before the last label, so a bare TLD is never queried. For
            // _acme-challenge.mail.example.co.uk it tries the full name, then mail.example.co.uk,
            // example.co.uk and co.uk, and returns the first with NS answers owned by exactly that
            // name.
            for (int i = 0; i < labels.Length - 1; i++)
            {
                string zone = string.Join(".", labels.Skip(i));
                var r = QueryPublic(zone, DnsType.NS);
                if (r == null) continue;
                var ns = r.Answers.Where(x => x.Type == DnsType.NS && x.Name == zone)
                    .Select(x => DnsWire.NormalizeName(x.Data)).Distinct().ToList();
                if (ns.Count == 0) continue;
                var az = new AuthoritativeZone { Zone = zone };
                az.NameServers.AddRange(ns);
                foreach (var host in ns)
                {
                    // Glue from the additional section is used first, and the host's A record is
                    // looked up publicly only when it has none. Only A records count, so an
                    // IPv6-only server adds no address.
                    var glue = r.Additional.Where(x => x.Type == DnsType.A && x.Name == host)
                        .Select(x => x.Data).ToList();
                    if (glue.Count == 0)
                    {
                        var a = QueryPublic(host, DnsType.A);
                        if (a != null)
                            glue = a.Answers.Where(x => x.Type == DnsType.A).Select(x => x.Data).ToList();
                    }
                    foreach (var g in glue)
                    {
                        if (IPAddress.TryParse(g, out IPAddress ip) && !az.Addresses.Contains(ip))
                            az.Addresses.Add(ip);
                    }
                }
                return az;
            }
            throw new AcmeException("No authoritative zone found for " + name + " (is it a public DNS name?).");
        }

        // TXT query against ONE name server, returns null if unreachable
        public List<string> QueryTxt(IPAddress server, string fqdn, out int ttl)
        {
            // An empty list means the server answered without matching records, while null means
            // no reply. ttl is the largest TTL among the matching records, or 0 when there are
            // none.
            ttl = 0;
            var msg = _transport.Query(server, fqdn, DnsType.TXT, recursionDesired: false);
            if (msg == null) return null;
            string name = DnsWire.NormalizeName(fqdn);
            var rs = msg.Answers.Where(x => x.Type == DnsType.TXT && x.Name == name).ToList();
            ttl = rs.Count > 0 ? rs.Max(r => r.Ttl) : 0;
            return rs.Select(r => r.Data).ToList();
        }

        // values MUST be visible on EVERY authoritative server the parent publishes
        public int WaitVisible(string fqdn, ICollection<string> values,
            Action<string> log, CancellationToken ct, AuthoritativeZone zone = null)
        {
            // A caller that already holds the zone can pass it in to skip the NS lookup.
            zone = zone ?? FindAuthoritative(fqdn);
            log?.Invoke("Authoritative zone " + zone.Zone + ": " +
                        string.Join(", ", zone.NameServers) + " (" + string.Join(", ", zone.Addresses) + ")");
            if (zone.Addresses.Count == 0)
                throw new AcmeException("The name servers of zone " + zone.Zone + " have no IPv4 address.");
            DateTime deadline = Clock.UtcNow + VisibleTimeout;
            // pending holds the servers not yet confirmed, and a confirmed server is never queried
            // again. unreachable holds servers whose latest query got no reply, so a server that
            // answers later is taken out of it.
            var pending = new HashSet<IPAddress>(zone.Addresses);
            var unreachable = new HashSet<IPAddress>();
            int ttl = 0;
            while (true)
            {
                foreach (var ip in pending.ToList())
                {
                    ct.ThrowIfCancellationRequested();
                    int t;
                    var got = QueryTxt(ip, fqdn, out t);
                    if (got == null) { unreachable.Add(ip); continue; }
                    unreachable.Remove(ip);
                    // every expected value must be present; additional values are ignored
                    bool all = values.All(v => got.Contains(v, StringComparer.Ordinal));
                    // Comparison is ordinal, and an empty values collection confirms a server on
                    // any reply. ttl keeps the largest TTL among confirmed servers and is the
                    // value returned.
                    if (all) { pending.Remove(ip); ttl = Math.Max(ttl, t); }
                }
                if (pending.Count == 0)
                {
                    log?.Invoke("TXT value(s) visible on all " + zone.Addresses.Count +
                                " authoritative server(s) (TTL " + ttl + " s).");
                    return ttl;
                }
                if (Clock.UtcNow >= deadline)
                {
                    // a name server unreachable from this network (e.g. UDP/53
                    // filtered): Let's Encrypt validates from the whole world
                    // and decides itself — do not block the order locally
                    if (pending.All(unreachable.Contains) && unreachable.Count < zone.Addresses.Count)
                    {
                        // Reached only when every still-pending server failed to reply on its last
                        // try and at least one address was not in that state. With three
                        // addresses, two confirmed and one silent, unreachable holds 1, which is
                        // less than 3, so the method continues. If all three are silent, or a
                        // reachable server still lacks a value, the exception below is thrown.
                        log?.Invoke("WARNING: " + string.Join(", ", unreachable) +
                                    " not reachable from here - continuing.");
                        return ttl;
                    }
                    throw new AcmeException("TXT value for " + fqdn + " not visible on " +
                                            string.Join(", ", pending) + " after " +
                                            (int)VisibleTimeout.TotalSeconds + " s.");
                }
                // The cancellation token is passed to the pause between passes as well.
                Clock.Sleep(PollInterval, ct);
            }
        }
    }
}
