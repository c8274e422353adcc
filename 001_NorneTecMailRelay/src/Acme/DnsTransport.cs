using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using DnsClient;
using DnsClient.Protocol;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>DNS record types by their wire values.</summary>
    public enum DnsType
    {
        A = 1,
        NS = 2,
        CNAME = 5,
        TXT = 16
    }

    public sealed class DnsRecord
    {
        /// <summary>Owner name, normalized by <see cref="DnsWire.NormalizeName"/>.</summary>
        public string Name { get; set; }
        public DnsType Type { get; set; }
        /// <summary>A: dotted address; NS/CNAME: the normalized target; TXT: the strings joined.</summary>
        public string Data { get; set; }
        public int Ttl { get; set; }
    }

    public sealed class DnsMessage
    {
        public int Rcode { get; set; }
        public List<DnsRecord> Answers { get; } = new List<DnsRecord>();
        public List<DnsRecord> Additional { get; } = new List<DnsRecord>();
    }

    /// <summary>One query to one given server; null when it does not answer.</summary>
    public interface IDnsTransport
    {
        DnsMessage Query(IPAddress server, string name, DnsType type, bool recursionDesired);
    }

    public static class DnsWire
    {
        /// <summary>Lower case without the trailing dot, so names compare with ==.</summary>
        public static string NormalizeName(string name) => (name ?? "").Trim().TrimEnd('.').ToLowerInvariant();
    }

    /// <summary>Asks exactly the server it is given (UDP, TCP when the answer is truncated), never a cache.</summary>
    public sealed class UdpDnsTransport : IDnsTransport
    {
        public int Port { get; set; } = 53;

        public DnsMessage Query(IPAddress server, string name, DnsType type, bool recursionDesired)
        {
            var client = new LookupClient(new LookupClientOptions(new NameServer(server, Port))
            {
                Recursion = recursionDesired,
                UseCache = false,
                Timeout = TimeSpan.FromSeconds(3),
                Retries = 1,
                ThrowDnsErrors = false,
                ContinueOnDnsError = false
            });
            IDnsQueryResponse r;
            try
            {
                r = client.Query(name, (QueryType)(int)type);
            }
            catch (DnsResponseException)
            {
                return null;
            }
            var msg = new DnsMessage { Rcode = (int)r.Header.ResponseCode };
            msg.Answers.AddRange(r.Answers.Select(ToRecord));
            msg.Additional.AddRange(r.Additionals.Select(ToRecord));
            return msg;
        }

        static DnsRecord ToRecord(DnsResourceRecord rr)
        {
            string data = null;
            if (rr is ARecord a) data = a.Address.ToString();
            else if (rr is NsRecord ns) data = DnsWire.NormalizeName(ns.NSDName.Value);
            else if (rr is CNameRecord cn) data = DnsWire.NormalizeName(cn.CanonicalName.Value);
            else if (rr is TxtRecord txt) data = string.Concat(txt.Text);
            return new DnsRecord
            {
                Name = DnsWire.NormalizeName(rr.DomainName.Value),
                Type = (DnsType)(int)rr.RecordType,
                Data = data,
                Ttl = rr.TimeToLive
            };
        }
    }
}
