using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Perf
{
    /// <summary>
    /// Windows performance counters per virtual SMTP server.
    ///
    /// Category "NorneTec MailRelay" (multi-instance). One instance per virtual server
    /// (instance name "MailRelay{id}") plus a _Total instance. The packaging step creates
    /// the category at install time (Install/Uninstall are in the class library for exactly
    /// this role).
    /// Every counter call is best-effort: categories that are missing, access violations and
    /// write errors disable the counter path for 5 minutes instead of ever touching the
    /// SMTP or delivery path.
    /// </summary>
    public static class RelayCounters
    {
        public const string CategoryName = "NorneTec MailRelay";
        public const string TotalInstance = "_Total";

        internal const string ConnectionsCurrent = "Connections Current";
        internal const string ConnectionsTotal = "Connections Total";
        internal const string MessagesReceivedTotal = "Messages Received Total";
        internal const string MessagesReceivedPerSec = "Messages Received/sec";
        internal const string BytesReceivedTotal = "Bytes Received Total";
        internal const string BytesReceivedPerSec = "Bytes Received/sec";
        internal const string MessagesDeliveredTotal = "Messages Delivered Total";
        internal const string MessagesDeliveredPerSec = "Messages Delivered/sec";
        internal const string MessagesFailedTotal = "Messages Failed Total";
        internal const string NdrsGenerated = "NDRs Generated";
        internal const string QueueLength = "Queue Length";
        internal const string RetryQueueLength = "Retry Queue Length";
        internal const string RelayDeniedTotal = "Relay Denied Total";
        internal const string AuthFailuresTotal = "Authentication Failures Total";
        internal const string ProtectionRejectsTotal = "Protection Rejects Total";

        /// <summary>
        /// Each entry becomes one counter in the category, and CounterSet.TryCreate opens one
        /// PerformanceCounter per entry under the same name. Adding or renaming a counter therefore
        /// needs Install to run again, or TryCreate throws and the whole counter path is disabled.
        /// </summary>
        internal static readonly (string Name, string Help, PerformanceCounterType Type)[] Definitions =
        {
            (ConnectionsCurrent, "Current inbound SMTP connections.", PerformanceCounterType.NumberOfItems32),
            (ConnectionsTotal, "Inbound SMTP connections since the virtual server started.", PerformanceCounterType.NumberOfItems64),
            (MessagesReceivedTotal, "Messages accepted (SMTP, pickup folder, test messages).", PerformanceCounterType.NumberOfItems64),
            (MessagesReceivedPerSec, "Rate of accepted messages.", PerformanceCounterType.RateOfCountsPerSecond32),
            (BytesReceivedTotal, "Bytes of accepted messages.", PerformanceCounterType.NumberOfItems64),
            (BytesReceivedPerSec, "Rate of received message bytes.", PerformanceCounterType.RateOfCountsPerSecond64),
            (MessagesDeliveredTotal, "Delivered recipients (remote delivery, drop and review folders).", PerformanceCounterType.NumberOfItems64),
            (MessagesDeliveredPerSec, "Rate of delivered recipients.", PerformanceCounterType.RateOfCountsPerSecond32),
            (MessagesFailedTotal, "Recipients that failed permanently or expired.", PerformanceCounterType.NumberOfItems64),
            (NdrsGenerated, "Non-delivery reports generated.", PerformanceCounterType.NumberOfItems64),
            (QueueLength, "Messages in the queue.", PerformanceCounterType.NumberOfItems32),
            (RetryQueueLength, "Messages in the queue that already had a failed delivery attempt.", PerformanceCounterType.NumberOfItems32),
            (RelayDeniedTotal, "Recipients rejected because relaying was denied.", PerformanceCounterType.NumberOfItems64),
            (AuthFailuresTotal, "Failed AUTH attempts.", PerformanceCounterType.NumberOfItems64),
            (ProtectionRejectsTotal, "Connections, senders or recipients rejected by the protection module (DNSBL, rate limits, SPF, greylisting ...).", PerformanceCounterType.NumberOfItems64)
        };

        private static readonly ConcurrentDictionary<int, ServerCounters> Servers =
            new ConcurrentDictionary<int, ServerCounters>();
        /// <summary>
        /// Only ever set to 1 by the background check. Disable and Uninstall set it to 2, and
        /// Install sets it back to 0 so the next Available call checks again.
        /// </summary>
        private static volatile int _state;                 // 0 unknown, 1 available, 2 unavailable
        private static volatile bool _enabled = true;
        private static DateTime _checkedUtc = DateTime.MinValue;
        private static int _checking;
        private static CounterSet _total;

        /// <summary>
        /// Creates the counter category (setup, service account needs local admin rights).
        /// Existing values are wiped — counters are instantaneous rates and totals per service run.
        /// </summary>
        public static void Install()
        {
            if (PerformanceCounterCategory.Exists(CategoryName))
                PerformanceCounterCategory.Delete(CategoryName);

            var data = new CounterCreationDataCollection();
            foreach (var d in Definitions)
                data.Add(new CounterCreationData(d.Name, d.Help, d.Type));

            PerformanceCounterCategory.Create(CategoryName,
                "NorneTec MailRelay SMTP relay service (per virtual server).",
                PerformanceCounterCategoryType.MultiInstance, data);
            _state = 0;
        }

        /// <summary>Removes the counter category (uninstall).</summary>
        public static void Uninstall()
        {
            if (PerformanceCounterCategory.Exists(CategoryName))
                PerformanceCounterCategory.Delete(CategoryName);
            _state = 2;
        }

        /// <summary>
        /// True when the category is present (installed or created). Best-effort, never
        /// throws — a missing category is the normal state in test environments.
        /// </summary>
        public static bool IsInstalled
        {
            get
            {
                try { return PerformanceCounterCategory.Exists(CategoryName); }
                catch (Exception) { return false; }
            }
        }

        /// <summary>Switches the performance counters on or off.</summary>
        public static void Configure(bool enabled)
        {
            _enabled = enabled;
            if (enabled) EnsureChecked();
        }

        /// <summary>True when instrumentation is switched on — independent of whether the
        /// category exists and counters can actually be written.</summary>
        public static bool Enabled
        {
            get { return _enabled; }
        }

        /// <summary>Counter handle for a virtual server. Safe no-op object when unavailable.</summary>
        public static ServerCounters ForServer(int serverId)
        {
            return Servers.GetOrAdd(serverId, id => new ServerCounters(id));
        }

        internal static bool Available
        {
            get
            {
                if (!_enabled) return false;
                if (_state == 1) return true;
                // the first global check is kicked off here — PerformanceCounterCategory.Exists
                // touches the registry (seen to hang on some machines); a failed check is only
                // retried after 5 minutes, exactly like a runtime error
                EnsureChecked();
                return false;
            }
        }

        private static void EnsureChecked()
        {
            // While a check reports the category missing or failing (state 2), no new check starts
            // for 5 minutes. State 0 always triggers a check, and state 1 never does.
            if (_state == 1 || (_state == 2 && (DateTime.UtcNow - _checkedUtc).TotalMinutes < 5))
                return;
            // At most one background check runs at a time. Callers that arrive while a check is in
            // flight return at once and see "unavailable" until it finishes.
            if (Interlocked.Exchange(ref _checking, 1) == 1)
                return;
            // The check runs on the thread pool, so a hanging registry lookup never blocks an SMTP
            // or delivery thread. The calling thread gets false this time, and the counters only
            // come on at a later call.
            Task.Run(() =>
            {
                try
                {
                    var ok = PerformanceCounterCategory.Exists(CategoryName);
                    // The timestamp is written before the state. A reader that sees state 2 then
                    // measures the 5-minute wait from this check and not from an older one.
                    _checkedUtc = DateTime.UtcNow;
                    _state = ok ? 1 : 2;
                }
                catch (Exception) { _state = 2; _checkedUtc = DateTime.UtcNow; }
                finally { Interlocked.Exchange(ref _checking, 0); }
            });
        }

        /// <summary>_Total instance handle (null when counters unavailable).</summary>
        internal static CounterSet Total
        {
            get
            {
                if (!Available) return null;
                var t = _total;
                if (t == null)
                {
                    // Two threads can race here and both create a set. The last one written wins,
                    // and the other is left for the garbage collector.
                    t = CounterSet.TryCreate(TotalInstance);
                    if (t == null) return null;
                    _total = t;
                }
                return t;
            }
        }

        /// <summary>Recomputes the _Total queue lengths (sum over all virtual servers).</summary>
        internal static void UpdateTotals()
        {
            var t = Total;
            if (t == null) return;
            // Queue lengths are summed over every known server and not added up as deltas. This
            // keeps _Total right even after a server is released with Queue and Retry set to 0.
            t.Set(QueueLength, Servers.Values.Sum(s => (long)s.Queue));
            t.Set(RetryQueueLength, Servers.Values.Sum(s => (long)s.Retry));
        }

        /// <summary>Disables the performance counters for 5 minutes (runtime error path).</summary>
        internal static void Disable(Exception ex)
        {
            // Logs only on the change into the disabled state, so repeated write errors within the
            // 5 minutes do not flood the log.
            if (_state != 2)
                ServiceLog.Warn("Performance counters cannot be written and are disabled for 5 minutes", ex);
            _state = 2;
            _checkedUtc = DateTime.UtcNow;
            // Cached sets are dropped so that after the 5 minutes every instance is opened fresh
            // with new PerformanceCounter objects. The old objects are not disposed here.
            _total = null;
            foreach (var s in Servers.Values)
                s.DropCounters();
        }

        /// <summary>One performance counter instance (one virtual server or _Total).</summary>
        internal sealed class CounterSet
        {
            public string Instance { get; }
            private readonly Dictionary<string, PerformanceCounter> _counters =
                new Dictionary<string, PerformanceCounter>(StringComparer.Ordinal);

            private CounterSet(string instance)
            {
                Instance = instance;
            }

            public static CounterSet TryCreate(string instance)
            {
                try
                {
                    var set = new CounterSet(instance);
                    foreach (var d in Definitions)
                        set._counters[d.Name] = new PerformanceCounter(CategoryName, d.Name, instance, false)
                        {
                            InstanceLifetime = PerformanceCounterInstanceLifetime.Global
                        };
                    return set;
                }
                catch (Exception ex)
                {
                    RelayCounters.Disable(ex);
                    return null;
                }
            }

            public void Add(string name, long value)
            {
                // A name missing from Definitions raises KeyNotFoundException, which also disables
                // all counters for 5 minutes.
                try { _counters[name].IncrementBy(value); }
                catch (Exception ex) { RelayCounters.Disable(ex); }
            }

            public void Set(string name, long value)
            {
                try { _counters[name].RawValue = value; }
                catch (Exception ex) { RelayCounters.Disable(ex); }
            }

            /// <summary>Removes the counter instance (virtual server disabled/deleted).</summary>
            public void Remove()
            {
                // RemoveInstance removes the instance for the whole category, so calling it on any
                // one counter is enough. An empty set is skipped.
                try { _counters.Values.FirstOrDefault()?.RemoveInstance(); }
                catch (Exception) { }
                foreach (var c in _counters.Values)
                {
                    try { c.Dispose(); }
                    catch (Exception) { }
                }
            }
        }
    }

    /// <summary>
    /// Counter handle for one virtual server instance. Every method is a cheap best-effort
    /// call; when counters are unavailable or errors occur everything silently no-ops.
    /// Also maintains the server's queue lengths (for the _Total queue length counters).
    /// </summary>
    public sealed class ServerCounters
    {
        private readonly object _sync = new object();
        private RelayCounters.CounterSet _set;
        private int _connections;
        internal int Queue;   // last queue length reported by the queue monitor
        internal int Retry;

        public int ServerId { get; }
        public string InstanceName { get { return "MailRelay" + ServerId.ToString(); } }

        internal ServerCounters(int id)
        {
            ServerId = id;
        }

        private RelayCounters.CounterSet Set
        {
            get
            {
                // Checked before the cache so that disabling the counters turns the handle into a
                // no-op even while an old set is still held.
                if (!RelayCounters.Available) return null;
                // Lock-free fast path. The lock only covers the first creation per server, so two
                // threads cannot open duplicate counter handles.
                var s = _set;
                if (s != null) return s;
                lock (_sync)
                {
                    // Creation can fail and leave _set null. In that case each later call tries
                    // again only once Available is true again after the 5-minute wait.
                    if (_set == null)
                        _set = RelayCounters.CounterSet.TryCreate(InstanceName);
                    return _set;
                }
            }
        }

        internal void DropCounters()
        {
            // No lock: Disable runs this for every server, also from inside another server's
            // creation lock, and two such creations failing at once would wait for each other.
            _set = null;
        }

        private void Add(string name, long value)
        {
            var s = Set;
            if (s == null) return;
            s.Add(name, value);
            // Every increment is mirrored into _Total. If _Total cannot be created, the per-server
            // counter is still updated.
            RelayCounters.Total?.Add(name, value);
        }

        public void ConnectionOpened()
        {
            // Kept separately from the counter so SetQueue can write an absolute value and Release
            // can take this server's share out of _Total. Writes to the counter may be lost while
            // it is disabled.
            Interlocked.Increment(ref _connections);
            Add(RelayCounters.ConnectionsCurrent, 1);
            Add(RelayCounters.ConnectionsTotal, 1);
        }

        public void ConnectionClosed()
        {
            Interlocked.Decrement(ref _connections);
            Add(RelayCounters.ConnectionsCurrent, -1);
        }

        public void MessageReceived(long bytes)
        {
            Add(RelayCounters.MessagesReceivedTotal, 1);
            Add(RelayCounters.MessagesReceivedPerSec, 1);
            // Zero or negative sizes only count the message. For example, MessageReceived(0) adds
            // 1 to the message counters and nothing to the byte counters.
            if (bytes > 0)
            {
                Add(RelayCounters.BytesReceivedTotal, bytes);
                Add(RelayCounters.BytesReceivedPerSec, bytes);
            }
        }

        public void Delivered(int recipients)
        {
            Add(RelayCounters.MessagesDeliveredTotal, recipients);
            Add(RelayCounters.MessagesDeliveredPerSec, recipients);
        }

        public void Failed(int recipients)
        {
            Add(RelayCounters.MessagesFailedTotal, recipients);
        }

        public void Ndr()
        {
            Add(RelayCounters.NdrsGenerated, 1);
        }

        public void RelayDenied()
        {
            Add(RelayCounters.RelayDeniedTotal, 1);
        }

        public void AuthFailure()
        {
            Add(RelayCounters.AuthFailuresTotal, 1);
        }

        public void ProtectionReject()
        {
            Add(RelayCounters.ProtectionRejectsTotal, 1);
        }

        /// <summary>Queue monitor callback: messages in the queue / in the retry-wait state.</summary>
        public void SetQueue(int queue, int retry)
        {
            // Stored even when counters are unavailable, so the _Total sum is right once counters
            // come back.
            Queue = queue;
            Retry = retry;
            var s = Set;
            if (s == null) return;
            s.Set(RelayCounters.QueueLength, queue);
            s.Set(RelayCounters.RetryQueueLength, retry);
            // Resets ConnectionsCurrent from the tracked count, which repairs drift from
            // increments lost while the counters were disabled. Clamped at 0 so a close without a
            // matching open never shows a negative value.
            s.Set(RelayCounters.ConnectionsCurrent, Math.Max(0, Volatile.Read(ref _connections)));
            RelayCounters.UpdateTotals();
        }

        /// <summary>Virtual server removed — takes the instance out of the counters.</summary>
        public void Release()
        {
            // Cleared first so the UpdateTotals call below no longer adds this server's queues
            // into _Total.
            Queue = Retry = 0;
            RelayCounters.CounterSet s;
            lock (_sync)
            {
                // The set is taken out under the lock, so a concurrent Set getter cannot hand out
                // a set that is being removed.
                s = _set;
                _set = null;
            }
            if (s == null) return;
            var total = RelayCounters.Total;
            // _Total was only ever increased through Add, so this server's open connections are
            // subtracted explicitly. For example, 3 open connections remove 3 from _Total's
            // ConnectionsCurrent.
            if (total != null && _connections != 0)
                total.Add(RelayCounters.ConnectionsCurrent, -_connections);
            _connections = 0;
            s.Remove();
            RelayCounters.UpdateTotals();
        }
    }
}
