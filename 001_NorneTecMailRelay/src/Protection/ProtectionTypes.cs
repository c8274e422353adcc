using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Protection
{
    /// <summary>SPF results (RFC 7208 section 2.6); the lower-case names appear in the protection tag.</summary>
    public enum SpfResult
    {
        None,
        Neutral,
        Pass,
        Fail,
        SoftFail,
        TempError,
        PermError
    }

    /// <summary>One fired connection check.</summary>
    public sealed class ProtectionFinding
    {
        public string Check { get; set; }
        public ProtectionAction Action { get; set; }
        public string Detail { get; set; }
        /// <summary>SMTP reply "NNN text" used when the action is Reject.</summary>
        public string Reply { get; set; }
    }

    public enum DnsStatus
    {
        Ok,
        NameError,
        Error
    }

    /// <summary>Result of one DNS query; NameError (NXDOMAIN) and an empty answer are both "void".</summary>
    public sealed class DnsAnswer<T>
    {
        public DnsStatus Status { get; set; }
        public List<T> Records { get; set; } = new List<T>();
        public string Error { get; set; }
        public bool IsVoid => Status == DnsStatus.NameError || (Status == DnsStatus.Ok && Records.Count == 0);

        public static DnsAnswer<T> Failed(string reason) => new DnsAnswer<T> { Status = DnsStatus.Error, Error = reason };
    }

    /// <summary>Synchronous DNS lookups for the protection checks (SPF, DNSBL, reverse DNS).</summary>
    public interface IProtectionDns
    {
        DnsAnswer<IPAddress> A(string name);
        DnsAnswer<IPAddress> Aaaa(string name);
        /// <summary>One string per TXT record, its character strings concatenated.</summary>
        DnsAnswer<string> Txt(string name);
        /// <summary>Exchange host names; "" for a null MX.</summary>
        DnsAnswer<string> Mx(string name);
        DnsAnswer<string> Ptr(IPAddress address);
    }

    /// <summary>
    /// Failed SMTP authentications per client address, across sessions: a growing back-off delay and,
    /// after too many failures within the lockout time, a lockout of the address.
    /// </summary>
    public static class AuthFailureTracker
    {
        public const int BaseDelayMs = 1000;
        private const int MaxEntries = 100000;
        private static readonly TimeSpan LogInterval = TimeSpan.FromMinutes(1);

        private sealed class Entry
        {
            public int Failures;
            public DateTime LastFailureUtc;
            public DateTime LockedUntilUtc;
            public DateTime LastLogUtc;
            public int Suppressed;
        }

        private static readonly ConcurrentDictionary<string, Entry> Entries =
            new ConcurrentDictionary<string, Entry>(StringComparer.Ordinal);

        /// <summary>Tracking key: the IPv4 address, or the /64 network of an IPv6 address (one host owns a whole /64).</summary>
        public static string Key(IPAddress ip)
        {
            if (ip.AddressFamily != AddressFamily.InterNetworkV6) return ip.ToString();
            byte[] b = ip.GetAddressBytes();
            Array.Clear(b, 8, 8);
            return new IPAddress(b) + "/64";
        }

        public static bool IsLockedOut(IPAddress ip)
        {
            if (!Entries.TryGetValue(Key(ip), out var e)) return false;
            lock (e) return e.LockedUntilUtc > DateTime.UtcNow;
        }

        /// <summary>
        /// Counts a failure. Failures older than <paramref name="lockout"/> are forgotten; the
        /// <paramref name="failures"/>-th one locks the address out for <paramref name="lockout"/>.
        /// </summary>
        public static (int DelayMs, bool LockedOut) RecordFailure(IPAddress ip, int failures, TimeSpan lockout)
        {
            DateTime now = DateTime.UtcNow;
            var e = Get(Key(ip), now);
            lock (e)
            {
                if (now - e.LastFailureUtc > lockout) e.Failures = 0;
                e.Failures++;
                e.LastFailureUtc = now;
                int delay = BaseDelayMs * Math.Min(e.Failures, 5);
                if (e.Failures < failures) return (delay, false);
                e.Failures = 0;
                e.LockedUntilUtc = now + lockout;
                return (delay, true);
            }
        }

        /// <summary>True at most once per minute per address; counts the calls answered false in between.</summary>
        public static bool ShouldLog(IPAddress ip, out int suppressed)
        {
            DateTime now = DateTime.UtcNow;
            var e = Get(Key(ip), now);
            lock (e)
            {
                suppressed = 0;
                if (now - e.LastLogUtc < LogInterval) { e.Suppressed++; return false; }
                suppressed = e.Suppressed;
                e.Suppressed = 0;
                e.LastLogUtc = now;
                return true;
            }
        }

        private static Entry Get(string key, DateTime now)
        {
            if (Entries.Count >= MaxEntries)
                foreach (var kv in Entries)
                    lock (kv.Value)
                        if (kv.Value.LockedUntilUtc <= now && now - kv.Value.LastFailureUtc > TimeSpan.FromDays(1)
                            && now - kv.Value.LastLogUtc > LogInterval)
                            Entries.TryRemove(kv.Key, out _);
            return Entries.GetOrAdd(key, _ => new Entry());
        }
    }
}
