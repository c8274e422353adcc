using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DnsClient;

namespace NorneTec.MailRelay.Net
{
    /// <summary>One MX answer: the target name and its preference (lower is more preferred).</summary>
    public sealed class MxRecord
    {
        public string Host { get; set; }
        public int Preference { get; set; }
        public override string ToString() => Host + " (" + Preference + ")";
    }

    /// <summary>DNS queries through dnsapi.dll, the system resolver (the cache and the system's DNS configuration applied); off Windows
    /// through DnsClient with the system's DNS configuration (resolv.conf). .NET's own query API can't return MX or TXT records
    /// (Dns.GetHostEntry takes a host name, not a query type).</summary>
    public static class DnsResolver
    {
        /// <summary>Items of an MX lookup's outcome: records (servers order by preference then shuffled), or NameError for NXDOMAIN,
        /// or TransientError for a server failure a later run can cure.</summary>
        public sealed class DnsResult
        {
            public bool NameError;
            public string TransientError;
            public List<MxRecord> Records = new List<MxRecord>();
        }

        /// <summary>Items of a TXT lookup's outcome: each record is its character-strings concatenated (RFC 7208 s3.3), in no particular order.</summary>
        public sealed class TxtResult
        {
            public bool NameError;
            public string TransientError;
            public List<string> Records = new List<string>();
        }

        private const short DNS_TYPE_MX = 15;
        private const int DNS_QUERY_STANDARD = 0x00000000;
        private const int DNS_ERROR_RCODE_NAME_ERROR = 9003;   // DNS_ERROR_RCODE_NXDOMAIN: the name doesn't exist
        private const int DNS_INFO_NO_RECORDS        = 9501;   // the name exists but has no records of that type
        private const short DNS_TYPE_TEXT = 16;

        // The native answer, as QueryMx reads it: a singly linked list of these.
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DnsRecordMx
        {
            public IntPtr pNext;
            public IntPtr pName;
            public short wType;
            public short wDataLength;
            public int flags;
            public int dwTtl;
            public int dwReserved;
            public IntPtr pNameExchange;
            public short wPreference;
            public short Pad;
        }

