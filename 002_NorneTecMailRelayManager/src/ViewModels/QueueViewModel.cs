/*
 * Shows the relay's mail queue. Refresh asks the backend for "queue.list", wraps each item in a
 * QueueRow carrying its virtual server name, and binds the rows through a collection view that
 * sorts newest first and filters by server and search text. Selecting a row fetches "queue.get"
 * details in the background and checks whether the stored message file exists, which enables
 * opening or saving it. Retry and delete send their own backend commands and then call Refresh, so
 * the grid, count text and navigation badge are rebuilt from the service's answer. Rows are
 * cleared while the shell reports the service as not running or the last read failed.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>Tree filter: null id means all virtual servers.</summary>
    internal sealed class ServerFilter
    {
        /// <summary>
        /// Compared with QueueItemInfo.ServerId in Matches; the null entry is the first one
        /// OnConfigChanged adds.
        /// </summary>
        public int? Id { get; set; }
        public string Name { get; set; }
        public override string ToString() { return Name; }
    }

    /// <summary>One grid row.</summary>
    internal sealed class QueueRow
    {
        public QueueRow(QueueItemInfo info, string serverName)
        {
            Info = info;
            ServerName = serverName;
        }

        public QueueItemInfo Info { get; }
        public string ServerName { get; }
        public DateTime ReceivedUtc { get { return Info.ReceivedUtc; } }
        public DateTime? NextAttemptUtc { get { return Info.NextAttemptUtc; } }
        /// <summary>
        /// An empty or null sender is shown as "&lt;&gt;".
        /// </summary>
        public string Sender { get { return string.IsNullOrEmpty(Info.Sender) ? "<>" : Info.Sender; } }
        // Once a message has been partly delivered and the rest deferred, the pending count is shown
        // next to the recipient list.
        public string Recipients
        {
            get
            {
                // Example: 3 recipients with 1 pending give the recipient text followed by " (1 of
                // 3 pending)"; a single-recipient message never shows the count.
                return Info.RecipientCount > 1 && Info.PendingCount != Info.RecipientCount
                    ? string.Format("{0} ({1} of {2} pending)", Info.Recipients, Info.PendingCount, Info.RecipientCount)
                    : Info.Recipients;
            }
        }

        public string Subject { get { return Info.Subject; } }
        public long SizeBytes { get { return Info.SizeBytes; } }
        public int Attempts { get { return Info.Attempts; } }
        public string StateText { get { return Info.State.ToString(); } }
        public Tone Tone
        {
            get
            {
                // Processing maps to Accent, NextAttempt to Warn and every other state to Idle.
                return Info.State == QueueItemState.Processing ? Tone.Accent
                    : Info.State == QueueItemState.NextAttempt ? Tone.Warn
                    : Tone.Idle;
            }
        }

        public string LastError { get { return Info.LastError; } }
    }

    /// <summary>The queue page.</summary>
    internal sealed class QueueViewModel : ObservableObject
    {
        private readonly MainViewModel _shell;
        private QueueRow _selected;
        private QueueItemDetail _detail;
        /// <summary>
        /// Set only through SetDetail, from the background existence check on the message path.
        /// </summary>
        private bool _messageFileExists;
        private ServerFilter _serverFilter;
        private bool _loaded;
        /// <summary>
        /// Keeps Refresh from starting a second queue read before the first one has answered.
        /// </summary>
        private bool _loading;
        private readonly List<QueueRow> _rows = new List<QueueRow>();
        private string _search = "";
        /// <summary>
        /// Empty while the queue can be read; holds the error text after a failed read, and any
        /// text here makes Available false.
        /// </summary>
        private string _unavailable = "";
        private string _countText = "";

        public ObservableCollection<ServerFilter> ServerFilters { get; } = new ObservableCollection<ServerFilter>();

        public QueueViewModel(MainViewModel shell)
        {
            _shell = shell;
            Rows = new ObservableCollection<QueueRow>();
            // Filtering and sorting happen in this view, so Rows always holds the full list
            // returned by the backend.
            View = CollectionViewSource.GetDefaultView(Rows);
            View.Filter = o => Matches((QueueRow)o);
            View.SortDescriptions.Add(new SortDescription("ReceivedUtc", ListSortDirection.Descending));

            RefreshCommand = new RelayCommand(Refresh);
            // Retry and delete need a selection and an available queue; "*" as the id asks the
            // backend to retry every message.
            RetryCommand = new RelayCommand(() => Retry(Selected?.Info.Id), () => Selected != null && Available);
            RetryAllCommand = new RelayCommand(() => Retry("*"), () => Rows.Count > 0 && Available);
            DeleteCommand = new RelayCommand(Delete, () => Selected != null && Available);
            OpenMessageCommand = new RelayCommand(OpenMessage, () => HasMessageFile);
            SaveMessageCommand = new RelayCommand(SaveMessage, () => HasMessageFile);

            OnConfigChanged();
        }

        public MainViewModel Shell { get { return _shell; } }

        public ObservableCollection<QueueRow> Rows { get; }
        public ICollectionView View { get; }

        public ICommand RefreshCommand { get; }
        public ICommand RetryCommand { get; }
        public ICommand RetryAllCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand OpenMessageCommand { get; }
        public ICommand SaveMessageCommand { get; }

        public bool Available { get { return _shell.IsServiceRunning && _unavailable.Length == 0; } }
        public string UnavailableText
        {
            get { return _unavailable; }
            // Available and ShowUnavailable depend on this text, so both are announced with it.
            private set { Set(ref _unavailable, value); OnPropertyChanged("Available"); OnPropertyChanged("ShowUnavailable"); }
        }

        /// <summary>
        /// True when the service is not running even though UnavailableText is then empty.
        /// </summary>
        public bool ShowUnavailable { get { return !_shell.IsServiceRunning || _unavailable.Length > 0; } }
        public string CountText
        {
            get { return _countText; }
            private set { Set(ref _countText, value); }
        }

        public bool IsEmpty { get { return Available && Rows.Count == 0; } }

        public ServerFilter SelectedServerFilter
        {
            get { return _serverFilter; }
            set { if (Set(ref _serverFilter, value)) ApplyFilter(); }
        }

        public string Search
        {
            get { return _search; }
            set { if (Set(ref _search, value ?? "")) ApplyFilter(); }
        }

        public QueueRow Selected
        {
            get { return _selected; }
            set
            {
                if (!Set(ref _selected, value))
                    return;
                // The old detail is cleared at once so the pane does not show the previous message
                // while the new one loads.
                Detail = null;
                OnPropertyChanged("HasSelection");
                if (value != null)
                    LoadDetail(value.Info.Id);
            }
        }

        public bool HasSelection { get { return _selected != null; } }

        public QueueItemDetail Detail
        {
            get { return _detail; }
            private set { SetDetail(value, false); }
        }

        private void SetDetail(QueueItemDetail value, bool fileExists)
        {
            _detail = value;
            // The file flag is kept only with a non-null detail; requerying commands lets the Open
            // and Save buttons follow HasMessageFile.
            _messageFileExists = value != null && fileExists;
            OnPropertyChanged("Detail");
            OnPropertyChanged("HasMessageFile");
            OnPropertyChanged("DetailRecipients");
            CommandManager.InvalidateRequerySuggested();
        }

        public List<RecipientInfo> DetailRecipients
        {
            // Returns an empty list rather than null when there is no detail.
            get { return _detail?.Recipients ?? new List<RecipientInfo>(); }
        }

        public bool HasMessageFile
        {
            get { return _detail != null && _messageFileExists; }
        }

        public void OnConfigChanged()
        {
            // The filter is remembered by virtual server Id, so a renamed server stays selected.
            int? current = _serverFilter == null ? null : _serverFilter.Id;
            ServerFilters.Clear();
            ServerFilters.Add(new ServerFilter { Id = null, Name = "All virtual servers" });
            foreach (VirtualServerConfig s in _shell.Config.SavedConfig.VirtualServers)
                ServerFilters.Add(new ServerFilter { Id = s.Id, Name = s.Name });
            // Assigns the field directly, bypassing the setter's ApplyFilter; index 0 is always
            // the "All virtual servers" entry added above.
            _serverFilter = ServerFilters.FirstOrDefault(f => f.Id == current) ?? ServerFilters[0];
            OnPropertyChanged("SelectedServerFilter");
            // A fallback to all servers shows the rows that the old filter hid.
            if (_serverFilter.Id != current) ApplyFilter();
        }

        public void Activate()
        {
            // Reloads on the first visit, and again on each visit while the queue is unavailable.
            if (!_loaded || !Available)
                Refresh();
        }

        public void Refresh()
        {
            // ShowUnavailable reads the service state directly, so it is announced before anything
            // else.
            OnPropertyChanged("ShowUnavailable");
            if (!_shell.IsServiceRunning)
            {
                // A stopped service clears the rows without an error message; ShowUnavailable is
                // then true because of the service state alone.
                UnavailableText = "";
                ClearRows();
                CountText = "";
                return;
            }
            if (_loading)
                return;
            _loading = true;
            // The selection is kept by message Id because the rows are rebuilt from scratch.
            string selectedId = Selected?.Info.Id;
            _shell.RunAsync(
                "Reading the queue",
                delegate { return _shell.Backend.Send("queue.list").Queue ?? new List<QueueItemInfo>(); },
                delegate(List<QueueItemInfo> list)
                {
                    _loading = false;
                    _loaded = true;
                    UnavailableText = "";
                    // Items whose server Id is missing from the saved configuration are labelled
                    // "Server " plus the Id, for example "Server 7".
                    Dictionary<int, string> names = _shell.Config.SavedConfig.VirtualServers.ToDictionary(s => s.Id, s => s.Name);
                    Rows.Clear();
                    foreach (QueueItemInfo item in list)
                        Rows.Add(new QueueRow(item, names.TryGetValue(item.ServerId, out string name) ? name : "Server " + item.ServerId));
                    // Filtering runs before reselection so CountText is current; if the kept Id is
                    // gone from the queue, Selected becomes null.
                    ApplyFilter();
                    Selected = Rows.FirstOrDefault(r => r.Info.Id == selectedId);
                    // Sets the badge of the queue navigation entry to the message count, or
                    // clears it when the queue is empty.
                    _shell.NavItems[(int)Page.Queue].Badge = Rows.Count > 0 ? Rows.Count.ToString("N0") : "";
                    OnPropertyChanged("IsEmpty");
                },
                delegate(Exception ex)
                {
                    _loading = false;
                    ClearRows();
                    // A ServiceUnavailableException's message is shown as it is; any other failure
                    // is prefixed with "The queue could not be read: ".
                    UnavailableText = ex is ServiceUnavailableException ? ex.Message : "The queue could not be read: " + ex.Message;
                    CountText = "";
                    OnPropertyChanged("IsEmpty");
                });
        }

        private void ClearRows()
        {
            // Clearing Selected also drops the detail through its setter; the badge is emptied
            // because no rows remain to count.
            Selected = null;
            Detail = null;
            Rows.Clear();
            _shell.NavItems[(int)Page.Queue].Badge = "";
            OnPropertyChanged("IsEmpty");
            CommandManager.InvalidateRequerySuggested();
        }

        private bool Matches(QueueRow r)
        {
            // A filter with an Id hides rows from other servers; the null-Id entry lets every
            // server through.
            if (_serverFilter != null && _serverFilter.Id.HasValue && r.Info.ServerId != _serverFilter.Id.Value)
                return false;
            // An empty search matches every row; otherwise the typed text, untrimmed, is looked
            // for in sender, recipients, subject, message Id and last error, ignoring case.
            return _search.Length == 0
                || Contains(r.Info.Sender) || Contains(r.Info.Recipients) || Contains(r.Info.Subject)
                || Contains(r.Info.Id) || Contains(r.Info.LastError);
        }

        private bool Contains(string s)
        {
            // A message with no return path has no sender text; such a row simply does not match
            // what was typed.
            return s != null && s.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private void ApplyFilter()
        {
            // Refresh makes the view run Matches again and reapply the sort; the shown count is
            // then read from the view.
            View.Refresh();
            int shown = View.Cast<object>().Count();
            int waiting = Rows.Count(r => r.Info.State == QueueItemState.NextAttempt);
            // Example: 10 rows with 3 passing the filter and 2 in NextAttempt give "3 of 10
            // message(s) · 2 waiting for retry"; the waiting count covers all rows, not only the
            // shown ones.
            CountText = Rows.Count == 0
                ? "The queue is empty."
                : (shown == Rows.Count
                    ? string.Format("{0:N0} message(s)", Rows.Count)
                    : string.Format("{0:N0} of {1:N0} message(s)", shown, Rows.Count))
                  + (waiting > 0 ? string.Format(" · {0:N0} waiting for retry", waiting) : "");
        }

        private void LoadDetail(string id)
        {
            _shell.RunAsync(
                "Reading message details",
                delegate
                {
                    // Fetch the details and check in the same background step whether the stored .eml exists.
                    QueueItemDetail detail = _shell.Backend.Send("queue.get", "id", id).Detail;
                    // The file flag is true only when the detail names a message path and a file
                    // exists there.
                    return Tuple.Create(detail, detail != null && !string.IsNullOrEmpty(detail.MessagePath)
                                                && System.IO.File.Exists(detail.MessagePath));
                },
                delegate(Tuple<QueueItemDetail, bool> r)
                {
                    // A detail that arrives after another row has been selected is dropped.
                    if (Selected?.Info.Id == id)
                        SetDetail(r.Item1, r.Item2);
                },
                delegate(Exception ex)
                {
                    if (Selected?.Info.Id == id)
                        Detail = new QueueItemDetail { Info = Selected.Info, Headers = "The details could not be read: " + ex.Message };
                },
                true);
        }

        private void Retry(string id)
        {
            // With no selection the id is null, and nothing happens.
            if (id == null)
                return;
            // Retrying everything needs confirmation; a single message is retried without asking.
            if (id == "*" && !_shell.Dialogs.Confirm("Retry all messages now?",
                    "All queued messages are scheduled for immediate delivery.", "Retry all"))
                return;
            _shell.RunAsync(
                "Scheduling retry",
                delegate { return _shell.Backend.Send("queue.retry", "id", id); },
                delegate(AdminResponse r)
                {
                    // The backend's own message is preferred; the built-in text is used only when
                    // it sends none.
                    _shell.StatusMessage = string.IsNullOrEmpty(r.Message)
                        ? (id == "*" ? "All messages scheduled for delivery." : "Message scheduled for delivery.")
                        : r.Message;
                    Refresh();
                },
                delegate(Exception ex) { _shell.Dialogs.Error("Retry failed", ex.Message); });
        }

        private void Delete()
        {
            // The row is captured before the dialog so the delete targets the message that was
            // confirmed, even if the selection changes meanwhile.
            QueueRow row = Selected;
            if (row == null)
                return;
            // Starts unchecked; the dialog writes the checkbox state back through the ref
            // argument, and it is sent as "true" or "false".
            bool ndr = false;
            if (!_shell.Dialogs.ConfirmWithOption(
                    "Delete this message from the queue?",
                    "From " + row.Sender + " to " + row.Info.Recipients + "\n\"" + row.Subject
                    + "\"\n\nThe message cannot be restored.",
                    "Delete",
                    true,
                    "Send a non-delivery report (NDR) to the sender",
                    ref ndr))
                return;
            _shell.RunAsync(
                "Deleting message",
                delegate { return _shell.Backend.Send("queue.delete", "id", row.Info.Id, "ndr", ndr ? "true" : "false"); },
                delegate(AdminResponse r)
                {
                    _shell.StatusMessage = string.IsNullOrEmpty(r.Message)
                        ? "Message deleted" + (ndr ? "; an NDR is sent to the sender." : ".")
                        : r.Message;
                    Refresh();
                },
                delegate(Exception ex) { _shell.Dialogs.Error("The message could not be deleted", ex.Message); });
        }

        private void OpenMessage()
        {
            try
            {
                // Opened as a copy with an .eml extension; failures become an error dialog instead
                // of leaving the command.
                FileHelpers.OpenCopy(_detail.MessagePath, ".eml");
            }
            catch (Exception ex)
            {
                _shell.Dialogs.Error("The message could not be opened", ex.Message);
            }
        }

        private void SaveMessage()
        {
            try
            {
                // The suggested name is the subject plus ".eml", or "message.eml" when there is no
                // selection or no subject.
                string saved = FileHelpers.SaveCopyAs(_shell.Dialogs.Owner, _detail.MessagePath,
                    (Selected?.Subject ?? "message") + ".eml",
                    "E-mail message (*.eml)|*.eml|All files (*.*)|*.*");
                // A null result means no file was written, and no status is set.
                if (saved != null)
                    _shell.StatusMessage = "Saved to " + saved;
            }
            catch (Exception ex)
            {
                _shell.Dialogs.Error("The message could not be saved", ex.Message);
            }
        }
    }
}
