using NorneTec.MailRelay.Configuration;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace NorneTec.MailRelay.Delivery
{
    /// <summary>Smart host failover (Pro): trying the hosts in order of priority (lower = first),
    /// the recent failures are set aside for a while (down-hosts), and equal priority hosts are round-robin.
    /// Process-wide, in-memory state: if several virtual servers route to the same target, the failover knows about it too.</summary>
    public static class SmartHostSelector
    {
        /// <summary>
        /// The host names here are compared ignoring case, so "MX.example" and "mx.example" share
        /// the same down state.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> Down = new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, int> RoundRobin = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>How long a host that just failed is set aside (when there is an alternative). Tests may shorten it.</summary>
        public static TimeSpan DownTime { get; set; } = TimeSpan.FromMinutes(5);

        /// <summary>The order of smart hosts (primary list plus extra hosts): lower priority number = first; on equal
        /// priority we alternate; hosts that recently failed go to the end (they are still tried in the worst case).
        /// <paramref name="failover"/>=false: just the first (no failover).</summary>
        public static List<string> Order(string primary, IEnumerable<SmartHostEntry> extra, bool failover)
        {
            var ordered = (primary ?? "").Split(';', ',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            // Without failover, only the first primary host is returned. The extra hosts and the
            // down state are ignored.
            if (!failover) return ordered.Take(1).ToList();

            // primary hosts have priority 0; additional hosts use their own Priority;
            // a host listed more than once keeps its lowest priority.
            var entries = ordered.Select(p => (Host: p, Priority: 0))
                .Concat((extra ?? Enumerable.Empty<SmartHostEntry>()).Where(e => !string.IsNullOrWhiteSpace(e.Host))
                    .Select(e => (Host: e.Host.Trim(), Priority: e.Priority)))
                .GroupBy(e => e.Host, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.OrderBy(x => x.Priority).First())
                .ToList();

            var result = new List<string>();
            foreach (var band in entries.GroupBy(e => e.Priority).OrderBy(g => g.Key))
            {
                var hosts = band.Select(g => g.Host).ToList();
                if (hosts.Count > 1)
                {
                    // The rotation counter is keyed by the band's host list. The same set of hosts
                    // in a different order gets its own counter.
                    string key = string.Join(";", hosts).ToLowerInvariant();
                    // The first call stores 0, and each later call increments the value. Masking
                    // with int.MaxValue keeps the value non-negative after it overflows. With 3
                    // hosts the start index goes 0, 1, 2, 0, and so on.
                    int start = (RoundRobin.AddOrUpdate(key, 0, (k, v) => (v + 1) & int.MaxValue) % hosts.Count);
                    hosts = hosts.Skip(start).Concat(hosts.Take(start)).ToList();
                }
                result.AddRange(hosts);
            }
            var now = DateTime.UtcNow;
            // Hosts that are down are moved to the end rather than removed, so a list that is
            // entirely down still yields every host. Within each group the priority order is kept.
            return result.Where(h => !IsDown(h, now)).Concat(result.Where(h => IsDown(h, now))).ToList();
        }

        public static bool IsDown(string host, DateTime nowUtc) => Down.TryGetValue(host, out var until) && until > nowUtc;
        /// <summary>
        /// A failed host is set aside until the current time plus DownTime. A later failure extends
        /// the period.
        /// </summary>
        public static void MarkDown(string host) => Down[host] = DateTime.UtcNow + DownTime;
        public static void MarkUp(string host) => Down.TryRemove(host, out _);

        internal static void Reset() { Down.Clear(); RoundRobin.Clear(); }
    }
}
