/*
 * Runs automatic ACME certificate issuance and renewal inside the relay, plus three admin commands
 * for status, manual issuance and DNS testing. Start registers the admin handlers and a 30-second
 * timer, and ConfigChanged supplies the configuration that Tick, CheckAll and the handlers read.
 * On each tick the module decides whether the daily check or a due retry has arrived, and if so
 * runs CheckAll on a background task; CheckAll asks AcmeSchedule, for each enabled certificate,
 * whether RunIssue should be called. RunIssue lets only one issuance run at a time through
 * _runningId, records progress and outcome in AcmeStorage state, and keeps a per-certificate log
 * that the status handler returns. Stop cancels in-flight work through _cts and removes the
 * instance from the engine map.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>
    /// Optional, config-driven ACME certificate management: obtains and renews certificates
    /// for the configured names.
    /// </summary>
    public sealed class AcmeModule : IRelayModule
    {
        /// <summary>
        /// Maps each engine to its module so that the globally registered admin handlers, which
        /// receive only the engine, reach the right instance; For throws when the engine has no
        /// entry.
        /// </summary>
        private static readonly ConcurrentDictionary<RelayEngine, AcmeModule> Instances =
            new ConcurrentDictionary<RelayEngine, AcmeModule>();

        private readonly object _sync = new object();
        /// <summary>
        /// Latest issuance log text per certificate id, compared case-insensitively. RunIssue's
        /// logger fills it, HandleIssue empties it before a manual run, and HandleStatus returns
        /// it.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _logs =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cancelled by Stop. Its token is passed to AcmeIssuer.Issue and linked into DNS tests,
        /// and CheckAll leaves its loop once it is cancelled.
        /// </summary>
        private CancellationTokenSource _cts = new CancellationTokenSource();

        // Event-log categories distinguishing ACME outcomes.
        public const int EventIssued = 300;
        public const int EventFailed = 301;
        public const int EventRemoved = 302;
        public const int EventInactive = 303;

        private RelayEngine _engine;
        private RelayConfig _config;
        private Timer _timer;
        /// <summary>
        /// UTC time of the next daily check. Start sets it to StartDelay from now, and Tick
        /// advances it each time the daily check fires.
        /// </summary>
        private DateTime _nextDailyUtc;
        /// <summary>
        /// Id of the certificate whose issuance is in progress, or null. RunIssue sets and clears
        /// it under _sync, and Tick does nothing while it is set.
        /// </summary>
        private string _runningId;
        private string _inactiveReason; // logged once whenever it changes (start and config changes)
        private int _checkRunning; // reentrancy guard for the check task (timer thread / admin)

        /// <summary>
        /// Invoked on every issuer that CreateIssuer builds, after Log is assigned, so a caller can
        /// adjust each issuer before it is used.
        /// </summary>
        internal Action<AcmeIssuer> ConfigureIssuer { get; set; }

        public void Start(RelayEngine engine)
        {
            _engine = engine;
            Instances[engine] = this;
            // The handlers are registered by command name, with delegates that resolve the module
            // from the request's engine rather than capturing this instance.
            AdminHandlers.Register("acme.status", delegate (RelayEngine e, AdminRequest r) { return For(e).HandleStatus(); });
            AdminHandlers.Register("acme.issue", delegate (RelayEngine e, AdminRequest r) { return For(e).HandleIssue(r); });
            AdminHandlers.Register("acme.testdns", delegate (RelayEngine e, AdminRequest r) { return For(e).HandleTestDns(r); });
            _nextDailyUtc = DateTime.UtcNow + AcmeSchedule.StartDelay;
            // The first tick comes after 30 seconds and then every 30 seconds. Tick decides
            // whether anything is due, so the interval only limits how late a daily check or a
            // retry starts.
            _timer = new Timer(delegate (object _) { Tick(); }, null,
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        private static AcmeModule For(RelayEngine e)
        {
            AcmeModule m;
            if (e == null || !Instances.TryGetValue(e, out m))
            {
                throw new InvalidOperationException("ACME module is not running.");
            }
            return m;
        }

        public void ConfigChanged(RelayEngine engine, RelayConfig config)
        {
            _config = config;
            string reason = InactiveReason(config);
            // Logs only when the reason changes, so repeated reloads in the same state stay quiet.
            // An inactive state is raised as an event only when ACME is enabled or certificates
            // are configured.
            if (reason != _inactiveReason)
            {
                _inactiveReason = reason;
                if (reason != null &&
                    ((config != null && config.Global?.Acme?.Enabled == true) ||
                     (config != null && config.Global?.Acme?.Certificates.Count > 0)))
                {
                    // Managed certificates are configured but the module is inactive
                    // (license downgrade or Acme.Enabled switched off): never a silent state.
                    EventInfo("ACME certificate management is inactive: " + reason, EventInactive);
                }
                if (reason == null)
                {
                    // The count includes only enabled entries; for example, 3 configured
                    // certificates with 1 disabled log "2 certificate(s)".
                    ServiceLog.Info("ACME certificate management is active (" +
                        config.Global.Acme.Certificates.Count(c => c.Enabled) +
                        " certificate(s), daily check at " + config.Global.Acme.CheckHour + ":00).");
                }
            }
        }

        public void Stop()
        {
            // Cancellation comes first so that running issuances and DNS tests abort; exceptions
            // from cancelling or disposing are ignored so the rest of Stop still runs.
            try { _cts.Cancel(); } catch (Exception) { }
            try { _timer?.Dispose(); } catch (Exception) { }
            if (_engine != null)
            {
                AcmeModule removed;
                // After removal, admin commands for this engine fail with "ACME module is not
                // running."
                Instances.TryRemove(_engine, out removed);
            }
        }

        /// <summary>The reason the module is inactive, or null when it is active.</summary>
        internal static string InactiveReason(RelayConfig config)
        {
            AcmeConfig acme = config?.Global?.Acme;
            // A missing Acme section counts as disabled. The Enabled check comes before the
            // license check, so a setup that is both disabled and unlicensed reports the Enabled
            // reason.
            if (acme == null || !acme.Enabled)
            {
                return "disabled in the configuration (Acme.Enabled).";
            }
            if (!LicenseState.Has(ProFeature.Acme))
            {
                return "a Professional license is required.";
            }
            return null;
        }

        /// <summary>
        /// Evaluated on every use, so a license change takes effect on the next tick without a
        /// configuration reload.
        /// </summary>
        private bool IsActive => _config != null && InactiveReason(_config) == null;

        private void Tick()
        {
            try
            {
                // Nothing starts while the module is inactive or while an issuance, such as a
                // manual one, is still running.
                if (!IsActive || _runningId != null)
                {
                    return;
                }

                DateTime now = DateTime.UtcNow;
                AcmeConfig acme = _config.Global.Acme;
                bool daily = now >= _nextDailyUtc;
                // A retry is due when a stored state has failures, its backoff time has passed,
                // and it still belongs to an enabled configured certificate. States of removed or
                // disabled entries are ignored.
                bool dueByState = AcmeStorage.ForConfig(_config).LoadState().Certificates
                    .Any(s => s.Failures > 0 && s.RetryNotBeforeUtc.HasValue &&
                              s.RetryNotBeforeUtc.Value <= now &&
                              acme.Certificates.Any(c => c.Enabled &&
                                  string.Equals(c.Id, s.Id, StringComparison.OrdinalIgnoreCase)));
                if (!daily && !dueByState)
                {
                    return;
                }

                // Reentrancy guard: a slow check must not start a second, overlapping one.
                if (Interlocked.CompareExchange(ref _checkRunning, 1, 0) != 0)
                {
                    return;
                }
                if (daily)
                {
                    // Advanced before the check starts, from local time and CheckHour, so the next
                    // tick does not fire the daily check again. A tick triggered only by a due
                    // retry leaves the daily time unchanged.
                    _nextDailyUtc = AcmeSchedule.NextDaily(DateTime.Now, acme.CheckHour).ToUniversalTime();
                }
                // CheckAll runs off the timer thread, and the finally block releases the guard
                // even when CheckAll throws.
                Task.Run(delegate
                {
                    try { CheckAll(); }
                    finally { Interlocked.Exchange(ref _checkRunning, 0); }
                });
            }
            catch (Exception ex)
            {
                ServiceLog.Error("ACME check failed", ex);
            }
        }

        private void CheckAll()
        {
            // The configuration is captured once so a reload during the loop cannot mix two
            // configurations; IsActive still reads the current one.
            RelayConfig cfg = _config;
            AcmeStorage storage = AcmeStorage.ForConfig(cfg);
            // ToList snapshots the enabled entries. Each entry is checked in its own try block, so
            // one failing certificate does not stop the others.
            foreach (AcmeCertificateConfig cert in cfg.Global.Acme.Certificates.Where(c => c.Enabled).ToList())
            {
                // Stopping or deactivation ends the pass between certificates, never in the middle
                // of one.
                if (_cts.IsCancellationRequested || !IsActive)
                {
                    return;
                }
                try
                {
                    List<string> names = AcmeIssuer.NormalizeNames(cert.Names);
                    // Entries whose names normalize to nothing are skipped.
                    if (names.Count == 0)
                    {
                        continue;
                    }
                    DateTime? notAfter;
                    // The expiry of the installed certificate that covers these names, or null
                    // when none is found, feeds the due decision. The certificate is disposed as
                    // soon as its date is read.
                    using (var existing = AcmeCertificates.FindCurrent(CreateIssuer(cfg, null).Store,
                               names, DateTime.UtcNow))
                    {
                        notAfter = existing?.NotAfter.ToUniversalTime();
                    }
                    AcmeCertState state = storage.GetState(cert.Id);
                    string reason;
                    // IsDue decides from the expiry, RenewDaysBefore and the stored backoff state,
                    // and returns the reason that is logged in both outcomes.
                    if (!AcmeSchedule.IsDue(DateTime.UtcNow, notAfter, cfg.Global.Acme.RenewDaysBefore, state, out reason))
                    {
                        ServiceLog.Debug("ACME " + cert.Id + ": " + reason + ".");
                        if (AcmeSchedule.ShouldClearFailures(DateTime.UtcNow, state))
                        {
                            // Healthy obligation with a stale, expired backoff phase: clean it up
                            // so the status reports no pending retry.
                            storage.UpdateState(cert.Id, s =>
                            {
                                s.Failures = 0;
                                s.RetryNotBeforeUtc = null;
                            });
                        }
                        continue;
                    }
                    ServiceLog.Info("ACME " + cert.Id + ": " + reason + " - requesting a certificate.");
                    RunIssue(cfg, cert);
                }
                catch (Exception ex)
                {
                    ServiceLog.Error("ACME check of " + cert.Id + " failed", ex);
                }
            }
        }

        private AcmeIssuer CreateIssuer(RelayConfig cfg, Action<string> log)
        {
            var issuer = new AcmeIssuer(cfg.Global.Acme, AcmeStorage.ForConfig(cfg))
            {
                Log = log
            };
            ConfigureIssuer?.Invoke(issuer);
            return issuer;
        }

        /// <summary>Issues or renews one certificate with failure logging and state tracking.</summary>
        private bool RunIssue(RelayConfig cfg, AcmeCertificateConfig cert)
        {
            // Keeps to one issuance at a time across the timer path and admin requests. A second
            // caller gets false, and nothing is recorded for it.
            lock (_sync)
            {
                if (_runningId != null)
                {
                    return false;
                }
                _runningId = cert.Id;
            }
            // The buffer belongs to this run, so each issuance builds a fresh log.
            var log = new StringBuilder();
            int lines = 0;
            // Each line goes to the service log. The first 200 lines are also kept with a local
            // time stamp, and the snapshot in _logs is republished on every call so that status
            // readers see progress while Issue is still running.
            Action<string> logger = delegate (string s)
            {
                ServiceLog.Info("ACME " + cert.Id + ": " + s);
                lock (log)
                {
                    if (++lines <= 200)
                    {
                        log.Append(DateTime.Now.ToString("HH:mm:ss")).Append(' ').AppendLine(s);
                    }
                    _logs[cert.Id] = log.ToString();
                }
            };
            AcmeStorage storage = AcmeStorage.ForConfig(cfg);
            try
            {
                // The attempt time is stored before issuing, so it is recorded even when Issue
                // throws.
                storage.UpdateState(cert.Id, delegate (AcmeCertState s) { s.LastAttemptUtc = DateTime.UtcNow; });
                AcmeIssuer issuer = CreateIssuer(cfg, logger);
                AcmeIssueResult result = issuer.Issue(cert, _cts.Token);
                // Success resets the failure count and the retry time, which ends any backoff.
                storage.UpdateState(cert.Id, delegate (AcmeCertState s)
                {
                    s.LastSuccessUtc = DateTime.UtcNow;
                    s.LastThumbprint = result.Thumbprint;
                    s.LastResult = "OK: certificate " + result.Thumbprint + " valid until " +
                        result.NotAfter.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + ".";
                    s.LastError = null;
                    s.Failures = 0;
                    s.RetryNotBeforeUtc = null;
                });
                EventInfo("ACME certificate " + cert.Id + " (" + string.Join(", ", cert.Names) +
                    ") issued: " + result.Thumbprint + ", valid until " +
                    result.NotAfter.ToLocalTime().ToString("yyyy-MM-dd") + ".", EventIssued);
                if (result.RemovedThumbprints.Count > 0)
                {
                    EventInfo("ACME certificate " + cert.Id + ": removed old certificate(s) " +
                        string.Join(", ", result.RemovedThumbprints) + ".", EventRemoved);
                }
                return true;
            }
            catch (OperationCanceledException)
            {
                // Cancellation leaves Failures and the retry time unchanged, so a service stop
                // does not count as a failure.
                logger("Cancelled (service stopping).");
                storage.UpdateState(cert.Id, delegate (AcmeCertState s) { s.LastResult = "Cancelled."; });
                return false;
            }
            catch (Exception ex)
            {
                // AcmeException messages are shown as they are; other exceptions get their type
                // name in front, for example "IOException: ...".
                string msg = ex is AcmeException ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                logger("FAILED: " + msg);
                // UpdateState returns the stored state, so the RetryNotBeforeUtc read below is the
                // value set here.
                AcmeCertState state = storage.UpdateState(cert.Id, delegate (AcmeCertState s)
                {
                    s.Failures++;
                    s.LastError = msg;
                    s.LastResult = msg;
                    // Backoff receives the count after the increment, so the first failure uses
                    // Backoff(1).
                    s.RetryNotBeforeUtc = DateTime.UtcNow + AcmeSchedule.Backoff(s.Failures);
                });
                EventWarn("ACME certificate " + cert.Id + " (" + string.Join(", ", cert.Names) +
                    ") could not be issued: " + msg + " Next automatic attempt not before " +
                    state.RetryNotBeforeUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm") + ".", EventFailed);
                return false;
            }
            finally
            {
                // Released in finally so that every outcome, cancellation included, lets the next
                // issuance start.
                lock (_sync)
                {
                    _runningId = null;
                }
            }
        }

        // ---- admin handlers --------------------------------------------------------------------

        private AdminResponse HandleStatus()
        {
            // Falls back to the engine's configuration when ConfigChanged has not supplied one
            // yet.
            RelayConfig cfg = _config ?? _engine?.Config;
            if (cfg == null)
            {
                return AdminResponse.Fail("No configuration loaded.");
            }
            var states = AcmeStorage.ForConfig(cfg).LoadState().Certificates;
            bool active = IsActive;
            var result = new List<AcmeCertificateStatus>();
            // A store that cannot be listed reports no certificates instead of failing.
            List<X509Certificate2> managed;
            ICertificateStore store = CreateIssuer(cfg, null).Store;
            try { managed = store.List(); }
            catch (Exception) { managed = new List<X509Certificate2>(); }
            var now = DateTime.UtcNow;
            foreach (AcmeCertificateConfig cert in cfg.Global.Acme.Certificates)
            {
                List<string> names = AcmeIssuer.NormalizeNames(cert.Names);
                AcmeCertState cs = states.FirstOrDefault(s =>
                    string.Equals(s.Id, cert.Id, StringComparison.OrdinalIgnoreCase))
                    ?? new AcmeCertState { Id = cert.Id };
                // The certificate shown is the one that has a private key, is valid now, covers
                // all names and has the latest expiry. X509Certificate2 dates are local times,
                // which is why the comparison uses local time.
                X509Certificate2 current = names.Count == 0
                    ? null
                    : managed.Where(x => x.HasPrivateKey && x.NotBefore <= now.ToLocalTime() &&
                          x.NotAfter > now.ToLocalTime() && AcmeCertificates.CoversAll(x, names))
                      .OrderByDescending(x => x.NotAfter).FirstOrDefault();
                // The next scheduled automatic check: while inactive nothing is scheduled; a
                // pending retry earlier than the daily check takes precedence, an overdue one
                // shows as now.
                DateTime? nextCheck = null;
                if (active && cert.Enabled)
                {
                    nextCheck = _nextDailyUtc;
                    if (cs.Failures > 0 && cs.RetryNotBeforeUtc.HasValue)
                    {
                        if (cs.RetryNotBeforeUtc.Value < nextCheck)
                        {
                            // For example, with the daily check tomorrow at 03:00 UTC, a retry at
                            // 14:00 today and the time now 15:00: the retry is earlier and already
                            // overdue, so now is shown.
                            nextCheck = cs.RetryNotBeforeUtc.Value < now ? now : cs.RetryNotBeforeUtc.Value;
                        }
                    }
                }
                result.Add(new AcmeCertificateStatus
                {
                    Id = cert.Id,
                    Names = names,
                    Enabled = cert.Enabled,
                    Thumbprint = current?.Thumbprint,
                    NotAfter = current?.NotAfter.ToUniversalTime(),
                    LastAttemptUtc = cs.LastAttemptUtc,
                    LastSuccessUtc = cs.LastSuccessUtc,
                    LastResult = cs.LastResult ?? (active ? null : "Inactive: " + InactiveReason(cfg)),
                    Failures = cs.Failures,
                    NextCheckUtc = nextCheck,
                    Running = string.Equals(_runningId, cert.Id, StringComparison.OrdinalIgnoreCase),
                    Log = _logs.TryGetValue(cert.Id, out string log) ? log : null
                });
            }
            // Every listed certificate is disposed here, because the status keeps only copied
            // thumbprints and dates.
            foreach (X509Certificate2 c in managed)
            {
                c.Dispose();
            }
            return new AdminResponse
            {
                Ok = true,
                Data = Encoding.UTF8.GetString(AdminWire.Serialize(result))
            };
        }

        private AdminResponse HandleIssue(AdminRequest r)
        {
            RelayConfig cfg = _config;
            if (cfg == null)
            {
                return AdminResponse.Fail("No configuration loaded.");
            }
            string reason = InactiveReason(cfg);
            if (reason != null)
            {
                return AdminResponse.Fail("ACME is inactive: " + reason);
            }
            string id = r.Arg("id");
            AcmeCertificateConfig cert = cfg.Global.Acme.Certificates.FirstOrDefault(c =>
                string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
            if (cert == null)
            {
                return AdminResponse.Fail("ACME certificate '" + id + "' is not configured.");
            }
            // Gives the caller a quick refusal. RunIssue still enforces exclusivity under its
            // lock, and if another run starts in between, the task ends without issuing.
            string running = _runningId;
            if (running != null)
            {
                return AdminResponse.Fail("An ACME issuance is already running (" + running + ").");
            }
            ServiceLog.Info("ACME " + cert.Id + ": issuance requested by " + LicenseModule.Caller(r) + ".");
            // Clears the previous log so status does not show old output before the new run writes
            // its first line.
            _logs[cert.Id] = "";
            // Runs in the background and returns at once; progress is followed through
            // acme.status.
            Task.Run(delegate
            {
                try { RunIssue(cfg, cert); } catch (Exception ex) { ServiceLog.Error("ACME issuance of " + cert.Id + " failed", ex); }
            });
            return AdminResponse.Success("Issuance of " + cert.Id + " started; follow acme.status.");
        }

        private AdminResponse HandleTestDns(AdminRequest r)
        {
            RelayConfig cfg = _config;
            if (cfg == null)
            {
                return AdminResponse.Fail("No configuration loaded.");
            }
            // Only the license is checked, not Acme.Enabled, so DNS settings can be tested before
            // the module is enabled.
            if (!LicenseState.Has(ProFeature.Acme))
            {
                return AdminResponse.Fail("ACME requires a Professional license.");
            }
            var log = new StringBuilder();
            Action<string> logger = delegate (string s)
            {
                lock (log)
                {
                    log.AppendLine(s);
                }
            };
            try
            {
                ServiceLog.Info("ACME DNS test for provider " + r.Arg("provider") + ", name " + r.Arg("name") +
                    " by " + LicenseModule.Caller(r) + ".");
                // The test runs on the request thread and is cancelled by Stop or after 12
                // minutes, whichever comes first.
                using (var linked = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
                {
                    linked.CancelAfter(TimeSpan.FromMinutes(12));
                    CreateIssuer(cfg, logger).TestDns(r.Arg("provider"), r.Arg("name"), linked.Token);
                }
                // The collected log is returned whether the test succeeds or fails.
                return new AdminResponse { Ok = true, Message = log.ToString() };
            }
            catch (Exception ex)
            {
                logger("FAILED: " + (ex is AcmeException ? ex.Message : ex.GetType().Name + ": " + ex.Message));
                return new AdminResponse { Ok = false, Error = ex.Message, Message = log.ToString() };
            }
        }

        private static void EventInfo(string message, int id) => ServiceLog.EventInfo(message, id);

        /// <summary>
        /// Always writes to the service log. A Windows event log warning is added only outside
        /// console mode and only when the event source exists, and any event log error is ignored.
        /// </summary>
        private static void EventWarn(string message, int id)
        {
            ServiceLog.Info("WARNING " + message);
            if (ServiceLog.ConsoleEnabled)
            {
                return;
            }
            try
            {
                if (System.Diagnostics.EventLog.SourceExists(ServiceLog.EventSource))
                {
                    System.Diagnostics.EventLog.WriteEntry(ServiceLog.EventSource, message,
                        System.Diagnostics.EventLogEntryType.Warning, id);
                }
            }
            catch (Exception) { }
        }

        /// <summary>Test hook: issue one certificate synchronously.</summary>
        internal bool IssueNowForTest(string id)
        {
            // First throws when the id is not configured. The issuance runs synchronously on the
            // caller's thread through the same RunIssue path.
            AcmeCertificateConfig cert = _config.Global.Acme.Certificates.First(c =>
                string.Equals(c.Id, id, StringComparison.OrdinalIgnoreCase));
            return RunIssue(_config, cert);
        }
    }
}