        [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int DnsQuery(string name, short type, int options, IntPtr extra, out IntPtr results, IntPtr reserved);

        [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree")]
        private static extern void DnsRecordListFree(IntPtr list, int freeType);

        /// <summary>Replaceable query source for the integration test; production leaves it `null` and goes through dnsapi.dll.</summary>
        internal static Func<string, DnsResult> MxOverride { get; set; }

        /// <summary>Replaceable TXT query source; production leaves it `null` and goes through dnsapi.dll. Used by the integration test for
        /// the MTA-STS _mta-sts TXT lookup.</summary>
        internal static Func<string, TxtResult> TxtOverride { get; set; }

        public static DnsResult QueryMx(string domain)
        {
            // The delegate is read once so that a concurrent reset to null can't land between the
            // check and the call.
            Func<string, DnsResult> impl = MxOverride;
            if (impl != null) return impl(domain);
            DnsResult result = new DnsResult();
            IntPtr list = IntPtr.Zero;
            try
            {
                int status = OperatingSystem.IsWindows() ? DnsQuery(domain, DNS_TYPE_MX, DNS_QUERY_STANDARD, IntPtr.Zero, out list, IntPtr.Zero)
                    : QueryManaged(domain, QueryType.MX, result.Records, null);
                if (status == DNS_ERROR_RCODE_NAME_ERROR) { result.NameError = true; return result; }
                // A name with no MX records is not an error; the empty record list is returned to
                // the caller.
                if (status == DNS_INFO_NO_RECORDS) return result;
                if (status != 0)
                {
                    result.TransientError = "DNS MX lookup for " + domain + " failed: " + new Win32Exception(status).Message
                        + " (" + status + ")";
                    return result;
                }
                for (IntPtr p = list; p != IntPtr.Zero; )
                {
                    DnsRecordMx rec = (DnsRecordMx)Marshal.PtrToStructure(p, typeof(DnsRecordMx));
                    // The answer can include records of other types, and their data isn't shaped
                    // like MX data.
                    if (rec.wType == DNS_TYPE_MX)
                    {
                        string exchange = rec.pNameExchange != IntPtr.Zero ? Marshal.PtrToStringUni(rec.pNameExchange) ?? "" : "";
                        // wPreference is an unsigned 16-bit value on the wire; the ushort cast
                        // keeps 40000 from becoming negative.
                        result.Records.Add(new MxRecord { Host = exchange.Trim().TrimEnd('.'), Preference = (ushort)rec.wPreference });
                    }
                    p = rec.pNext;
                }
            }
            catch (Exception ex)
            {
                result.TransientError = "DNS MX lookup for " + domain + " failed: " + ex.Message;
            }
            finally
            {
                // Free type 1 also frees the strings that each record points to; it runs on every
                // return path, including the early ones.
                if (list != IntPtr.Zero) DnsRecordListFree(list, 1);    // DnsFreeRecordListDeep
            }
            // Lower preference first; servers of equal preference in random order.
            Random rnd = new Random();
            result.Records = result.Records.OrderBy(r => r.Preference).ThenBy(r => rnd.Next()).ToList();
            return result;
        }

        /// <summary>True for a "null MX" (RFC 7505): "." as the exchange, meaning the domain doesn't accept mail.</summary>
        public static bool IsNullMx(string exchange) => string.IsNullOrEmpty((exchange ?? "").Trim().TrimEnd('.'));

        /// <summary>Queries TXT records at `name` (the _mta-sts.&lt;domain&gt; label for MTA-STS discovery). Production goes through dnsapi.dll (DnsClient off Windows);
        /// the integration test replaces it through <see cref="TxtOverride"/>.</summary>
        /// <remarks>Record layout from dnsapi.h: pNext and pName, then wType, wDataLength, flags, dwTtl and dwReserved, then the data; for TXT
        /// the data is dwStringCount followed by an array of string pointers.</remarks>
        public static TxtResult QueryTxt(string name)
        {
            Func<string, TxtResult> impl = TxtOverride;
            if (impl != null) return impl(name);
            TxtResult result = new TxtResult();
            // 253 characters is the longest textual DNS name; longer or blank names are reported
            // as nonexistent without a query.
            if (string.IsNullOrWhiteSpace(name) || name.Length > 253) { result.NameError = true; return result; }
            IntPtr list = IntPtr.Zero;
            try
            {
                int status = OperatingSystem.IsWindows() ? DnsQuery(name, DNS_TYPE_TEXT, DNS_QUERY_STANDARD, IntPtr.Zero, out list, IntPtr.Zero)
                    : QueryManaged(name, QueryType.TXT, null, result.Records);
                if (status == DNS_ERROR_RCODE_NAME_ERROR) { result.NameError = true; return result; }
                if (status == DNS_INFO_NO_RECORDS) return result;
                if (status != 0)
                {
                    result.TransientError = "DNS TXT lookup for " + name + " failed: " + new Win32Exception(status).Message + " (" + status + ")";
                    return result;
                }
                // For example, with 8-byte pointers wType is at offset 16 and the TXT data at
                // offset 32.
                int typeOffset = 2 * IntPtr.Size;           // wType, after pNext and pName
                int dataOffset = typeOffset + 16;           // the data, after wType, wDataLength, flags, dwTtl and dwReserved
                int collected = 0;                      // paranoia: cap the total size of character-strings data
                // At most 64 records are collected, and the loop follows pNext through the first
                // field of each record.
                for (IntPtr p = list; p != IntPtr.Zero && result.Records.Count < 64; p = Marshal.ReadIntPtr(p))
                {
                    if (Marshal.ReadInt16(p, typeOffset) != DNS_TYPE_TEXT) continue;         // a query can return other, unrequested types
                    int stringCount = Marshal.ReadInt32(p, dataOffset);
                    // On 64-bit, the 4-byte string count is padded to 8 bytes before the pointer
                    // array; on 32-bit there is no padding.
                    IntPtr strings = p + dataOffset + IntPtr.Size;      // after dwStringCount, padded to pointer size
                    var sb = new System.Text.StringBuilder();
                    // Each record is capped at 256 strings whatever count the native data claims.
                    for (int i = 0; i < stringCount && i < 256; i++)
                        sb.Append(Marshal.PtrToStringUni(Marshal.ReadIntPtr(strings, i * IntPtr.Size)) ?? "");
                    collected += sb.Length;
                    // The record that crosses the cap is dropped, and so are all the records after
                    // it.
                    if (collected > 64 * 1024) break;    // implausible but a hard cap; a lying server can't balloon memory
                    result.Records.Add(sb.ToString());
                }
            }
            catch (Exception ex)
            {
                result.TransientError = "DNS TXT lookup for " + name + " failed: " + ex.Message;
            }
            finally
            {
                if (list != IntPtr.Zero) DnsRecordListFree(list, 1);
            }
            return result;
        }

        /// <summary>Off Windows: the query through DnsClient, answered as a dnsapi status (0 or NXDOMAIN; other errors throw). The MX
        /// or TXT answers are added to the given list; the native list stays empty. The servers are the system's (resolv.conf),
        /// loopback included, which DnsClient's own discovery skips.</summary>
        private static int QueryManaged(string name, QueryType type, List<MxRecord> mx, List<string> txt)
        {
            IDnsQueryResponse response = new LookupClient(NameServer.ResolveNameServersNative().ToArray()).Query(name, type);
            if (response.Header.ResponseCode == DnsHeaderResponseCode.NotExistentDomain) return DNS_ERROR_RCODE_NAME_ERROR;
            if (response.HasError) throw new InvalidOperationException(response.ErrorMessage);
            mx?.AddRange(response.Answers.MxRecords().Select(r => new MxRecord { Host = r.Exchange.Value.Trim().TrimEnd('.'), Preference = r.Preference }));
            txt?.AddRange(response.Answers.TxtRecords().Take(64).Select(r => string.Concat(r.Text)));
            return 0;
        }

        /// <summary>IP literals and, for a name, every address A or AAAA records have for it; v4 entries first. Errors propagate so callers
        /// can distinguish "no answer" from "bad name".</summary>
        public static IPAddress[] Resolve(string host)
        {
            // Brackets are stripped so that an address literal such as [2001:db8::1] is accepted.
            if (IPAddress.TryParse(host.Trim('[', ']'), out IPAddress literal)) return new[] { literal };
            // OrderBy is stable, so the resolver's order is kept within each family.
            return Dns.GetHostAddresses(host).OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1).ToArray();
        }

        /// <summary>Reverse (PTR) lookup of an address; null if none, on timeout or if DNS isn't available. .NET doesn't offer a reverse
        /// lookup with a timeout, hence a worker task.</summary>
        public static string ReverseLookup(IPAddress address, int timeoutMs = 3000)
        {
            try
            {
                // On timeout the worker isn't cancelled and keeps running in the background; its
                // result is discarded.
                Task<string> lookup = Task.Run(() => Dns.GetHostEntry(address).HostName);
                return lookup.Wait(timeoutMs) ? lookup.Result : null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
