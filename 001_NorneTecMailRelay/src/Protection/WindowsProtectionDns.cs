using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using DnsClient;
using DnsClient.Protocol;

namespace NorneTec.MailRelay.Protection
{
    /// <summary>
    /// The system resolver for the protection checks, through the DnsClient library with the
    /// machine's DNS server configuration. NXDOMAIN is reported as NameError, other failures as Error.
    /// </summary>
    public sealed class WindowsProtectionDns : IProtectionDns
    {
        public static readonly WindowsProtectionDns Instance = new WindowsProtectionDns();

        // Created on first use, so a machine without DNS configuration fails the query, not the service.
        // The servers come from the system configuration (resolv.conf off Windows); the default
        // discovery skips loopback interfaces and so finds none where only a loopback resolver runs.
        private readonly Lazy<LookupClient> _client = new Lazy<LookupClient>(() => new LookupClient(NameServer.ResolveNameServersNative().ToArray()));

        private WindowsProtectionDns() { }

        public DnsAnswer<IPAddress> A(string name) => Query(name, QueryType.A, r => r.ARecords().Select(a => a.Address));
        public DnsAnswer<IPAddress> Aaaa(string name) => Query(name, QueryType.AAAA, r => r.AaaaRecords().Select(a => a.Address));
        public DnsAnswer<string> Txt(string name) => Query(name, QueryType.TXT, r => r.TxtRecords().Select(t => string.Concat(t.Text)));
        public DnsAnswer<string> Mx(string name) => Query(name, QueryType.MX, r => r.MxRecords().Select(m => m.Exchange.Value.TrimEnd('.')));
        public DnsAnswer<string> Ptr(IPAddress address)
        {
            address = Normalize(address);
            string zone = address.AddressFamily == AddressFamily.InterNetwork ? ".in-addr.arpa" : ".ip6.arpa";
            return Query(ReverseName(address) + zone, QueryType.PTR, r => r.PtrRecords().Select(p => p.PtrDomainName.Value.TrimEnd('.')));
        }

        private DnsAnswer<T> Query<T>(string name, QueryType type, Func<IEnumerable<DnsResourceRecord>, IEnumerable<T>> select)
        {
            try
            {
                var response = _client.Value.Query(name, type);
                if (response.Header.ResponseCode == DnsHeaderResponseCode.NotExistentDomain)
                    return new DnsAnswer<T> { Status = DnsStatus.NameError };
                if (response.HasError) return DnsAnswer<T>.Failed(response.ErrorMessage);
                return new DnsAnswer<T> { Status = DnsStatus.Ok, Records = select(response.Answers).ToList() };
            }
            catch (Exception ex)
            {
                return DnsAnswer<T>.Failed(ex.Message);
            }
        }

        /// <summary>IPv4-mapped IPv6 addresses as plain IPv4.</summary>
        public static IPAddress Normalize(IPAddress ip) => ip != null && ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;

        /// <summary>Reversed labels without the arpa suffix: "4.3.2.1" for 1.2.3.4, reversed nibbles for IPv6.</summary>
        public static string ReverseName(IPAddress ip)
        {
            byte[] b = ip.GetAddressBytes();
            if (b.Length == 4) return b[3] + "." + b[2] + "." + b[1] + "." + b[0];
            var sb = new StringBuilder(64);
            for (int i = b.Length - 1; i >= 0; i--)
            {
                if (sb.Length > 0) sb.Append('.');
                sb.Append("0123456789abcdef"[b[i] & 0xF]).Append('.').Append("0123456789abcdef"[b[i] >> 4]);
            }
            return sb.ToString();
        }
    }
}
