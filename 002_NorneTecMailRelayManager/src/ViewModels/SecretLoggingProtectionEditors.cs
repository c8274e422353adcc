/*
 * Editors for secret fields, OAuth2 client settings, protocol logging, connection protection and
 * protection statistics. SecretEditor reaches a protected string on the model only through getter
 * and setter delegates, keeps the value seen at construction as a baseline for its status text,
 * and moves that baseline in AcceptSaved. LoggingEditor builds one checkbox per W3C field in a
 * fixed order and writes the checked names back to the model as a space-separated string, storing
 * an empty string when the choice equals the built-in default set. ProtectionEditor wraps two
 * string lists with validators, and ProtectionStatsView fills counter tiles for one virtual server
 * from a statistics snapshot.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Input;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>A secret field edited in the dialog. The stored (DPAPI-protected) value never
    /// enters the editor; a typed value replaces it, and clearing removes it when saved.</summary>
    internal sealed class SecretEditor : ObservableObject, ISecretBaseline
    {
        private readonly Func<string> _get;
        private readonly Action<string> _set;
        private readonly Action _changed;
        /// <summary>
        /// The protected value at construction or at the last save; Status compares against it, and
        /// SetPlain falls back to it on empty input.
        /// </summary>
        private string _original;

        public SecretEditor(Func<string> get, Action<string> set, Action changed)
        {
            _get = get;
            _set = set;
            _changed = changed;
            _original = get() ?? "";
            // Each editor registers itself as it is built; AcceptSaved is the member that moves
            // its baseline.
            SecretBaselines.Register(this);
            // Clear empties the model value and raises Cleared so the view can empty its input
            // box. It is enabled only while a value is present.
            ClearCommand = new RelayCommand(() => { _set(""); Cleared?.Invoke(this, EventArgs.Empty); Notify(); },
                () => HasStored);
        }

        /// <summary>Discards the stored value on save.</summary>
        public ICommand ClearCommand { get; }
        public event EventHandler Cleared;

        /// <summary>
        /// Read from the model on each call rather than cached, so it reflects changes made through
        /// any path.
        /// </summary>
        public bool HasStored => !string.IsNullOrEmpty(_get());

        /// <summary>
        /// There are four states: stored and unchanged; stored but different from the baseline (a
        /// new value is pending); empty while the baseline was not (removal pending); both empty.
        /// </summary>
        public string Status => HasStored
            ? (_get() == _original
                ? "Stored (encrypted with DPAPI). Type a new value to replace it."
                : "A new value will be stored (encrypted with DPAPI) when you save.")
            : (_original.Length > 0 ? "The stored value will be removed when you save." : "Not set.");

        /// <summary>
        /// Plain text goes through ConfigStore.ProtectSecret before it reaches the model. Empty
        /// input restores the baseline, so erasing a typed value cancels a pending replacement
        /// instead of deleting the secret; deletion happens only through ClearCommand.
        /// </summary>
        public void SetPlain(string plain)
        {
            // An empty entry keeps the stored value.
            _set(string.IsNullOrEmpty(plain) ? _original : ConfigStore.ProtectSecret(plain));
            Notify();
        }

        /// <summary>Called after saving: the current value becomes the baseline.</summary>
        public void AcceptSaved()
        {
            // Unlike Notify, this does not invoke the changed callback.
            _original = _get() ?? "";
            Cleared?.Invoke(this, EventArgs.Empty); // empty PasswordBox again
            OnPropertyChanged(nameof(HasStored));
            OnPropertyChanged(nameof(Status));
            CommandManager.InvalidateRequerySuggested();
        }

        private void Notify()
        {
            OnPropertyChanged(nameof(HasStored));
            OnPropertyChanged(nameof(Status));
            CommandManager.InvalidateRequerySuggested();
            _changed?.Invoke();
        }
    }

    /// <summary>OAuth2 client settings: client secret and client certificate.</summary>
    internal sealed class OAuth2Editor
    {
        public OAuth2Editor(OAuth2Config model, Func<bool, CertificateChoice> pick, Action changed)
        {
            Model = model;
            // The certificate reference is created if missing because CertificateRefEditor is
            // bound to this exact object.
            model.ClientCertificate = model.ClientCertificate ?? new CertificateRef();
            ClientSecret = new SecretEditor(() => Model.ProtectedClientSecret,
                v => Model.ProtectedClientSecret = v, changed);
            ClientCertificate = new CertificateRefEditor(model.ClientCertificate, true, pick, changed);
        }

        public OAuth2Config Model { get; }
        public SecretEditor ClientSecret { get; }
        public CertificateRefEditor ClientCertificate { get; }
    }

    /// <summary>One selectable W3C field (checkbox entry).</summary>
    internal sealed class W3CFieldChoice : ObservableObject
    {
        private bool _isChecked;
        private readonly Action _changed;

        public W3CFieldChoice(string name, string label, bool isChecked, Action changed)
        {
            Name = name;
            Label = label;
            _isChecked = isChecked;
            _changed = changed;
        }

        public string Name { get; }
        public string Label { get; }
        public bool IsChecked
        {
            get => _isChecked;
            // The callback runs only when the value actually changes; LoggingEditor passes
            // OnFieldChanged here.
            set { if (Set(ref _isChecked, value)) _changed(); }
        }
    }

    /// <summary>The virtual server's protocol log settings: format plus the format's options and,
    /// for W3C, the selectable fields in IIS display order.</summary>
    internal sealed class LoggingEditor : ObservableObject
    {
        private readonly Action _changed;
        /// <summary>
        /// True while SetFields updates many checkboxes, so OnFieldChanged writes the model once at
        /// the end instead of once per box.
        /// </summary>
        private bool _updating;

        /// <summary>Display labels of the W3C fields. Labels are fixed IIS names, not translated.</summary>
        private static readonly Dictionary<string, string> Labels =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["date"] = "Date", ["time"] = "Time",
                ["c-ip"] = "Client IP address", ["cs-username"] = "User name", ["s-sitename"] = "Service name",
                ["s-computername"] = "Server name", ["s-ip"] = "Server IP address", ["s-port"] = "Server port",
                ["cs-method"] = "Method (SMTP command)", ["cs-uri-query"] = "URI query (command arguments)",
                ["sc-status"] = "Protocol status", ["sc-win32-status"] = "Win32 status",
                ["sc-bytes"] = "Bytes sent", ["cs-bytes"] = "Bytes received", ["time-taken"] = "Time taken",
                ["cs-version"] = "Protocol version", ["cs-host"] = "Host", ["cs(User-Agent)"] = "User agent",
                ["cs(Cookie)"] = "Cookie", ["cs(Referer)"] = "Referrer"
            };

        public LoggingEditor(ProtocolLogConfig model, Action changed)
        {
            Model = model;
            _changed = changed;
            // An empty or blank stored list means the built-in default fields. Stored names may be
            // separated by spaces, commas, semicolons or tabs.
            var selected = new HashSet<string>(
                ParseFields(string.IsNullOrWhiteSpace(model.W3CFields) ? "date time c-ip cs-username s-sitename s-computername s-ip s-port cs-method cs-uri-query sc-status sc-bytes cs-bytes time-taken" : model.W3CFields),
                StringComparer.OrdinalIgnoreCase);
            // The 20 checkboxes are always built in this fixed order, whatever the stored order.
            // Stored names outside this list get no checkbox and are left out the next time
            // OnFieldChanged rebuilds the string.
            foreach (var name in ("date time c-ip cs-username s-sitename s-computername s-ip s-port cs-method cs-uri-query " +
                     "sc-status sc-win32-status sc-bytes cs-bytes time-taken cs-version cs-host cs(User-Agent) cs(Cookie) cs(Referer)").Split(' '))
                Fields.Add(new W3CFieldChoice(name, Labels.TryGetValue(name, out var label) ? label : name, selected.Contains(name), OnFieldChanged));
            OdbcPassword = new SecretEditor(() => Model.ProtectedOdbcPassword,
                v => Model.ProtectedOdbcPassword = v, changed);
            DefaultFieldsCommand = new RelayCommand(() => SetFields("date time c-ip cs-username s-sitename s-computername s-ip s-port cs-method cs-uri-query sc-status sc-bytes cs-bytes time-taken"));
            AllFieldsCommand = new RelayCommand(() => SetFields("date time c-ip cs-username s-sitename s-computername s-ip s-port cs-method cs-uri-query sc-status sc-win32-status sc-bytes cs-bytes time-taken cs-version cs-host cs(User-Agent) cs(Cookie) cs(Referer)"));
        }

        public ProtocolLogConfig Model { get; }
        public ObservableCollection<W3CFieldChoice> Fields { get; } = new ObservableCollection<W3CFieldChoice>();
        public SecretEditor OdbcPassword { get; }
        public ICommand DefaultFieldsCommand { get; }
        public ICommand AllFieldsCommand { get; }

        /// <summary>
        /// The positions matter: FormatIndex 0 is W3C and 3 is ODBC, which IsW3C and IsOdbc rely
        /// on.
        /// </summary>
        public static readonly string[] Formats = { "W3C", "NCSA", "IIS", "ODBC" };

        public int FormatIndex
        {
            // The match ignores case and surrounding spaces, so " ncsa" gives 1. A null or unknown
            // format finds -1, which Math.Max turns into 0, so it is shown as W3C.
            get => Math.Max(0, Array.FindIndex(Formats,
                f => string.Equals(f, (Model.Format ?? "").Trim(), StringComparison.OrdinalIgnoreCase)));
            set
            {
                // Out-of-range indexes are ignored. The early return also requires the model to
                // hold the exact canonical spelling, so picking W3C while the model holds "w3c" or
                // an unknown name rewrites it to "W3C".
                if (value < 0 || value >= Formats.Length || FormatIndex == value && Model.Format == Formats[value]) return;
                Model.Format = Formats[value];
                OnPropertyChanged(nameof(FormatIndex));
                OnPropertyChanged(nameof(IsW3C));
                OnPropertyChanged(nameof(IsOdbc));
                OnPropertyChanged(nameof(IsFileFormat));
                OnPropertyChanged(nameof(FormatHint));
                _changed();
            }
        }

        /// <summary>
        /// Also true for an unrecognised format because of the fallback to index 0.
        /// </summary>
        public bool IsW3C => FormatIndex == 0;
        public bool IsOdbc => FormatIndex == 3;
        public bool IsFileFormat => !IsOdbc;

        public string FormatHint
        {
            get
            {
                switch (FormatIndex)
                {
                    case 1: return "NCSA Common Log File Format: fixed fields, local time zone offset, one line per command.";
                    case 2: return "Microsoft IIS Log File Format: comma-separated fixed fields, local time.";
                    case 3: return "Each command is written as a row into an ODBC data source (table schema of the IIS logtemp.sql). No log files are written.";
                    default: return "W3C Extended Log File Format with the IIS SMTP field names; times are UTC (IIS behavior). Select the fields below.";
                }
            }
        }

        /// <summary>
        /// Null input yields an empty sequence, and repeated separators produce no empty names.
        /// </summary>
        private static IEnumerable<string> ParseFields(string text) =>
            (text ?? "").Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// Each checkbox is set from the list while _updating makes their callbacks return early;
        /// the single OnFieldChanged call then writes the model and signals the change once, even
        /// when no box changed.
        /// </summary>
        private void SetFields(string list)
        {
            var wanted = new HashSet<string>(ParseFields(list), StringComparer.OrdinalIgnoreCase);
            _updating = true;
            foreach (var f in Fields) f.IsChecked = wanted.Contains(f.Name);
            _updating = false;
            OnFieldChanged();
        }

        private void OnFieldChanged()
        {
            if (_updating) return;
            // Names are joined in checkbox order, not in click order.
            var chosen = string.Join(" ", Fields.Where(f => f.IsChecked).Select(f => f.Name));
            // Default selection stays empty (empty string = built-in default).
            Model.W3CFields = chosen == "date time c-ip cs-username s-sitename s-computername s-ip s-port cs-method cs-uri-query sc-status sc-bytes cs-bytes time-taken" ? "" : chosen;
            _changed();
        }
    }

    /// <summary>The virtual server's protection settings.</summary>
    internal sealed class ProtectionEditor
    {
        public ProtectionEditor(ProtectionConfig model, Action changed)
        {
            Model = model;
            Exempt = new StringListEditor(model.Exempt, changed, "192.168.1.10 · 10.0.0.0/8 · *.contoso.com",
                "No exemptions (relay-permitted clients are always exempt).", InputRules.CheckAccessEntry);
            DnsBlockLists = new StringListEditor(model.DnsBlockLists, changed, "zen.spamhaus.org",
                "No DNS block lists.",
                z => InputRules.IsHostName(z)
                    ? null
                    : "\"" + z + "\" is not a valid DNS zone.");
        }

        public ProtectionConfig Model { get; }
        public StringListEditor Exempt { get; }
        public StringListEditor DnsBlockLists { get; }
    }

    /// <summary>One counter tile in the protection statistics window.</summary>
    internal sealed class StatTile
    {
        public StatTile(string label, string value) { Label = label; Value = value; }
        public string Label { get; }
        public string Value { get; }
    }

    internal sealed class ProtectionStatsView : ObservableObject
    {
        public ObservableCollection<StatTile> Tiles { get; } = new ObservableCollection<StatTile>();
        public ObservableCollection<BlockedClientInfo> RecentBlocks { get; } = new ObservableCollection<BlockedClientInfo>();
        private bool _loaded;
        public bool Loaded { get => _loaded; private set => Set(ref _loaded, value); }
        private string _message = "";
        public string Message { get => _message; set => Set(ref _message, value); }
        public ICommand LoadCommand { get; set; }

        /// <summary>
        /// Both collections are cleared first so nothing from an earlier load remains. Null stats,
        /// a null server list or no entry for serverId all end with Loaded false and an explanatory
        /// message.
        /// </summary>
        public void Show(ProtectionStats stats, int serverId)
        {
            Tiles.Clear();
            RecentBlocks.Clear();
            // Counts use the current culture's grouping with no decimals, e.g. 12345 becomes
            // "12,345" under en-US.
            string FormatCount(long n) => n.ToString("N0", CultureInfo.CurrentCulture);
            var server = stats?.Servers?.FirstOrDefault(x => x.ServerId == serverId);
            if (server == null)
            {
                Loaded = false;
                Message = "The service reported no statistics for this virtual server (it may be disabled or not saved yet).";
                return;
            }
            Tiles.Add(new StatTile("Rejected", FormatCount(server.Rejected)));
            Tiles.Add(new StatTile("Tagged", FormatCount(server.Tagged)));
            Tiles.Add(new StatTile("DNS block list hits", FormatCount(server.DnsBlockListHits)));
            Tiles.Add(new StatTile("Rate limit rejects", FormatCount(server.RateLimitRejects)));
            Tiles.Add(new StatTile("Early talkers", FormatCount(server.EarlyTalkerRejects)));
            Tiles.Add(new StatTile("Reverse DNS failures", FormatCount(server.ReverseDnsFailures)));
            Tiles.Add(new StatTile("SPF failures", FormatCount(server.SpfFailures)));
            Tiles.Add(new StatTile("Greylist deferrals", FormatCount(server.GreylistDeferrals)));
            Tiles.Add(new StatTile("Current connections", FormatCount(server.CurrentConnections)));
            Tiles.Add(new StatTile("Tracked clients", FormatCount(server.TrackedClients)));
            // These two greylist tiles come from the snapshot-wide totals, not from the selected
            // server's entry.
            Tiles.Add(new StatTile("Greylist entries (all servers)", FormatCount(stats.GreylistEntries)));
            Tiles.Add(new StatTile("Greylist passed", FormatCount(stats.GreylistPassed)));
            // A null list of recent blocks is treated as empty.
            foreach (var block in server.RecentBlocks ?? new List<BlockedClientInfo>())
                RecentBlocks.Add(block);
            // The licence message takes precedence over the disabled-server message; the plain
            // caption is shown only when both checks pass.
            Message = !stats.Licensed ? "No Professional license is active: protection is configured but not applied."
                : !server.Enabled ? "Protection is disabled for this virtual server (counters since the service start)."
                : "Counters since the service start.";
            // Loaded is set last, after the tiles, blocks and message are filled in.
            Loaded = true;
        }
    }
}
