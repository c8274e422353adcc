/*
 * Builds the dashboard from the service's "status" and "sessions" replies. When the service is
 * stopped or the request fails, it builds the dashboard from the saved configuration alone.
 * Refresh runs both calls through the shell's RunAsync and passes the result to ShowStatus, or the
 * error to ShowOffline. Each of these rebuilds the Servers, Warnings and Sessions collections from
 * scratch and resets the totals and the Queue navigation badge. Pause, resume and session kill
 * each send one backend command and then refresh silently after success, while the test mail only
 * reports a status message. The edition text comes from the shell's license when that is known,
 * otherwise from the last status reply.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>
    /// One virtual server as the live status reports it, joined with the
    /// local configuration for everything the service cannot answer.
    /// </summary>
    internal sealed class ServerCard : ObservableObject
    {
        /// <summary>
        /// Card properties are plain auto-properties that raise no change notification, so a card
        /// is never edited in place; each refresh builds new cards.
        /// </summary>
        public int Id { get; set; }

        public String Name { get; set; }

        public String StateText { get; set; }

        public Tone Tone { get; set; }

        public String Listeners { get; set; }

        public String Sessions { get; set; }

        public String Queue { get; set; }

        public String Retry { get; set; }

        public String Received { get; set; }

        public String Delivered { get; set; }

        public String Failed { get; set; }

        public String LastError { get; set; }

        public Boolean IsLive { get; set; }

        public Boolean IsPaused { get; set; }

        /// <summary>
        /// CanPause and CanResume feed the pause and resume commands' can-execute checks; both stay
        /// false on offline cards because ShowOffline never sets IsLive.
        /// </summary>
        public Boolean CanPause { get { return IsLive && !IsPaused; } }

        public Boolean CanResume { get { return IsLive && IsPaused; } }
    }

    /// <summary>
    /// One open SMTP session.
    /// </summary>
    internal sealed class SessionRow
    {
        /// <summary>
        /// Info.Id is the key that restores the selection after each refresh and that addresses the
        /// session.kill command.
        /// </summary>
        public SessionInfo Info { get; set; }

        /// <summary>
        /// Resolved from the saved configuration by server id, not taken from the status reply.
        /// </summary>
        public String ServerName { get; set; }
    }

    /// <summary>
    /// The page everything opens on: is the service running, which servers
    /// exist on it and how is the queue.
    /// </summary>
    internal sealed class DashboardViewModel : ObservableObject
    {
        /// <summary>
        /// Supplies the backend connection, saved configuration, dialogs, license state, navigation
        /// items and status line used throughout.
        /// </summary>
        private readonly MainViewModel _shell;
        /// <summary>
        /// True while a status request is in flight; both RunAsync callbacks clear it, so a failed
        /// request does not block later refreshes.
        /// </summary>
        private Boolean _refreshing;
        private Boolean _hasLiveStatus;
        private Int64 _queueTotal;
        private Int64 _retryTotal;
        private Int64 _receivedTotal;
        private Int64 _failedTotal;
        private SessionRow _selectedSession;
        private String _statusError = "";
        private String _uptime = "";
        private String _configError = "";
        private String _totals = "";
        /// <summary>
        /// Edition and licensee from the last status reply, used by EditionTitle and EditionDetail
        /// only while the shell's license is not known.
        /// </summary>
        private String _statusEdition = "";
        private String _licensee = "";

        public DashboardViewModel(MainViewModel shell)
        {
            _shell = shell;
            // The card commands take the card as their parameter and read its flags in
            // can-execute, so their buttons are disabled for cards that are offline or in the
            // wrong state.
            PauseCommand = new RelayCommand(p => ServerAction(p as ServerCard, "server.pause", "paused"),
                                            p => p is ServerCard && ((ServerCard)p).CanPause);
            ResumeCommand = new RelayCommand(p => ServerAction(p as ServerCard, "server.resume", "resumed"),
                                             p => p is ServerCard && ((ServerCard)p).CanResume);
            TestMailCommand = new RelayCommand(p => SendTestMail(p as ServerCard),
                                               p => p is ServerCard && ((ServerCard)p).IsLive);
            // Session kill works on SelectedSession instead of a parameter, so it is enabled only
            // while a row is selected.
            KillSessionCommand = new RelayCommand(KillSession, () => SelectedSession != null);
            OpenQueueCommand = new RelayCommand(() => _shell.Navigate(Page.Queue));
            // A license change re-reads both edition strings, since either getter may switch
            // between the license and the status fallback.
            _shell.LicenseChanged += (s, e) =>
            {
                OnPropertyChanged("EditionTitle");
                OnPropertyChanged("EditionDetail");
            };
        }

        public String EditionTitle
        {
            get
            {
                // Without a known license, a reported edition "E" gives "E edition", and no
                // reported edition gives "Edition unknown".
                if (!_shell.IsLicenseKnown)
                    return String.IsNullOrEmpty(_statusEdition) ? "Edition unknown" : _statusEdition + " edition";
                return _shell.License.EditionText + " edition";
            }
        }

        public String EditionDetail
        {
            get
            {
                // The hint appears only while the service is stopped, because a running service
                // reports the edition with its next status.
                if (!_shell.IsLicenseKnown)
                    return _shell.IsServiceRunning ? "" : "The edition is reported by the service. Start the service to see it.";
                var status = _shell.LicenseStatus;
                // Non-empty pieces are joined with a middle dot, e.g. licensee and state give
                // "licensee · state", and no pieces give an empty string; a date is added only for
                // professional licenses, and any date from one day before LifetimeUtc onward reads
                // as lifetime.
                var parts = new List<String>();
                if (!String.IsNullOrEmpty(_licensee))
                    parts.Add(_licensee);
                if (!String.IsNullOrEmpty(status.StateText))
                    parts.Add(status.StateText);
                // "valid until 2099-12-31" is the lifetime convention and
                // would read as an expiry date.
                if (status.ValidUntilUtc.HasValue && _shell.IsProfessional)
                    parts.Add(status.ValidUntilUtc.Value >= LicenseStatusInfo.LifetimeUtc.AddDays(-1)
                                  ? "lifetime license"
                                  : "valid until " + status.ValidUntilUtc.Value.ToString("yyyy-MM-dd",
                                                                                         CultureInfo.CurrentCulture));
                return String.Join(" · ", parts);
            }
        }

        public MainViewModel Shell { get { return _shell; } }

        public ICommand PauseCommand { get; }

        public ICommand ResumeCommand { get; }

        public ICommand TestMailCommand { get; }

        public ICommand KillSessionCommand { get; }

        public ICommand OpenQueueCommand { get; }

        public ObservableCollection<ServerCard> Servers { get; } = new ObservableCollection<ServerCard>();

        public ObservableCollection<String> Warnings { get; } = new ObservableCollection<String>();

        public ObservableCollection<SessionRow> Sessions { get; } = new ObservableCollection<SessionRow>();

        public Boolean HasLiveStatus
        {
            get { return _hasLiveStatus; }
            private set { Set(ref _hasLiveStatus, value); }
        }

        public String StatusError
        {
            get { return _statusError; }
            private set { Set(ref _statusError, value); }
        }

        public String Uptime
        {
            get { return _uptime; }
            private set { Set(ref _uptime, value); }
        }

        public String ConfigError
        {
            get { return _configError; }
            private set { Set(ref _configError, value); }
        }

        public String Totals
        {
            get { return _totals; }
            private set { Set(ref _totals, value); }
        }

        public Int64 QueueTotal
        {
            get { return _queueTotal; }
            private set { Set(ref _queueTotal, value); }
        }

        public Int64 RetryTotal
        {
            get { return _retryTotal; }
            private set { Set(ref _retryTotal, value); }
        }

        public Int64 ReceivedTotal
        {
            get { return _receivedTotal; }
            private set { Set(ref _receivedTotal, value); }
        }

        public Int64 FailedTotal
        {
            get { return _failedTotal; }
            private set { Set(ref _failedTotal, value); }
        }

        /// <summary>
        /// The setter is public so the view can bind the selection; ShowStatus sets it again after
        /// every rebuild.
        /// </summary>
        public SessionRow SelectedSession
        {
            get { return _selectedSession; }
            set { Set(ref _selectedSession, value); }
        }

        /// <summary>
        /// What Schannel negotiates on this machine.
        /// </summary>
        public Boolean Tls13Available { get { return Net.TlsSupport.IsTls13Available; } }

        public String Tls13Explanation { get { return Net.TlsSupport.Tls13Explanation; } }

        /// <summary>
        /// Reads the saved configuration, not pending edits; any value other than the three listed
        /// falls back to the Windows default text.
        /// </summary>
        public String TlsProtocolsText
        {
            get
            {
                switch (_shell.Config.SavedConfig.Global.TlsProtocols)
                {
                    case TlsProtocolOption.Tls12Only: return "Configured: TLS 1.2 only";
                    case TlsProtocolOption.Tls12And13: return "Configured: TLS 1.2 and TLS 1.3";
                    case TlsProtocolOption.RequireTls13: return "Configured: TLS 1.3 only";
                }
                return "Configured: Windows default (Schannel)";
            }
        }

        /// <summary>
        /// Asks the service. Reentrant calls while one is still pending are
        /// dropped, so a slow admin pipe cannot pile timer ticks up.
        /// </summary>
        public void Refresh(Boolean silent = false)
        {
            // Raised before the running check, so the TLS text follows the saved configuration
            // even while the service is offline.
            OnPropertyChanged("TlsProtocolsText");
            // A stopped service needs no round trip and resets the page even while an earlier
            // request is still pending, because this check comes before the reentrancy guard.
            if (!_shell.IsServiceRunning)
            {
                ShowOffline();
                return;
            }
            if (_refreshing)
                return;
            _refreshing = true;
            _shell.RunAsync(
                "Reading the service status",
                () =>
                {
                    // A failing status call is not caught here, so it goes to RunAsync's error
                    // callback and the page turns offline.
                    var status = _shell.Backend.Send("status").Status;
                    // A service that answers "status" but rejects "sessions"
                    // should still show its servers; the session list is the
                    // part of the dashboard that degrades, not the whole page.
                    List<SessionInfo> sessions;
                    try
                    {
                        // A reply without a session list counts as no sessions.
                        sessions = _shell.Backend.Send("sessions").Sessions ?? new List<SessionInfo>();
                    }
                    catch (InvalidOperationException)
                    {
                        sessions = new List<SessionInfo>();
                    }
                    // Both replies travel to the completion callback as one tuple.
                    return new Tuple<ServiceStatusInfo, List<SessionInfo>>(status, sessions);
                },
                r =>
                {
                    // The guard is reset before the page is rebuilt, so a Refresh triggered during
                    // the rebuild is not dropped.
                    _refreshing = false;
                    ShowStatus(r.Item1, r.Item2);
                },
                ex =>
                {
                    _refreshing = false;
                    ShowOffline(ex.Message);
                },
                silent);
        }

        /// <summary>
        /// An id missing from the configuration, or a configured server with no name, gives e.g.
        /// "Server 7" for id 7.
        /// </summary>
        private String ServerName(Int32 id)
        {
            var config = _shell.Config.SavedConfig.VirtualServers.FirstOrDefault(s => s.Id == id);
            return config?.Name ?? "Server " + id;
        }

        private void ShowStatus(ServiceStatusInfo status, List<SessionInfo> sessions)
        {
            // A null status is treated as a failure rather than as a service with no servers.
            if (status == null)
            {
                ShowOffline("The service returned no status.");
                return;
            }
            HasLiveStatus = true;
            StatusError = "";
            ConfigError = status.ConfigError ?? "";
            // The status call carries the edition.
            _statusEdition = status.Edition ?? "";
            _licensee = status.Licensee ?? "";
            OnPropertyChanged("EditionTitle");
            OnPropertyChanged("EditionDetail");

            // StartedUtc is marked as UTC so ToLocalTime shifts it, and a default StartedUtc hides
            // the uptime line altogether.
            var started = DateTime.SpecifyKind(status.StartedUtc, DateTimeKind.Utc);
            var uptime = DateTime.UtcNow - started;
            // An uptime of 1 day 3 h 5 min prints "(1 d 3 h 5 min)"; under one day the day part is
            // left out, giving "(3 h 5 min)".
            Uptime = status.StartedUtc == default(DateTime)
                         ? ""
                         : string.Format(CultureInfo.CurrentCulture,
                                         "Running since {0:yyyy-MM-dd HH:mm} ({1}{2} h {3} min) · service version {4}",
                                         started.ToLocalTime(),
                                         uptime.TotalDays >= 1 ? ((Int32)uptime.TotalDays) + " d " : "",
                                         uptime.Hours,
                                         uptime.Minutes,
                                         status.Version);

            // The selected session id is taken before Sessions is cleared, so the selection can be
            // found again among the new rows.
            var selectedId = SelectedSession != null ? SelectedSession.Info.Id : null;
            // Cards are replaced, not patched, because ServerCard raises no change notifications.
            Servers.Clear();
            foreach (var s in status.Servers ?? new List<ServerStatusInfo>())
            {
                // Running maps to Ok, Paused to Warn, Faulted to Danger and any other state to
                // Idle; listeners are joined with three spaces, and a last error gets its local
                // time prefixed when the reply carries one.
                Servers.Add(new ServerCard
                {
                    Id = s.Id,
                    Name = s.Name,
                    StateText = s.State.ToString(),
                    Tone = s.State == ServerState.Running ? Tone.Ok
                         : s.State == ServerState.Paused ? Tone.Warn
                         : s.State == ServerState.Faulted ? Tone.Danger
                         : Tone.Idle,
                    Listeners = s.Listeners == null || s.Listeners.Count == 0
                                    ? "No listener"
                                    : string.Join("   ", s.Listeners),
                    Sessions = FormatCount(s.ActiveSessions),
                    Queue = FormatCount(s.QueueCount),
                    Retry = FormatCount(s.RetryCount),
                    Received = FormatCount(s.MessagesReceived),
                    Delivered = FormatCount(s.MessagesDelivered),
                    Failed = FormatCount(s.MessagesFailed),
                    LastError = String.IsNullOrEmpty(s.LastError)
                                    ? ""
                                    : (s.LastErrorUtc.HasValue
                                           ? DateTime.SpecifyKind(s.LastErrorUtc.Value, DateTimeKind.Utc).ToLocalTime()
                                                 .ToString("HH:mm:ss") + "  "
                                           : "") + s.LastError,
                    IsLive = true,
                    IsPaused = s.State == ServerState.Paused
                });
            }
            // A reply without warnings clears the list.
            Warnings.Clear();
            foreach (var w in status.Warnings ?? new List<String>())
                Warnings.Add(w);

            Sessions.Clear();
            // Sessions are listed oldest first, and each is labelled with the configured name of
            // its server.
            foreach (var x in sessions.OrderBy(x => x.StartedUtc))
                Sessions.Add(new SessionRow { Info = x, ServerName = ServerName(x.ServerId) });
            // Reselect by id: the rows are replaced on every poll.
            SelectedSession = Sessions.FirstOrDefault(x => x.Info.Id == selectedId);

            // Totals sum over all reported servers; with none, every total is 0.
            var all = status.Servers ?? new List<ServerStatusInfo>();
            QueueTotal = all.Sum(s => s.QueueCount);
            RetryTotal = all.Sum(s => s.RetryCount);
            ReceivedTotal = all.Sum(s => s.MessagesReceived);
            FailedTotal = all.Sum(s => s.MessagesFailed);
            // The Queue page badge shows the formatted queue count, e.g. 1234 as "1,234" in an
            // English culture, and is empty at zero.
            _shell.NavItems[(Int32)Page.Queue].Badge = QueueTotal > 0 ? FormatCount(QueueTotal) : "";
            // New cards and selection change what the commands may do, so bound commands are asked
            // to re-check can-execute.
            CommandManagerHelper.Requery();
        }

        /// <summary>
        /// What the cards show when nothing answers: the configured servers
        /// with their state, no numbers.
        /// </summary>
        private void ShowOffline(String error = null)
        {
            // Offline cards keep IsLive false, so pause, resume and test mail are disabled on
            // them.
            HasLiveStatus = false;
            StatusError = error ?? "";
            Uptime = "";
            ConfigError = "";
            Servers.Clear();
            foreach (var s in _shell.Config.SavedConfig.VirtualServers)
            {
                // Enabled servers read "Stopped" and disabled ones "Disabled"; listeners come from
                // the configured bindings, and the counters show a dash instead of a number.
                Servers.Add(new ServerCard
                {
                    Id = s.Id,
                    Name = s.Name,
                    StateText = s.Enabled ? "Stopped" : "Disabled",
                    Tone = Tone.Idle,
                    Listeners = s.Bindings.Count == 0 ? "No listener" : string.Join("   ", s.Bindings.Select(b => b.ToString())),
                    Sessions = "–",
                    Queue = "–",
                    Retry = "–",
                    Received = "–",
                    Delivered = "–",
                    Failed = "–",
                    LastError = ""
                });
            }
            Warnings.Clear();
            Sessions.Clear();
            // Totals drop to zero and the queue badge is cleared, so no stale numbers remain from
            // the last live status.
            QueueTotal = RetryTotal = ReceivedTotal = FailedTotal = 0;
            _shell.NavItems[(Int32)Page.Queue].Badge = "";
        }

        /// <summary>
        /// "N0" drops decimals and uses the current culture's group separator.
        /// </summary>
        private static String FormatCount(Int64 n)
        {
            return n.ToString("N0", CultureInfo.CurrentCulture);
        }

        /// <summary>
        /// Sends the command with the card id in invariant digits. On success it shows e.g. "Relay
        /// paused." and refreshes silently; on failure it shows an error dialog naming the server.
        /// </summary>
        private void ServerAction(ServerCard card, String command, String verb)
        {
            if (card == null)
                return;
            _shell.RunAsync(
                "Sending command",
                () => _shell.Backend.Send(command, "server", card.Id.ToString(CultureInfo.InvariantCulture)),
                r =>
                {
                    _shell.StatusMessage = card.Name + " " + verb + ".";
                    Refresh(true);
                },
                ex => _shell.Dialogs.Error(card.Name + " could not be " + verb, ex.Message));
        }

        private void SendTestMail(ServerCard card)
        {
            if (card == null)
                return;
            var to = _shell.Dialogs.Prompt(
                "Send a test message",
                "The service queues a test message on \"" + card.Name + "\" and delivers it like any other mail. Recipient:",
                "",
                "Send");
            // A null reply means the prompt was cancelled; otherwise the address is trimmed before
            // it is validated.
            if (to == null)
                return;
            to = to.Trim();
            if (!Services.InputRules.IsMailAddress(to))
            {
                _shell.Dialogs.Error("Invalid recipient", "\"" + to + "\" is not a valid e-mail address.");
                return;
            }
            // The sender is a fixed local part at the lowercased machine name.
            var from = "mailrelay-test@" + Environment.MachineName.ToLowerInvariant();
            // If the reply carries a message, that message replaces the default confirmation text.
            _shell.RunAsync(
                "Queuing test message",
                () => _shell.Backend.Send("testmail",
                                          "server", card.Id.ToString(CultureInfo.InvariantCulture),
                                          "from", from,
                                          "to", to,
                                          "subject", "NorneTec MailRelay test message"),
                r => _shell.StatusMessage = String.IsNullOrEmpty(r.Message)
                                                ? "Test message to " + to + " queued. Follow it in Message tracking."
                                                : r.Message,
                ex => _shell.Dialogs.Error("The test message could not be queued", ex.Message));
        }

        private void KillSession()
        {
            // The row is captured before the confirm dialog, so a refresh while the dialog is open
            // does not change which session is killed.
            var row = SelectedSession;
            if (row == null)
                return;
            if (!_shell.Dialogs.Confirm(
                    "Disconnect this session?",
                    "The SMTP connection from " + row.Info.Remote + " is closed immediately. A message in transfer is discarded and the client has to send it again.",
                    "Disconnect",
                    danger: true))
                return;
            _shell.RunAsync(
                "Disconnecting",
                () => _shell.Backend.Send("session.kill", "id", row.Info.Id),
                r =>
                {
                    _shell.StatusMessage = "Session disconnected.";
                    Refresh(true);
                },
                ex => _shell.Dialogs.Error("The session could not be disconnected", ex.Message));
        }
    }

    internal static class CommandManagerHelper
    {
        /// <summary>
        /// Raises CommandManager's RequerySuggested so that bound commands re-check whether they
        /// can execute.
        /// </summary>
        public static void Requery()
        {
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
