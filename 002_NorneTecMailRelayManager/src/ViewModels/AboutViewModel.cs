/*
 * Shows product, runtime and license details on the about page and sends license actions to the
 * service. All license data is read live from the shell's LicenseStatus, so Refresh just raises
 * change notices for every property and lets the bindings read them again. The refresh, activate,
 * renew, request-code and phone commands all go through Run. Run marks the model as working, calls
 * the backend through the shell, hands the returned status back to the shell and then refreshes.
 * Refresh also runs when the shell reports a license change or a change in whether the service is
 * running.
 */
using System;
using System.Globalization;
using System.Windows.Input;
using Microsoft.Win32;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Manager.Services;
using NorneTec.MailRelay.Net;

namespace NorneTec.MailRelay.Manager.ViewModels {
    // Imprint and licensing. The license is managed by the service;
    // the manager only displays its state and asks for activation.
    sealed class AboutViewModel : ObservableObject {
        public const string Website = "https://www.nornetec.example";

        /// <summary>
        /// The shell owns the license status, the service state, the backend and the dialogs, and
        /// this class keeps no license data of its own.
        /// </summary>
        private readonly MainViewModel _shell;

        public AboutViewModel(MainViewModel shell) {
            _shell = shell;
            WebsiteCommand = new RelayCommand(() => FileHelpers.OpenUrl(Website));
            OpenConfigFolderCommand = new RelayCommand(
                () => FileHelpers.OpenFolder(System.IO.Path.GetDirectoryName(ConfigStore.ConfigPath)));
            // Unlike the other license commands, this one does not need IsKnown, so a status that
            // could not be read can still be fetched again while the service runs.
            RefreshCommand = new RelayCommand(() => Run("Checking the license", "license.get", "refresh", "true"),
                () => !Working && _shell.IsServiceRunning);
            // The key check here ensures that Activate never sends a blank key once it has been
            // trimmed.
            ActivateCommand = new RelayCommand(Activate, () => CanAct && !string.IsNullOrWhiteSpace(ProductKey));
            RenewCommand = new RelayCommand(() => Run("Renewing the license", "license.renew"), () => CanAct && HasKey);
            RequestCodeCommand = new RelayCommand(() => Run("Creating the request code", "license.request"), () => CanAct && PhoneAvailable);
            PhoneCommand = new RelayCommand(Phone, () => CanAct && PhoneAvailable && !string.IsNullOrWhiteSpace(ResponseCode));
            // The copy commands only need text that is already in the status, so they stay usable
            // while the service is stopped or an action is running.
            CopyRequestCodeCommand = new RelayCommand(() => Copy(Status == null ? null : Status.RequestCode), () => HasRequestCode);
            CopySupportInfoCommand = new RelayCommand(() => Copy(Status == null ? null : Status.SupportInfo), () => HasSupportInfo);

            // Both handlers stay attached to the shell, which keeps this view model alive as long
            // as the shell and keeps its display in step with it.
            _shell.LicenseChanged += (s, e) => Refresh();
            // Only IsServiceRunning is watched, because UnknownText and every command's
            // availability depend on it.
            _shell.PropertyChanged += (s, e) => { if (e.PropertyName == "IsServiceRunning") Refresh(); };
        }

        public MainViewModel Shell { get { return _shell; } }

        public ICommand WebsiteCommand { get; private set; }
        public ICommand OpenConfigFolderCommand { get; private set; }
        public ICommand RefreshCommand { get; private set; }
        public ICommand ActivateCommand { get; private set; }
        public ICommand RenewCommand { get; private set; }
        public ICommand RequestCodeCommand { get; private set; }
        public ICommand PhoneCommand { get; private set; }
        public ICommand CopyRequestCodeCommand { get; private set; }
        public ICommand CopySupportInfoCommand { get; private set; }

        public string Version { get { return MainViewModel.ProductVersion; } }
        public string Copyright { get { return "© 2026 NorneTec GmbH"; } }
        public string RuntimeText {
            get {
                return string.Format(".NET Framework {0} · Windows build {1} · TLS 1.3 {2}",
                    FrameworkVersion(), TlsSupport.OsBuild(),
                    TlsSupport.IsTls13Available ? "available" : "not available");
            }
        }
        public string ConfigPath { get { return ConfigStore.ConfigPath; } }



