/*
 * Hosts one SMTP virtual server built from its configuration. The constructor builds the access
 * lists, router, logs, protection service, counters and delivery engine. Start creates the
 * folders, starts delivery, opens one TCP listener per binding with its own accept loop, then
 * starts the pickup watcher and a timer that updates the queue counters. Each accepted connection
 * becomes an SmtpSession running on its own task, tracked in two concurrent dictionaries keyed by
 * session id. Stop shuts things down in reverse order: it cancels, closes the listeners and
 * pickup, kills and waits for sessions, stops delivery and waits for deliveries still in progress,
 * then closes the store, logs, protection and counters. Totals are kept with Interlocked, and the
 * certificate cache is kept under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Delivery;
using NorneTec.MailRelay.Logging;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Smtp;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Server
{
    // One SMTP virtual server: listeners, SMTP sessions, pickup folder, delivery, protection manager.
    public sealed class VirtualServerHost
    {
        /// <summary>
        /// Holds only the bindings that actually started listening. GetStatus uses its emptiness to
        /// detect the Degraded state, and Stop closes what is listed here.
        /// </summary>
        private readonly List<(TcpListener Listener, BindingConfig Binding)> _listeners =
            new List<(TcpListener, BindingConfig)>();
        /// <summary>
        /// Holds the live sessions. An entry is removed in its task's finally block, so Count is
        /// the number of open connections checked against ConnectionLimit.
        /// </summary>
        private readonly ConcurrentDictionary<string, SmtpSession> _sessions = new ConcurrentDictionary<string, SmtpSession>();
        /// <summary>
        /// Holds the session tasks so Stop can wait on them. A continuation removes each entry once
        /// its task has completed.
        /// </summary>
        private readonly ConcurrentDictionary<string, Task> _sessionTasks = new ConcurrentDictionary<string, Task>();
        /// <summary>
        /// Holds one status line per binding. It is always accessed under its own lock, since
        /// GetStatus may read it while Start appends.
        /// </summary>
        private readonly List<string> _listenerInfo = new List<string>();
        private CancellationTokenSource _cts;
        private PickupWatcher _pickup;
        private X509Certificate2 _cert;
        private DateTime _certResolvedUtc = DateTime.MinValue;   // refetched every few minutes - renewals are picked up without a restart
        private readonly object _certSync = new object();
        /// <summary>
        /// These totals are updated with Interlocked by the Count methods and read with
        /// Interlocked.Read in GetStatus.
        /// </summary>
        private long _received, _delivered, _failed;
        private string _lastError;
        private DateTime? _lastErrorUtc;
        // How long Stop waits for the killed SMTP sessions to end.
        public static TimeSpan SessionDrainTimeout { get; set; } = TimeSpan.FromSeconds(30);
        // How long Stop waits for deliveries still in progress.
        public static TimeSpan DeliveryDrainTimeout { get; set; } = TimeSpan.FromSeconds(40);
        private Timer _queueTimer;

        public VirtualServerConfig Config { get; }
        public bool Running { get; private set; }
        public string Fqdn { get; }

        /// <summary>Paused: reported as the Paused state by GetStatus while the server runs.</summary>
        public volatile bool Paused;
        public AccessList ConnectionControl { get; }
        public AccessList RelayList { get; }
        public Router Router { get; }
        public ProtocolLog ProtocolLog { get; }
        public TrackingLog Tracking { get; }
        public DeliveryEngine Delivery { get; }
        public SslProtocols Protocols { get; }
        public Protection.ProtectionService Protection { get; }
        public Perf.ServerCounters Counters { get; }

        public VirtualServerHost(VirtualServerConfig config, GlobalSettings global, TrackingLog tracking)
        {
            Config = config;
            // A blank configured FQDN falls back to the machine's DNS name. For example, host
            // relay1 in domain corp.example gives relay1.corp.example.
            Fqdn = string.IsNullOrWhiteSpace(config.Fqdn) ? ComputerFqdn() : config.Fqdn.Trim();
            ConnectionControl = new AccessList(config.Access.ConnectionControl);
            RelayList = new AccessList(config.Access.Relay);
            Router = new Router(config);
            ProtocolLog = new ProtocolLog(config.Logging, config.Id);
            Tracking = tracking;
            Protocols = TlsSupport.Protocols(global.TlsProtocols);
            Protection = new Protection.ProtectionService(config, global.DataDirectory);
            Perf.RelayCounters.Configure(global.PerformanceCounters);
            Counters = Perf.RelayCounters.ForServer(config.Id);
            // Constructed last, once every other member is assigned, because it receives this
            // instance.
            Delivery = new DeliveryEngine(this);
        }

        public static string ComputerFqdn()
        {
            try
            {
                IPGlobalProperties props = IPGlobalProperties.GetIPGlobalProperties();
                // An empty DomainName gives the bare host name. Any exception falls back to
                // Environment.MachineName.
                return string.IsNullOrEmpty(props.DomainName) ? props.HostName : props.HostName + "." + props.DomainName;
            }
            catch (Exception) { return Environment.MachineName; }
        }

        public void Start()
        {
            // A new token source is made on each Start. Its token ends the accept loops and is
            // handed to every session.
            _cts = new CancellationTokenSource();
            // Folders first - a folder the account can't create is a setup error to report, not a silent skip.
            foreach (string dir in new[] { Config.Folders.Pickup, Config.Folders.Drop, Config.Folders.Badmail })
                try { if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(ConfigStore.Expand(dir)); }
                catch (Exception e) { SetError("Cannot create folder " + dir + ": " + e.Message); }
            if (Config.Folders.EnablePickup && !string.IsNullOrWhiteSpace(Config.Folders.Pickup))
            {
                _pickup = new PickupWatcher(this, ConfigStore.Expand(Config.Folders.Pickup));
                _pickup.RecoverLeftovers();
            }
            Delivery.Start();
            foreach (BindingConfig b in Config.Bindings)
            {
                string what = b.ToString();
                try
                {
                    IPAddress addr = ParseAddress(b.Address);
                    var listener = new TcpListener(addr, b.Port);
                    // With DualMode, a listener on :: also accepts IPv4 clients, so one socket
                    // serves both families.
                    if (addr.Equals(IPAddress.IPv6Any))
                        listener.Server.DualMode = true;
                    // Exclusive use makes a port already bound elsewhere fail here, which sends it
                    // to the error branch below.
                    listener.Server.ExclusiveAddressUse = true;
                    // The backlog lets up to 200 pending connections wait for
                    // AcceptTcpClientAsync.
                    listener.Start(200);
                    _listeners.Add((listener, b));
                    lock (_listenerInfo) _listenerInfo.Add(what + " - listening");
                    // The accept loop is not awaited. It runs until the token is cancelled or the
                    // listener is stopped.
                    var _ = AcceptLoopAsync(listener, b, _cts.Token);
                    ServiceLog.Info("Virtual server " + Config.Id + " (" + Config.Name + "): listening on " + what);
                }
                catch (Exception e)
                {
                    // A failing listener does not skip the other listeners or the pickup folder:
                    // log it, show it, keep serving on whatever works.
                    string msg = "Cannot listen on " + what + ": " + e.Message
                        + (e is SocketException se && se.SocketErrorCode == SocketError.AddressAlreadyInUse
                            ? " (the port is used by another program, e.g. the IIS SMTP service - stop and disable it)" : "");
                    lock (_listenerInfo) _listenerInfo.Add(what + " - ERROR: " + e.Message);
                    SetError(msg);
                    ServiceLog.Error("Virtual server " + Config.Id + ": " + msg);
                }
            }
            _pickup?.Start();
            // A configured certificate that cannot be resolved is reported but does not stop
            // startup, and GetServerCertificate then returns null.
            if (!Config.Access.ServerCertificate.IsEmpty && GetServerCertificate() == null)
                SetError("Server certificate '" + Config.Access.ServerCertificate + "' not found in LocalMachine\\My (or no private key access).");
            // Queue counters, refreshed every 5 s.
            _queueTimer = new Timer(_ => UpdateQueueCounters(), null, 2000, 5000);
            // Running is set last, so GetStatus shows Stopped until every binding has been tried.
            Running = true;
        }

        // Sets the queue length and retry counters from a snapshot of the store.
        private void UpdateQueueCounters()
        {
            // Exceptions are swallowed so a failing snapshot cannot break the timer callback.
            try
            {
                if (!Perf.RelayCounters.Enabled) return;
                List<Queue.QueuedMessage> snap = Delivery.Store.Snapshot();
                // The retry count is the number of messages with at least one attempt. For
                // example, 10 queued with 3 already tried gives SetQueue(10, 3).
                Counters.SetQueue(snap.Count, snap.Count(m => m.Attempts > 0));
            }
            catch (Exception) { }
        }

        public void Stop(TimeSpan wait)
        {
            // Running is cleared first, so status reads Stopped for the whole shutdown.
            Running = false;
            try { _queueTimer?.Dispose(); } catch (Exception) { }
            // Cancel comes before listener.Stop. The SocketException that a stopped listener can
            // raise in AcceptTcpClientAsync then meets the cancellation filter and ends the loop.
            try { _cts?.Cancel(); } catch (Exception) { }
            foreach ((TcpListener listener, BindingConfig _) in _listeners)
                try { listener.Stop(); } catch (Exception) { }
            _listeners.Clear();
            _pickup?.Stop();
            // Sessions run on their own Tasks and are usually blocked waiting for the client:
            // they are killed so they return, and waited for (bounded) before delivery stops.
            foreach (SmtpSession s in _sessions.Values) s.Kill();
            // The snapshot is taken after Kill, and tasks that already finished have removed
            // themselves.
            Task[] sessionTasks = _sessionTasks.Values.ToArray();
            // The warning counts _sessionTasks again after the wait, so it reports only the
            // sessions still running.
            try { if (sessionTasks.Length > 0 && !Task.WaitAll(sessionTasks, SessionDrainTimeout))
                ServiceLog.Warn("Virtual server " + Config.Id + ": " + _sessionTasks.Count + " SMTP session(s) did not end within "
                    + (int)SessionDrainTimeout.TotalSeconds + " s; their messages are refused with 451."); } catch (Exception) { }
            // Delivery is stopped only after sessions have ended or timed out, so messages they
            // accepted reach the store first.
            Delivery.Stop(wait);
            // Wait (bounded) for the deliveries still in progress.
            var drain = Stopwatch.StartNew();
            // Polls every 200 ms until nothing is InProgress or DeliveryDrainTimeout has passed.
            // With the defaults, Stop can take about 30 s for sessions plus 40 s here, plus what
            // Delivery.Stop itself waits.
            while (Delivery.Store.Snapshot().Any(m => m.InProgress) && drain.Elapsed < DeliveryDrainTimeout)
                Thread.Sleep(200);
            if (Delivery.Store.Snapshot().Any(m => m.InProgress))
                ServiceLog.Warn("Virtual server " + Config.Id + ": deliveries still in progress after stopping; they may be attempted again by the next start.");
            // The store, protocol log, protection service and counters are closed only after both
            // drains, since sessions and deliveries can use them until then.
            Delivery.Store.Close();
            ProtocolLog.Close();
            Protection.Stop();
            Counters.Release();
        }

        private static IPAddress ParseAddress(string text)
        {
            text = (text ?? "").Trim();
            if (text.Length == 0 || text == "*" || text == "0.0.0.0" || text.Equals("All Unassigned", StringComparison.OrdinalIgnoreCase))
                return IPAddress.Any;
            if (text == "::") return IPAddress.IPv6Any;
            return IPAddress.Parse(text);
        }

        private async Task AcceptLoopAsync(TcpListener listener, BindingConfig binding, CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                TcpClient client;
                // ObjectDisposedException means the listener was stopped. Other errors are logged,
                // and the loop waits 500 ms before accepting again, so a lasting fault cannot spin
                // it.
                try { client = await listener.AcceptTcpClientAsync().ConfigureAwait(false); }
                catch (ObjectDisposedException) { break; }
                catch (SocketException) when (ct.IsCancellationRequested) { break; }
                catch (Exception e)
                {
                    ServiceLog.Warn("Accept failed on " + binding, e);
                    await Task.Delay(500).ConfigureAwait(false);
                    continue;
                }
                // A limit of 0 or less means unlimited. For example, with a limit of 50 and 50
                // live sessions, the next client gets a 421 reply and is closed without a session.
                // The count is shared by every listener of this server.
                if (Config.ConnectionLimit > 0 && _sessions.Count >= Config.ConnectionLimit)
                {
                    // The refusal is not awaited, so a slow client does not hold up the next
                    // accept.
                    var _ = RefuseAsync(client, "421 4.3.2 Too many connections, try again later");
                    continue;
                }
                var session = new SmtpSession(this, client, binding, ct);
                // The session is registered before its task starts, so Stop and the connection
                // limit see it at once.
                _sessions[session.Id] = session;
                Counters.ConnectionOpened();
                Task task = Task.Run(async () =>
                {
                    // The finally block removes the session and closes its counter whether
                    // RunAsync returns or throws.
                    try { await session.RunAsync().ConfigureAwait(false); }
                    finally { _sessions.TryRemove(session.Id, out _); Counters.ConnectionClosed(); }
                });
                _sessionTasks[session.Id] = task;
                // Removing the task by continuation leaves _sessionTasks holding only unfinished
                // tasks for Stop to wait on.
                task.ContinueWith(_ => _sessionTasks.TryRemove(session.Id, out _), TaskScheduler.Default);
            }
        }

        private static async Task RefuseAsync(TcpClient client, string line)
        {
            try
            {
                // The client is disposed after the reply line is written. Write failures are
                // ignored because the connection is being dropped anyway.
                using (client)
                {
                    byte[] bytes = Encoding.ASCII.GetBytes(line + "\r\n");
                    await client.GetStream().WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                }
            }
            catch (Exception) { }
        }

        public X509Certificate2 GetServerCertificate()
        {
            if (Config.Access.ServerCertificate.IsEmpty) return null;
            lock (_certSync)
            {
                // The certificate is reloaded when none is cached, when the last lookup is 10
                // minutes old, or when the cached one has expired. NotAfter is in local time,
                // hence DateTime.Now.
                if (_cert == null || (DateTime.UtcNow - _certResolvedUtc).TotalMinutes >= 10 || _cert.NotAfter < DateTime.Now)
                {
                    // On failure the previous certificate stays cached. The timestamp is still
                    // updated, so a failing lookup is retried no sooner than 10 minutes later,
                    // unless nothing is cached or the cached certificate has expired.
                    try { _cert = CertificateResolver.Resolve(Config.Access.ServerCertificate, true); }
                    catch (Exception e) { ServiceLog.Warn("Cannot load the server certificate", e); }
                    _certResolvedUtc = DateTime.UtcNow;
                }
                return _cert;
            }
        }

        /// <summary>
        /// When no size is given, the message is recorded with 0 bytes.
        /// </summary>
        public void CountReceived() => CountReceived(0);
        public void CountReceived(long bytes) { Interlocked.Increment(ref _received); Counters.MessageReceived(bytes); }
        public void CountDelivered(int n) { Interlocked.Add(ref _delivered, n); Counters.Delivered(n); }
        public void CountFailed(int n) { Interlocked.Add(ref _failed, n); Counters.Failed(n); }
        /// <summary>
        /// Only the most recent error and its time are kept, and GetStatus shows them.
        /// </summary>
        public void SetError(string error) { _lastError = error; _lastErrorUtc = DateTime.UtcNow; }

        public IEnumerable<SmtpSession> Sessions => _sessions.Values;
        /// <summary>
        /// A null id becomes an empty string, since ConcurrentDictionary rejects null keys. Returns
        /// false when no live session has that id.
        /// </summary>
        public bool KillSession(string id) { if (!_sessions.TryGetValue(id ?? "", out SmtpSession s)) return false; s.Kill(); return true; }

        public ServerStatusInfo GetStatus()
        {
            List<Queue.QueuedMessage> snap = Delivery.Store.Snapshot();
            // State is checked in this order: Stopped, then Paused, then Degraded when bindings
            // are configured but none is listening, otherwise Running. A server with only some
            // bindings listening shows Running.
            var info = new ServerStatusInfo
            {
                Id = Config.Id,
                Name = Config.Name,
                State = !Running ? ServerState.Stopped
                      : Paused ? ServerState.Paused
                      : (_listeners.Count == 0 && Config.Bindings.Count > 0) ? ServerState.Degraded
                      : ServerState.Running,
                ActiveSessions = _sessions.Count,
                MessagesReceived = Interlocked.Read(ref _received),
                MessagesDelivered = Interlocked.Read(ref _delivered),
                MessagesFailed = Interlocked.Read(ref _failed),
                QueueCount = snap.Count,
                RetryCount = snap.Count(m => m.Attempts > 0),
                LastError = _lastError,
                LastErrorUtc = _lastErrorUtc,
            };
            // The listener lines are copied under their lock. The pickup line is added whenever
            // pickup is enabled, read from the configuration rather than from the watcher.
            lock (_listenerInfo) info.Listeners.AddRange(_listenerInfo);
            if (Config.Folders.EnablePickup) info.Listeners.Add("Pickup folder " + ConfigStore.Expand(Config.Folders.Pickup));
            return info;
        }
    }
}
