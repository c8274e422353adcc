/*
 * Wraps one VirtualServerConfig for editing, with scalar properties that read and write the model
 * directly and raise property notifications. Listener bindings and domains are held in observable
 * collections; on every change, the matching model list is rebuilt from the whole collection and
 * the shared change callback runs. The constructor fills in missing model sections before building
 * the section editors. Each editor receives the same callback, and the certificate editors and
 * domains also receive the picker delegate.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    internal sealed class ServerEditor : ObservableObject
    {
        /// <summary>
        /// Callback shared with every sub-editor and DomainItem; here it runs after each binding or
        /// domain collection change.
        /// </summary>
        private readonly Action _changed;
        /// <summary>
        /// Certificate picker that is only handed on to certificate editors and domains, never
        /// called here.
        /// </summary>
        private readonly Func<bool, CertificateChoice> _pick;
        private DomainItem _selectedDomain;

        public ServerEditor(VirtualServerConfig model, Func<bool, CertificateChoice> pick, Action changed)
        {
            Model = model;
            _pick = pick;
            _changed = changed;

            // The collection starts as a copy of the model list. Each change then clears and
            // refills the model list in collection order, so adds, removes and moves all reach the
            // model.
            Bindings = new ObservableCollection<BindingConfig>(model.Bindings);
            Bindings.CollectionChanged += (s, e) =>
            {
                Model.Bindings.Clear();
                Model.Bindings.AddRange(Bindings);
                NotifySubtitle();
                _changed();
            };
            Domains = new ObservableCollection<DomainItem>(model.Domains.Select(d => new DomainItem(d, pick, changed)));
            Domains.CollectionChanged += OnDomainsChanged;

            ConnectionControl = new AccessListEditor(model.Access.ConnectionControl, changed);
            Relay = new AccessListEditor(model.Access.Relay, changed);
            ServerCertificate = new CertificateRefEditor(model.Access.ServerCertificate, false, pick, changed);
            OutboundSecurity = new OutboundSecurityEditor(model.Delivery.OutboundSecurity, pick, changed);
            // These null checks must run before the editors below are built, because each editor
            // is given the section object itself.
            if (model.Delivery.SmartHosts == null) model.Delivery.SmartHosts = new List<SmartHostEntry>();
            if (model.Protection == null) model.Protection = new ProtectionConfig();
            if (model.Rewrite == null) model.Rewrite = new RewriteConfig();
            if (model.Dkim == null) model.Dkim = new DkimConfig();
            if (model.Ldap == null) model.Ldap = new LdapRoutingConfig();
            SmartHosts = new SmartHostListEditor(model.Delivery.SmartHosts, changed);
            Logging = new LoggingEditor(model.Logging, changed);
            Protection = new ProtectionEditor(model.Protection, changed);
            Rewrite = new RewriteEditor(model.Rewrite, changed);
            Dkim = new DkimEditor(model.Dkim, changed);
            Ldap = new LdapEditor(model.Ldap, changed);

            AddBindingCommand = new RelayCommand(AddBinding);
            // The command is enabled only when its parameter is a BindingConfig.
            RemoveBindingCommand = new RelayCommand(p => { if (p is BindingConfig b) Bindings.Remove(b); },
                p => p is BindingConfig);
            AddDomainCommand = new RelayCommand(AddDomain);
            // Enabled only while a domain is selected.
            RemoveDomainCommand = new RelayCommand(() => Domains.Remove(SelectedDomain), () => SelectedDomain != null);

            // Sets the backing field directly, so no notification is raised; with no domains the
            // selection starts null.
            _selectedDomain = Domains.FirstOrDefault();
        }

        public VirtualServerConfig Model { get; }

        public ObservableCollection<BindingConfig> Bindings { get; }
        public ObservableCollection<DomainItem> Domains { get; }
        public AccessListEditor ConnectionControl { get; }
        public AccessListEditor Relay { get; }
        public CertificateRefEditor ServerCertificate { get; }
        public OutboundSecurityEditor OutboundSecurity { get; }
        public SmartHostListEditor SmartHosts { get; }
        public LoggingEditor Logging { get; }
        public ProtectionEditor Protection { get; }
        public RewriteEditor Rewrite { get; }
        public DkimEditor Dkim { get; }
        public LdapEditor Ldap { get; }
        /// <summary>
        /// Created fresh and not attached to the model.
        /// </summary>
        public ProtectionStatsView ProtectionStats { get; } = new ProtectionStatsView();

        public bool AllowTurn
        {
            get { return Model.Access.AllowTurn; }
            set { Model.Access.AllowTurn = value; OnPropertyChanged(nameof(AllowTurn)); }
        }

        public bool AllowIntegrated
        {
            get { return Model.Access.AllowIntegrated; }
            set { Model.Access.AllowIntegrated = value; OnPropertyChanged(nameof(AllowIntegrated)); }
        }

        public ICommand AddBindingCommand { get; }
        public ICommand RemoveBindingCommand { get; }
        public ICommand AddDomainCommand { get; }
        public ICommand RemoveDomainCommand { get; }

        public string Name
        {
            get { return Model.Name; }
            // Null is stored as an empty string.
            set { Model.Name = value ?? ""; OnPropertyChanged(nameof(Name)); }
        }

        public bool Enabled
        {
            get { return Model.Enabled; }
            set { Model.Enabled = value; OnPropertyChanged(nameof(Enabled)); NotifySubtitle(); }
        }

        public string Subtitle
        {
            get
            {
                // For example, two bindings give their ToString texts joined by ", ", no bindings
                // give "no listener", and a disabled server adds the "Disabled · " prefix.
                string where = Bindings.Count == 0 ? "no listener" : string.Join(", ", Bindings.Select(b => b.ToString()));
                return Model.Enabled ? where : ("Disabled · " + where);
            }
        }

        /// <summary>
        /// Called after binding changes and from the Enabled setter, since Subtitle depends on
        /// both.
        /// </summary>
        public void NotifySubtitle() { OnPropertyChanged(nameof(Subtitle)); }

        public bool AllowBasic
        {
            get { return Model.Access.AllowBasic; }
            set { Model.Access.AllowBasic = value; OnPropertyChanged(nameof(AllowBasic)); }
        }

        public bool EnablePickup
        {
            get { return Model.Folders.EnablePickup; }
            set { Model.Folders.EnablePickup = value; OnPropertyChanged(nameof(EnablePickup)); }
        }

        public bool LoggingEnabled
        {
            get { return Model.Logging.Enabled; }
            set { Model.Logging.Enabled = value; OnPropertyChanged(nameof(LoggingEnabled)); }
        }

        /// <summary>
        /// True only when the smart host text is not empty or whitespace.
        /// </summary>
        public bool HasSmartHost { get { return !string.IsNullOrWhiteSpace(Model.Delivery.SmartHost); } }
        public string SmartHost
        {
            get { return Model.Delivery.SmartHost; }
            // The value is trimmed and null becomes "", so whitespace-only input clears
            // HasSmartHost. HasSmartHost is raised as well because it is derived from this value.
            set { Model.Delivery.SmartHost = (value ?? "").Trim(); OnPropertyChanged(nameof(SmartHost)); OnPropertyChanged(nameof(HasSmartHost)); }
        }

        public DomainItem SelectedDomain
        {
            get { return _selectedDomain; }
            // HasSelectedDomain is raised only when Set reports that the value changed.
            set { if (Set(ref _selectedDomain, value)) OnPropertyChanged(nameof(HasSelectedDomain)); }
        }

        public bool HasSelectedDomain { get { return _selectedDomain != null; } }

        private void OnDomainsChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Model.Domains.Clear();
            // Rebuilds the model list from each item's Model in collection order.
            Model.Domains.AddRange(Domains.Select(d => d.Model));
            _changed();
        }

        private void AddBinding()
        {
            // Tries 25 first, then 587, then counts up. For example, with 25 and 587 already
            // bound, 588 is chosen; with only 587 bound, 25 is chosen.
            int port = 25;
            while (Bindings.Any(b => b.Port == port)) port = port == 25 ? 587 : port + 1;
            // Listens on all IPv4 addresses with StartTls. Adding the binding fires
            // CollectionChanged, which syncs the model and refreshes the subtitle.
            Bindings.Add(new BindingConfig { Address = "0.0.0.0", Port = port, Tls = ListenerTlsMode.StartTls });
        }

        private void AddDomain()
        {
            // A placeholder remote domain with relay allowed. Adding it syncs the model through
            // OnDomainsChanged, and selecting it brings it into view for editing.
            var domain = new DomainItem(
                new DomainConfig { Name = "example.com", Type = DomainType.Remote, AllowRelay = true }, _pick, _changed);
            Domains.Add(domain);
            SelectedDomain = domain;
        }
    }
}
