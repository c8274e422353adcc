/*
 * Wraps the global settings model for WPF binding. Each item class writes edits straight into its
 * model object and then invokes the changed callback handed down from the owner, so one callback
 * hears every edit at any depth. The plugin list and each plugin's settings list are observable
 * collections that mirror lists inside the model: on any collection change, the model list is
 * cleared and rebuilt from the wrappers' models in their current order. The editor also sets up a
 * list editor for admin channel accounts, whose entries are checked by CheckAccount. Protected
 * settings hold only the output of ConfigStore.ProtectSecret and never hand the stored value back
 * to the view.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>
    /// Wraps one NameValue; _changed is the owner's callback and runs after every write.
    /// </summary>
    internal sealed class NameValueItem : ObservableObject
    {
        private readonly Action _changed;

        public NameValueItem(NameValue model, Action changed)
        {
            Model = model;
            _changed = changed;
        }

        public NameValue Model { get; }

        public string Name
        {
            get { return Model.Name; }
            // Null becomes empty and surrounding blanks are trimmed before storing.
            set { Model.Name = (value ?? "").Trim(); OnPropertyChanged(nameof(Name)); _changed.Invoke(); }
        }

        public string Value
        {
            get { return Model.Protected ? "" : Model.Value; }   // stored secrets are never displayed
            set
            {
                // For a protected entry, a null or empty value leaves the stored secret untouched,
                // so an empty box never wipes it; any other text is protected before storing.
                // Placeholder is raised as well because its text depends on whether Model.Value is
                // empty.
                if (Model.Protected)
                {
                    if (!string.IsNullOrEmpty(value))
                        Model.Value = ConfigStore.ProtectSecret(value);
                }
                else
                {
                    Model.Value = value ?? "";
                }
                OnPropertyChanged(nameof(Value));
                OnPropertyChanged(nameof(Placeholder));
                _changed.Invoke();
            }
        }

        public bool Protected
        {
            get { return Model.Protected; }
            set
            {
                // An unchanged value returns early, without notifications and without marking the
                // configuration changed.
                if (Model.Protected == value) return;
                // Switching to protected protects the current value; switching back to plain clears it.
                Model.Value = value ? (string.IsNullOrEmpty(Model.Value) ? "" : ConfigStore.ProtectSecret(Model.Value)) : "";
                Model.Protected = value;
                OnPropertyChanged(nameof(Protected));
                OnPropertyChanged(nameof(Value));
                OnPropertyChanged(nameof(Placeholder));
                _changed.Invoke();
            }
        }

        /// <summary>
        /// Value always reads empty for protected entries, so this text is the only sign of whether
        /// something is stored. Example: Protected true with an empty Model.Value gives "(not
        /// set)"; plain entries give "".
        /// </summary>
        public string Placeholder
        {
            get
            {
                if (!Model.Protected) return "";
                return string.IsNullOrEmpty(Model.Value) ? "(not set)" : "(stored - type to replace)";
            }
        }
    }

    internal sealed class PluginItem : ObservableObject
    {
        private readonly Action _changed;
        private NameValueItem _selectedSetting;

        public PluginItem(PluginConfig model, Action changed)
        {
            Model = model;
            _changed = changed;
            // Each setting wrapper gets the same changed callback, so an edit inside one setting
            // marks the whole configuration changed.
            Settings = new ObservableCollection<NameValueItem>(model.Settings.Select(s => new NameValueItem(s, changed)));
            // The handler is attached after the initial fill, so building the wrappers does not
            // raise it; rebuilding the whole model list also covers moves and replacements, not
            // only adds and removes.
            Settings.CollectionChanged += (s, e) =>
            {
                Model.Settings.Clear();
                Model.Settings.AddRange(Settings.Select(x => x.Model));
                changed();
            };
            // A new setting starts with the name "Name".
            AddSettingCommand = new RelayCommand(() => Settings.Add(new NameValueItem(new NameValue { Name = "Name" }, changed)));
            // Remove is enabled only while a setting is selected; the SelectedSetting setter asks
            // WPF to re-query so the button state follows the selection.
            RemoveSettingCommand = new RelayCommand(() => Settings.Remove(SelectedSetting), () => SelectedSetting != null);
        }

        public PluginConfig Model { get; }

        public bool Enabled
        {
            get { return Model.Enabled; }
            set { Model.Enabled = value; OnPropertyChanged(nameof(Enabled)); _changed.Invoke(); }
        }

        public string Type
        {
            get { return Model.Type; }
            // Kind is raised too because it is derived from the Type prefix.
            set { Model.Type = (value ?? "").Trim(); OnPropertyChanged(nameof(Type)); OnPropertyChanged(nameof(Kind)); _changed.Invoke(); }
        }

        public string Servers
        {
            get { return Model.Servers; }
            set { Model.Servers = (value ?? "").Trim(); OnPropertyChanged(nameof(Servers)); OnPropertyChanged(nameof(ServersText)); _changed.Invoke(); }
        }

        public string Kind
        {
            // The prefix test ignores case: "SCRIPT:x.ps1" counts as a script, while any other
            // text, including empty, counts as an assembly.
            get { return (Model.Type ?? "").StartsWith("script:", StringComparison.OrdinalIgnoreCase) ? "PowerShell script" : ".NET assembly"; }
        }

        public string ServersText
        {
            // A blank Servers value means the plugin applies to every virtual server.
            get { return string.IsNullOrWhiteSpace(Model.Servers) ? "All virtual servers" : "Virtual servers " + Model.Servers; }
        }

        public ObservableCollection<NameValueItem> Settings { get; }

        public NameValueItem SelectedSetting
        {
            get { return _selectedSetting; }
            set { if (Set(ref _selectedSetting, value)) CommandManager.InvalidateRequerySuggested(); }
        }

        public ICommand AddSettingCommand { get; }
        public ICommand RemoveSettingCommand { get; }
    }

    internal sealed class GlobalEditor : ObservableObject
    {
        /// <summary>
        /// Entries refused as admin accounts. CheckAccount compares them, ignoring case, with both
        /// the whole entry and the part after its last backslash.
        /// </summary>
        private static readonly string[] BroadGroups =
        {
            "Everyone", "Users", "Authenticated Users", "Domain Users", "Jeder", "Benutzer",
            "S-1-1-0", "S-1-5-11", "S-1-5-32-545"
        };

        private readonly Action _changed;
        private PluginItem _selectedPlugin;

        public GlobalEditor(GlobalSettings model, Action changed)
        {
            Model = model;
            _changed = changed;
            // A null Plugins section is replaced before anything below reads Plugins.Items or
            // AllowUnsigned.
            if (model.Plugins == null) model.Plugins = new PluginsConfig();

            AdminPipeAccounts = new StringListEditor(
                model.AdminPipeAccounts, changed,
                placeholder: @"IIS APPPOOL\NorneTec MailRelay · CONTOSO\MailAdmins",
                emptyText: "No additional accounts: only SYSTEM and Administrators can use the admin channel.",
                check: CheckAccount);

            Plugins = new ObservableCollection<PluginItem>(model.Plugins.Items.Select(p => new PluginItem(p, changed)));
            // Same mirroring as for settings; HasPlugins is raised here because it depends on the
            // count.
            Plugins.CollectionChanged += (s, e) =>
            {
                Model.Plugins.Items.Clear();
                Model.Plugins.Items.AddRange(Plugins.Select(p => p.Model));
                OnPropertyChanged(nameof(HasPlugins));
                changed();
            };
            AddPluginCommand = new RelayCommand(() =>
            {
                // The new plugin is selected after it is added, so it is shown at once and
                // HasSelectedPlugin is raised.
                var item = new PluginItem(new PluginConfig { Type = "Contoso.MailPlugins.Disclaimer, Contoso.MailPlugins" }, changed);
                Plugins.Add(item);
                SelectedPlugin = item;
            });
            AddScriptCommand = new RelayCommand(() =>
            {
                var item = new PluginItem(new PluginConfig { Type = "script:C:\\Scripts\\MailRelayHook.ps1" }, changed);
                Plugins.Add(item);
                SelectedPlugin = item;
            });
            RemovePluginCommand = new RelayCommand(() => Plugins.Remove(SelectedPlugin), () => SelectedPlugin != null);

            // The initial selection is written to the field directly, so no notifications fire
            // during construction.
            _selectedPlugin = Plugins.FirstOrDefault();
        }

        public GlobalSettings Model { get; }

        public StringListEditor AdminPipeAccounts { get; }
        public ObservableCollection<PluginItem> Plugins { get; }
        public bool HasPlugins => Plugins.Count > 0;

        public PluginItem SelectedPlugin
        {
            get { return _selectedPlugin; }
            set { if (Set(ref _selectedPlugin, value)) { OnPropertyChanged(nameof(HasSelectedPlugin)); CommandManager.InvalidateRequerySuggested(); } }
        }

        public bool HasSelectedPlugin => _selectedPlugin != null;

        public ICommand AddPluginCommand { get; }
        public ICommand AddScriptCommand { get; }
        public ICommand RemovePluginCommand { get; }

        public bool AllowUnsigned
        {
            get { return Model.Plugins.AllowUnsigned; }
            set { Model.Plugins.AllowUnsigned = value; OnPropertyChanged(nameof(AllowUnsigned)); _changed.Invoke(); }
        }

        private static string CheckAccount(string account)
        {
            if (string.IsNullOrWhiteSpace(account)) return "Enter an account (DOMAIN\\name, NT SERVICE\\name, IIS APPPOOL\\name or a SID).";
            string name = account.Trim();
            // Example: "DOMAIN\Everyone" yields the bare name "Everyone", which is refused; an
            // entry without a backslash is compared as a whole. A null result means the account is
            // accepted.
            string bare = name.Contains("\\") ? name.Substring(name.LastIndexOf('\\') + 1) : name;
            // The service refuses them as well: every user would gain control.
            if (BroadGroups.Any(g => string.Equals(g, bare, StringComparison.OrdinalIgnoreCase) || string.Equals(g, name, StringComparison.OrdinalIgnoreCase)))
                return "Broad groups such as Everyone or Users are refused by the service: they would give every user control of the relay.";
            return null;
        }
    }
}
