using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Ldap
{
    /// <summary>Cached, thread-safe access to the recipient directory with fail-open
    /// policy: when the directory cannot be reached or answers too slowly, the
    /// lookup reports an error and recipients are accepted anyway (never block
    /// mail flow on directory problems); the error is rate-limited in the log.</summary>
    public sealed class LdapRecipientResolver : IDisposable
    {
        // Test seams.
        internal static Func<LdapRoutingConfig, IRecipientDirectory> DirectoryFactory { get; set; } =
            cfg => new LdapRecipientDirectory(cfg);
        /// <summary>
        /// How long a failed lookup keeps later lookups from reaching the directory; each one
        /// meanwhile returns the same error at once unless the caller bypasses it.
        /// </summary>
        internal static TimeSpan FailureCacheTime = TimeSpan.FromSeconds(30);

        private readonly LdapRoutingConfig _cfg;
        private readonly IRecipientDirectory _dir;

        public LdapRoutingConfig Config { get { return _cfg; } }

        private readonly ConcurrentDictionary<string, (DirectoryLookupResult Result, DateTime Until)>
            _cache = new ConcurrentDictionary<string, (DirectoryLookupResult, DateTime)>(StringComparer.OrdinalIgnoreCase);

        public LdapRecipientResolver(LdapRoutingConfig cfg, IRecipientDirectory directory = null)
        {
            _cfg = cfg;
            _dir = directory ?? DirectoryFactory(cfg);
        }

        /// <summary>Look the address up in the directory.</summary>
        public LdapCheck Lookup(string address, out DirectoryLookupResult result, out string error, bool bypassFailureCache = false)
        {
            result = null;
            error = null;
            address = (address ?? "").Trim();
            if (address.Length == 0 || address.Length > 320 || !Address.IsValid(address))
            {
                error = "invalid address";
                return LdapCheck.Error;
            }
            var now = DateTime.UtcNow;
            // Only successful answers are cached, found and not-found alike; the key compares
            // case-insensitively, so "A@x" and "a@x" share one entry.
            if (_cache.TryGetValue(address, out var cached) && cached.Until > now)
            {
                result = cached.Result;
                return cached.Result.Found ? LdapCheck.Found : LdapCheck.NotFound;
            }
            if (!bypassFailureCache)
            {
                // Short-circuits while the last directory failure is still fresh, so a dead
                // directory costs one timeout per period instead of one per recipient.
                lock (_failureSync) { if (_failureUntil > now) { error = _failureError; return LdapCheck.Error; } }
            }
            try
            {
                // Hard 5 s cap: the LDAP connection lock can otherwise wait
                // behind a search that hangs on a black-holed directory.
                var task = Task.Run(() => _dir.Lookup(address));
                // The abandoned task keeps running after the timeout; its result is discarded and
                // the caller fails open.
                if (!task.Wait(TimeSpan.FromSeconds(5))) throw new TimeoutException("LDAP lookup timed out after 5 s");
                result = task.Result ?? new DirectoryLookupResult();
            }
            catch (Exception ex)
            {
                // Task.Wait wraps the directory's exception in an AggregateException; unwrapping
                // keeps the logged message readable.
                var inner = ex is AggregateException ae && ae.InnerException != null ? ae.InnerException : ex;
                error = inner.Message;
                lock (_failureSync) { _failureError = error; _failureUntil = DateTime.UtcNow + FailureCacheTime; }
                // Warns at most once a minute; _lastWarning is read and written outside the lock,
                // so two threads may occasionally both log.
                if ((now - _lastWarning).TotalMinutes >= 1)
                {
                    _lastWarning = now;
                    ServiceLog.Warn("LDAP routing: lookup failed, recipients are accepted without directory check: " + error);
                }
                return LdapCheck.Error;   // fail open
            }
            // Any success clears the failure window immediately.
            lock (_failureSync) _failureUntil = DateTime.MinValue;
            // Clearing everything is cheaper than eviction and keeps the size near 50,000 entries
            // at most.
            if (_cache.Count > MaxCacheEntries) _cache.Clear();
            int minutes = Math.Max(0, _cfg.CacheMinutes);
            // CacheMinutes of zero or less disables caching; negatives are clamped to zero.
            if (minutes > 0) _cache[address] = (result, now.AddMinutes(minutes));
            return result.Found ? LdapCheck.Found : LdapCheck.NotFound;
        }

        public void Dispose()
        {
            // Disposal errors are swallowed so shutdown always continues.
            try { _dir.Dispose(); } catch { }
        }

        // Attacker-controlled inputs must not grow the cache without bound.
        private const int MaxCacheEntries = 50_000;
        private DateTime _lastWarning, _failureUntil;
        private string _failureError;
        private readonly object _failureSync = new object();
    }
}
