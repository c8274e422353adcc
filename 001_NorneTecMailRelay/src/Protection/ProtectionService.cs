using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Perf;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Protection
{
    /// <summary>
    /// One instance per virtual server. Keeps lightweight in-memory per-client state (connection counters,
    /// timestamp windows) behind a lock, caches DNSBL results, evaluates the checks of
    /// <see cref="ProtectionConfig"/>, and counts its actions for the admin console. Every failure mode fails
    /// open (temp error returns, no decision).
    /// </summary>
    public sealed class ProtectionService
    {
        // Timeouts: a broken resolver must not pile up threads. If we have not answered within the
        // timeout the check is skipped.
        private const int DnsTimeoutMs = 5000;
        private const int SpfTimeoutMs = 20000;

        private static readonly Regex ZoneName = new Regex(
            @"^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)+$",
            RegexOptions.CultureInvariant);

        private readonly VirtualServerConfig _server;
        private readonly AccessList _exempt;
        private readonly ConcurrentDictionary<string, ClientState> _clients =
            new ConcurrentDictionary<string, ClientState>(StringComparer.Ordinal);
        // hit (ip + "|" + zone) -> (expires UTC, return code from 127.0.0.x)
        private readonly ConcurrentDictionary<string, (DateTime, string)> _dnsblCache =
            new ConcurrentDictionary<string, (DateTime, string)>(StringComparer.Ordinal);
        private readonly LinkedList<BlockedClientInfo> _recent = new LinkedList<BlockedClientInfo>();
        private DateTime _lastCleanupUtc = DateTime.UtcNow;

        // hard cap on tracked clients — protection must not itself become a memory-exhaustion vector
        internal int MaxTrackedClients { get; set; } = 100000;
        internal int TrackedClients => _clients.Count;

        public Greylist Greylist { get; }
        /// <summary>Swap in a different resolver (tests).</summary>
        public IProtectionDns Dns { get; set; } = WindowsProtectionDns.Instance;
        /// <summary>The virtual server this service is attached to.</summary>
        public int ServerId => _server.Id;

        private long _dnsbl, _rate, _early, _rdns, _spf, _grey, _rejected, _tagged;
        private int _cleanupRunning;

        private sealed class ClientState
        {
            // lock(state) protects: Connections, Connects, Messages, LastSeenUtc.
            public int Connections;
            public readonly Queue<DateTime> Connects = new Queue<DateTime>();
            public readonly Queue<DateTime> Messages = new Queue<DateTime>();
            public DateTime LastSeenUtc;
        }

        // --- construction / configuration -------------------------------------------------------------

        public ProtectionService(VirtualServerConfig server, string dataDirectory)
        {
            _server = server;
            // OnlyListed with an empty list grants nobody. That leaves relaying rights as the only
            // source of exemption.
            _exempt = new AccessList(new AccessListConfig
            {
                Mode = AccessListMode.OnlyListed,
                Entries = server.Protection?.Exempt ?? new List<string>()
            });
            string greylistFile = string.IsNullOrWhiteSpace(dataDirectory)
                ? null
                : System.IO.Path.Combine(ConfigStore.Expand(dataDirectory), "Protection", "greylist.json");
            Greylist = Greylist.ForPath(greylistFile);
        }

        /// <summary>
        /// A missing section is read with default settings. A new object is created on each read,
        /// so it must not be written to.
        /// </summary>
        private ProtectionConfig Cfg => _server.Protection ?? new ProtectionConfig();
        public bool Enabled => Cfg.Enabled;
        // Running = enabled in config AND licensed for the protection feature.
        public bool Active => Cfg.Enabled && LicenseState.Has(ProFeature.Protection);
        public ProtectionConfig Config => Cfg;
        public bool NeedsReverseDns => _exempt.NeedsReverseDns;
        /// <summary>
        /// Clients that are granted relaying or match one of the protection exempt entries are exempt.
        /// </summary>
        public bool IsExempt(IPAddress ip, string hostName, bool relayGranted) =>
            relayGranted || _exempt.IsGranted(ip, hostName);

        /// <summary>Tracking key of a (normalized) client address.</summary>
        internal static string Key(IPAddress ip) =>
            AuthFailureTracker.Key(WindowsProtectionDns.Normalize(ip));

        private ClientState State(IPAddress ip)
        {
            DateTime now = DateTime.UtcNow;
            string key = Key(ip);
            // Known clients return before the cap check. Only new keys are affected by the limit.
            if (_clients.TryGetValue(key, out var existing)) { MaybeCleanup(now); return existing; }
            MaybeCleanup(now);
            // The check and GetOrAdd are not atomic, so concurrent first-time clients can push the
            // count slightly past MaxTrackedClients.
            if (_clients.Count >= MaxTrackedClients)
                return new ClientState { LastSeenUtc = now }; // over the cap: not tracked, callers never notice
            return _clients.GetOrAdd(key, _ => new ClientState { LastSeenUtc = now });
        }

        /// <summary>
        /// Every 5 minutes (or sooner once the table is full — never more often than every 10s)
        /// drop idle states: no open connections and not seen for an hour. Also trims the DNSBL cache.
        /// </summary>
        private void MaybeCleanup(DateTime now)
        {
            // Normally one cleanup every 5 minutes. Once the table is at the cap, new clients go
            // untracked until something is freed, so cleanup is allowed every 10 seconds instead.
            if ((now - _lastCleanupUtc).TotalMinutes < 5
                && !(_clients.Count >= MaxTrackedClients && (now - _lastCleanupUtc).TotalSeconds >= 10))
                return;
            // Several callers can pass the time check at the same moment. The exchange lets
            // exactly one of them run Cleanup, and the others return without waiting.
            if (Interlocked.Exchange(ref _cleanupRunning, 1) == 1) return; // one run at a time
            try { Cleanup(now); }
            finally { Interlocked.Exchange(ref _cleanupRunning, 0); }
        }

        private void Cleanup(DateTime now)
        {
            // The timestamp is set before the sweep, so callers arriving during a long sweep
            // already see it as recent and skip.
            _lastCleanupUtc = now;
            foreach (var kv in _clients)
                lock (kv.Value)
                    if (kv.Value.Connections <= 0 && (now - kv.Value.LastSeenUtc).TotalHours >= 1)
                        _clients.TryRemove(kv.Key, out _);
            // Second pass only when the idle-hour sweep left the table at 90% of the cap or more.
            // It then evicts down toward 80%, so the next full table is not hit again at once.
            // With the default cap of 100000, it triggers at 90000 entries and removes the oldest
            // down to 80000. Connected clients are never removed, so the count can stay above 80%.
            if (_clients.Count >= MaxTrackedClients * 9 / 10)
            {
                // still near the cap: drop the longest-idle (but non-connected) entries
                foreach (string k in _clients.Where(kv => { lock (kv.Value) return kv.Value.Connections <= 0; })
                                             .OrderBy(kv => kv.Value.LastSeenUtc)
                                             .Take(Math.Max(0, _clients.Count - MaxTrackedClients * 8 / 10))
                                             .Select(kv => kv.Key).ToList())
                    _clients.TryRemove(k, out _);
            }
            if (_dnsblCache.Count > 10000) _dnsblCache.Clear(); // cached is cheap to re-resolve
        }

        private static void Trim(Queue<DateTime> q, DateTime limit, int max)
        {
            while (q.Count > 0 && q.Peek() < limit) q.Dequeue();
            while (q.Count > max) q.Dequeue(); // hard cap so a flood can't grow the queue without bound
        }

        // -- connection / message counters -------------------------------------------------------------

        /// <summary>
        /// Registers a connection in the per-IP counters — usable even while protection is off.
        /// Returns the reason when a connection limit is exceeded, otherwise null.
        /// </summary>
        public string TryRegisterConnection(IPAddress ip)
        {
            var cfg = Cfg;
            var s = State(ip);
            DateTime now = DateTime.UtcNow;
            lock (s)
            {
                s.LastSeenUtc = now;
                if (cfg.MaxConnectionsPerMinute > 0)
                {
                    // Trim keeps at most max+1 entries. That is enough to tell when the limit is
                    // exceeded, and it bounds memory while a client keeps hammering.
                    Trim(s.Connects, now.AddMinutes(-1), cfg.MaxConnectionsPerMinute + 1);
                    // Every attempt is enqueued, rejected ones too, so a client that keeps
                    // retrying stays over the limit until it pauses for a full minute.
                    s.Connects.Enqueue(now);
                    if (s.Connects.Count > cfg.MaxConnectionsPerMinute)
                        return "Too many connections per minute from [" + Key(ip) + "]";
                }
                // The concurrency check comes after the per-minute check. A connection rejected
                // for concurrency has still used up a per-minute slot but is not counted as open.
                if (cfg.MaxConnectionsPerIp > 0 && s.Connections >= cfg.MaxConnectionsPerIp)
                    return "Too many concurrent connections from [" + Key(ip) + "]";
                // A connection is only counted when null is returned. Each null result must be
                // paired with exactly one UnregisterConnection.
                s.Connections++;
                return null;
            }
        }

        public void UnregisterConnection(IPAddress ip)
        {
            if (!_clients.TryGetValue(Key(ip), out var s)) return;
            // The decrement never goes below zero, so an extra or duplicate unregister does no
            // harm.
            lock (s) { if (s.Connections > 0) s.Connections--; s.LastSeenUtc = DateTime.UtcNow; }
        }

        public bool MessageAllowed(IPAddress ip)
        {
            int max = Cfg.MaxMessagesPerHour;
            if (max <= 0) return true;
            var s = State(ip);
            // This is read-only apart from trimming. CountMessage records the message separately,
            // so checking without counting never uses up quota.
            lock (s) { Trim(s.Messages, DateTime.UtcNow.AddHours(-1), max + 1); return s.Messages.Count < max; }
        }

        public void CountMessage(IPAddress ip)
        {
            int max = Cfg.MaxMessagesPerHour;
            if (max <= 0) return;
            var s = State(ip);
            DateTime now = DateTime.UtcNow;
            lock (s)
            {
                s.LastSeenUtc = now;
                // The window is trimmed before the enqueue so that stale entries do not count
                // against the max+1 bound.
                Trim(s.Messages, now.AddHours(-1), max + 1);
                s.Messages.Enqueue(now);
            }
        }

        public bool GreylistPasses(IPAddress ip, string sender, string recipient) =>
            Greylist.Check(ip, sender, recipient, Cfg.GreylistingMinutes, DateTime.UtcNow);

        // --- DNS-based checks -------------------------------------------------------------------------

        private static async Task<T> WithTimeout<T>(Func<T> query, int timeoutMs, T onTimeout)
        {
            // The query runs on a pool thread. On timeout it is abandoned rather than cancelled,
            // and it keeps its thread until the resolver returns.
            Task<T> task = Task.Run(query);
            // If the query fails after the timeout, the exception stays unobserved in the
            // abandoned task. Only a query that finishes in time can throw here.
            return await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false) == task
                ? await task.ConfigureAwait(false) : onTimeout;
        }

        /// <summary>
        /// Everything that needs DNS: DNSBL zones, reverse-DNS. Queries run in parallel with a per-query
        /// timeout. Returns one finding per fired check.
        /// </summary>
        public async Task<List<ProtectionFinding>> CheckClientAsync(IPAddress ip)
        {
            var cfg = Cfg;
            ip = WindowsProtectionDns.Normalize(ip);
            var findings = new List<ProtectionFinding>();
            var tasks = new List<Task<ProtectionFinding>>();
            if (cfg.DnsBlockLists != null)
                foreach (string zone in cfg.DnsBlockLists.Select(z => (z ?? "").Trim().TrimEnd('.'))
                                                         .Where(z => z.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(10))
                {
                    // The regex requires at least two labels of 1 to 63 characters. Anything else
                    // is skipped with a warning instead of being put into a DNS query.
                    if (!ZoneName.IsMatch(zone)) { ServiceLog.Warn("Protection: invalid DNS block list zone '" + zone + "' ignored.", null); continue; }
                    tasks.Add(CheckDnsblAsync(ip, zone, cfg.DnsBlockListAction));
                }
            // The reverse-DNS check always runs, with ReverseDnsCheck passed as its action.
            tasks.Add(CheckReverseDnsAsync(ip, cfg.ReverseDnsCheck));
            try
            {
                // If any task throws, WhenAll throws and every finding is dropped. Results from
                // checks that succeeded are lost too, which fails open.
                foreach (var f in await Task.WhenAll(tasks).ConfigureAwait(false)) if (f != null) findings.Add(f);
            }
            catch (Exception ex) { ServiceLog.Warn("Protection checks for " + ip + " failed", ex); }
            return findings;
        }

        internal async Task<ProtectionFinding> CheckDnsblAsync(IPAddress ip, string zone, ProtectionAction action)
        {
            // The zone is lowercased so that different casings of one zone share a cache entry.
            string key = ip + "|" + zone.ToLowerInvariant();
            string code;
            if (_dnsblCache.TryGetValue(key, out var cached) && cached.Item1 > DateTime.UtcNow) code = cached.Item2;
            else
            {
                string query = WindowsProtectionDns.ReverseName(ip) + "." + zone;
                // The query name is the reversed address followed by the zone.
                var answer = await WithTimeout(() => Dns.A(query), DnsTimeoutMs, DnsAnswer<IPAddress>.Failed("timeout")).ConfigureAwait(false);
                // Errors and timeouts are never cached, so the next connection tries again.
                if (answer.Status == DnsStatus.Error) return null; // timeout / transient: no decision
                // a listing returns 127.0.0.x; other codes (e.g. 127.255.255.x request-rejected) are not listings
                code = answer.Records.FirstOrDefault(a =>
                {
                    byte[] b = a.GetAddressBytes();
                    return b.Length == 4 && b[0] == 127 && b[1] == 0 && b[2] == 0;
                })?.ToString() ?? "";
                // Negative answers are cached too, with an empty code, for 10 minutes. This stops
                // repeated lookups for clients that are not listed.
                _dnsblCache[key] = (DateTime.UtcNow.AddMinutes(10), code);
            }
            if (code.Length == 0) return null;
            Interlocked.Increment(ref _dnsbl);
            return new ProtectionFinding
            {
                Check = "dnsbl", Action = action,
                Detail = "dnsbl=" + zone + " (" + code + ")",
                Reply = "554 5.7.1 Service unavailable; client [" + ip + "] blocked using " + zone
            };
        }

        /// <summary>Reverse DNS must exist and one of the first five PTR names must resolve back to the address.</summary>
        internal async Task<ProtectionFinding> CheckReverseDnsAsync(IPAddress ip, ProtectionAction action)
        {
            var ptr = await WithTimeout(() => Dns.Ptr(ip), DnsTimeoutMs, DnsAnswer<string>.Failed("timeout")).ConfigureAwait(false);
            if (ptr.Status == DnsStatus.Error) return null;
            foreach (string name in ptr.Records.Take(5))
            {
                // The forward lookup matches the address family, A for IPv4 and AAAA otherwise.
                var fwd = await WithTimeout(() => ip.AddressFamily == AddressFamily.InterNetwork ? Dns.A(name) : Dns.Aaaa(name),
                    DnsTimeoutMs, DnsAnswer<IPAddress>.Failed("timeout")).ConfigureAwait(false);
                // Any failed forward lookup cancels the whole check, not just that name.
                if (fwd.Status == DnsStatus.Error) return null;
                // Forward answers are normalized before comparing so they match the normalized
                // client address.
                if (fwd.Records.Any(a => WindowsProtectionDns.Normalize(a).Equals(ip))) return null; // genuine match
            }
            Interlocked.Increment(ref _rdns);
            return new ProtectionFinding
            {
                Check = "rdns", Action = action,
                Detail = ptr.Records.Count == 0 ? "rdns=none" : "rdns=mismatch (" + Sanitize(ptr.Records[0]) + ")",
                Reply = "550 5.7.25 Reverse DNS validation failed for [" + ip + "]"
            };
        }

        // --- SPF (RFC 7208) ------------------------------------------------------------------------------

        public async Task<(SpfResult Result, string Explanation)> CheckSpfAsync(IPAddress ip, string sender, string helo)
        {
            // A new evaluator is made per call, because the explanation is instance state read
            // after Check.
            var evaluator = new SpfEvaluator(Dns);
            (SpfResult Result, string Explanation) res;
            try
            {
                // The result and explanation are read together inside the same task so that a
                // timeout cannot mix them up.
                res = await WithTimeout(() => { var r = evaluator.Check(ip, sender, helo); return (r, evaluator.Explanation); },
                    SpfTimeoutMs, (SpfResult.TempError, "SPF evaluation timed out")).ConfigureAwait(false);
            }
            catch (Exception ex) { ServiceLog.Warn("SPF evaluation failed", ex); res = (SpfResult.TempError, "SPF evaluation failed"); }
            // SoftFail counts as a failure alongside Fail. Temp errors and timeouts never count.
            if (res.Result == SpfResult.Fail || res.Result == SpfResult.SoftFail) Interlocked.Increment(ref _spf);
            return res;
        }

        // --- reporting -------------------------------------------------------------------------------

        internal static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            // printable ASCII only, no spaces, semicolons or double quotes, bounded
            return new string(s.Where(c => c > ' ' && c < 127 && c != ';' && c != '"').Take(200).ToArray());
        }

        public void Record(IPAddress ip, string check, string detail, string action)
        {
            // Unknown checks only add to the action totals and the recent list. dnsbl, rdns and
            // spf are counted at detection, not here.
            switch (check)
            {
                case "rate": Interlocked.Increment(ref _rate); break;
                case "early-talker": Interlocked.Increment(ref _early); break;
                case "greylist": Interlocked.Increment(ref _grey); break;
            }
            // Reject and Defer both count as rejected. That includes greylist deferrals.
            if (action == "Reject" || action == "Defer") { Interlocked.Increment(ref _rejected); RelayCounters.ForServer(_server.Id).ProtectionReject(); }
            else if (action == "Tag") Interlocked.Increment(ref _tagged);
            lock (_recent)
            {
                _recent.AddFirst(new BlockedClientInfo
                {
                    TimeUtc = DateTime.UtcNow, Client = ip == null ? "" : Key(ip), Check = check, Detail = detail, Action = action
                });
                while (_recent.Count > 100) _recent.RemoveLast();
            }
        }

        public ProtectionServerStats GetStats(string name)
        {
            var st = new ProtectionServerStats
            {
                ServerId = _server.Id, Name = name, Enabled = Enabled, Active = Active,
                DnsBlockListHits = Interlocked.Read(ref _dnsbl),
                RateLimitRejects = Interlocked.Read(ref _rate),
                EarlyTalkerRejects = Interlocked.Read(ref _early),
                ReverseDnsFailures = Interlocked.Read(ref _rdns),
                SpfFailures = Interlocked.Read(ref _spf),
                GreylistDeferrals = Interlocked.Read(ref _grey),
                Rejected = Interlocked.Read(ref _rejected),
                Tagged = Interlocked.Read(ref _tagged),
                TrackedClients = _clients.Count,
                CurrentConnections = _clients.Values.Sum(c => { lock (c) return c.Connections; })
            };
            // The list is copied under the lock so the caller never enumerates it while Record is
            // changing it.
            lock (_recent) st.RecentBlocks.AddRange(_recent);
            return st;
        }

        /// <summary>Persist the greylist.</summary>
        public void Stop() => Greylist.Save();
    }
}