        /// <summary>
        /// Maps the Release value under the v4 Full setup key to a version, checking the highest
        /// threshold first: 528040 gives "4.8" and 500000 gives "4.x (release 500000)". Any
        /// exception falls back to Environment.Version.
        /// </summary>
        private static string FrameworkVersion() {
            try {
                using (var k = Registry.LocalMachine.OpenSubKey(
                           @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full")) {
                    // A missing key, or a Release value that is not an int, gives 0, which ends in
                    // the "4.x (release 0)" branch.
                    int release = k == null ? 0 : ((k.GetValue("Release") as int?) ?? 0);
                    return release >= 533320 ? "4.8.1"
                         : release >= 528040 ? "4.8"
                         : release >= 461808 ? "4.7.2"
                         : "4.x (release " + release + ")";
                }
            } catch (Exception) { return Environment.Version.ToString(); }
        }



        // === license ==============================================================

        private LicenseStatusInfo Status { get { return _shell.LicenseStatus; } }

        public bool IsKnown { get { return Status != null; } }
        public bool IsUnknown { get { return Status == null; } }
        public bool IsProfessional { get { return _shell.IsProfessional; } }
        /// <summary>
        /// Edition comes from the shell's IsProfessional rather than from Status, so Lite only
        /// shows once a status is known.
        /// </summary>
        public bool IsLiteActive { get { return IsKnown && !_shell.IsProfessional; } }

        private bool _working;
        public bool Working {
            get { return _working; }
            // Commands are re-queried only when Set reports a change, so their CanExecute checks
            // see the new busy state.
            private set { if (Set(ref _working, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        // License commands are executed by the service - without a running service they are dead.
        private bool CanAct { get { return IsKnown && !Working && _shell.IsServiceRunning; } }

        public string UnknownText {
            get {
                return _shell.IsServiceRunning
                    ? "The license state could not be read from the service. Refresh to try again."
                    : "Start the service to view or change the license. The license is managed by the MailRelay service (NorneTec License v3).";
            }
        }
        public string Edition {
            get {
                return Status == null ? "–" : (IsProfessional ? "Professional" : "Lite (free)");
            }
        }
        /// <summary>
        /// The service's own text wins, and LicenseClient's text for the numeric state is used only
        /// when that text is empty.
        /// </summary>
        public string StateText {
            get {
                if (Status == null) return "";
                return string.IsNullOrEmpty(Status.StateText)
                    ? LicenseClient.StateText(Status.State) : Status.StateText;
            }
        }
        /// <summary>
        /// State 3 maps to Ok; 1, 2, 4 and 5 map to Warn; 0 and a missing status map to Idle; any
        /// other value, negatives included, maps to Danger.
        /// </summary>
        public Tone StateTone {
            get {
                if (Status == null) return Tone.Idle;
                switch (Status.State) {
                    case 3: return Tone.Ok;
                    case 1:
                    case 2:
                    case 4:
                    case 5: return Tone.Warn;
                    case 0: return Tone.Idle;
                    default: return Tone.Danger;
                }
            }
        }

        public bool HasKey { get { return !string.IsNullOrEmpty(Status == null ? null : Status.MaskedKey); } }
        public string MaskedKey { get { return HasKey ? Status.MaskedKey : "No product key entered"; } }
        /// <summary>
        /// Any date from one day before LifetimeUtc onward counts as lifetime, so a value a few
        /// hours short of that sentinel still reads as unlimited.
        /// </summary>
        public string ValidUntil {
            get {
                if (Status == null || !Status.ValidUntilUtc.HasValue) return "–";
                var d = Status.ValidUntilUtc.Value;
                return d >= LicenseStatusInfo.LifetimeUtc.AddDays(-1)
                    ? "Unlimited (lifetime license)"
                    : d.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);
            }
        }
        public bool HasGrace { get { return Status != null && Status.GraceUntilUtc.HasValue; } }
        public string GraceUntil {
            get { return HasGrace ? "Grace period until " + Status.GraceUntilUtc.Value.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) : ""; }
        }
        /// <summary>
        /// Zero or a negative count means per installation; a count of 5 reads "5 virtual servers".
        /// </summary>
        public string MaxServers {
            get { return Status == null ? "–" : Status.MaxServers <= 0
                    ? "Per installation (unlimited virtual servers)"
                    : Status.MaxServers.ToString(CultureInfo.CurrentCulture) + " virtual servers"; }
        }
        public string ProductId {
            get { return string.IsNullOrEmpty(Status == null ? null : Status.ProductId) ? "–" : Status.ProductId; }
        }
        /// <summary>
        /// A default DateTime means no update has been recorded. SpecifyKind treats the stored
        /// value as UTC, whatever its Kind, before it is converted to local time.
        /// </summary>
        public string Updated {
            get { return Status == null || Status.UpdatedUtc == default(DateTime)
                ? "–"
                : DateTime.SpecifyKind(Status.UpdatedUtc, DateTimeKind.Utc).ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture); }
        }
        public string Message { get { return Status == null ? "" : Status.Message ?? ""; } }

        // === phone activation =======================================================

        public bool PhoneAvailable { get { return Status != null && Status.PhoneAvailable; } }
        public bool HasRequestCode { get { return !string.IsNullOrEmpty(Status == null ? null : Status.RequestCode); } }
        public string RequestCode { get { return Status == null ? "" : Status.RequestCode ?? ""; } }
        public bool HasSupportInfo { get { return !string.IsNullOrEmpty(Status == null ? null : Status.SupportInfo); } }
        public string SupportInfo { get { return Status == null ? "" : Status.SupportInfo ?? ""; } }

        private string _productKey = "";
        public string ProductKey {
            get { return _productKey; }
            // Activate's availability depends on this text, so a change re-queries the commands.
            set { if (Set(ref _productKey, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        private string _responseCode = "";
        public string ResponseCode {
            get { return _responseCode; }
            set { if (Set(ref _responseCode, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public void Refresh() { OnAllPropertiesChanged(); CommandManager.InvalidateRequerySuggested(); }

        /// <summary>
        /// The key is trimmed before sending. When a key is already installed, declining the
        /// confirmation returns before any backend call, and the entry box is cleared only on
        /// success.
        /// </summary>
        private void Activate() {
            string key = (ProductKey ?? "").Trim();
            if (HasKey && !_shell.Dialogs.Confirm("Replace the product key?",
                    "The installed key " + Status.MaskedKey + " is replaced by the new key and activated online.",
                    "Activate", false)) return;
            Run("Activating the license", "license.activate", () => ProductKey = "", "key", key);
        }

        private void Phone() {
            string code = (ResponseCode ?? "").Trim();
            // The trimmed response code is sent, and the box is cleared only after the service
            // accepts it.
            Run("Activating by phone", "license.phone", () => ResponseCode = "", "code", code);
        }

        private void Run(string busy, string command, params string[] args) { Run(busy, command, null, args); }

        /// <summary>
        /// Working is set before the call so every license command is disabled at once. The status
        /// from the reply is applied even when the command failed, so the service's current state
        /// still shows. Both the result path and the exception path clear Working and refresh.
        /// </summary>
        private void Run(string busy, string command, Action onSuccess, params string[] args) {
            Working = true;
            _shell.RunAsync(busy,
                () => _shell.Backend.Call(command, args),
                r => {
                    Working = false;
                    _shell.ApplyLicense(AdminData.Parse<LicenseStatusInfo>(r.Data));
                    if (r.Ok) {
                        if (onSuccess != null) onSuccess();
                        _shell.StatusMessage = string.IsNullOrEmpty(r.Message) ? "License updated." : r.Message;
                    }
                    else _shell.Dialogs.Error("The license action failed",
                        string.IsNullOrEmpty(r.Error) ? "The service rejected the command." : r.Error);
                    Refresh();
                },
                ex => { Working = false; _shell.Dialogs.Error("The license action failed", ex.Message); Refresh(); },
                false);
        }

        /// <summary>
        /// Empty text is ignored. An ExternalException, raised when the clipboard cannot be opened,
        /// is reported in the status line instead of ending the action.
        /// </summary>
        private void Copy(string text) {
            if (string.IsNullOrEmpty(text)) return;
            try {
                System.Windows.Clipboard.SetText(text);
                _shell.StatusMessage = "Copied to the clipboard.";
            } catch (System.Runtime.InteropServices.ExternalException) {
                _shell.StatusMessage = "The clipboard is busy - try again.";
            }
        }
    }
}
