/*
 * Edits the relay configuration file through a working copy and saves it so the running service
 * can apply it. Load reads the file, stores a SHA-256 fingerprint and a cloned SavedConfig, and
 * hands the copy to Attach. Attach rebuilds the server editors, the tree nodes and the selection,
 * and resets the serialized baseline. Every edit calls MarkChanged, which serializes Working again
 * and compares it with that baseline to set IsDirty. Save commits grid edits, checks the binding
 * probes, validates, compares the fingerprint to catch changes made outside the Manager, writes
 * the file, resets the baseline, fingerprint and SavedConfig, and asks a running service to
 * reload. Service actions such as DKIM and LDAP go through EnsureServiceAndSaved so the service
 * works on the saved file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Input;
using System.Xml;
using System.Xml.Serialization;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Manager.Services;
using NorneTec.MailRelay.Manager.Views;
using NorneTec.MailRelay.WebAdmin;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>
    /// Editor state for the local configuration file: the shared working copy, the saved baseline,
    /// node selection, validation and save. The service applies a saved configuration live when it
    /// is running; otherwise the file is read when it starts.
    /// </summary>
    internal sealed class ConfigViewModel : ObservableObject
    {
        /// <summary>
        /// One serializer produces every baseline, every comparison string and every clone. Because
        /// they all come from the same serializer and settings, equal configurations give equal
        /// strings.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RelayConfig));

        /// <summary>
        /// The shell supplies the dialogs, the backend channel, the status line, the service state
        /// and the grid commit hook used throughout.
        /// </summary>
        private readonly MainViewModel _shell;
        /// <summary>
        /// Changed only through IsDirty, which MarkChanged, Attach, ReplaceWith and Save set.
        /// </summary>
        private bool _isDirty;
        /// <summary>
        /// Holds either a ServerEditor or the GlobalSettingsNode once a configuration is attached,
        /// and is null before that.
        /// </summary>
        private object _selectedNode;
        private ServerTab _tab;
        private RelayConfig _working;
        /// <summary>
        /// This class only ever clears the flag; it is set to true from outside through the public
        /// HasPendingEdit setter.
        /// </summary>
        private bool _hasPendingEdit;
        private GlobalEditor _globalEditor;
        /// <summary>
        /// Serialized XML of the configuration as last attached or saved. ReplaceWith clears it, so
        /// no serialized document can match and the import counts as a change.
        /// </summary>
        private string _baseline = "";
        /// <summary>
        /// An empty value means the last Load succeeded. ReloadFromDisk and Save test its length to
        /// pick the status message.
        /// </summary>
        private string _loadError = "";

        // Content hash of the configuration file as this Manager last saved or loaded it, so a
        // Save in this window doesn't silently overwrite changes made outside the Manager
        // (e.g. by the web administration page).
        private string _diskFingerprint = "";

        public ConfigViewModel(MainViewModel shell)
        {
            _shell = shell;
            // The lambda is needed because Save has an optional parameter, so the method group
            // does not convert to an Action. Save is also enabled while an edit is pending,
            // because a value still inside a grid cell is not yet in the model and IsDirty cannot
            // see it.
            SaveCommand = new RelayCommand(() => Save(), () => (IsDirty || HasPendingEdit) && Working != null);
            DiscardCommand = new RelayCommand(Discard, () => IsDirty);
            AddServerCommand = new RelayCommand(AddServer, () => Working != null);
            DeleteServerCommand = new RelayCommand(DeleteServer, () => SelectedServer != null);
            RenameServerCommand = new RelayCommand(RenameServer, () => SelectedServer != null);
            // Reload has no guard, so it stays usable after a failed load has cleared Working.
            ReloadCommand = new RelayCommand(ReloadFromDisk);
            ImportIisCommand = new RelayCommand(ImportIis);
        }

        public MainViewModel Shell => _shell;

        /// <summary>
        /// Raised after a successful write and before SavedConfigChanged, whether or not the
        /// service then reloads.
        /// </summary>
        public event EventHandler Saved;

        /// <summary>Fired when the saved configuration changed (loaded, saved or updated by the service).</summary>
        public event EventHandler SavedConfigChanged;

        /// <summary>Fired after a configuration was attached so the window can (re)attach items and settings.</summary>
        public event EventHandler Attached;

        public GlobalEditor GlobalEditor
        {
            get => _globalEditor;
            private set => Set(ref _globalEditor, value);
        }

        public ICommand SaveCommand { get; }
        public ICommand DiscardCommand { get; }
        public ICommand AddServerCommand { get; }
        public ICommand DeleteServerCommand { get; }
        public ICommand RenameServerCommand { get; }
        public ICommand ReloadCommand { get; }
        public ICommand ImportIisCommand { get; private set; }

        /// <summary>The working copy.</summary>
        public RelayConfig Working
        {
            get => _working;
            // Global and HasConfig are derived from Working, so they are notified together with
            // it.
            private set
            {
                _working = value;
                OnPropertyChanged(nameof(Working));
                OnPropertyChanged(nameof(Global));
                OnPropertyChanged(nameof(HasConfig));
            }
        }

        public GlobalSettings Global => Working?.Global;
        public string ConfigPath => ConfigStore.ConfigPath;
        /// <summary>
        /// Reads the disk on every access. Attach and Save raise a change notification for it after
        /// the file may have appeared.
        /// </summary>
        public bool FileExists => File.Exists(ConfigStore.ConfigPath);

        public string LoadError
        {
            get => _loadError;
            // HasConfig is notified here as well, because Load's failure path changes LoadError
            // and clears Working together.
            private set { Set(ref _loadError, value); OnPropertyChanged(nameof(HasConfig)); }
        }

        public bool HasConfig => Working != null;

        public object SelectedNode
        {
            get => _selectedNode;
            set
            {
                // Null and the current value are ignored, so the setter cannot clear the
                // selection. Attach resets the field directly to force notifications.
                if (value == null || value == _selectedNode)
                {
                    return;
                }
                _selectedNode = value;
                OnPropertyChanged(nameof(SelectedNode));
                OnPropertyChanged(nameof(SelectedServer));
                OnPropertyChanged(nameof(IsServerSelected));
                OnPropertyChanged(nameof(IsGlobalSelected));
                OnPropertyChanged(nameof(Title));
                OnPropertyChanged(nameof(Subtitle));
            }
        }

        /// <summary>The editor of the selected virtual server, or <c>null</c>.</summary>
        public ServerEditor SelectedServer => _selectedNode as ServerEditor;
        public bool IsServerSelected => SelectedServer != null;
        public bool IsGlobalSelected => _selectedNode is GlobalSettingsNode;

        /// <summary>
        /// Shows the server name when a server is selected, otherwise "Global settings" or "Virtual
        /// servers".
        /// </summary>
        public string Title => SelectedServer?.Name ?? (IsGlobalSelected ? "Global settings" : "Virtual servers");

        /// <summary>
        /// For server 2 this reads "Virtual server 2 · " followed by the editor's own subtitle. Any
        /// other selection shows the global text with the configuration path.
        /// </summary>
        public string Subtitle => SelectedServer != null
            ? string.Format("Virtual server {0} · {1}", SelectedServer.Model.Id, SelectedServer.Subtitle)
            : "Settings that apply to all virtual servers · " + ConfigStore.ConfigPath;

        public ServerTab Tab
        {
            get => _tab;
            set { if (Set(ref _tab, value)) { OnPropertyChanged(nameof(TabName)); } }
        }

        public string TabName => _tab.ToString();

        /// <summary>True while the working copy differs from what was last read or saved.</summary>
        public bool IsDirty
        {
            get => _isDirty;
            private set
            {
                // Set returns false when the value is unchanged, so command bindings are only
                // requeried on a real change.
                if (!Set(ref _isDirty, value))
                {
                    return;
                }
                // IsDirty gates both Save and Discard, so requery the command bindings.
                CommandManager.InvalidateRequerySuggested();
            }
        }

        /// <summary>The saved configuration as last loaded or saved.</summary>
        public RelayConfig SavedConfig { get; private set; } = RelayConfig.CreateDefault();

        /// <summary>
        /// One editor per entry of Working.VirtualServers, in the same order, so index positions
        /// match between the two.
        /// </summary>
        public ObservableCollection<ServerEditor> Servers { get; } = new ObservableCollection<ServerEditor>();
        /// <summary>
        /// The tree holds the server editors first and GlobalNode last. AddServer inserts at
        /// Servers.Count - 1 to keep GlobalNode at the end.
        /// </summary>
        public ObservableCollection<object> Nodes { get; } = new ObservableCollection<object>();
        public GlobalSettingsNode GlobalNode { get; } = new GlobalSettingsNode();

        public bool Tls13Available => TlsSupport.IsTls13Available;
        public string Tls13Explanation => TlsSupport.Tls13Explanation;

        // -------------------------------------------------------------- loading

        public void Load()
        {
            // The hash is taken before the read. If the file changes between the two, the stored
            // hash is older than the content, so the next Save reports an outside change instead
            // of missing one.
            var before = FileFingerprint();
            RelayConfig cfg;
            try
            {
                cfg = ConfigStore.Load();
                LoadError = "";
            }
            catch (Exception ex)
            {
                // The serializer often puts the useful parse detail in the inner exception, so its
                // message is appended.
                var detail = ex.InnerException != null ? " " + ex.InnerException.Message : "";
                LoadError = "The configuration file " + ConfigStore.ConfigPath + " could not be read: " + ex.Message + detail
                            + "\n\nFix or remove the file (the previous version is kept as .bak) and reload.";
                // On failure the editors and tree are emptied. SavedConfig and the disk
                // fingerprint keep their previous values.
                Working = null;
                Servers.Clear();
                Nodes.Clear();
                IsDirty = false;
                HasPendingEdit = false;
                return;
            }
            // The fingerprint is adopted only once the read has succeeded.
            _diskFingerprint = before;
            // Cloned so that cfg, which becomes the live Working copy, can be edited without
            // changing the saved state.
            SavedConfig = Clone(cfg);
            HasPendingEdit = false;
            Attach(cfg);
            var handler = SavedConfigChanged;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private void Attach(RelayConfig cfg)
        {
            // The selection is remembered by server Id, because Attach replaces every editor
            // object.
            var previous = SelectedServer != null ? (int?)SelectedServer.Model.Id : null;
            var wasGlobal = IsGlobalSelected;
            Working = cfg;
            // Rebuilt for each attached configuration so the editor writes into the new Global
            // object and reports edits through MarkChanged.
            GlobalEditor = new GlobalEditor(cfg.Global, MarkChanged);
            // The baseline is taken before any edit, so Working compares equal to it right after
            // Attach.
            _baseline = Serialize(cfg);
            Servers.Clear();
            Nodes.Clear();
            foreach (var server in cfg.VirtualServers)
            {
                Servers.Add(CreateEditor(server));
            }
            foreach (var s in Servers)
            {
                Nodes.Add(s);
            }
            Nodes.Add(GlobalNode);
            // Clearing the field first makes the setter run even when GlobalNode, the same object
            // as before, is chosen again, so Title and Subtitle are refreshed.
            _selectedNode = null;
            // Example: server 3 was selected and the new configuration has servers 1 and 3, so
            // server 3 is chosen. If server 3 is gone, server 1 is chosen. With no servers, the
            // global node is chosen. A previous global selection always stays global.
            SelectedNode = wasGlobal
                ? GlobalNode
                : Servers.FirstOrDefault(s => s.Model.Id == previous)
                  ?? (object)Servers.FirstOrDefault()
                  ?? GlobalNode;
            // Attach always leaves the copy clean. ReplaceWith sets IsDirty again afterwards.
            IsDirty = false;
            HasPendingEdit = false;
            OnPropertyChanged(nameof(FileExists));
            // The window uses this to re-attach its items and settings to the new objects.
            var handler = Attached;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
        }

        private ServerEditor CreateEditor(VirtualServerConfig s)
        {
            // The editor receives the certificate picker and MarkChanged as callbacks, so its
            // edits update IsDirty.
            var editor = new ServerEditor(s, PickCertificate, MarkChanged);
            // The Id text is computed once and captured by the statistics command below.
            var id = s.Id.ToString(CultureInfo.InvariantCulture);
            editor.Dkim.GenerateCommand = new RelayCommand(() => GenerateDkim(editor), () => editor.Dkim.Selected != null);
            editor.Dkim.CheckCommand = new RelayCommand(() => CheckDkim(editor), () => editor.Dkim.Selected != null);
            // Enabled only for a selected key that already has a key pair. The comparison with
            // true also covers having no selection.
            editor.Dkim.ShowRecordCommand = new RelayCommand(
                () => _shell.Dialogs.ShowText("DNS record " + editor.Dkim.Selected.DnsName,
                    "Publish this TXT record in the DNS zone of " + editor.Dkim.Selected.Domain + ".",
                    editor.Dkim.Selected.TxtRecord),
                () => editor.Dkim.Selected?.HasKey == true);
            editor.Ldap.TestCommand = new RelayCommand(() => TestLdap(editor), () => !string.IsNullOrWhiteSpace(editor.Ldap.TestAddress));
            // The statistics request runs through the shell's RunAsync. The parsed result is shown
            // for this server's Id, and a failure only sets the panel's message.
            editor.ProtectionStats.LoadCommand = new RelayCommand(() => _shell.RunAsync("Reading the protection statistics",
                () => AdminData.Parse<ProtectionStats>(_shell.Backend.Send("protection.stats", "server", id).Data),
                st => editor.ProtectionStats.Show(st, s.Id),
                ex => editor.ProtectionStats.Message = ex.Message));
            return editor;
        }

        // ------------------------------------------------------------ service actions

        /// <summary>Runs a predefined admin action: saves local edits first, requires a running service, then pipes the command.</summary>
        public void EnsureServiceAndSaved(string action, Action proceed)
        {
            // The service is checked before anything is saved, so nothing is written for an action
            // that cannot run.
            if (!_shell.IsServiceRunning)
            {
                _shell.Dialogs.Error(action + " needs the service", "This action is carried out by the MailRelay service. Start the service and try again.");
                return;
            }
            // Grid values are moved into the model first, so IsDirty reflects them.
            CommitPendingEdits();
            if (!IsDirty)
            {
                // With nothing unsaved, the action runs immediately against the file as it is.
                proceed();
                return;
            }
            if (!_shell.Dialogs.Confirm("Save the configuration first?",
                action + " uses the saved configuration. Save your changes now?", "Save"))
            {
                return;
            }
            // proceed is passed as Save's applied callback. It runs only after the running service
            // has accepted config.reload, so it never runs if validation, writing or the reload
            // fails.
            Save(proceed);
        }

        private void GenerateDkim(ServerEditor editor)
        {
            var item = editor.Dkim.Selected;
            if (item == null)
            {
                return;
            }
            // Both values form the key's DNS name, so generation stops without them.
            if (string.IsNullOrWhiteSpace(item.Domain) || string.IsNullOrWhiteSpace(item.Selector))
            {
                _shell.Dialogs.Error("Domain and selector missing", "Enter the signing domain and the selector first.");
                return;
            }
            // The confirmation appears only when the selected item already has a key.
            if (item.HasKey && !_shell.Dialogs.Confirm("Replace the existing key?",
                "A new key pair replaces the key of " + item.DnsName + ". Publish the new DNS record before mail is signed with it, otherwise receivers fail the DKIM check.",
                "Generate new key", true))
            {
                return;
            }
            EnsureServiceAndSaved("Generating a DKIM key", () =>
            {
                // The values are copied into locals before the asynchronous call, so later edits
                // to the item do not change the request or the merge that follows.
                var serverId = editor.Model.Id;
                var domain = item.Domain;
                var selector = item.Selector;
                var dnsName = item.DnsName;
                var size = item.KeySize.ToString(CultureInfo.InvariantCulture);
                _shell.RunAsync("Generating the DKIM key",
                    () => _shell.Backend.Send("dkim.generate",
                        "server", serverId.ToString(CultureInfo.InvariantCulture), "domain", domain, "selector", selector, "keysize", size),
                    r =>
                    {
                        // The service writes the key into the file itself, so the result is merged
                        // into the working copy before the record is shown.
                        AcceptGeneratedDkimKey(serverId, domain, selector);
                        _shell.Dialogs.ShowText("DNS record " + dnsName,
                            (string.IsNullOrEmpty(r.Message) ? "Key generated." : r.Message) + "\n\nName: " + dnsName + "   Type: TXT", r.Data ?? "");
                    },
                    ex => _shell.Dialogs.Error("The DKIM key could not be generated", ex.Message));
            });
        }

        // The service saved the new key pair into the configuration file itself. Take the key over
        // into the working copy without touching any other unsaved change, advance the baseline so
        // the result is not flagged as a foreign file change, and keep the DNS record beside the key.
        private void AcceptGeneratedDkimKey(int serverId, string domain, string selector)
        {
            // With no unsaved or pending edits, a plain reload picks up the key and everything
            // else from disk.
            if (!IsDirty && !HasPendingEdit)
            {
                Load();
                return;
            }

            RelayConfig onDisk;
            // The fingerprint is taken before this read for the same reason as in Load.
            var fingerprint = FileFingerprint();
            try
            {
                onDisk = ConfigStore.Load();
            }
            catch (Exception ex)
            {
                _shell.Dialogs.Error("The new DKIM key could not be read", "The configuration file could not be read: " + ex.Message
                    + "\n\nReload the configuration before you save, otherwise the new key is lost.");
                return;
            }

            // The key is found on disk and in the working copy by server Id plus domain and
            // selector, compared case-insensitively.
            var serverOnDisk = onDisk.VirtualServers.FirstOrDefault(s => s.Id == serverId);
            var keyOnDisk = serverOnDisk?.Dkim?.Keys?.FirstOrDefault(x =>
                string.Equals(x.Domain, domain, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Selector, selector, StringComparison.OrdinalIgnoreCase));
            var editor = Servers.FirstOrDefault(s => s.Model.Id == serverId);
            var workingKey = editor?.Model.Dkim?.Keys?.FirstOrDefault(x =>
                string.Equals(x.Domain, domain, StringComparison.OrdinalIgnoreCase)
                && string.Equals(x.Selector, selector, StringComparison.OrdinalIgnoreCase));
            // If the key was removed or renamed in the working copy meanwhile, nothing is merged
            // and the user is told to reload.
            if (keyOnDisk == null || workingKey == null)
            {
                _shell.Dialogs.Error("The new DKIM key could not be taken over",
                    "The key was generated and saved by the service, but it no longer matches a key in the Manager "
                    + "(changed meanwhile). Reload the configuration before you save, otherwise the new key is lost.");
                return;
            }

            // Only the key material fields are copied. Every other working edit stays as it was.
            workingKey.ProtectedPrivateKey = keyOnDisk.ProtectedPrivateKey;
            workingKey.PublicKey = keyOnDisk.PublicKey;
            workingKey.KeySize = keyOnDisk.KeySize;
            // Tells the list item that wraps this key model to refresh its displayed state.
            editor.Dkim.Keys.FirstOrDefault(i => ReferenceEquals(i.Model, workingKey))?.NotifyKeyChanged();
            // Everything else unchanged: the saved file now contains the new key, so keep both the
            // fingerprint and the baseline on it and only the key counts as a change afterwards.
            _diskFingerprint = fingerprint;
            _baseline = Serialize(onDisk);
            SavedConfig = Clone(onDisk);
            SavedConfigChanged?.Invoke(this, EventArgs.Empty);
            // Dirtiness is recomputed against the new disk baseline. Other unsaved edits still
            // differ from it, so they stay flagged.
            MarkChanged();
        }

        private void CheckDkim(ServerEditor editor)
        {
            var item = editor.Dkim.Selected;
            if (item == null)
            {
                return;
            }
            // Saving first makes the DNS check run against the key and selector the service has on
            // disk.
            EnsureServiceAndSaved("Checking the DNS record", () =>
            {
                var domain = item.Domain;
                var selector = item.Selector;
                _shell.RunAsync("Checking the DNS record",
                    () => _shell.Backend.Call("dkim.check",
                        "server", editor.Model.Id.ToString(CultureInfo.InvariantCulture), "domain", domain, "selector", selector),
                    r =>
                    {
                        // Message is preferred, with Error as the fallback text.
                        var text = string.IsNullOrEmpty(r.Message) ? r.Error : r.Message;
                        if (r.Ok)
                        {
                            _shell.Dialogs.Info("The DKIM record is published", text);
                        }
                        else
                        {
                            // Error becomes the dialog title when present; otherwise a generic
                            // mismatch title is used.
                            _shell.Dialogs.Error(string.IsNullOrEmpty(r.Error) ? "The DKIM record does not match" : r.Error, text);
                        }
                    },
                    ex => _shell.Dialogs.Error("The DNS record could not be checked", ex.Message));
            });
        }

        private void TestLdap(ServerEditor editor)
        {
            EnsureServiceAndSaved("The LDAP test", () =>
            {
                // A null address becomes empty and surrounding spaces are removed before the
                // lookup.
                var address = (editor.Ldap.TestAddress ?? "").Trim();
                // The result field shows progress first and is overwritten by the answer or the
                // error.
                editor.Ldap.TestResult = "Looking up " + address + "…";
                _shell.RunAsync("Looking up the recipient",
                    () => _shell.Backend.Call("ldap.test", "server", editor.Model.Id.ToString(CultureInfo.InvariantCulture), "address", address),
                    r => editor.Ldap.TestResult = r.Ok ? r.Message : "Failed: " + (string.IsNullOrEmpty(r.Error) ? r.Message : r.Error),
                    ex => editor.Ldap.TestResult = "Failed: " + ex.Message);
            });
        }

        // ------------------------------------------------ import / replace / discard

        private void ImportIis()
        {
            if (Working == null)
            {
                return;
            }
            // The import window calls back into ReplaceWith on this view model.
            ImportIisWindow.Show(_shell.Dialogs.Owner, this);
        }

        /// <summary>
        /// Takes over a configuration that was imported into the working copy (the IIS import) and
        /// saves it like any other edit: validated and applied live through the service.
        /// Returns false when it could not be saved yet.
        /// </summary>
        public bool ReplaceWith(RelayConfig imported)
        {
            // Normalized before Attach, so the editors bind to the same form that Clone and Load
            // produce.
            ConfigStore.Normalize(imported);
            Attach(imported);
            // Attach set the baseline to the imported content. Clearing it makes the import a
            // pending change, so Discard restores SavedConfig, the pre-import state.
            _baseline = "";
            IsDirty = true;
            Tab = ServerTab.General;
            // If validation or writing fails, the import stays in the working copy as a dirty
            // edit.
            if (Save())
            {
                return true;
            }
            _shell.StatusMessage = "The imported configuration was not saved yet: correct the reported settings and save, or discard.";
            return false;
        }

        // ------------------------------------------------------------- selection

        public List<IBindingErrorProbe> Probes { get; } = new List<IBindingErrorProbe>();

        private CertificateChoice PickCertificate(bool forClient)
        {
            return CertificatePickerWindow.Pick(_shell.Dialogs.Owner, forClient);
        }

        public bool HasPendingEdit
        {
            get => _hasPendingEdit;
            set { if (Set(ref _hasPendingEdit, value)) { CommandManager.InvalidateRequerySuggested(); } }
        }

        /// <summary>Lets editors with grids move the value they are currently editing into the model before saving, leaving, reloading or checking.</summary>
        public void CommitPendingEdits()
        {
            // The shell hook is optional and is only called when set.
            if (_shell.CommitPendingEdits != null)
            {
                _shell.CommitPendingEdits();
            }
            HasPendingEdit = false;
            // Commit can change the model, so dirtiness is recomputed afterwards.
            MarkChanged();
        }

        private static string FileFingerprint()
        {
            try
            {
                // A missing file gives an empty fingerprint, so a file that is missing both at
                // load and at save counts as unchanged.
                if (!File.Exists(ConfigStore.ConfigPath))
                {
                    return "";
                }
                // The sharing flags allow reading while another process holds the file open for
                // writing or deletion.
                using (var stream = new FileStream(ConfigStore.ConfigPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var sha = SHA256.Create())
                {
                    return Convert.ToBase64String(sha.ComputeHash(stream));
                }
            }
            catch (Exception ex)
            {
                // This text contains a space and a colon, so it never equals a Base64 hash, and
                // Save then reports an outside change.
                return "unreadable: " + ex.Message;
            }
        }

        public void MarkChanged()
        {
            if (Working == null)
            {
                return;
            }
            // The whole configuration is compared, so undoing an edit by hand clears IsDirty
            // again.
            IsDirty = Serialize(Working) != _baseline;
            // Subtitles can depend on edited values, so the selected server's subtitle and the
            // page subtitle are refreshed.
            SelectedServer?.NotifySubtitle();
            OnPropertyChanged(nameof(Subtitle));
        }

        private static string Serialize(RelayConfig cfg)
        {
            var builder = new StringBuilder();
            // Indentation is turned off, so the strings used for comparison depend only on
            // content.
            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { Indent = false }))
            {
                Serializer.Serialize(writer, cfg);
            }
            return builder.ToString();
        }

        private static RelayConfig Clone(RelayConfig cfg)
        {
            // Serializing and deserializing gives a deep copy that shares no objects with the
            // source. DTDs are prohibited and no resolver is used while reading it back.
            using (var reader = XmlReader.Create(new StringReader(Serialize(cfg)),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                var copy = (RelayConfig)Serializer.Deserialize(reader);
                // The copy is normalized so it has the same form as a loaded configuration.
                ConfigStore.Normalize(copy);
                return copy;
            }
        }

        // ------------------------------------------------ leave / discard / reload

        /// <summary>Call before leaving the page or closing the window. True when work may go on.</summary>
        public bool ConfirmLeave()
        {
            // A value still in a grid cell is committed first, so it is not lost when leaving.
            CommitPendingEdits();
            if (!IsDirty)
            {
                return true;
            }
            switch (_shell.Dialogs.AskSaveChanges())
            {
                case SaveChoice.Save:
                    // A failed save returns false, so the user stays on the page with the changes.
                    return Save();
                case SaveChoice.Discard:
                    Discard();
                    return true;
                // Cancel or any other answer keeps the user on the page.
                default:
                    return false;
            }
        }

        private void Discard()
        {
            if (Working == null)
            {
                return;
            }
            // A clone is attached so later edits cannot reach SavedConfig. Attach resets the
            // baseline, so IsDirty becomes false. The disk fingerprint stays as it was.
            Attach(Clone(SavedConfig));
            _shell.StatusMessage = "Changes discarded.";
        }

        private void ReloadFromDisk()
        {
            // Confirmation is asked only when IsDirty is set.
            if (IsDirty && !_shell.Dialogs.Confirm("Reload the configuration?",
                "Your unsaved changes will be lost.", "Reload", true))
            {
                return;
            }
            Load();
            // Load reports failure through LoadError, which picks the status message.
            _shell.StatusMessage = LoadError.Length == 0 ? "Configuration reloaded from " + ConfigStore.ConfigPath : "The configuration could not be read.";
        }

        public List<string> Validate()
        {
            var errors = new List<string>();
            var cfg = Working;

            // Everything about bindings/domains/folders/relay and the certificate reference rules is
            // validated by the one shared validator.
            ConfigValidator.Validate(Clone(cfg), errors);

            var global = cfg.Global;
            // The third argument marks the folder as required. CheckFolder returns null when the
            // folder is acceptable, which Add skips.
            Add(errors, InputRules.CheckFolder(global.DataDirectory, "Global settings: data directory", true));
            Add(errors, InputRules.CheckFolder(global.TrackingLogDirectory, "Global settings: tracking log directory", false));
            Add(errors, InputRules.CheckFolder(global.MtaStsCacheDirectory, "Global settings: MTA-STS cache directory", false));
            if (global.TlsProtocols == TlsProtocolOption.RequireTls13 && !TlsSupport.IsTls13Available)
            {
                errors.Add("Global settings: TLS 1.3 is not available on this server. " + TlsSupport.Tls13Explanation);
            }
            // A missing plugin list is treated as empty.
            foreach (var plugin in global.Plugins?.Items ?? new List<PluginConfig>())
            {
                if (string.IsNullOrWhiteSpace(plugin.Type))
                {
                    errors.Add("Global settings: a plugin has no type (assembly-qualified type name or script:<path>).");
                }
            }
            // ACME configuration: the terms must be accepted and each DNS provider needs its required settings.
            if (global.Acme != null && global.Acme.Enabled)
            {
                if (!global.Acme.TermsAccepted)
                {
                    errors.Add("ACME: accept the terms of service of the certificate authority (Certificates).");
                }
                foreach (var provider in global.Acme.DnsProviders)
                {
                    foreach (var missing in DnsProviderItem.MissingSettings(provider))
                    {
                        // The provider is named by Name, or by Id when Name is blank. Each missing
                        // setting adds its own message.
                        errors.Add("ACME DNS provider " + (string.IsNullOrWhiteSpace(provider.Name) ? provider.Id : provider.Name) + ": enter the " + missing + ".");
                    }
                }
            }

            // Names are trimmed and compared case-insensitively, and blank names are skipped. For
            // example, "Relay" and " relay " count as the same name.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var s in cfg.VirtualServers)
            {
                // Message prefix, for example "Virtual server 2 (Relay): ".
                var p = string.Format("Virtual server {0} ({1}): ", s.Id, s.Name);
                if (!string.IsNullOrWhiteSpace(s.Name) && !names.Add(s.Name.Trim()))
                {
                    errors.Add(p + "another virtual server has the same name.");
                }
                foreach (var b in s.Bindings)
                {
                    // Checked per binding, so each implicit-TLS port without a certificate gets
                    // its own message.
                    if (b.Tls == ListenerTlsMode.Implicit && s.Access.ServerCertificate.IsEmpty)
                    {
                        errors.Add(p + string.Format("the implicit TLS listener on port {0} needs a server certificate (Access).", b.Port));
                    }
                }
                if (s.Access.RequireTls && s.Access.ServerCertificate.IsEmpty)
                {
                    errors.Add(p + "\"Require secure channel\" needs a server certificate (Access).");
                }
                if (s.Access.AllowBasic && s.Access.RequireTlsForBasic && s.Access.ServerCertificate.IsEmpty)
                {
                    errors.Add(p + "basic authentication requires TLS but no server certificate is configured (Access).");
                }
                if (!string.IsNullOrWhiteSpace(s.Access.DefaultDomain) && !InputRules.IsHostName(s.Access.DefaultDomain))
                {
                    errors.Add(p + "default domain \"" + s.Access.DefaultDomain + "\" is not valid.");
                }
                if (s.Logging.Enabled && string.Equals(s.Logging.Format, "ODBC", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(s.Logging.OdbcConnectionString))
                {
                    errors.Add(p + "ODBC logging needs a connection string (General).");
                }
                if (s.Logging.Enabled && string.Equals(s.Logging.Format, "ODBC", StringComparison.OrdinalIgnoreCase) && string.IsNullOrWhiteSpace(s.Logging.OdbcTable))
                {
                    errors.Add(p + "ODBC logging needs a table name (General).");
                }
                // The pickup folder is required only while pickup is enabled.
                Add(errors, InputRules.CheckFolder(s.Folders.Pickup, p + "pickup folder", s.Folders.EnablePickup));
                Add(errors, InputRules.CheckFolder(s.Folders.Queue, p + "queue folder", true));
                Add(errors, InputRules.CheckFolder(s.Folders.Drop, p + "drop folder", false));
                Add(errors, InputRules.CheckFolder(s.Folders.Badmail, p + "badmail folder", false));
                // A log folder is required only for file logging. ODBC logging is checked for its
                // connection string and table above instead.
                if (s.Logging.Enabled && !string.Equals(s.Logging.Format, "ODBC", StringComparison.OrdinalIgnoreCase))
                {
                    Add(errors, InputRules.CheckFolder(s.Logging.Directory, p + "log folder", true));
                }
                CheckPins(errors, s.Delivery.OutboundSecurity, p + "outbound security: ");
                foreach (var d in s.Domains)
                {
                    var dp = p + "domain \"" + d.Name + "\": ";
                    // Remote domains use the folder as the folder route target, required
                    // only for the file route; other domains have an optional drop folder.
                    if (d.Type != DomainType.Remote)
                    {
                        Add(errors, InputRules.CheckFolder(d.Folder, dp + "drop folder", false));
                    }
                    else
                    {
                        if (d.Route == RouteType.Folder)
                        {
                            Add(errors, InputRules.CheckFolder(d.Folder, dp + "target folder", true));
                        }
                        // A remote domain's own outbound security is optional and is only checked
                        // when present.
                        if (d.OutboundSecurity != null)
                        {
                            CheckPins(errors, d.OutboundSecurity, dp + "outbound security: ");
                        }
                    }
                }
                if (s.Rewrite.RedirectEnabled && string.IsNullOrWhiteSpace(s.Rewrite.RedirectTo))
                {
                    errors.Add(p + "redirect mode needs a redirect address (Rewrite & redirect).");
                }
            }
            // Identical messages from the shared validator and the local checks are reported once.
            return errors.Distinct().ToList();
        }

        private static void CheckPins(List<string> errors, OutboundSecurityConfig sec, string p)
        {
            // Pins are checked only under the pinned policy.
            if (sec.Tls != TlsPolicy.RequiredPinned)
            {
                return;
            }
            // Entries may be separated by semicolons, commas or spaces, and empty parts are
            // dropped.
            foreach (var raw in (sec.PinnedThumbprints ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var hex = CertificateResolver.Normalize(raw);
                // The normalized value must be as long as the raw entry without colons, so any
                // other character Normalize drops makes the entry invalid. Example: 32
                // colon-separated hex pairs give 64 digits and pass; 39 digits fail.
                if (hex.Length != raw.Replace(":", "").Length || (hex.Length != 40 && hex.Length != 64))
                {
                    errors.Add(p + "\"" + raw + "\" is not a SHA-1 (40 hex digits) or SHA-256 (64 hex digits) thumbprint.");
                }
            }
        }

        /// <summary>
        /// A null message means the check passed.
        /// </summary>
        private static void Add(List<string> errors, string message)
        {
            if (message != null)
            {
                errors.Add(message);
            }
        }

        /// <summary>
        /// Validates and saves the configuration file. The running service applies a saved
        /// configuration live; otherwise it reads the file when it starts.
        /// <paramref name="applied"/> runs after the running service applied the saved
        /// configuration, for tools that need the configuration on disk (DKIM generation).
        /// </summary>
        public bool Save(Action applied = null)
        {
            if (Working == null)
            {
                return false;
            }
            // Pending grid edits are moved into the model before anything is checked.
            CommitPendingEdits();

            // Binding errors are reported before anything else is validated.
            var bindingProblem = Probes.Select(p => p.FirstBindingError()).FirstOrDefault(e => e != null);
            if (bindingProblem != null)
            {
                _shell.Dialogs.Error("Invalid input", bindingProblem);
                return false;
            }

            var errors = Validate();
            if (errors.Count > 0)
            {
                // At most 12 errors are listed. Example: with 15 errors, 12 bullets are shown
                // followed by "… and 3 more."
                var shown = string.Join("\n", errors.Take(12).Select(e => "• " + e));
                if (errors.Count > 12)
                {
                    shown += string.Format("\n… and {0} more.", errors.Count - 12);
                }
                _shell.Dialogs.Error("Please correct the configuration", shown);
                return false;
            }

            // A different fingerprint means the file changed since this Manager last read or wrote
            // it.
            if (FileFingerprint() != _diskFingerprint)
            {
                // Choose returns the index of the chosen button. Index 2 (Cancel) is the default,
                // and any unlisted result also cancels.
                switch (_shell.Dialogs.Choose(DialogKind.Warning, "The configuration was changed outside the Manager",
                    "The file " + ConfigStore.ConfigPath + " was changed (e.g. by the web administration, PowerShell or a service command) since the Manager read it.\n\nReload: read the file again and discard your changes.\nOverwrite: save your version and replace the other changes.",
                    new[] { "Reload", "Overwrite", "Cancel" }, 2))
                {
                    case 0:
                        // Reload replaces the working copy from disk, discarding the edits, and
                        // the save ends unsaved.
                        Load();
                        _shell.StatusMessage = LoadError.Length == 0 ? "Configuration reloaded from " + ConfigStore.ConfigPath + "; your changes were discarded." : "The configuration could not be read.";
                        return false;
                    // Overwrite leaves the switch and writes this version.
                    case 1:
                        break;
                    default:
                        return false;
                }
            }

            try
            {
                ConfigStore.Save(Working);
            }
            catch (Exception ex)
            {
                _shell.Dialogs.Error("The configuration could not be saved", ex.Message);
                return false;
            }
            // The new fingerprint is taken right after the write, so the next Save does not
            // mistake this write for an outside change.
            _diskFingerprint = FileFingerprint();
            _baseline = Serialize(Working);
            SavedConfig = Clone(Working);
            IsDirty = false;
            HasPendingEdit = false;
            // Secret values just written become the reference for later change detection.
            SecretBaselines.AcceptAll(); // saved secret values are the new baseline
            OnPropertyChanged(nameof(FileExists));
            // Saved is raised before SavedConfigChanged, and both are raised before the service is
            // asked to reload.
            var handler = Saved;
            if (handler != null)
            {
                handler(this, EventArgs.Empty);
            }
            var changedHandler = SavedConfigChanged;
            if (changedHandler != null)
            {
                changedHandler(this, EventArgs.Empty);
            }
            // Without a running service, the save counts as complete and applied is not called.
            if (!_shell.IsServiceRunning)
            {
                _shell.StatusMessage = _shell.IsServiceInstalled
                    ? "Saved. The service is not running; it uses the new configuration when it starts."
                    : "Saved. The service is not installed.";
                return true;
            }
            // The reload request runs asynchronously. applied runs only when the service answers
            // without error.
            _shell.RunAsync("Applying the configuration", () => _shell.Backend.Send("config.reload"),
                r =>
                {
                    _shell.StatusMessage = "Saved. " + (string.IsNullOrEmpty(r.Message) ? "The service reloaded the configuration." : r.Message);
                    if (applied != null)
                    {
                        applied();
                    }
                },
                ex =>
                {
                    // An unavailable service means the file was written but not applied. It is
                    // reported in the status line, not in a dialog.
                    if (ex is ServiceUnavailableException)
                    {
                        _shell.StatusMessage = "Saved. The service did not answer; it reads the file when it starts.";
                    }
                    else
                    {
                        _shell.Dialogs.Error("Saved, but the service rejected the configuration",
                            ex.Message + "\n\nThe service keeps running with its previous configuration.");
                    }
                });
            // true means the file was written. The reload result arrives later through the
            // callbacks.
            return true;
        }

        private void AddServer()
        {
            // The proposed name counts existing servers, for example "SMTP Virtual Server 3" when
            // two exist.
            var name = _shell.Dialogs.Prompt("New virtual server", "Name of the new SMTP virtual server:",
                "SMTP Virtual Server " + (Working.VirtualServers.Count + 1), "Create");
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            // The new Id is one more than the highest Id, so gaps are not reused. Example: Ids 1
            // and 4 give 5; no servers give 1.
            var id = Working.VirtualServers.Count == 0 ? 1 : Working.VirtualServers.Max(s => s.Id) + 1;
            var server = VirtualServerConfig.CreateDefault(id, name.Trim());
            var usedPorts = new HashSet<int>(Working.VirtualServers.SelectMany(s => s.Bindings).Select(b => b.Port));
            var port = 25;
            // Port 25 is tried first, then 2525, 2526 and so on. Example: with 25 and 2525 taken,
            // the new server gets 2526.
            while (usedPorts.Contains(port))
            {
                port = port == 25 ? 2525 : port + 1;
            }
            // The port is written into the first binding of the default server.
            server.Bindings[0].Port = port;
            Working.VirtualServers.Add(server);

            var editor = CreateEditor(server);
            Servers.Add(editor);
            // Inserted before GlobalNode so the tree keeps the global node last.
            Nodes.Insert(Servers.Count - 1, editor);
            SelectedNode = editor;
            Tab = ServerTab.General;
            MarkChanged();
        }

        private void DeleteServer()
        {
            var editor = SelectedServer;
            if (editor == null)
            {
                return;
            }
            if (!_shell.Dialogs.Confirm("Delete \"" + editor.Name + "\"?",
                "The virtual server and its settings are removed when you save. Its folders, queue files and logs stay on disk.", "Delete", true))
            {
                return;
            }
            // The server is removed from Working, Servers and Nodes together so the three
            // collections stay in step.
            Working.VirtualServers.Remove(editor.Model);
            Servers.Remove(editor);
            Nodes.Remove(editor);
            // Selection moves to the first remaining server, or to the global node when none is
            // left.
            SelectedNode = (object)Servers.FirstOrDefault() ?? GlobalNode;
            MarkChanged();
        }

        private void RenameServer()
        {
            var editor = SelectedServer;
            // The command is enabled only with a server selected, so editor is set here.
            var name = _shell.Dialogs.Prompt("Rename virtual server", "New name:", editor.Name, "Rename");
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }
            editor.Name = name.Trim();
            // The selection is unchanged, so Title is raised explicitly to show the new name.
            OnPropertyChanged(nameof(Title));
            MarkChanged();
        }
    }
}
