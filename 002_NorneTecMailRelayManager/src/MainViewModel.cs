/*
 * Runs the manager window's top-level view model, plus a small base class for property
 * notifications and a delegate-backed ICommand. The view model builds the navigation list and the
 * page view models, chooses the start page, and polls the service state every five seconds. A
 * change of service state then reloads the license, re-evaluates the command buttons and refreshes
 * the visible page. Background work goes through RunAsync, which runs on the thread pool and calls
 * back through the synchronization context captured at the call, so it must be started on the UI
 * thread. Boolean flags allow only one state query, one license query and one start, stop or
 * restart at a time.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Manager.Services;
using NorneTec.MailRelay.Manager.ViewModels;

namespace NorneTec.MailRelay.Manager
{
    /// <summary>
    /// Base for view models; CallerMemberName supplies the calling property's name when no name is
    /// passed.
    /// </summary>
    internal abstract class ObservableObject : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            // Copying the handler to a local first means a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(name));
        }
        /// <summary>
        /// An empty property name tells WPF bindings that every property of the object may have
        /// changed.
        /// </summary>
        protected void OnAllPropertiesChanged() { var h = PropertyChanged; if (h != null) h(this, new PropertyChangedEventArgs(string.Empty)); }
        /// <summary>
        /// Assigns and notifies only when the value differs under the type's default equality, and
        /// returns whether it changed, so callers raise extra notifications only on a real change.
        /// </summary>
        protected bool Set<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value; OnPropertyChanged(name); return true;
        }
    }

    /// <summary>
    /// ICommand over delegates; a null canExecute means the command is always enabled.
    /// </summary>
    internal sealed class RelayCommand : ICommand
    {
        private readonly Action<object> _execute;
        private readonly Func<object, bool> _canExecute;
        public RelayCommand(Action execute, Func<bool> canExecute = null)
            : this(_ => execute(), canExecute == null ? (Func<object, bool>)null : (_ => canExecute())) { }
        public RelayCommand(Action<object> execute, Func<object, bool> canExecute) { _execute = execute; _canExecute = canExecute; }
        /// <summary>
        /// Hooking CommandManager.RequerySuggested means WPF re-evaluates CanExecute whenever
        /// CommandManager.InvalidateRequerySuggested is called, which is how the view model's flags
        /// enable and disable buttons.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { CommandManager.RequerySuggested += value; } remove { CommandManager.RequerySuggested -= value; } }
        public bool CanExecute(object parameter) { return _canExecute == null || _canExecute(parameter); }
        public void Execute(object parameter) { _execute(parameter); }
    }

    internal sealed class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Calls OnTimer every five seconds on the dispatcher thread.
        /// </summary>
        private readonly DispatcherTimer _timer;

        public ObservableCollection<NavItem> NavItems { get; } = new ObservableCollection<NavItem>();
        private NavItem _selectedNav;
        private Page _page;

        /// <summary>
        /// Last known service state; the constructor writes the field directly, later changes go
        /// through the ServiceState setter so they fan out.
        /// </summary>
        private ServiceStateKind _serviceState;
        /// <summary>
        /// Number of non-silent RunAsync calls in flight; IsBusy is true while it is above zero.
        /// </summary>
        private int _busyCount;
        /// <summary>
        /// Set while a background service-state query runs, so timer ticks and refreshes do not
        /// stack queries.
        /// </summary>
        private bool _stateQueryRunning;

        /// <summary>Edition/state of the running service; null when unknown (service not running).</summary>
        private LicenseStatusInfo _licenseStatus;

        /// <summary>Fires when the known license state changes, so open pages can refresh limit warnings.</summary>
        public event EventHandler LicenseChanged;
        /// <summary>
        /// Same guard for the license.get call.
        /// </summary>
        private bool _licenseQueryRunning;

        // ---- published to all pages ----
        private string _busyText = "";
        private string _statusMessage = "";

        public MainViewModel(IDialogs dialogs, string initialPage)
        {
            Dialogs = dialogs;
            Backend = new LiveBackend();

            // The add order must match the numeric values of Page, because Navigate and the
            // start-page code index this list with (int)page.
            NavItems.Add(new NavItem(Page.Dashboard, "Dashboard", "\uE80F"));
            NavItems.Add(new NavItem(Page.Servers, "Virtual servers", "\uE968"));
            NavItems.Add(new NavItem(Page.Certificates, "Certificates", "\uEB95"));
            NavItems.Add(new NavItem(Page.Queue, "Queue", "\uE715"));
            NavItems.Add(new NavItem(Page.Tracking, "Message tracking", "\uE81C"));
            NavItems.Add(new NavItem(Page.Folders, "Mail folders", "\uE8B7"));
            NavItems.Add(new NavItem(Page.About, "About / License", "\uE946"));

            // Each CanExecute also checks _serviceOperation, so all three buttons stay disabled
            // while any start, stop or restart runs; stop is allowed from Paused as well as
            // Running, restart only from Running.
            StartServiceCommand = new RelayCommand(StartService, () => !_serviceOperation && ServiceState == ServiceStateKind.Stopped);
            StopServiceCommand = new RelayCommand(StopService, () => !_serviceOperation && (ServiceState == ServiceStateKind.Running || ServiceState == ServiceStateKind.Paused));
            RestartServiceCommand = new RelayCommand(RestartService, () => !_serviceOperation && ServiceState == ServiceStateKind.Running);
            RefreshCommand = new RelayCommand(RefreshCurrentPage);
            ToggleNavCommand = new RelayCommand(() => NavCollapsed = !NavCollapsed);
            // Reads into the field rather than the property, so the stored value is not written
            // back to the registry at startup.
            _navCollapsed = ReadNavCollapsed();

            // Synchronous query assigned to the field, so the setter's license reload and page
            // refreshes do not run before the page models exist.
            _serviceState = Backend.QueryServiceState();
            Config = new ConfigViewModel(this);
            Config.Load();

            Dashboard = new DashboardViewModel(this);
            Certificates = new CertificatesViewModel(this);
            Queue = new QueueViewModel(this);
            Tracking = new TrackingViewModel(this);
            Folders = new MailFoldersViewModel(this);
            About = new AboutViewModel(this);

            // Runs once the page models exist; with the service down it only clears the license
            // state, otherwise it starts an asynchronous license.get.
            ReloadLicense();

            // Saving the configuration tells the tracking, folders and queue pages to pick up the
            // new settings.
            Config.SavedConfigChanged += (s, e) => { Tracking.OnConfigChanged(); Folders.OnConfigChanged(); Queue.OnConfigChanged(); };

            Page start = Page.Dashboard;
            // Accepts a page name case-insensitively after trimming, e.g. " queue " gives
            // Page.Queue. Text starting with a digit or '-' is rejected because Enum.TryParse
            // would also accept numbers such as "3", and IsDefined rejects values with no name.
            // Anything rejected leaves Dashboard.
            if (!string.IsNullOrEmpty(initialPage))
            {
                Page parsed;
                if (Enum.TryParse(initialPage.Trim(), true, out parsed) && Enum.IsDefined(typeof(Page), parsed)
                    && !char.IsDigit(initialPage.Trim()[0]) && initialPage.Trim()[0] != '-')
                    start = parsed;
            }
            // Sets the fields directly instead of SelectedNav, so no leave confirmation runs and
            // ActivatePage is called exactly once.
            _selectedNav = NavItems[(int)start];
            _page = start;
            ActivatePage(start);

            // DispatcherTimer ticks on the dispatcher thread, so OnTimer can touch bound
            // properties directly.
            _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
            _timer.Tick += (s, e) => OnTimer();
            _timer.Start();
        }

        // ---------- wiring ----------
        public IDialogs Dialogs { get; }
        public IRelayBackend Backend { get; }

        public ConfigViewModel Config { get; }
        public DashboardViewModel Dashboard { get; }
        public CertificatesViewModel Certificates { get; }
        public QueueViewModel Queue { get; }
        public TrackingViewModel Tracking { get; }
        public MailFoldersViewModel Folders { get; }
        public AboutViewModel About { get; }

        // ---------- navigation ----------
        public ICommand ToggleNavCommand { get; }

        private bool _navCollapsed;

        /// <summary>Navigation rail display mode (icons only vs icons plus labels), remembered across sessions.</summary>
        public bool NavCollapsed
        {
            get { return _navCollapsed; }
            // Persists only when Set reports a real change.
            set { if (Set(ref _navCollapsed, value)) WriteNavCollapsed(value); }
        }

        /// <summary>
        /// Per-user registry path where the rail mode is kept as a DWORD value named NavCollapsed.
        /// </summary>
        private const string ManagerKey = @"Software\NorneTec\MailRelay\Manager";

        /// <summary>
        /// True only when the value exists as an int and is non-zero; a missing key, missing value,
        /// other type or any registry error gives false, the expanded rail.
        /// </summary>
        private static bool ReadNavCollapsed()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(ManagerKey))
                { var v = key == null ? null : key.GetValue("NavCollapsed"); return (v is int) && ((int)v) != 0; }
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Creates the key when needed and stores 1 or 0; any failure is ignored, so the setting is
        /// simply not remembered.
        /// </summary>
        private static void WriteNavCollapsed(bool value)
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(ManagerKey))
                {
                    if (key != null) key.SetValue("NavCollapsed", value ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception) { }
        }

        public ICommand StartServiceCommand { get; }
        public ICommand StopServiceCommand { get; }
        public ICommand RestartServiceCommand { get; }
        public ICommand RefreshCommand { get; }

        /// <summary>
        /// Servers and Certificates count as editing pages; leaving them for any other page runs
        /// Config.ConfirmLeave.
        /// </summary>
        private static bool EditsConfig(Page page)
        {
            return page == Page.Servers || page == Page.Certificates;
        }

        public NavItem SelectedNav
        {
            get { return _selectedNav; }
            set
            {
                // Null and re-selecting the current item are ignored, so neither a reload nor a
                // confirmation happens.
                if (value == null || ReferenceEquals(value, _selectedNav)) return;
                // Moving between Servers and Certificates skips the prompt because both are
                // editing pages. If ConfirmLeave returns false, a SelectedNav notification is
                // posted at Background priority, after the list's own selection change has
                // finished, so the bound list re-reads the unchanged item and snaps back.
                if (EditsConfig(_page) && !EditsConfig(value.Page) && !Config.ConfirmLeave())
                {
                    // Stay on the edit page: keep the nav selection unchanged.
                    Application.Current.Dispatcher.BeginInvoke(
                        new Action(() => OnPropertyChanged("SelectedNav")), DispatcherPriority.Background);
                    return;
                }
                // Every Is* flag is raised because one of them turns true and the previous one
                // false.
                _selectedNav = value;
                _page = value.Page;
                OnPropertyChanged("SelectedNav");
                OnPropertyChanged("CurrentPage");
                OnPropertyChanged("IsDashboard");
                OnPropertyChanged("IsServers");
                OnPropertyChanged("IsCertificates");
                OnPropertyChanged("IsQueue");
                OnPropertyChanged("IsTracking");
                OnPropertyChanged("IsFolders");
                OnPropertyChanged("IsAbout");
                // Activation follows the notifications, so bindings already report the new page
                // when its load starts.
                ActivatePage(_page);
            }
        }

        /// <summary>
        /// Goes through the SelectedNav setter, so leave confirmation and activation apply as for a
        /// click.
        /// </summary>
        public void Navigate(Page page)
        {
            SelectedNav = NavItems[(int)page];
        }

        public Page CurrentPage { get { return _page; } }
        public bool IsDashboard { get { return _page == Page.Dashboard; } }
        public bool IsServers { get { return _page == Page.Servers; } }
        public bool IsCertificates { get { return _page == Page.Certificates; } }
        public bool IsQueue { get { return _page == Page.Queue; } }
        public bool IsTracking { get { return _page == Page.Tracking; } }
        public bool IsFolders { get { return _page == Page.Folders; } }
        public bool IsAbout { get { return _page == Page.About; } }

        /// <summary>Load or refresh the page that the user just selected.</summary>
        private void ActivatePage(Page page)
        {
            // Servers has no load step here. ReloadLicense only starts an asynchronous query, so
            // its reply arrives through LicenseStatus and LicenseChanged after About.Refresh has
            // run.
            switch (page)
            {
                case Page.Dashboard:
                    Dashboard.Refresh(false);
                    break;
                case Page.Certificates:
                    Certificates.Activate();
                    break;
                case Page.Queue:
                    Queue.Activate();
                    break;
                case Page.Tracking:
                    Tracking.Activate();
                    break;
                case Page.Folders:
                    Folders.Activate();
                    break;
                case Page.Servers:
                    break;
                case Page.About:
                    ReloadLicense();
                    About.Refresh();
                    break;
            }
        }

        /// <summary>
        /// Starts a service-state query first, then reloads the visible page; Servers has no
        /// refresh step.
        /// </summary>
        private void RefreshCurrentPage()
        {
            RefreshServiceState();
            switch (_page)
            {
                case Page.Dashboard: Dashboard.Refresh(false); break;
                case Page.Certificates: Certificates.Refresh(false); break;
                case Page.Queue: Queue.Refresh(); break;
                case Page.Tracking: Tracking.Refresh(); break;
                case Page.Folders: Folders.Refresh(); break;
                case Page.About: ReloadLicense(); break;
            }
        }

        /// <summary>
        /// MainWindow.OnClosing vetoes the close when this returns false.
        /// </summary>
        public bool CanClose()
        {
            return Config.ConfirmLeave();
        }

        /// <summary>Commits open cell editors and pending text-box edits (assigned by the window view).</summary>
        public Action CommitPendingEdits { get; set; }

        public string MachineName { get { return Environment.MachineName; } }

        /// <summary>Version line for the window title bar, read from the executable's product version.</summary>
        public string Version
        {
            get { return "Version " + ProductVersion; }
        }

        /// <summary>The MSBuild-stamped ProductVersion (e.g. 1.2.4.114) without the build metadata suffix.</summary>
        public static string ProductVersion
        {
            get
            {
                // Reads the assembly file's version resource on every access; a missing
                // ProductVersion becomes an empty string.
                string full = FileVersionInfo.GetVersionInfo(typeof(MainViewModel).Assembly.Location).ProductVersion ?? "";
                // Cuts at the first '+', so "3.1.0+build.7" becomes "3.1.0"; with no '+', or one
                // at position 0, the text is returned whole.
                int i = full.IndexOf('+');
                return i > 0 ? full.Substring(0, i) : full;
            }
        }

        /// <summary>
        /// Applies a license state read from the running service. Null forgets known
        /// facts (service not running, or query failed): the manager edits the shared
        /// configuration offline and must never assume a license it could not confirm.
        /// </summary>
        public LicenseStatusInfo LicenseStatus
        {
            get { return _licenseStatus; }
            private set
            {
                // Notifies even when the same value is assigned, so dependent properties and
                // LicenseChanged subscribers update after every query.
                _licenseStatus = value;
                OnPropertyChanged("LicenseStatus");
                OnPropertyChanged("License");
                OnPropertyChanged("IsLicenseKnown");
                OnPropertyChanged("IsProfessional");
                OnPropertyChanged("EditionText");
                OnPropertyChanged("EditionLong");
                var h = LicenseChanged; if (h != null) h(this, EventArgs.Empty);
            }
        }

        /// <summary>Effective license facts for CapabilityOverrides (default Lite while unknown).</summary>
        public LicenseInfo License
        {
            get
            {
                // An unknown state maps to a Lite license built from an empty string, so nothing
                // is unlocked without a confirmed reply.
                if (_licenseStatus == null) return LicenseInfo.Lite("");
                return LicenseClient.ToLicenseInfo(_licenseStatus);
            }
        }

        /// <summary>True when the running service reported its license state.</summary>
        public bool IsLicenseKnown { get { return _licenseStatus != null; } }

        /// <summary>True only for an authoritatively confirmed professional license — an unknown state is not.</summary>
        public bool IsProfessional
        {
            // A null state never counts; otherwise LicenseClient.IsLicensedState decides.
            get { return _licenseStatus != null && LicenseClient.IsLicensedState(_licenseStatus.State); }
        }

        public string EditionText
        {
            get { return _licenseStatus == null ? "Edition unknown" : (License.EditionText + " edition"); }
        }

        public string EditionLong
        {
            // Appends " · " and the service's state text only when that text is non-empty.
            get { return _licenseStatus == null ? "Unknown - the service is not running" : (License.EditionText + (string.IsNullOrEmpty(_licenseStatus.StateText) ? "" : " · " + _licenseStatus.StateText)); }
        }

        /// <summary>Applies a fresh state still in hand (e.g. from a licence.activate reply).</summary>
        public void ApplyLicense(LicenseStatusInfo status)
        {
            // A null reply is ignored here, unlike ReloadLicense, which clears the state when its
            // query fails.
            if (status != null) LicenseStatus = status;
        }

        /// <summary>Reads the license state from the running service; the state is unknown while it is down.</summary>
        public void ReloadLicense()
        {
            // With the service down the state is cleared at once; otherwise a query already
            // running absorbs this request, which is why both callbacks reset the flag.
            if (!IsServiceRunning) { LicenseStatus = null; return; }
            if (_licenseQueryRunning) return;
            _licenseQueryRunning = true;
            // Silent, so the busy indicator is not shown; the license.get reply is parsed into
            // LicenseStatusInfo off the UI thread and both outcomes run back on the UI thread.
            RunAsync("Reading the license", () => AdminData.Parse<LicenseStatusInfo>(Backend.Call("license.get", Array.Empty<string>()).Data),
                st => { _licenseQueryRunning = false; LicenseStatus = st; },
                _ => { _licenseQueryRunning = false; LicenseStatus = null; }, silent: true);
        }

        // ---------- service ----------
        public ServiceStateKind ServiceState
        {
            get { return _serviceState; }
            private set
            {
                // Nothing below runs unless the state actually changed, so repeated polls with the
                // same state cost only the query.
                if (!Set(ref _serviceState, value)) return;
                OnPropertyChanged("ServiceStateText");
                OnPropertyChanged("ServiceTone");
                OnPropertyChanged("IsServiceRunning");
                OnPropertyChanged("IsServiceInstalled");
                OnPropertyChanged("ServiceDownText");
                // Re-evaluates the start, stop and restart CanExecute checks for the new state.
                CommandManager.InvalidateRequerySuggested();
                ReloadLicense();
                // The queue page is refreshed when it is showing and also whenever the service is
                // not running, on any page; the null checks skip page models not yet created.
                if ((_page == Page.Queue || !IsServiceRunning) && Queue != null) Queue.Refresh();
                if (_page == Page.Dashboard && Dashboard != null) Dashboard.Refresh(true);
                if (_page == Page.Certificates && Certificates != null) Certificates.Refresh(true);
            }
        }

        /// <summary>
        /// Paused counts as running, so ReloadLicense still queries a paused service.
        /// </summary>
        public bool IsServiceRunning
        {
            get { return ServiceState == ServiceStateKind.Running || ServiceState == ServiceStateKind.Paused; }
        }

        public bool IsServiceInstalled { get { return ServiceState != ServiceStateKind.NotInstalled; } }

        public string ServiceStateText
        {
            get
            {
                switch (ServiceState)
                {
                    case ServiceStateKind.Running: return "Running";
                    case ServiceStateKind.Stopped: return "Stopped";
                    case ServiceStateKind.StartPending: return "Starting";
                    case ServiceStateKind.StopPending: return "Stopping";
                    case ServiceStateKind.Paused: return "Paused";
                    case ServiceStateKind.NotInstalled: return "Not installed";
                    default: return "Unknown";
                }
            }
        }

        /// <summary>
        /// Stopped and any state not listed fall to Idle.
        /// </summary>
        public Tone ServiceTone
        {
            get
            {
                switch (ServiceState)
                {
                    case ServiceStateKind.Running: return Tone.Ok;
                    case ServiceStateKind.StartPending:
                    case ServiceStateKind.StopPending:
                    case ServiceStateKind.Paused: return Tone.Warn;
                    case ServiceStateKind.NotInstalled: return Tone.Danger;
                    default: return Tone.Idle;
                }
            }
        }

        /// <summary>Text for the banner shown on admin-backed pages when the service is not running.</summary>
        public string ServiceDownText
        {
            get
            {
                if (ServiceState == ServiceStateKind.NotInstalled)
                    return "The NorneTec MailRelay service is not installed on this computer. Install it with the MailRelay setup; you can still edit the configuration.";
                return "The NorneTec MailRelay service is not running. Live status, the queue and sessions are only available while the service runs.";
            }
        }

        /// <summary>
        /// Each tick polls the service state, then refreshes the Dashboard or runs the Certificates
        /// page's timer step when that page is showing; other pages are not refreshed by the timer.
        /// </summary>
        private void OnTimer()
        {
            RefreshServiceState();
            if (_page == Page.Dashboard) Dashboard.Refresh(true);
            if (_page == Page.Certificates) Certificates.OnTimer();
        }

        public void RefreshServiceState()
        {
            // Skips while a query is outstanding, e.g. one slower than the five-second tick.
            if (_stateQueryRunning) return;
            _stateQueryRunning = true;
            // The continuation runs on the synchronization context captured here, so this must be
            // called from the UI thread; a faulted or cancelled query leaves the state unchanged
            // but still clears the flag.
            Task.Run(() => Backend.QueryServiceState()).ContinueWith(t =>
            {
                _stateQueryRunning = false;
                if (t.Status == TaskStatus.RanToCompletion) ServiceState = t.Result;
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// True from the start of a start, stop or restart until its callback runs; it blocks
        /// RunServiceOperation and disables the three service commands.
        /// </summary>
        private bool _serviceOperation;

        private void StartService()
        {
            // Waits up to 60 seconds for the service to start.
            RunServiceOperation("Starting the service",
                () => Backend.StartService(TimeSpan.FromSeconds(60)),
                () => { StatusMessage = "The service was started."; AfterServiceChange(); },
                ex => Dialogs.Error("The service could not be started", ex.Message + "\n\nSee the Windows event log (source NorneTec.MailRelay) for details."));
        }

        private void StopService()
        {
            // Asks first with danger styling; declining returns without any work.
            if (!Dialogs.Confirm("Stop the MailRelay service?", "Clients cannot send mail and queued messages are not delivered until the service is started again.", "Stop service", true))
                return;
            RunServiceOperation("Stopping the service",
                () => Backend.StopService(TimeSpan.FromSeconds(60)),
                () => { StatusMessage = "The service was stopped."; AfterServiceChange(); },
                ex => Dialogs.Error("The service could not be stopped", ex.Message));
        }

        /// <summary>
        /// Stop then start, each with its own 60-second limit, so the whole operation can take up
        /// to two minutes; an exception from the stop ends the work delegate before the start.
        /// </summary>
        public void RestartService()
        {
            RunServiceOperation("Restarting the service",
                () => { Backend.StopService(TimeSpan.FromSeconds(60)); Backend.StartService(TimeSpan.FromSeconds(60)); },
                () => { StatusMessage = "The service was restarted."; AfterServiceChange(); },
                ex => Dialogs.Error("The service could not be restarted", ex.Message));
        }

        /// <summary>
        /// A second operation while one runs is dropped. The flag is cleared before done or failed
        /// runs, and after a failure a fresh state query shows where the service ended up.
        /// </summary>
        private void RunServiceOperation(string busyText, Action work, Action done, Action<Exception> failed)
        {
            if (_serviceOperation) return;
            _serviceOperation = true;
            // Re-evaluates CanExecute at once so the buttons disable before the work starts.
            CommandManager.InvalidateRequerySuggested();
            RunAsync(busyText, work, () => { _serviceOperation = false; done(); },
                ex => { _serviceOperation = false; failed(ex); RefreshServiceState(); });
        }

        /// <summary>
        /// Queries the state synchronously so the setter's refreshes run immediately, then
        /// refreshes the current page, which also starts another asynchronous state query.
        /// </summary>
        private void AfterServiceChange()
        {
            ServiceState = Backend.QueryServiceState();
            RefreshCurrentPage();
        }

        // ---------- busy indicator ----------
        public bool IsBusy { get { return _busyCount > 0; } }
        public string BusyText
        {
            get { return _busyText; }
            private set { Set(ref _busyText, value); }
        }

        /// <summary>Transient message shown in the status band (pages may clear it on their own actions).</summary>
        public string StatusMessage
        {
            get { return _statusMessage; }
            set { Set(ref _statusMessage, value); }
        }

        /// <summary>
        /// Runs <paramref name="work"/> off the UI thread while the busy indicator is shown and calls
        /// <paramref name="done"/> / <paramref name="failed"/> back on the UI thread.
        /// </summary>
        public void RunAsync<T>(string busyText, Func<T> work, Action<T> done, Action<Exception> failed = null, bool silent = false)
        {
            // Both the busy count and the callbacks use a continuation bound to the caller's
            // synchronization context, so calls must come from the UI thread for the callbacks to
            // run there.
            if (!silent) BeginBusy(busyText);
            Task.Run(work).ContinueWith(t =>
            {
                if (!silent) EndBusy();
                try
                {
                    // The AggregateException is unwrapped with GetBaseException so the innermost
                    // message is shown; without a failed handler a generic error dialog appears.
                    if (t.IsFaulted)
                    {
                        var ex = t.Exception == null ? new Exception("Unknown error") : t.Exception.GetBaseException();
                        if (failed != null) failed(ex); else Dialogs.Error("The action failed", ex.Message);
                    }
                    else if (done != null)
                    {
                        // t.Result is read only for a task that did not fault.
                        done(t.Result);
                    }
                }
                catch (Exception handlerEx)
                {
                    // An exception thrown by done or failed is shown as an error; if showing that
                    // dialog throws too, it is swallowed so the requery below still runs.
                    try { Dialogs.Error("The action failed", handlerEx.Message); }
                    catch (Exception) { }
                }
                // Runs after every outcome so command buttons reflect any flags the callbacks
                // changed.
                CommandManager.InvalidateRequerySuggested();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        /// <summary>
        /// Adapts an Action to the generic overload by returning a dummy true; a null done is
        /// allowed.
        /// </summary>
        public void RunAsync(string busyText, Action work, Action done, Action<Exception> failed = null, bool silent = false)
        {
            RunAsync(busyText, () => { work(); return true; }, _ => { if (done != null) done(); }, failed, silent);
        }

        private void BeginBusy(string text)
        {
            // Nested operations stack: with two running the count is 2 and BusyText shows the
            // later text; the first to finish drops it to 1 and keeps the text, the second clears
            // it.
            _busyCount++;
            // Appends an ellipsis, e.g. "Starting the service" becomes "Starting the service…";
            // null or empty text gives an empty string.
            BusyText = string.IsNullOrEmpty(text) ? "" : text + "…";
            OnPropertyChanged("IsBusy");
            CommandManager.InvalidateRequerySuggested();
        }

        private void EndBusy()
        {
            // Clamped at zero so an unmatched EndBusy cannot make the count negative.
            _busyCount = Math.Max(0, _busyCount - 1);
            if (_busyCount == 0) BusyText = "";
            OnPropertyChanged("IsBusy");
        }
    }
}
