/*
 * Queues inbound and injected messages and delivers them by local file drop, smart host or MX
 * lookup, with retries, expiry and status reports. Start loads the stored queue and runs a
 * scheduler loop. The loop wakes on a signal or once a second, claims due messages oldest first
 * and runs each in its own task, bounded by a message-slot semaphore. Each pass resolves recipient
 * routes, delivers one group per route, then applies the retry schedule or expiry, sends failure
 * or delay reports, and saves or removes the envelope. The InProgress flag is guarded by one lock,
 * and connection counts are shared by all running deliveries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Dkim;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Tracking;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Delivery
{
    /// <summary>
    /// Retry scheduler and delivery agent. Every message is resolved per recipient and sent per
    /// route (local, smart host, or MX lookup). Not concurrent: a message's recipient list and
    /// attempt-counter are part of it, so the delivery of one message is never run in parallel.
    /// Different messages run in up to DeliveryConcurrency parallel threads. Connection limits
    /// (global and per recipient domain) are shared between all running deliveries.
    /// </summary>
    public sealed class DeliveryEngine
    {
        /// <summary>
        /// Queue store rooted at the expanded queue folder; the scheduler and the admin operations
        /// work from its snapshots.
        /// </summary>
        public QueueStore Store { get; }
        /// <summary>Live configuration of the owning server (read at every delivery, so hot-reload works).</summary>
        private VirtualServerConfig Cfg => _host.Config;

        private readonly VirtualServerHost _host;
        /// <summary>
        /// Open-connection counts per delivery domain, compared case-insensitively; only kept while
        /// a positive per-domain limit is configured, raised in AcquireAsync and lowered in
        /// Release.
        /// </summary>
        private readonly ConcurrentDictionary<string, int> _perDomain = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Global cap on outbound connections; its size is fixed from the limit configured at
        /// construction and is not re-read afterwards.
        /// </summary>
        private readonly SemaphoreSlim _connections;
        /// <summary>
        /// Caps how many messages are processed at once; LoopAsync takes a slot without blocking,
        /// and the task continuation or a skipped claim gives it back.
        /// </summary>
        private readonly SemaphoreSlim _processSlots;
        /// <summary>
        /// Wakes the scheduler early; set by Accept, RetryNow, Stop and each finished processing
        /// task, and being auto-reset, several sets coalesce into one wake.
        /// </summary>
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        /// <summary>
        /// Processing tasks in flight, guarded by locking the list itself, so Stop can wait on
        /// them.
        /// </summary>
        private readonly List<Task> _running = new List<Task>();
        /// <summary>
        /// Guards InProgress changes and Delete's check-then-remove, so a message can't be claimed
        /// for delivery and deleted at the same time.
        /// </summary>
        private readonly object _stateLock = new object();
        private CancellationTokenSource _cts;
        private Task _loop;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first badmail cleanup runs at once; later ones are
        /// at least six hours apart.
        /// </summary>
        private DateTime _lastBadmailCleanup;

        public DeliveryEngine(VirtualServerHost host)
        {
            _host = host;
            // The queue folder is resolved once here; later folder changes in the configuration
            // don't move the store.
            Store = new QueueStore(ConfigStore.Expand(host.Config.Folders.Queue));
            var limit = host.Config.Delivery.OutboundConnectionLimit;
            // A limit of zero or below gives the global semaphore 10000 slots, so in practice it
            // never blocks.
            _connections = new SemaphoreSlim(limit > 0 ? limit : 10000);
            // Message parallelism is derived from the same limit, e.g. a limit of 3 allows 6
            // messages at once.
            _processSlots = new SemaphoreSlim(MaxConcurrentMessages(limit));
        }

        /// <summary>
        /// Number of messages delivered at the same time. The delivery of one message is never
        /// run concurrently (its recipient list and its attempt counter are part of the message),
        /// so parallelism comes from running different messages in parallel: two connections are
        /// allowed per configured connection slot.
        /// </summary>
        internal static int MaxConcurrentMessages(int connectionLimit)
        {
            // No positive limit: 256 messages at once.
            if (connectionLimit <= 0) return 256;
            // The cap keeps the doubled value within int range; the floor of 4 means a limit of 1
            // still gives 4 slots (1*2=2, raised to 4), while 10 gives 20.
            return (int)Math.Max(4, Math.Min(1073741823L, connectionLimit) * 2);
        }

        public void Start()
        {
            // Messages left from an earlier run are loaded before the loop starts, so they are
            // scheduled on its first pass.
            int loaded = Store.LoadExisting();
            if (loaded > 0) ServiceLog.Info("Virtual server " + Cfg.Id + ": " + loaded + " message(s) loaded from the queue.");
            // This token is shared by the loop and by every processing task it starts.
            _cts = new CancellationTokenSource();
            _loop = Task.Run(() => LoopAsync(_cts.Token));
        }

        public void Stop(TimeSpan wait)
        {
            // Stop before Start does nothing.
            if (_cts == null) return;
            _cts.Cancel();
            // Wakes the loop at once instead of letting it sleep out its poll interval.
            _signal.Set();
            Task[] pending;
            // Copied under the lock because task continuations remove entries concurrently.
            lock (_running) pending = _running.ToArray();
            // Waits at most `wait` for the loop and the copied tasks together; a timeout just
            // returns, and an exception from a waited task is swallowed.
            try { Task.WaitAll(pending.Concat(new[] { _loop }).Where(t => t != null).ToArray(), wait); }
            catch (Exception) { /* timeout */ }
        }

        /// <summary>Persist a committed inbound message and wake the scheduler.</summary>
        public void Accept(QueuedMessage msg, string tempBodyPath)
        {
            // Persists the envelope together with the temporary body file; the signal then lets
            // the scheduler pick the message up without waiting for the poll.
            Store.Commit(msg, tempBodyPath);
            _signal.Set();
        }

        /// <summary>Create a queue entry from an injected message (autoresponder, NDR, DSN).</summary>
        public QueuedMessage Inject(string sender, IEnumerable<string> recipients, string content, bool isReport, string source)
        {
            // Reports and notices get a fresh queue id and go through the same commit path as
            // received mail.
            string id = QueuedMessage.NewId();
            string tmp = Store.NewTempPath(id);
            var bytes = Encoding.UTF8.GetBytes(content);   // system-generated, already RFC 2822-normalized
            // Flush(true) writes through to disk before the entry is committed.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { fs.Write(bytes, 0, bytes.Length); fs.Flush(true); }
            // Only the header block is parsed: the text up to the blank line plus its first CRLF;
            // with no blank line IndexOf gives -1, so just the first two characters are parsed.
            var hdr = MimeHeaders.Parse(content.Substring(0, Math.Max(0, content.IndexOf("\r\n\r\n", StringComparison.Ordinal)) + 2));
            var msg = new QueuedMessage
            {
                Id = id, ServerId = Cfg.Id, Sender = sender ?? "", ReceivedUtc = DateTime.UtcNow, Source = source,
                Recipients = recipients.Select(r => new QueuedRecipient { Address = r }).ToList(),
                Size = bytes.Length, Subject = hdr.DecodedSubject(200), MessageId = hdr["Message-ID"],
                IsReport = isReport, EightBit = true                       // internal reports need no re-encoding
            };
            // Committing also wakes the scheduler, so the notice is sent on the next pass.
            Accept(msg, tmp);
            return msg;
        }

        /// <summary>Force a delivery attempt as soon as possible.</summary>
        public void RetryNow(string id)
        {
            RetryNow(id, "Retry requested by administrator");
        }

        /// <summary>Force a delivery attempt as soon as possible and record who requested it.</summary>
        public void RetryNow(string id, string reason)
        {
            // "*" matches every queued message; otherwise the id is compared case-insensitively.
            foreach (QueuedMessage m in Store.Snapshot())
            {
                if (id == "*" || string.Equals(m.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    // Release messages held for ETRN too, so an explicit retry overrides the hold.
                    m.ReleaseHold = true;
                    // A null NextAttemptUtc counts as due in the scheduler filter, so the message
                    // is taken on the next wake.
                    m.NextAttemptUtc = null;
                    // A wildcard retry writes no tracking event per message.
                    if (id != "*") Track("Retry", m, null, null, reason);
                }
            }
            _signal.Set();
        }

        /// <summary>
        /// ETRN: release every message held for the given domain and try to deliver it now.
        /// </summary>
        public int ReleaseForEtrn(string domain)
        {
            // "@example.org" and "#example.org" both reduce to "example.org"; an empty pattern or
            // one longer than 255 characters releases nothing.
            string pattern = (domain ?? "").Trim().TrimStart('@', '#').ToLowerInvariant();
            if (pattern.Length == 0 || pattern.Length > 255) return 0;
            int released = 0;
            foreach (QueuedMessage m in Store.Snapshot())
            {
                // A message qualifies if any still-pending recipient's domain matches the pattern.
                bool matches = m.Pending.Any(r => Address.DomainMatches(pattern, Address.Domain(r.Address).ToLowerInvariant()));
                if (!matches) continue;
                // RetryNow also sets ReleaseHold, so the held groups are attempted on the next
                // pass; the count returned is of messages, not recipients.
                RetryNow(m.Id, "ETRN " + pattern);
                released++;
            }
            return released;
        }

        /// <summary>
        /// Remove a message from the queue. Neither the detach nor the file removal may race with
        /// a delivery attempt, so mid-delivery messages refuse deletion instead of freezing the UI.
        /// </summary>
        public bool Delete(string id, bool sendNdr)
        {
            QueuedMessage m;
            List<string> removed;
            // Lookup, the in-progress check and removal happen under one lock, so the scheduler
            // cannot claim the message halfway through.
            lock (_stateLock)
            {
                m = Store.Get(id);
                if (m == null) return false;
                // A message being delivered is refused rather than waited for.
                if (m.InProgress) throw new InvalidOperationException("The message is being delivered right now. Try again in a moment.");
                // The addresses are captured before any state changes below, for the tracking
                // event.
                removed = m.Pending.Select(r => r.Address).ToList();
                if (sendNdr)
                {
                    // Copied so the set of recipients stays fixed while their states are changed
                    // to Failed.
                    var failed = m.Pending.ToList();
                    // 554 is a permanent code, so the report treats these recipients as failed.
                    foreach (var r in failed) { r.State = RecipientState.Failed; r.LastError = "554 5.3.0 Deleted by the administrator"; }
                    SendFailureReport(m, failed);
                }
                // Removed while still holding the lock, after any failure report has been
                // injected.
                Store.Remove(m);
            }
            // Tracking is written after the lock is released.
            Track("Delete", m, removed, null, "Deleted by administrator" + (sendNdr ? " (NDR sent)" : ""));
            return true;
        }

        // ---------------------------------------------------------------- scheduler loop

        private async Task LoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    var now = DateTime.UtcNow;
                    // While the server is paused nothing is dispatched, but the loop keeps waking
                    // and polling.
                    if (!_host.Paused)
                        foreach (var m in Store.Snapshot().Where(x => !x.InProgress && (x.NextAttemptUtc == null || x.NextAttemptUtc <= now)).OrderBy(x => x.ReceivedUtc))
                        {
                            // Wait(0) never blocks; once every slot is taken the remaining due
                            // messages wait for a later wake, and sorting by receive time gives
                            // the oldest messages the free slots first.
                            if (ct.IsCancellationRequested || !_processSlots.Wait(0)) break;
                            lock (_stateLock)
                            {
                                // The snapshot may be stale: a message already claimed or deleted
                                // since it was taken gives its slot back and is skipped.
                                if (m.InProgress || Store.Get(m.Id) != m) { _processSlots.Release(); continue; }   // deleted meanwhile
                                m.InProgress = true;
                            }
                            // Each message runs on the thread pool; the same message never runs
                            // twice at once because InProgress was set under the lock.
                            Task t = Task.Run(() => ProcessAsync(m, ct));
                            lock (_running) _running.Add(t);
                            // The continuation is attached after the Add, so the Remove always
                            // follows it; it frees the slot and signals so the next due message
                            // starts without waiting for the poll.
                            t.ContinueWith(_ => { lock (_running) _running.Remove(t); _processSlots.Release(); _signal.Set(); }, TaskScheduler.Default);
                        }
                }
                catch (Exception ex) { ServiceLog.Error("Delivery scheduler", ex); }
                // Event-driven with a fallback poll (covers retries falling due while we sleep).
                await Task.Run(() => WaitHandle.WaitAny(new WaitHandle[] { _signal, ct.WaitHandle }, 1000)).ConfigureAwait(false);
            }
        }

        private async Task ProcessAsync(QueuedMessage msg, CancellationToken ct)
        {
            try
            {
                // The entry is dropped without any report when its body file is missing.
                if (!File.Exists(msg.MessagePath))
                {
                    ServiceLog.Warn("Queue: message file missing, entry removed: " + msg.Id);
                    Store.Remove(msg); return;
                }
                var newlyFailed = new List<QueuedRecipient>();
                // Route resolution can rewrite recipient addresses (LDAP target addresses) before
                // the recipients are grouped.
                var routes = ResolveRoutes(msg);
                // An explicit retry or ETRN releases a message held for ETRN.
                bool release = msg.ReleaseHold; msg.ReleaseHold = false;
                bool anyRemote = false;
                bool attempted = false;
                var held = new List<QueuedRecipient>();
                // Recipients sharing a route key are delivered together in one group, with one
                // sequence of connections; ToList fixes the grouping before states change.
                foreach (var g in msg.Pending.Select(r => (r, route: routes[r])).GroupBy(x => x.route.Key).ToList())
                {
                    if (ct.IsCancellationRequested) break;
                    var recipients = g.Select(x => x.r).ToList();
                    var route = g.First().route;
                    // One remote group in the pass makes FinishPass use the remote expiry and
                    // delay settings.
                    if (!route.IsLocal) anyRemote = true;
                    foreach (var r in recipients) r.LastRoute = route.ToString();

                    // The LDAP target address chain did not end within the allowed depth:
                    // treat it as a routing loop.
                    if (route.ForwardTo != null)
                    {
                        // A ForwardTo still set after resolution fails every recipient in the
                        // group permanently.
                        foreach (var r in recipients) { r.State = RecipientState.Failed; r.LastError = "554 5.4.6 Routing loop detected (LDAP target addresses)"; newlyFailed.Add(r); }
                        Track("Fail", msg, recipients.Select(r => r.Address).ToList(), null, recipients[0].LastError);
                        continue;
                    }
                    // Recipients held for remote triggered delivery stay queued until they are released.
                    if (route.HoldForEtrn && !release) { held.AddRange(recipients); if (msg.Attempts == 0 && recipients.Any(r => r.Attempts == 0)) Track("Defer", msg, recipients.Select(r => r.Address).ToList(), null, "Held for remote triggered delivery (ETRN)"); continue; }

                    // Only groups actually tried make the pass count as an attempt; passes with
                    // only held or forwarding-failed groups leave msg.Attempts unchanged.
                    attempted = true;
                    try
                    {
                        // Per-recipient state, errors and newlyFailed are updated inside the group
                        // delivery.
                        await DeliverGroupAsync(msg, route, recipients, newlyFailed, ct).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        // Containment: no exception from a delivery may become an unobserved task exception.
                        ServiceLog.Error("Delivery of " + msg.Id + " via " + route + " failed unexpectedly", ex);
                        // 451 is a temporary code: these recipients stay pending and are retried
                        // on the schedule.
                        string reason = "451 4.3.0 Internal delivery error: " + ex.Message;
                        foreach (var r in recipients.Where(x => x.State == RecipientState.Pending)) r.LastError = reason;
                        msg.LastError = reason;
                        Track("Defer", msg, recipients.Where(x => x.State == RecipientState.Pending).Select(r => r.Address).ToList(), null, reason);
                        _host.SetError("Delivery error: " + ex.Message);
                    }
                }
                // Attempts grows by one per pass, however many groups were tried, and selects the
                // next retry interval.
                if (attempted) msg.Attempts++;
                // Retry scheduling, expiry, reports and persistence all happen in FinishPass.
                FinishPass(msg, anyRemote, held, routes, newlyFailed);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // On shutdown the envelope is persisted exactly as it was, so pending recipients are retried after restart.
                try { if (msg.IsComplete) Store.Remove(msg); else Store.SaveEnvelope(msg); } catch (Exception) { }
            }
            catch (Exception ex)
            {
                // Last resort: persist a wait state so a single unexpected problem can never hot-loop or strand the message.
                ServiceLog.Error("Delivery of " + msg.Id + " failed unexpectedly", ex);
                // Falls back to a plain exception message when the failure came from outside a
                // group delivery.
                msg.LastError = ex.Message;
                _host.SetError("Delivery error: " + ex.Message);
                try
                {
                    msg.Attempts++;
                    // With anyRemote true the remote expiry applies; with a null route map the
                    // message is never treated as fully held, so the normal retry schedule runs.
                    FinishPass(msg, true, new List<QueuedRecipient>(), null, new List<QueuedRecipient>());
                }
                catch (Exception ex2)
                {
                    ServiceLog.Error("Delivery of " + msg.Id + ": retry scheduling failed", ex2);
                    // If FinishPass itself throws, the message still gets a retry time at least
                    // one minute ahead, so it doesn't go straight back to the scheduler.
                    msg.NextAttemptUtc = DateTime.UtcNow.AddMinutes(Math.Max(1, Cfg.Delivery.FirstRetryMinutes));
                    try { Store.SaveEnvelope(msg); } catch (Exception) { }
                }
            }
            finally
            {
                // Cleared under the lock in every case, so the scheduler and Delete see the flag
                // change at one point.
                lock (_stateLock) msg.InProgress = false;
            }
        }

        /// <summary>Move delivered recipients out, send notifications, apply retry schedule or expiry.</summary>
        private void FinishPass(QueuedMessage msg, bool anyRemote, List<QueuedRecipient> held, Dictionary<QueuedRecipient, Route> routes, List<QueuedRecipient> newlyFailed)
        {
            // Copied once so expiry and notifications below all work on the same recipients.
            var pending = msg.Pending.ToList();
            if (pending.Count > 0)
            {
                // Age counts from reception, not from the first attempt.
                var age = DateTime.UtcNow - msg.ReceivedUtc;
                bool local = !anyRemote;
                // Expiry is at least one minute; a pass with no remote group counts as local.
                var expiry = TimeSpan.FromMinutes(Math.Max(1, local ? Cfg.Delivery.LocalExpirationMinutes : Cfg.Delivery.RemoteExpirationMinutes));
                // A delay setting of zero or below turns delay notices off (see the TotalMinutes
                // check below).
                var delayAfter = TimeSpan.FromMinutes(local ? Cfg.Delivery.LocalDelayNotificationMinutes : Cfg.Delivery.RemoteDelayNotificationMinutes);
                // A full ETRN hold: every pending recipient is held or routes with HoldForEtrn.
                // Only then is the retry schedule skipped. Mixed batches fall through.
                bool allHeld = routes != null && pending.All(r => held.Contains(r) || (routes.TryGetValue(r, out var rt) && rt.HoldForEtrn));

                // E.g. a remote expiry of 2880 minutes fails every pending recipient once the
                // message is two days old; the full-hold case is only reached before that, and its
                // next look is set to the expiry time.
                if (age >= expiry)
                {
                    // FormatDuration gives e.g. "48 hours" here; a recipient with no earlier error
                    // shows "held for ETRN" if it was held this pass, otherwise "-".
                    foreach (var r in pending) { r.State = RecipientState.Failed; r.LastError = "550 5.4.7 Message expired after " + FormatDuration(expiry) + ". Last error: " + (r.LastError ?? (held.Contains(r) ? "held for ETRN" : "-")); newlyFailed.Add(r); }
                    Track("Fail", msg, pending.Select(r => r.Address).ToList(), null, "Expired");
                }
                else if (allHeld)
                {
                    // Held messages are not retried; look at them again when they expire.
                    msg.NextAttemptUtc = msg.ReceivedUtc + expiry;
                }
                else
                {
                    // Attempts is clamped to at least 1, and a configured interval of 0 still
                    // waits one minute; the second attempt uses SecondRetryMinutes.
                    int minutes = Math.Max(1, RetryMinutes(Math.Max(1, msg.Attempts)));
                    msg.NextAttemptUtc = DateTime.UtcNow.AddMinutes(minutes);
                    // At most one delay notice per message, only after the delay threshold and
                    // never for reports or messages with a null sender.
                    if (!msg.DelayNotified && delayAfter.TotalMinutes > 0 && age >= delayAfter && !msg.IsReport && !string.IsNullOrEmpty(msg.Sender))
                    {
                        // Messages held for remote triggered delivery (ETRN/ATRN) are not
                        // "delayed" – nobody asked for them to leave yet. Notify only about
                        // the genuinely delayed recipients.
                        msg.DelayNotified = true;
                        var heldSet = new HashSet<QueuedRecipient>(held);
                        // Only recipients whose NOTIFY accepts DELAY and who were not held in this
                        // pass are listed.
                        var delayed = pending.Where(r => r.WantsNotify("DELAY") && !heldSet.Contains(r)).ToList();
                        // The report names the time retries stop: reception time plus expiry.
                        if (delayed.Count > 0) SendReport(msg, delayed, true, false, msg.ReceivedUtc + expiry);
                    }
                }
            }

            // Failed-message counters and reports cover recipients failed by delivery, routing
            // loops and expiry alike.
            if (newlyFailed.Count > 0)
            {
                _host.CountFailed(newlyFailed.Count);
                SendFailureReport(msg, newlyFailed);
            }
            // A message with nothing left pending is removed; otherwise the updated envelope, with
            // its retry time, is saved.
            if (msg.IsComplete) Store.Remove(msg);
            else Store.SaveEnvelope(msg);
        }

        internal static string FormatDuration(TimeSpan span)
        {
            // Rounded to whole minutes; only exact multiples of 60 are shown in hours: 60 gives "1
            // hour", 120 "2 hours", 90 "90 minutes", 1 "1 minute".
            long minutes = (long)Math.Round(span.TotalMinutes);
            if (minutes >= 60 && minutes % 60 == 0)
            {
                long hours = minutes / 60;
                return hours + (hours == 1 ? " hour" : " hours");
            }
            return minutes + (minutes == 1 ? " minute" : " minutes");
        }

        /// <summary>Resolve each recipient's route, following LDAP routing target addresses.</summary>
        private Dictionary<QueuedRecipient, Route> ResolveRoutes(QueuedMessage msg)
        {
            // Per-call cache, so each distinct address is sent to the router once per pass,
            // matched case-insensitively.
            var byAddress = new Dictionary<string, Route>(StringComparer.OrdinalIgnoreCase);
            Route Get(string address)
            {
                Route route;
                if (!byAddress.TryGetValue(address, out route)) byAddress[address] = route = _host.Router.Resolve(address);
                return route;
            }
            var result = new Dictionary<QueuedRecipient, Route>();
            var ldap = Cfg.Ldap;
            // Target addresses are only followed with LDAP enabled and set to use them.
            bool useTarget = ldap != null && ldap.Enabled && ldap.UseTargetAddress;
            // Copied because the loop rewrites r.Address.
            foreach (var r in msg.Pending.ToList())
            {
                var route = Get(r.Address);
                int depth = 0;
                // depth++ < 3 allows at most three hops (depth 0, 1 and 2); a route still carrying
                // ForwardTo after that reaches ProcessAsync, which fails it as a loop.
                while (useTarget && route.ForwardTo != null && depth++ < 3)
                {
                    // RFC 3461: keep the recipient's original address in the Original-Recipient DSN field
                    // when it is rewritten in transit.
                    if (string.IsNullOrEmpty(r.OriginalRecipient)) r.OriginalRecipient = "rfc822;" + r.Address;
                    ServiceLog.Info("LDAP routing: " + msg.Id + " recipient " + r.Address + " forwarded to " + route.ForwardTo);
                    // The recipient's address is rewritten in the envelope, so later passes
                    // resolve from the forwarded address.
                    r.Address = route.ForwardTo;
                    route = Get(r.Address);
                }
                // Keyed by recipient object, since two recipients can end at the same address.
                result[r] = route;
            }
            return result;
        }

        /// <summary>
        /// Attempts 1, 2 and 3 get their own intervals; attempt 4 and every later one use the
        /// subsequent interval.
        /// </summary>
        private int RetryMinutes(int attempts)
        {
            var d = Cfg.Delivery;
            switch (attempts)
            {
                case 1: return d.FirstRetryMinutes;
                case 2: return d.SecondRetryMinutes;
                case 3: return d.ThirdRetryMinutes;
                default: return d.SubsequentRetryMinutes;
            }
        }

        /// <summary>
        /// DKIM signing header for this message, or null. Computed once per message and cached on
        /// the envelope (including "" for "no"), so an edited private key never half-applies to a
        /// message that is mid-queue. Never signs DSN/NDR and never fails the delivery.
        /// </summary>
        private string DkimHeader(QueuedMessage msg)
        {
            // Reports, a disabled DKIM setting or a missing feature license give no signature, and
            // nothing is cached on the envelope.
            if (msg.IsReport || !Cfg.Dkim.Enabled || !Licensing.LicenseState.Has(Licensing.ProFeature.Dkim)) return null;
            // An empty cached value means an earlier pass decided not to sign.
            if (msg.DkimSignature != null) return msg.DkimSignature.Length == 0 ? null : msg.DkimSignature;
            try
            {
                string reason;
                // Signs over the body file on disk; reason explains a null result.
                string header = DkimSigner.SignFile(msg.MessagePath, Cfg.Dkim, out reason);
                msg.DkimSignature = header ?? "";      // "" = decided 'no', do not ask again
                if (header == null) ServiceLog.Debug("DKIM: " + msg.Id + " not signed (" + reason + ")");
                return header;
            }
            catch (Exception ex)
            {
                // Nothing is cached on an exception, so signing is tried again on the next pass.
                ServiceLog.Warn("DKIM: signing of " + msg.Id + " failed, sent unsigned: " + ex.Message);
                return null;
            }
        }

        /// <summary>Copy of the outbound security settings that requires a validated (or pinned) TLS connection.</summary>
        private static OutboundSecurityConfig StrictTls(OutboundSecurityConfig s) => new OutboundSecurityConfig
        {
            Auth = s.Auth, UserName = s.UserName, ProtectedPassword = s.ProtectedPassword, OAuth2 = s.OAuth2,
            ClientCertificate = s.ClientCertificate, PinnedThumbprints = s.PinnedThumbprints, ImplicitTls = false,
            CredentialCertificateCheck = s.CredentialCertificateCheck,
            Tls = s.Tls == TlsPolicy.RequiredPinned ? TlsPolicy.RequiredPinned : TlsPolicy.RequiredVerifyName
        };

        private async Task DeliverGroupAsync(QueuedMessage msg, Route route, List<QueuedRecipient> recipients, List<QueuedRecipient> newlyFailed, CancellationToken ct)
        {
            // Recipient attempt counts rise for every group delivery, even if DNS later finds no
            // host.
            foreach (var r in recipients) r.Attempts++;

            // ---------------------------------------------------------------- local: file drop
            if (route.IsLocal)
            {
                try
                {
                    // Delivered counts only after the drop write returned its file path.
                    string path = DropWriter.Write(route.Target, msg, recipients);
                    foreach (var r in recipients) { r.State = RecipientState.Delivered; r.Response = "Written to " + path; }
                    _host.CountDelivered(recipients.Count);
                    Track("Drop", msg, recipients.Select(r => r.Address).ToList(), null, path);
                }
                catch (Exception ex)
                {
                    // A failed write leaves the recipients pending with the error, to be retried
                    // on the schedule.
                    foreach (var r in recipients) r.LastError = "Cannot write to " + route.Target + ": " + ex.Message;
                    msg.LastError = recipients[0].LastError;
                    Track("Defer", msg, recipients.Select(r => r.Address).ToList(), null, msg.LastError);
                }
                return;
            }

            // ---------------------------------------------------------------- SMTP targets (MX hosts / smart hosts)
            var hosts = new List<HostTarget>();
            // Security settings on the route override the server-wide outbound settings.
            var security = route.Security ?? Cfg.Delivery.OutboundSecurity;
            // Implicit TLS on the standard port 25 switches smart hosts to 465; any other
            // configured port is kept as is.
            int defaultPort = security.ImplicitTls && Cfg.Delivery.OutboundPort == 25 ? 465 : Cfg.Delivery.OutboundPort;
            // Without the failover license the selector gets false, so host health is neither used
            // nor updated.
            bool failover = Licensing.LicenseState.Has(Licensing.ProFeature.SmartHostFailover);
            void AddSmartHosts(string primary)
            {
                // Hosts are tried in the order the selector returns for this primary and the
                // route's smart-host list.
                foreach (var spec in SmartHostSelector.Order(primary, route.SmartHosts, failover))
                {
                    // A spec without a port takes the default port worked out above.
                    string host; int port; Router.ParseHost(spec, defaultPort, out host, out port);
                    if (!string.IsNullOrWhiteSpace(host)) hosts.Add(new HostTarget { Host = host, Port = port, Security = security, SmartHostSpec = spec });
                }
            }
            string dnsError = null;
            bool permanentDns = false;
            // Smart-host routes skip DNS altogether.
            if (route.Kind == RouteKind.SmartHost) AddSmartHosts(route.Target);
            else
            {
                // The MX query runs on a pool thread so the delivery task isn't blocked.
                var dns = await Task.Run(() => DnsResolver.QueryMx(route.Target)).ConfigureAwait(false);
                var mx = new List<string>();
                // Null MX records are dropped before choosing hosts.
                var realMx = dns.Records.Where(m => !DnsResolver.IsNullMx(m.Host)).ToList();
                // Records that are all null MX make the domain refuse mail: a permanent 556.
                if (dns.Records.Count > 0 && realMx.Count == 0)
                {
                    dnsError = "556 5.1.10 The domain " + route.Target + " does not accept mail (null MX)"; permanentDns = true;
                }
                else if (realMx.Count > 0) mx.AddRange(realMx.Take(5).Select(m => m.Host));
                else if (dns.NameError)
                {
                    // A nonexistent domain is permanent only when no fallback smart host could
                    // still take the mail.
                    dnsError = "550 5.1.2 The domain " + route.Target + " does not exist"; permanentDns = route.FallbackSmartHost == null;
                }
                else if (dns.TransientError != null) dnsError = dns.TransientError;
                else mx.Add(route.Target);                                   // RFC 5321 implicit MX

                // MTA-STS (RFC 8461): in enforce mode only MX hosts matching the recipient domain's
                // policy are used, and only with validated TLS.
                var stsMode = Cfg.Delivery.MtaSts;
                // The policy is only fetched when there are MX hosts, the mode isn't Off and the
                // feature is licensed; a failed fetch is logged and delivery continues without a
                // policy.
                MtaSts.MtaStsPolicy policy = null;
                if (mx.Count > 0 && stsMode != MtaStsMode.Off && Licensing.LicenseState.Has(Licensing.ProFeature.MtaSts))
                {
                    try { policy = await Task.Run(() => MtaSts.MtaStsService.GetPolicy(route.Target)).ConfigureAwait(false); }
                    catch (Exception ex) { ServiceLog.Warn("MTA-STS " + route.Target + ": " + ex.Message); }
                }
                // A missing policy or one in mode None uses the MX hosts unchanged.
                if (policy != null && policy.Mode != MtaSts.MtaStsPolicyMode.None)
                {
                    // Enforcement needs both local Enforce and an enforcing policy; any other
                    // combination is report-only.
                    bool enforce = stsMode == MtaStsMode.Enforce && policy.Mode == MtaSts.MtaStsPolicyMode.Enforce;
                    // Under enforcement every MX connection needs validated or pinned TLS.
                    var sec = enforce ? StrictTls(security) : security;
                    foreach (var host in mx)
                    {
                        if (!policy.MatchesMx(host))
                        {
                            ServiceLog.Warn("MTA-STS " + route.Target + (enforce ? ": MX host " + host + " is not allowed by the policy, skipped." : " (report only): MX host " + host + " does not match the policy."));
                            if (enforce) continue;                // report-only still delivers to the host
                        }
                        // MX hosts use the configured outbound port as is, without the 465 switch
                        // applied to smart hosts.
                        hosts.Add(new HostTarget { Host = host, Port = Cfg.Delivery.OutboundPort, Security = sec, MtaStsReport = !enforce });
                    }
                    // Temporary 451, so the message is retried; it only stops delivery when no
                    // fallback smart host is added below.
                    if (enforce && hosts.Count == 0) dnsError = "451 4.7.5 MTA-STS: no MX host of " + route.Target + " matches its policy";
                }
                else hosts.AddRange(mx.Select(h => new HostTarget { Host = h, Port = Cfg.Delivery.OutboundPort, Security = security }));
                // Fallback smart hosts go after the MX hosts, so they are tried last.
                if (route.FallbackSmartHost != null) AddSmartHosts(route.FallbackSmartHost);
            }
            // With no host at all, recipients fail only in the permanent DNS cases; otherwise they
            // stay pending with the DNS error, or "No route".
            if (hosts.Count == 0)
            {
                foreach (var r in recipients) { r.LastError = dnsError ?? "No route"; if (permanentDns) { r.State = RecipientState.Failed; newlyFailed.Add(r); } }
                msg.LastError = dnsError;
                Track(permanentDns ? "Fail" : "Defer", msg, recipients.Select(r => r.Address).ToList(), null, dnsError);
                return;
            }

            // ---------------------------------------------------------------- SMTP delivery
            string domainKey = string.IsNullOrEmpty(route.Target) ? hosts[0].Host : route.Target;
            // A null sender is sent as the empty reverse path.
            string sender = msg.Sender ?? "";
            // Masquerading keeps the local part and replaces the domain; a sender without "@" is
            // left as is.
            if (!string.IsNullOrWhiteSpace(Cfg.Delivery.MasqueradeDomain) && sender.Contains("@"))
                sender = Address.Local(sender) + "@" + Cfg.Delivery.MasqueradeDomain.Trim();

            // Computed or read from the envelope cache once per group, before any connection.
            string dkim = DkimHeader(msg);

            // Recipients still without a final result; each host only gets those the earlier hosts
            // left open.
            var remaining = recipients;
            int hostIndex = 0;
            foreach (var target in hosts)
            {
                if (ct.IsCancellationRequested || remaining.Count == 0) break;
                // Acquire returns false only on cancellation, with no slot held.
                if (!await AcquireAsync(domainKey, ct).ConfigureAwait(false)) break;
                DeliveryAttempt attempt;
                try
                {
                    // One client per host; the DKIM header is sent in front of the message; the
                    // connection slots are released whatever SendAsync does.
                    attempt = await new OutboundClient(_host.Fqdn, target.Security, route.UseHelo, _host.Protocols, Cfg.Delivery.OutboundTimeoutSeconds, Cfg.Delivery.SourceAddress, _host.ProtocolLog) { HeaderPrefix = dkim }.SendAsync(target.Host, target.Port, msg, sender, remaining, ct).ConfigureAwait(false);
                }
                finally { Release(domainKey); }
                // Smart-host health follows the outcome: a failed connect marks the host down, any
                // recipient result marks it up.
                if (target.SmartHostSpec != null && failover)
                {
                    if (attempt.ConnectFailed) SmartHostSelector.MarkDown(target.SmartHostSpec);
                    else if (attempt.Results.Count > 0) SmartHostSelector.MarkUp(target.SmartHostSpec);
                }
                // Report-only MTA-STS: a delivery without TLS is logged but not stopped.
                if (target.MtaStsReport && attempt.Tls == null && attempt.Results.Count > 0)
                    ServiceLog.Warn("MTA-STS " + route.Target + " (report only): delivery to " + target.Host + " without TLS violates the policy.");
                var next = new List<QueuedRecipient>();
                var delivered = new List<string>();
                var deferred = new List<string>();
                var rejected = new List<string>();
                var codes = new HashSet<string>();
                // Decides whether open recipients are reported as deferred now or handed to the
                // next host.
                bool isLastHost = (hostIndex == hosts.Count - 1);
                foreach (var r in remaining)
                {
                    // Results are matched by recipient object, not by address.
                    var res = attempt.Results.FirstOrDefault(x => x.Recipient == r);
                    if (res == null)                                          // session ended before this recipient got a result
                    {
                        r.LastError = attempt.Error;
                        // A permanent session error fails smart-host recipients on the last host,
                        // or when it happened inside the transaction; elsewhere they move on to
                        // the next host.
                        if (attempt.ErrorIsPermanent && route.Kind == RouteKind.SmartHost && (isLastHost || attempt.ErrorInTransaction))
                        { r.State = RecipientState.Failed; newlyFailed.Add(r); rejected.Add(r.Address); continue; }
                        next.Add(r); deferred.Add(r.Address); continue;
                    }
                    codes.Add(res.Response);
                    switch (res.Outcome)
                    {
                        // Delivered clears any earlier error; a per-recipient temporary result
                        // stays pending and is not handed to the next host.
                        case RecipientOutcome.Delivered: r.State = RecipientState.Delivered; r.Response = res.Response; r.LastError = null; delivered.Add(r.Address); break;
                        case RecipientOutcome.Permanent: r.State = RecipientState.Failed; r.LastError = res.Response; newlyFailed.Add(r); rejected.Add(r.Address); break;
                        default: r.LastError = res.Response; deferred.Add(r.Address); break;
                    }
                }
                // The session error takes priority; otherwise the first deferred recipient's
                // response becomes the message error.
                if (attempt.Error != null) msg.LastError = attempt.Error;
                else if (deferred.Count > 0) msg.LastError = remaining.First(r => deferred.Contains(r.Address)).LastError;
                if (delivered.Count > 0) { _host.CountDelivered(delivered.Count); Track("Deliver", msg, delivered, attempt, string.Join(" | ", codes)); }
                if (rejected.Count > 0) Track("Fail", msg, rejected, attempt, attempt.Error ?? string.Join(" | ", codes));
                // Deferred addresses that move on to the next host are not tracked yet; on the
                // last host every deferred address is tracked.
                var deferredRemaining = deferred.Where(a => isLastHost || !next.Any(n => n.Address == a)).ToList();
                if (deferredRemaining.Count > 0) Track("Defer", msg, deferredRemaining, attempt, attempt.Error ?? string.Join(" | ", codes));
                // Only recipients whose session ended without a result are tried on the next host.
                remaining = next;
                hostIndex++;
            }
        }

        private async Task<bool> AcquireAsync(string domain, CancellationToken ct)
        {
            // The global slot is taken first; on cancellation nothing is held.
            try { await _connections.WaitAsync(ct).ConfigureAwait(false); } catch (OperationCanceledException) { return false; }
            // The per-domain limit is re-read at every acquire.
            int limit = Cfg.Delivery.OutboundConnectionsPerDomain;
            if (limit <= 0) return true;
            while (true)
            {
                // Increment first, then check: with a limit of 2 and two connections open, a third
                // call sees 3, undoes it back to 2 and waits 200 ms before trying again.
                int inUse = _perDomain.AddOrUpdate(domain, 1, (k, v) => v + 1);
                if (inUse <= limit) return true;
                _perDomain.AddOrUpdate(domain, 0, (k, v) => v - 1);
                // The global slot stays held while waiting, and is released if the wait is
                // cancelled.
                try { await Task.Delay(200, ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { _connections.Release(); return false; }
            }
        }

        private void Release(string domain)
        {
            // Re-reads the limit; Math.Max keeps the count from going below zero.
            if (Cfg.Delivery.OutboundConnectionsPerDomain > 0) _perDomain.AddOrUpdate(domain, 0, (k, v) => Math.Max(0, v - 1));
            _connections.Release();
        }

        // ---------------------------------------------------------------- reports & badmail

        private void SendFailureReport(QueuedMessage msg, List<QueuedRecipient> failed)
        {
            // Reports and messages with a null sender are never bounced; they are moved to badmail
            // instead.
            if (msg.IsReport || string.IsNullOrEmpty(msg.Sender))
            {
                MoveToBadmail(msg, failed, msg.IsReport ? "Undeliverable delivery status notification" : "Undeliverable message with null sender");
                return;
            }
            // Only recipients whose NOTIFY asks for failures go into the sender's report, which
            // also copies to NdrCopyTo.
            var wantsFailure = failed.Where(r => r.WantsNotify("FAILURE")).ToList();   // RFC 3461 NOTIFY
            if (wantsFailure.Count > 0) { SendReport(msg, wantsFailure, false); return; }
            // With nobody asking for a report, the copy address alone still gets one naming every
            // failed recipient.
            if (!string.IsNullOrWhiteSpace(Cfg.Messages.NdrCopyTo)) SendReport(msg, failed, false, true);
        }

        private void SendReport(QueuedMessage msg, List<QueuedRecipient> recipients, bool delay, bool copyOnly = false, DateTime? retryUntil = null)
        {
            try
            {
                // The report carries the original message text read from the queued body.
                string original = MimeHeaders.ReadFromFile(msg.MessagePath).RawText;
                string text = delay ? Reports.BuildDelay(msg, recipients, _host.Fqdn, original, retryUntil)
                                    : Reports.BuildFailure(msg, recipients, _host.Fqdn, original);
                var to = new List<string>();
                // Copy-only reports skip the sender; NdrCopyTo is added for failure reports only.
                if (!copyOnly) to.Add(msg.Sender);
                if (!delay && !string.IsNullOrWhiteSpace(Cfg.Messages.NdrCopyTo)) to.Add(Cfg.Messages.NdrCopyTo.Trim());
                if (to.Count == 0) return;
                // Sent as a queued report with the empty sender, so it goes through normal
                // delivery and retries.
                var notice = Inject("", to, text, true, delay ? "DSN" : "NDR");      // empty sender: never bounces with a bounce
                Track(delay ? "Dsn" : "Ndr", msg, recipients.Select(r => r.Address).ToList(), null, "Report " + notice.Id + " to " + string.Join(", ", to));
                // The NDR counter is raised once per failure report, however many recipients it
                // names.
                if (!delay) _host.Counters.Ndr();
            }
            catch (Exception ex)
            {
                ServiceLog.Error("Cannot create delivery status notification for " + msg.Id, ex);
                // If a failure report cannot be built, the message goes to badmail; a failed delay
                // notice is only logged.
                if (!delay) MoveToBadmail(msg, recipients, "NDR could not be created: " + ex.Message);
            }
        }

        private void MoveToBadmail(QueuedMessage msg, List<QueuedRecipient> failed, string reason)
        {
            try
            {
                string dir = ConfigStore.Expand(Cfg.Folders.Badmail);
                Directory.CreateDirectory(dir);
                string baseName = Path.Combine(dir, msg.Id);
                // The body copy overwrites any earlier badmail file with the same id.
                File.Copy(msg.MessagePath, baseName + ".bad", true);
                var info = new StringBuilder();
                info.AppendLine("Reason: " + reason);
                info.AppendLine("Queue id: " + msg.Id);
                // The reception time is written in server local time.
                info.AppendLine("Received: " + msg.ReceivedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") + " from " + msg.Source + " " + msg.ClientIp);
                info.AppendLine("Sender: <" + msg.Sender + ">");
                // The recipient's last error is listed, or its response if there is none.
                foreach (var r in failed) info.AppendLine("Recipient: <" + r.Address + "> - " + (r.LastError ?? r.Response));
                File.WriteAllText(baseName + ".bdr", info.ToString(), Encoding.UTF8);
                Track("Badmail", msg, failed.Select(r => r.Address).ToList(), null, reason);
                // Cleanup runs on a badmail write, throttled by CleanupBadmail itself.
                CleanupBadmail(dir);
            }
            catch (Exception ex) { ServiceLog.Error("Cannot write badmail for " + msg.Id, ex); }
        }

        private void CleanupBadmail(string dir)
        {
            int days = Cfg.Folders.BadmailRetentionDays;
            // A retention of zero days or less keeps badmail forever.
            if (days <= 0 || (DateTime.UtcNow - _lastBadmailCleanup).TotalHours < 6) return;
            _lastBadmailCleanup = DateTime.UtcNow;
            // Any file in the folder last written before the cutoff is deleted; a file that cannot
            // be deleted is skipped.
            DateTime limit = DateTime.UtcNow.AddDays(-days);
            foreach (string file in Directory.GetFiles(dir))
                try { if (File.GetLastWriteTimeUtc(file) < limit) File.Delete(file); } catch (Exception) { }
        }

        private void Track(string type, QueuedMessage msg, List<string> recipients, DeliveryAttempt attempt, string detail)
        {
            // The remote host and TLS details are only filled in when an SMTP attempt is passed.
            _host.Tracking.Write(new TrackingEvent
            {
                Event = type, QueueId = msg.Id, MessageId = msg.MessageId, ServerId = Cfg.Id,
                Sender = msg.Sender, Recipients = recipients, Size = msg.Size, Subject = msg.Subject,
                Remote = attempt != null ? attempt.RemoteHost : null, Tls = attempt != null ? attempt.Tls : null,
                Response = detail
            });
        }

        /// <summary>One concrete host a delivery attempt can be made against.</summary>
        private sealed class HostTarget
        {
            /// <summary>
            /// Host name or address as given by MX or by the parsed smart-host spec.
            /// </summary>
            public string Host;
            /// <summary>
            /// The parsed or default port for smart hosts; the configured outbound port for MX
            /// hosts.
            /// </summary>
            public int Port;
            /// <summary>
            /// MX hosts under an enforced MTA-STS policy get the strict-TLS copy of these settings.
            /// </summary>
            public OutboundSecurityConfig Security;
            public string SmartHostSpec;        // non-null for smart hosts: result feeds the health cache
            public bool MtaStsReport;           // MTA-STS report-only mode: policy violations are only logged
        }
    }
}
