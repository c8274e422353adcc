using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.MtaSts
{
    /// <summary>
    /// Resolution and caching of MTA-STS policies (RFC 8461). A domain's policy is the
    /// discovery TXT record <c>_mta-sts.&lt;domain&gt;</c> (version=STSv1; id=&lt;id&gt;) plus
    /// the policy file served over HTTPS at <c>https://mta-sts.&lt;domain&gt;/.well-known/mta-sts.txt</c>.
    /// Policies are cached in memory and on disk and re-fetched when the TXT id changes
    /// (the discovery lookup is re-performed at most every few minutes per domain).
    /// </summary>
    public static class MtaStsService
    {
        /// <summary>Directory for the on-disk policy cache; resolved from the running configuration.</summary>
        public static string CacheDirectory { get; set; }

        /// <summary>Test hook: fetcher used for the policy file.</summary>
        internal static IMtaStsFetcher Fetcher { get; set; } = new HttpsMtaStsFetcher();

        /// <summary>
        /// Cached policies per domain, keyed case-insensitively; an entry is removed once it has
        /// expired.
        /// </summary>
        private static readonly ConcurrentDictionary<string, MtaStsPolicy> Policies =
            new ConcurrentDictionary<string, MtaStsPolicy>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Time of the last discovery lookup per domain, used to throttle DNS queries to one per 5
        /// minutes.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> Checked =
            new ConcurrentDictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One lock object per domain, so lookups and fetches for different domains run in
        /// parallel, while the same domain is fetched at most once at a time.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> Locks =
            new ConcurrentDictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Clears only the in-memory state; the on-disk cache files stay and are reloaded lazily by
        /// Current.
        /// </summary>
        internal static void ClearCache()
        {
            Policies.Clear();
            Checked.Clear();
        }

        /// <summary>
        /// Returns the current policy of a recipient domain, or null if there is none. Thread-safe.
        /// </summary>
        public static MtaStsPolicy GetPolicy(string domain)
        {
            // Normalises to lower case without a trailing dot, so "Example.COM." and "example.com"
            // share one cache entry and one cache file.
            domain = (domain ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            // Requires at least two labels. The pattern also keeps the name safe to use as a file
            // name in CachePath. Anything else gets no policy and no lookup.
            if (!Regex.IsMatch(domain, @"^[a-z0-9]([a-z0-9\-]{0,62}\.)+[a-z0-9\-]{1,63}$") || domain.Length > 240)
                return null;
            var now = DateTime.UtcNow;
            lock (Locks.GetOrAdd(domain, _ => new object()))
            {
                // Loaded before the throttle check, so an expired policy is dropped even when no
                // new lookup is due.
                var current = Current(domain, now);
                // Discovery lookup at most every 5 minutes (DNS outage fallback: keep cached policy)
                if (Checked.TryGetValue(domain, out var lastCheck) && (now - lastCheck).TotalMinutes < 5)
                    return current;
                // Stamped before the lookup, so a failing DNS query or fetch is also not retried
                // for 5 minutes.
                Checked[domain] = now;

                var txt = DnsResolver.QueryTxt("_mta-sts." + domain);
                // A transient error, NXDOMAIN and an empty answer are all treated alike: the
                // cached policy (if unexpired) stays in force.
                if (txt.TransientError != null || txt.NameError || txt.Records.Count == 0)
                    return current;   // no record or DNS outage -> keep cached policy
                var id = MtaStsPolicy.ParseTxtId(txt.Records, out var idError);
                if (id == null)
                {   // no usable MTA-STS record -> keep cached policy
                    if (current == null)
                        ServiceLog.Debug("MTA-STS " + domain + ": " + idError);
                    return current;
                }
                // The policy file is only re-fetched when the TXT id differs from the cached one.
                // The id comparison is case-sensitive.
                if (current != null && current.Id == id)
                    return current;   // unchanged

                string body;
                try { body = Fetcher.Fetch(domain); }
                catch (Exception fetchEx)
                {
                    ServiceLog.Warn("MTA-STS " + domain + ": policy fetch failed: " +
                        (fetchEx.InnerException != null ? fetchEx.InnerException.Message : fetchEx.Message) +
                        (current != null ? " (cached policy kept)" : ""));
                    return current;
                }
                var parsed = MtaStsPolicy.Parse(body, out var parseError);
                if (parsed == null)
                {
                    ServiceLog.Warn("MTA-STS " + domain + ": invalid policy (" + parseError + ")" +
                        (current != null ? " (cached policy kept)" : ""));
                    return current;
                }
                // The id comes from the TXT record, not the policy body, so the next lookup
                // compares against the record that triggered this fetch.
                parsed.Id = id;
                parsed.FetchedUtc = now;
                Policies[domain] = parsed;
                // Written to disk only after a successful parse, so a broken policy never replaces
                // a good cached file.
                Save(domain, parsed);
                ServiceLog.Info("MTA-STS " + domain + ": policy " + id + " (" + parsed.Mode.ToString().ToLowerInvariant() +
                    ", max_age " + parsed.MaxAge + ") loaded.");
                return parsed;
            }
        }

        /// <summary>
        /// Returns the unexpired policy from memory, or from disk on first use; an expired one is
        /// evicted and reported as none.
        /// </summary>
        private static MtaStsPolicy Current(string domain, DateTime now)
        {
            if (!Policies.TryGetValue(domain, out var policy))
            {   // lazy load from the on-disk cache (e.g. across service restarts)
                policy = Load(domain);
                if (policy != null) Policies[domain] = policy;
            }
            if (policy != null && policy.IsExpired(now))
            {
                Policies.TryRemove(domain, out _);
                return null;
            }
            return policy;
        }

        // ---- persistent cache ----

        private static string CachePath(string domain)
        {
            // With no cache directory configured, persistence is off: Save does nothing and Load
            // finds nothing.
            if (string.IsNullOrEmpty(CacheDirectory)) return null;
            return Path.Combine(CacheDirectory, domain + ".policy");
        }

        private static void Save(string domain, MtaStsPolicy p)
        {
            string path = CachePath(domain);
            if (path == null) return;
            try
            {
                Directory.CreateDirectory(CacheDirectory);
                string tmp = path + ".tmp";
                // File layout: "id:" and "fetched:" header lines, a blank line, then the raw
                // policy text. Load splits on the first "\n\n".
                File.WriteAllText(tmp,
                    "id: " + p.Id + "\nfetched: " + p.FetchedUtc.ToString("o", CultureInfo.InvariantCulture) + "\n\n" + p.Text,
                    Encoding.UTF8);
                // Written to a temp file first, so a crash mid-write leaves the old file or none,
                // never a half-written one.
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmp, path);
            }
            catch (Exception ex) { ServiceLog.Warn("MTA-STS: cannot write policy cache " + path + ": " + ex.Message); }
        }

        private static MtaStsPolicy Load(string domain)
        {
            string path = CachePath(domain);
            if (path == null || !File.Exists(path)) return null;
            try
            {
                var fi = new FileInfo(path);
                // Allows a 64 KiB policy body plus 1 KiB of header (66560 bytes); larger files are
                // ignored rather than read.
                if (fi.Length > HttpsMtaStsFetcher.MaxBytes + 1024) return null;
                var text = File.ReadAllText(path, Encoding.UTF8);
                int sep = text.IndexOf("\n\n", StringComparison.Ordinal);
                if (sep < 0) return null;
                string id = null;
                DateTime fetched = DateTime.MinValue;
                foreach (var line in text.Substring(0, sep).Split('\n'))
                {
                    if (line.StartsWith("id: ")) id = line.Substring(4).Trim();
                    else if (line.StartsWith("fetched: "))
                        DateTime.TryParse(line.Substring(9).Trim(), CultureInfo.InvariantCulture,
                            DateTimeStyles.RoundtripKind, out fetched);
                }
                var policy = MtaStsPolicy.Parse(text.Substring(sep + 2), out _);
                // A file missing its id or timestamp is discarded, because expiry is computed from
                // the fetch time.
                if (policy == null || id == null || fetched == DateTime.MinValue) return null;
                policy.Id = id;
                policy.FetchedUtc = fetched.ToUniversalTime();
                return policy;
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// Wires the MTA-STS service into the relay: the on-disk policy cache directory follows the
    /// configured cache directory ("" = default: "MtaSts" under the relay's data directory).
    /// </summary>
    public sealed class MtaStsModule : IRelayModule
    {
        public void Start(RelayEngine engine)
        {
        }

        public void ConfigChanged(RelayEngine engine, RelayConfig config)
        {
            var g = config.Global;
            // An empty setting falls back to "MtaSts" under the data directory; otherwise
            // environment variables in the setting are expanded.
            MtaStsService.CacheDirectory = string.IsNullOrWhiteSpace(g.MtaStsCacheDirectory)
                ? Path.Combine(ConfigStore.DataDirectory(config), "MtaSts")
                : ConfigStore.Expand(g.MtaStsCacheDirectory);
        }

        public void Stop()
        {
        }
    }
}
