/*
 * Shows the relay's tracking log: the list of logged days and the selected day's events are read
 * through the shell's RunAsync, and the result callbacks update the view. A per-day cache is
 * shared by day loading and by the timeline search, so every access to it is taken under a lock.
 * ApplyFilter turns the loaded events into newest-first grid rows, filtered by checked event type
 * and a free-text search and capped at MaxShown. Selecting a row builds a timeline of events that
 * share its queue id. A toggle swaps the grid for a protocol transcript, and refresh and
 * activation calls are passed on to that transcript.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Services;
using NorneTec.MailRelay.Tracking;

namespace NorneTec.MailRelay.Manager.ViewModels;

/// <summary>One row of the tracking grid: the event plus display/copy helpers.</summary>
internal sealed class EventRow
{
    public EventRow(TrackingEvent e, string serverName)
    {
        TrackingEvent = e;
        ServerName = serverName;
        // The local time is computed once here, so Time and DateTimeText always format the same
        // instant.
        Local = e.TimeUtc.ToLocalTime();
    }

    public TrackingEvent TrackingEvent { get; }
    public string ServerName { get; }
    public DateTime Local { get; }

    public string Time => Local.ToString("HH:mm:ss", CultureInfo.CurrentCulture);
    public string DateTimeText => Local.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.CurrentCulture);
    public string Event => TrackingEvent.Event;
    public string Sender => TrackingEvent.Sender;
    /// <summary>
    /// A null recipient list gives an empty string, and Lines then skips it.
    /// </summary>
    public string To => TrackingEvent.Recipients is null ? "" : string.Join(", ", TrackingEvent.Recipients);
    public string Subject => TrackingEvent.Subject;
    public long Size => TrackingEvent.Size;
    /// <summary>
    /// Remote is preferred; Client is shown only when Remote is null or empty.
    /// </summary>
    public string Peer => string.IsNullOrEmpty(TrackingEvent.Remote) ? TrackingEvent.Client : TrackingEvent.Remote;
    public string Response => string.IsNullOrEmpty(TrackingEvent.Response) ? TrackingEvent.Detail : TrackingEvent.Response;
    public string QueueId => TrackingEvent.QueueId;

    /// <summary>Field/value pairs for the details grid and the copy action.</summary>
    public List<KeyValuePair<string, string>> Lines
    {
        get
        {
            var lines = new List<KeyValuePair<string, string>>();
            // Only non-empty values are added, so Lines holds just the fields the event actually
            // carries; for example, an event without TLS data gets no TLS line.
            void Add(string name, string? value) { if (!string.IsNullOrEmpty(value)) lines.Add(new KeyValuePair<string, string>(name, value)); }
            Add("Server", ServerName);
            Add("From", TrackingEvent.Sender);
            Add("To", To);
            Add("Subject", TrackingEvent.Subject);
            // Size is listed only when positive, so a zero size never appears.
            if (TrackingEvent.Size > 0) Add("Size", SizeConverter.Format(TrackingEvent.Size));
            Add("Client", TrackingEvent.Client);
            Add("Remote", TrackingEvent.Remote);
            Add("TLS", TrackingEvent.Tls);
            Add("User", TrackingEvent.User);
            Add("Response", TrackingEvent.Response);
            Add("Detail", TrackingEvent.Detail);
            Add("Message-ID", TrackingEvent.MessageId);
            return lines;
        }
    }
}

/// <summary>
/// Read-only view of the server's tracking log.
/// </summary>
internal sealed class TrackingViewModel : ObservableObject
{
    /// <summary>
    /// Caps the rows ApplyFilter builds; matches beyond the cap are still counted for CountText.
    /// </summary>
    public const int MaxShown = 20000;

    private readonly MainViewModel _shell;
    public TrackingViewModel(MainViewModel shell)
    {
        _shell = shell;
        Protocol = new ProtocolLogViewModel(shell);

        // These twelve types are the known types; each filter calls ApplyFilter back, and events
        // of any other type are never hidden by the type filter.
        foreach (var key in new[] { "Receive", "Pickup", "Deliver", "Drop", "Defer", "Fail",
                                    "Ndr", "Dsn", "Reject", "Badmail", "Retry", "Delete" })
            Filters.Add(new EventFilter(key, ApplyFilter));

        RefreshCommand = new RelayCommand(Refresh);
        AllTypesCommand = new RelayCommand(() =>
        {
            // Every filter is set first and ApplyFilter is then called once for the whole change.
            foreach (var f in Filters) f.SetSilently(true);
            ApplyFilter();
        });
        ProblemsOnlyCommand = new RelayCommand(() =>
        {
            // Problems-only leaves exactly Defer, Fail, Ndr, Reject, Badmail and Dsn checked and
            // unchecks the rest.
            foreach (var f in Filters)
                f.SetSilently(f.Type is "Defer" or "Fail" or "Ndr" or "Reject" or "Badmail" or "Dsn");
            ApplyFilter();
        });
        OpenFolderCommand = new RelayCommand(() => FileHelpers.OpenFolder(_directory));
    }

    public MainViewModel Shell => _shell;

    public ProtocolLogViewModel Protocol { get; }

    public ObservableCollection<DayOption> Days { get; } = new();
    public ObservableCollection<EventFilter> Filters { get; } = new();

    public ICommand RefreshCommand { get; }
    public ICommand AllTypesCommand { get; }
    public ICommand ProblemsOnlyCommand { get; }
    public ICommand OpenFolderCommand { get; }

    private bool _showProtocol;
    /// <summary>True shows the live protocol transcript instead of the event grid.</summary>
    public bool ShowProtocol
    {
        get => _showProtocol;
        set
        {
            // Set returns false for an unchanged value, so the ShowTracking notification and
            // Protocol.Activate run only on a real switch.
            if (!Set(ref _showProtocol, value)) return;
            OnPropertyChanged(nameof(ShowTracking));
            if (value) Protocol.Activate();
        }
    }

    /// <summary>Inverse of <see cref="ShowProtocol"/>, for binding the two toggle buttons.</summary>
    public bool ShowTracking { get => !_showProtocol; set => ShowProtocol = !value; }

    private string _directory = "";
    public string Directory { get => _directory; private set => Set(ref _directory, value); }

    public bool HasDays => Days.Count > 0;

    private IList<EventRow> _events = new List<EventRow>();
    public IList<EventRow> Events { get => _events; private set => Set(ref _events, value); }

    private string _countText = "";
    public string CountText { get => _countText; private set => Set(ref _countText, value); }

    private string _timelineTitle = "";
    public string TimelineTitle { get => _timelineTitle; private set => Set(ref _timelineTitle, value); }

    public bool HasTimeline => Timeline.Count > 0;

    private DayOption? _day;
    public DayOption? SelectedDay
    {
        get => _day;
        // LoadDay runs only for a changed, non-null day; Refresh clears _day first so that
        // re-selecting the same day still reloads it.
        set { if (Set(ref _day, value) && value is not null) LoadDay(value.DayUtc); }
    }

    /// <summary>
    /// _all is the selected day's event list; _cache maps each day to its events and is also used
    /// by the background timeline work.
    /// </summary>
    private List<TrackingEvent> _all = new();
    private readonly Dictionary<DateTime, List<TrackingEvent>> _cache = new();

    private string _search = "";
    public string Search
    {
        get => _search;
        set { if (Set(ref _search, value ?? "")) ApplyFilter(); }
    }

    /// <summary>Set by Refresh; cleared when the configuration changes.</summary>
    private bool _loaded;

    public void OnConfigChanged()
    {
        // Clearing _loaded makes the next Activate re-read; the re-read happens at once only while
        // the tracking page is the current one.
        _loaded = false;
        Protocol.OnConfigChanged();
        if (_shell.IsTracking) Activate();
    }

    public void Activate() { if (ShowProtocol) Protocol.Activate(); if (!_loaded) Refresh(); }

    /// <summary>Re-reads the available days and the selected day from disk.</summary>
    public void Refresh()
    {
        // In protocol mode _loaded stays false, so the event grid is still loaded when Activate
        // runs with the grid showing.
        if (ShowProtocol)
        {
            Protocol.Refresh();
            return;
        }
        _loaded = true;
        Directory = ConfigStore.TrackingDirectory(_shell.Config.SavedConfig);
        // The directory is captured in a local so the background work uses the value resolved
        // here.
        var dir = Directory;
        // The currently selected day is remembered so it can be selected again after the list is
        // rebuilt, falling back to the first day.
        var keep = _day?.DayUtc;
        _shell.RunAsync("Reading tracking days",
            () => TrackingReader.AvailableDays(dir),
            days =>
            {
                lock (_cache) _cache.Clear();
                Days.Clear();
                foreach (var d in days) Days.Add(new DayOption { DayUtc = d });
                OnPropertyChanged(nameof(HasDays));
                var pick = Days.FirstOrDefault(d => d.DayUtc == keep) ?? Days.FirstOrDefault();
                _day = null;            // forces LoadDay even when the same day is kept
                SelectedDay = pick;
                // With no days, setting SelectedDay to null does not call LoadDay, so _all is
                // cleared here to show the empty-log text.
                if (pick is null) { _all = new List<TrackingEvent>(); ApplyFilter(); }
            },
            ex => _shell.Dialogs.Error("The tracking log could not be read", ex.Message));
    }

    private void LoadDay(DateTime dayUtc)
    {
        lock (_cache) _cache.Remove(dayUtc); // re-selecting a day is the refresh button for it
        var dir = Directory;
        _shell.RunAsync("Reading the tracking log",
            () => TrackingReader.ReadDay(dir, dayUtc, 200_000),
            list =>
            {
                lock (_cache) _cache[dayUtc] = list;
                // A day that is no longer selected still gets cached, but its events do not
                // replace the grid, which guards against loads finishing out of order.
                if (_day?.DayUtc != dayUtc) return;
                _all = list;
                // Per-type counts cover the whole day, regardless of the search and of which types
                // are checked.
                foreach (var f in Filters) f.Count = list.Count(e => e.Event == f.Type);
                ApplyFilter();
            },
            ex => _shell.Dialogs.Error("The tracking log could not be read", ex.Message));
    }

    /// <summary>
    /// An id missing from the saved configuration is shown as, for example, "Server 7".
    /// </summary>
    private string ServerName(int id)
        => _shell.Config.SavedConfig.VirtualServers.FirstOrDefault(s => s.Id == id)?.Name
           ?? "Server " + id;

    private bool Matches(TrackingEvent e)
    {
        bool Contains(string? s) => s is not null && s.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0;

        // An empty search matches everything; otherwise a case-insensitive substring match in any
        // text field or in any recipient is enough.
        if (_search.Length == 0) return true;
        return Contains(e.Sender) || e.Recipients is not null && e.Recipients.Any(Contains) || Contains(e.Subject)
               || Contains(e.MessageId) || Contains(e.QueueId) || Contains(e.Client) || Contains(e.Remote) || Contains(e.User)
               || Contains(e.Response) || Contains(e.Detail);
    }

    private void ApplyFilter()
    {
        var checkedTypes = new HashSet<string>(Filters.Where(f => f.IsChecked).Select(f => f.Type));
        var knownTypes = new HashSet<string>(Filters.Select(f => f.Type));
        var rows = new List<EventRow>();
        int total = 0;
        for (int i = _all.Count - 1; i >= 0; i--)       // newest first
        {
            var e = _all[i];
            // A null or unknown event type is never filtered out; for example, an event typed
            // "Custom" still shows under Problems only.
            if (knownTypes.Contains(e.Event ?? "") && !checkedTypes.Contains(e.Event!)) continue;
            if (!Matches(e)) continue;
            total++;
            // total keeps counting past the cap: 25,000 matches out of 30,000 events shows 20,000
            // rows and "Showing the newest 20,000 of 25,000 matching events (30,000 total)".
            if (rows.Count < MaxShown) rows.Add(new EventRow(e, ServerName(e.ServerId)));
        }
        Events = rows;
        CountText = _all.Count == 0 ? HasDays ? "No events on this day." : "No tracking log yet."
            : total > MaxShown ? $"Showing the newest {MaxShown:N0} of {total:N0} matching events ({_all.Count:N0} total)"
            : total == _all.Count ? $"{total:N0} events"
            : $"{total:N0} of {_all.Count:N0} events";
        if (_selected is not null && !rows.Contains(_selected)) Selected = null;
    }

    private EventRow? _selected;
    public EventRow? Selected
    {
        get => _selected;
        // Every change of selection, including to null, rebuilds the timeline.
        set { if (Set(ref _selected, value)) BuildTimeline(); }
    }

    public ObservableCollection<EventRow> Timeline { get; } = new();

    private void BuildTimeline()
    {
        Timeline.Clear();
        var sel = _selected?.TrackingEvent;
        if (sel is null) { TimelineTitle = ""; OnPropertyChanged(nameof(HasTimeline)); return; }

        // The selected day is the anchor; when no day is selected, the event's own UTC date is
        // used.
        var day = (_day?.DayUtc) ?? sel.TimeUtc.Date;
        var dir = Directory;
        // Only days that actually have a log are searched.
        var available = new HashSet<DateTime>(Days.Select(d => d.DayUtc));
        // The search covers the day before, the selected day and the day after, reusing cached day
        // lists and caching any it reads, so events with the same queue id logged on a
        // neighbouring day are found.
        _shell.RunAsync<List<TrackingEvent>>("Following the message",
            () =>
            {
                var found = new List<TrackingEvent>();
                foreach (var d in new[] { day.AddDays(-1), day, day.AddDays(1) })
                    if (available.Contains(d))
                    {
                        List<TrackingEvent>? dayEvents;
                        lock (_cache) _cache.TryGetValue(d, out dayEvents);
                        dayEvents ??= TrackingReader.ReadDay(dir, d, 200_000);
                        lock (_cache) _cache[d] = dayEvents;
                        found.AddRange(dayEvents.Where(e => SameMessage(e, sel)));
                    }
                return found.OrderBy(e => e.TimeUtc).ToList();
            },
            list =>
            {
                // A result for a selection that has since changed is discarded.
                if (!ReferenceEquals(_selected?.TrackingEvent, sel)) return; // selection moved on
                Timeline.Clear();
                foreach (var e in list) Timeline.Add(new EventRow(e, ServerName(e.ServerId)));
                // When nothing is found, the selected row alone is shown.
                if (Timeline.Count == 0) Timeline.Add(_selected!);
                TimelineTitle = string.IsNullOrEmpty(sel.QueueId) ? "Single event (no queue id)"
                    : "Queue id " + sel.QueueId;
                OnPropertyChanged(nameof(HasTimeline));
            },
            null, true);
    }

    /// <summary>
    /// Matches the identical event instance or an event with the same non-empty queue id, compared
    /// case-insensitively; an event with an empty queue id matches only itself.
    /// </summary>
    private static bool SameMessage(TrackingEvent e, TrackingEvent sel)
    {
        if (ReferenceEquals(e, sel)) return true;
        if (!string.IsNullOrEmpty(sel.QueueId)
            && string.Equals(e.QueueId, sel.QueueId, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
