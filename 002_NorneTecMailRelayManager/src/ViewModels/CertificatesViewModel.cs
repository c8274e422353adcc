/*
 * Mirrors the ACME section of the working configuration into two observable lists, DNS providers
 * and certificates, and writes every list change back to the model and marks the configuration as
 * changed. Rebuild fills the lists from the model at construction and whenever a configuration is
 * attached. It suppresses the write-back while it does so. Live data comes from the service
 * backend through the shell's RunAsync, which takes a work delegate, a success callback and an
 * error callback. That data is the ACME status per certificate and the machine certificate store,
 * listed by the service or read locally when the service is stopped. The view model also starts
 * issuances and runs timed DNS-propagation tests, whose progress text is refreshed every second.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using System.Windows.Threading;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Services;
using NorneTec.MailRelay.Net;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>
    /// Activate and Refresh reload status and the store on demand. OnTimer polls only while some
    /// certificate reports Running.
    /// </summary>
    internal sealed class CertificatesViewModel : ObservableObject
    {
        /// <summary>
        /// DirectoryUrl is compared against these two constants by exact string to drive the three
        /// radio-style properties; any other value counts as custom.
        /// </summary>
        public const string ProductionUrl = "https://acme-v02.api.letsencrypt.org/directory";
        public const string StagingUrl = "https://acme-staging-v02.api.letsencrypt.org/directory";
        public const string TermsUrl = "https://letsencrypt.org/repository/";

        private readonly MainViewModel _shell;
        /// <summary>
        /// Ticks once per second while a DNS test runs, only to rewrite TestState with the elapsed
        /// time from _testWatch.
        /// </summary>
        private readonly DispatcherTimer _testTimer;
        /// <summary>
        /// Cached so that Rebuild, which creates fresh item objects without status, can reapply the
        /// last known status without another backend round trip.
        /// </summary>
        private List<AcmeCertificateStatus> _lastStatus = new List<AcmeCertificateStatus>();
        private DnsProviderItem _selectedProvider;
        private AcmeCertificateItem _selectedCertificate;
        private bool _testRunning;
        private string _testName = "";
        private readonly Stopwatch _testWatch = new Stopwatch();
        private bool _statusLoading;
        /// <summary>
        /// Set during Rebuild: without it, Providers.Clear() would fire SyncProviders and empty the
        /// model's provider list before Rebuild could copy it.
        /// </summary>
        private bool _suspendSync;
        private string _statusError = "";
        private string _testLog = "";
        private string _testState = "";
        private string _machineError = "";

        public ObservableCollection<DnsProviderItem> Providers { get; } = new ObservableCollection<DnsProviderItem>();
        public ObservableCollection<AcmeCertificateItem> Certificates { get; } = new ObservableCollection<AcmeCertificateItem>();
        public ObservableCollection<string> ProviderIds { get; } = new ObservableCollection<string>();
        public ObservableCollection<MachineCertRow> MachineCertificates { get; } = new ObservableCollection<MachineCertRow>();

        public CertificatesViewModel(MainViewModel shell)
        {
            _shell = shell;
            // Each can-execute predicate reads selection or run state, so the setters below call
            // CommandManager.InvalidateRequerySuggested to make WPF re-query them.
            AddProviderCommand = new RelayCommand(AddProvider, () => Acme != null);
            RemoveProviderCommand = new RelayCommand(() => Providers.Remove(SelectedProvider), () => SelectedProvider != null);
            TestDnsCommand = new RelayCommand(TestDns, () => SelectedProvider != null && !_testRunning);
            AddCertificateCommand = new RelayCommand(AddCertificate, () => Acme != null);
            RemoveCertificateCommand = new RelayCommand(() => Certificates.Remove(SelectedCertificate), () => SelectedCertificate != null);
            IssueCommand = new RelayCommand(Issue, () => SelectedCertificate != null && !SelectedCertificate.Running);
            // Enabled only when the selected item has a non-empty log, which also guarantees a
            // selection before the action dereferences it.
            ShowLogCommand = new RelayCommand(() => _shell.Dialogs.ShowText("ACME log - " + SelectedCertificate.NamesText,
                SelectedCertificate.LastResult, SelectedCertificate.Log), () => !string.IsNullOrEmpty(SelectedCertificate?.Log));
            TermsCommand = new RelayCommand(() => FileHelpers.OpenUrl(TermsUrl));
            RefreshCommand = new RelayCommand(() => Refresh());

            _testTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _testTimer.Tick += (s, e) => UpdateTestState();

            // Attaching another configuration discards all items and selections and rebuilds them
            // from the new model.
            _shell.Config.Attached += (s, e) => Rebuild();
            // Any add or remove, including from the Remove commands, rewrites the whole model list
            // in view order.
            Providers.CollectionChanged += (s, e) => SyncProviders();
            Certificates.CollectionChanged += (s, e) => SyncCertificates();
            Rebuild();
        }

        public MainViewModel Shell => _shell;
        public ConfigViewModel Config => _shell.Config;
        /// <summary>
        /// Null when no working configuration or global section exists; the setters and the add
        /// commands then do nothing.
        /// </summary>
        public AcmeConfig Acme => _shell.Config.Working?.Global?.Acme;

        public ICommand AddProviderCommand { get; }
        public ICommand RemoveProviderCommand { get; }
        public ICommand TestDnsCommand { get; }
        public ICommand AddCertificateCommand { get; }
        public ICommand RemoveCertificateCommand { get; }
        public ICommand IssueCommand { get; }
        public ICommand ShowLogCommand { get; }
        public ICommand TermsCommand { get; }
        public ICommand RefreshCommand { get; }

        public DnsProviderItem SelectedProvider
        {
            get => _selectedProvider;
            set { if (Set(ref _selectedProvider, value)) { OnPropertyChanged(nameof(HasSelectedProvider)); CommandManager.InvalidateRequerySuggested(); } }
        }
        public bool HasSelectedProvider => _selectedProvider != null;

        public AcmeCertificateItem SelectedCertificate
        {
            get => _selectedCertificate;
            set { if (Set(ref _selectedCertificate, value)) { OnPropertyChanged(nameof(HasSelectedCertificate)); CommandManager.InvalidateRequerySuggested(); } }
        }
        public bool HasSelectedCertificate => _selectedCertificate != null;
        public bool HasProviders => Providers.Count > 0;
        public bool HasCertificates => Certificates.Count > 0;

        public string StatusError { get => _statusError; private set => Set(ref _statusError, value); }
        public string MachineError { get => _machineError; private set => Set(ref _machineError, value); }
        public string TestLog { get => _testLog; private set => Set(ref _testLog, value); }
        public string TestState { get => _testState; private set => Set(ref _testState, value); }
        public bool TestRunning
        {
            get => _testRunning;
            private set { if (Set(ref _testRunning, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public bool Enabled
        {
            get => Acme?.Enabled ?? false;
            // Raises its own change notification because the value lives in the model, not in a
            // backing field.
            set { if (Acme == null) return; Acme.Enabled = value; OnPropertyChanged(nameof(Enabled)); Config.MarkChanged(); }
        }

        public bool IsProduction
        {
            // The three flags are mutually exclusive, and their setters act only on true, so a
            // radio group clearing the old option has no effect.
            get => Acme?.DirectoryUrl == ProductionUrl;
            set { if (value) SetDirectory(ProductionUrl); }
        }
        public bool IsStaging
        {
            get => Acme?.DirectoryUrl == StagingUrl;
            set { if (value) SetDirectory(StagingUrl); }
        }
        public bool IsCustom
        {
            get => Acme != null && !IsProduction && !IsStaging;
            // Picking custom while already custom keeps the typed URL; otherwise the bare scheme
            // prefix matches neither constant, which makes IsCustom true.
            set { if (value && !IsCustom) SetDirectory("https://"); }
        }
        public string DirectoryUrl
        {
            get => Acme?.DirectoryUrl ?? "";
            // Null becomes empty and surrounding spaces are trimmed before the comparison flags
            // are re-raised.
            set { if (Acme == null) return; Acme.DirectoryUrl = (value ?? "").Trim(); NotifyDirectory(); Config.MarkChanged(); }
        }

        private void SetDirectory(string url)
        {
            if (Acme == null) return;
            Acme.DirectoryUrl = url;
            NotifyDirectory();
            Config.MarkChanged();
        }

        /// <summary>
        /// All four are raised because each derives from the same URL.
        /// </summary>
        private void NotifyDirectory()
        {
            OnPropertyChanged(nameof(DirectoryUrl));
            OnPropertyChanged(nameof(IsProduction));
            OnPropertyChanged(nameof(IsStaging));
            OnPropertyChanged(nameof(IsCustom));
        }

        private void Rebuild()
        {
            _suspendSync = true;
            Providers.Clear();
            Certificates.Clear();
            var acme = Acme;
            if (acme != null)
            {
                // Provider items receive MarkChanged so edits to their fields flag the
                // configuration; certificate items are built without a callback here.
                foreach (var p in acme.DnsProviders) Providers.Add(new DnsProviderItem(p, Config.MarkChanged));
                foreach (var c in acme.Certificates) Certificates.Add(new AcmeCertificateItem(c));
            }
            _suspendSync = false;
            // Called explicitly because the suppressed sync calls did not refresh the id list.
            RefreshProviderIds();
            ApplyStatus(_lastStatus);
            SelectedProvider = Providers.FirstOrDefault();
            SelectedCertificate = Certificates.FirstOrDefault();
            // Covers Enabled, the directory flags and the Has* properties, which all depend on the
            // newly attached model.
            OnAllPropertiesChanged();
        }

        private void SyncProviders()
        {
            if (_suspendSync || Acme == null) return;
            Acme.DnsProviders.Clear();
            // The items wrap the model objects, so field edits already reach the configuration;
            // only membership and order are copied here.
            Acme.DnsProviders.AddRange(Providers.Select(p => p.Model));
            RefreshProviderIds();
            OnPropertyChanged(nameof(HasProviders));
            Config.MarkChanged();
        }

        private void SyncCertificates()
        {
            if (_suspendSync || Acme == null) return;
            Acme.Certificates.Clear();
            Acme.Certificates.AddRange(Certificates.Select(c => c.Model));
            OnPropertyChanged(nameof(HasCertificates));
            Config.MarkChanged();
        }

        public void RefreshProviderIds()
        {
            // Updated in place: with providers dns1, dns2 and a blank id, and ProviderIds {dns1,
            // old}, "old" is removed and dns2 appended, giving {dns1, dns2}. New ids go at the
            // end, so order can differ from Providers.
            var ids = Providers.Select(p => p.Id).Where(i => !string.IsNullOrWhiteSpace(i)).Distinct().ToList();
            foreach (var removed in ProviderIds.Where(i => !ids.Contains(i)).ToList()) ProviderIds.Remove(removed);
            foreach (var added in ids.Where(i => !ProviderIds.Contains(i))) ProviderIds.Add(added);
        }

        private void AddProvider()
        {
            // Picks the smallest free number by exact-case match: with dns1 and dns3 present, n
            // stops at 2 and yields dns2.
            var n = 1;
            while (Providers.Any(p => p.Id == "dns" + n)) n++;
            var item = new DnsProviderItem(new DnsProviderConfig { Id = "dns" + n, Name = "DNS provider " + n, Type = DnsProviderType.Script }, Config.MarkChanged);
            Providers.Add(item);
            SelectedProvider = item;
        }

        private void AddCertificate()
        {
            var n = 1;
            while (Certificates.Any(c => c.Id == "cert" + n)) n++;
            var item = new AcmeCertificateItem(new AcmeCertificateConfig
            {
                Id = "cert" + n,
                DnsProviderId = Providers.FirstOrDefault()?.Id ?? ""
            });
            item.Model.Names.Add("relay.contoso.com");
            Certificates.Add(item);
            SelectedCertificate = item;
        }

        public void Activate()
        {
            Refresh();
        }

        /// <summary>
        /// silent is forwarded to RunAsync for both loads.
        /// </summary>
        public void Refresh(bool silent = false)
        {
            LoadMachineCertificates(silent);
            LoadStatus(silent);
        }

        public void OnTimer()
        {
            if (Certificates.Any(c => c.Running)) LoadStatus(true);
        }

        private void LoadStatus(bool silent)
        {
            // With the service stopped the status is replaced by an empty list, so every item's
            // Status becomes null.
            if (!_shell.IsServiceRunning)
            {
                StatusError = "Start the service to see the ACME status, issue certificates and test DNS providers.";
                ApplyStatus(new List<AcmeCertificateStatus>());
                return;
            }
            // A call made while a request is pending is dropped, not queued; both callbacks reset
            // the flag.
            if (_statusLoading) return;
            _statusLoading = true;
            _shell.RunAsync("Reading the ACME status",
                () => AdminData.Parse<List<AcmeCertificateStatus>>(_shell.Backend.Send("acme.status").Data) ?? new List<AcmeCertificateStatus>(),
                list =>
                {
                    _statusLoading = false;
                    StatusError = "";
                    ApplyStatus(list);
                },
                ex => { _statusLoading = false; StatusError = "The ACME status could not be read: " + ex.Message; },
                silent);
        }

        private void ApplyStatus(List<AcmeCertificateStatus> list)
        {
            _lastStatus = list ?? new List<AcmeCertificateStatus>();
            // Matched by Id, ignoring case; certificates without an entry get null. Requery
            // follows because IssueCommand depends on each item's Running state.
            foreach (var c in Certificates) c.Status = _lastStatus.FirstOrDefault(s => string.Equals(s.Id, c.Id, StringComparison.OrdinalIgnoreCase));
            CommandManager.InvalidateRequerySuggested();
        }

        private void LoadMachineCertificates(bool silent)
        {
            // Captured before the work starts, so one load uses a single source even if the
            // service state changes meanwhile.
            var useService = _shell.IsServiceRunning;
            _shell.RunAsync("Reading the certificate store",
                () =>
                {
                    if (useService)
                    {
                        var infos = AdminData.Parse<List<CertificateInfo>>(_shell.Backend.Send("cert.list").Data) ?? new List<CertificateInfo>();
                        return infos.Select(c => new MachineCertRow
                        {
                            Subject = c.Subject,
                            Issuer = c.SelfSigned ? "Self-signed" : c.Issuer,
                            NotAfter = DateTime.SpecifyKind(c.NotAfterUtc, DateTimeKind.Utc).ToLocalTime(),
                            Thumbprint = c.Thumbprint,
                            ClientAuth = c.ClientAuth,
                            DnsNames = c.DnsNames ?? new List<string>(),
                            DnsText = string.Join(", ", c.DnsNames ?? new List<string>())
                        }).ToList();
                    }
                    var certs = CertificateResolver.ListMachineCertificates();
                    try
                    {
                        // ToList runs the projection inside the try, before the finally disposes
                        // the certificates it reads from.
                        return certs.Select(c =>
                        {
                            var dns = CertificateResolver.DnsNames(c).ToList();
                            return new MachineCertRow
                            {
                                Subject = c.GetNameInfo(X509NameType.SimpleName, false),
                                Issuer = c.Subject == c.Issuer ? "Self-signed" : c.GetNameInfo(X509NameType.SimpleName, true),
                                NotAfter = c.NotAfter,
                                Thumbprint = c.Thumbprint,
                                ClientAuth = CertificateResolver.HasClientAuthEku(c),
                                DnsNames = dns,
                                DnsText = string.Join(", ", dns)
                            };
                        }).ToList();
                    }
                    finally
                    {
                        // Disposes every certificate from the store even when the projection
                        // throws.
                        foreach (var c in certs) c.Dispose();
                    }
                },
                rows =>
                {
                    MachineError = "";
                    MachineCertificates.Clear();
                    // Sorted by expiry, soonest first; UsedBy runs here on the UI thread against
                    // the saved configuration, not unsaved edits.
                    foreach (var row in rows.OrderBy(r => r.NotAfter))
                    {
                        row.UsedBy = UsedBy(row);
                        MachineCertificates.Add(row);
                    }
                },
                ex => MachineError = "The certificate store could not be read: " + ex.Message,
                silent);
        }

        private string UsedBy(MachineCertRow c)
        {
            // A thumbprint wins when set and is normalized, then compared ignoring case. Otherwise
            // the subject, trimmed and stripped of "CN=", must equal one of the row's DNS names,
            // so " CN=mail.example.org " matches a row listing mail.example.org.
            bool Match(CertificateRef r)
            {
                // Absent references, such as a missing OAuth2 section, simply do not match.
                if (r == null) return false;
                if (string.IsNullOrWhiteSpace(r.Thumbprint))
                    return !string.IsNullOrWhiteSpace(r.Subject) && c.DnsNames.Any(n =>
                        string.Equals(n, r.Subject.Trim().Replace("CN=", ""), StringComparison.OrdinalIgnoreCase));
                return string.Equals(CertificateResolver.Normalize(r.Thumbprint), c.Thumbprint, StringComparison.OrdinalIgnoreCase);
            }
            var uses = new List<string>();
            foreach (var vs in Config.SavedConfig.VirtualServers)
            {
                if (Match(vs.Access.ServerCertificate)) uses.Add(vs.Name + " (server)");
                if (Match(vs.Delivery.OutboundSecurity.ClientCertificate)) uses.Add(vs.Name + " (client)");
                if (Match(vs.Delivery.OutboundSecurity.OAuth2?.ClientCertificate)) uses.Add(vs.Name + " (OAuth)");
                // Only domains with their own outbound security are checked; they are labelled by
                // domain name rather than server name.
                foreach (var d in vs.Domains.Where(d => d.OutboundSecurity != null))
                    if (Match(d.OutboundSecurity.ClientCertificate)) uses.Add(d.Name + " (client)");
            }
            // Duplicate labels collapse to one; an unused certificate yields an empty string.
            return string.Join(", ", uses.Distinct());
        }

        private void Issue()
        {
            var c = SelectedCertificate;
            if (c == null) return;
            // Runs only after EnsureServiceAndSaved calls back, so the service issues from the
            // saved configuration; the id is captured for the background delegate.
            Config.EnsureServiceAndSaved("Issuing a certificate", () =>
            {
                var id = c.Id;
                _shell.RunAsync("Starting the issuance", () => _shell.Backend.Send("acme.issue", "id", id),
                    r =>
                    {
                        // A message from the service takes precedence; the silent status reload
                        // then shows the item as running.
                        _shell.StatusMessage = string.IsNullOrEmpty(r.Message) ? "The issuance was started; follow the status below." : r.Message;
                        LoadStatus(true);
                    },
                    ex => _shell.Dialogs.Error("The certificate could not be issued", ex.Message),
                    false);
            });
        }

        private void TestDns()
        {
            var provider = SelectedProvider;
            if (provider == null) return;
            // The suggested name comes from the first certificate that uses this provider, and
            // TrimStart turns "*.example.org" into "example.org".
            var certificate = Certificates.FirstOrDefault(c => string.Equals(c.DnsProviderId, provider.Id, StringComparison.OrdinalIgnoreCase));
            var suggested = certificate?.Model.Names.FirstOrDefault() ?? "";
            var name = _shell.Dialogs.Prompt("Test DNS provider",
                "DNS name to test. A TXT record _acme-challenge.<name> is created, checked on all authoritative name servers and removed again. This can take up to 12 minutes.",
                suggested.TrimStart('*', '.'), "Start test");
            // Cancel or blank input aborts before anything is saved or started.
            if (string.IsNullOrWhiteSpace(name)) return;
            name = name.Trim();
            Config.EnsureServiceAndSaved("The DNS test", () => StartDnsTest(provider, name));
        }

        private void StartDnsTest(DnsProviderItem provider, string name)
        {
            // Read once so the background call uses the id as it was when the test started.
            var providerId = provider.Id;
            TestRunning = true;
            TestLog = "";
            _testName = name + " via " + provider.Display;
            _testWatch.Restart();
            _testTimer.Start();
            UpdateTestState();
            // The result carries Ok, Message and Error, so a failed test arrives in the success
            // callback; only exceptions reach the error callback. The empty title and silent flag
            // leave progress to TestState.
            _shell.RunAsync("", () => _shell.Backend.Call("acme.testdns", "provider", providerId, "name", name),
                r =>
                {
                    StopTest(r.Ok ? "Test passed" : "Test failed");
                    // For a failed result with Error "timeout", TestLog becomes the trimmed
                    // message, a newline and "Error: timeout"; a passing result shows only the
                    // message.
                    TestLog = (r.Message ?? "").Trim() + (r.Ok || string.IsNullOrEmpty(r.Error) ? "" : Environment.NewLine + "Error: " + r.Error);
                },
                ex => { StopTest("Test failed"); TestLog = ex.Message; },
                true);
        }

        private void UpdateTestState()
        {
            var elapsed = _testWatch.Elapsed;
            // Minutes are truncated and seconds padded: 125 seconds elapsed displays as 2:05.
            TestState = string.Format("Testing {0} - running for {1}:{2:00} min. The service waits until the TXT record is visible on all authoritative name servers (up to 12 minutes); you can keep working meanwhile.",
                _testName, (int)elapsed.TotalMinutes, elapsed.Seconds);
        }

        private void StopTest(string result)
        {
            // The watch stops before Elapsed is read, so the final text shows the frozen duration.
            _testTimer.Stop();
            _testWatch.Stop();
            TestRunning = false;
            var elapsed = _testWatch.Elapsed;
            TestState = string.Format("{0}: {1} ({2}:{3:00} min).", result, _testName, (int)elapsed.TotalMinutes, elapsed.Seconds);
        }
    }

    /// <summary>
    /// Holds a thumbprint and subject pair, both empty by default; it has no behaviour of its own.
    /// </summary>
    internal sealed class CertificateChoice
    {
        public string Thumbprint { get; set; } = "";
        public string Subject { get; set; } = "";
    }
}
