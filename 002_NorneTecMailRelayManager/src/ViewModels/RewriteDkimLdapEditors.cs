/*
 * View models for the rewrite-rule, DKIM-key and LDAP-lookup pages. Each item class wraps one
 * configuration object, writes every edit straight into it, and raises change notifications for
 * the display properties that depend on the edited value. The two list editors copy their
 * ObservableCollection back into the model's list after every add, remove or move, so the model
 * keeps the on-screen order, and then invoke the shared changed callback. Selection changes call
 * CommandManager.InvalidateRequerySuggested so that enablement of the remove and move commands is
 * re-evaluated. LdapEditor hands its bind password to a SecretEditor through a getter and setter
 * on the model.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Security.Cryptography;
using System.Windows.Input;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>One rewrite rule entry.</summary>
    internal sealed class RewriteRuleItem : ObservableObject
    {
        /// <summary>
        /// An item holds no state of its own, so the editor can rebuild the model's rule list from
        /// each item's Model.
        /// </summary>
        public RewriteRuleItem(RewriteRule model) { Model = model; }
        public RewriteRule Model { get; }

        public bool Enabled
        {
            get => Model.Enabled;
            set { Model.Enabled = value; OnPropertyChanged(); }
        }
        public RewriteTarget Target
        {
            get => Model.Target;
            // A change of target can show or hide the header-name field (IsHeader) and changes the
            // TargetText caption.
            set { Model.Target = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsHeader)); OnPropertyChanged(nameof(TargetText)); OnPropertyChanged(nameof(Summary)); }
        }
        public RewriteAction Action
        {
            get => Model.Action;
            set { Model.Action = value; OnPropertyChanged(); OnPropertyChanged(nameof(Summary)); OnPropertyChanged(nameof(UsesMatch)); OnPropertyChanged(nameof(UsesValue)); }
        }
        public string Header
        {
            get => Model.Header;
            // The header name is trimmed and null becomes empty; an empty name shows as "(name?)"
            // in TargetText.
            set { Model.Header = (value ?? "").Trim(); OnPropertyChanged(); OnPropertyChanged(nameof(TargetText)); }
        }
        public string Match
        {
            get => Model.Match;
            // Unlike Header and SenderFilter, the match text is not trimmed; only null is turned
            // into an empty string.
            set { Model.Match = value ?? ""; OnPropertyChanged(); OnPropertyChanged(nameof(Summary)); }
        }
        public string Value
        {
            get => Model.Value;
            set { Model.Value = value ?? ""; OnPropertyChanged(); OnPropertyChanged(nameof(Summary)); }
        }
        public string SenderFilter
        {
            get => Model.SenderFilter;
            // The filter is trimmed; an empty filter is shown as "all senders".
            set { Model.SenderFilter = (value ?? "").Trim(); OnPropertyChanged(); OnPropertyChanged(nameof(SenderText)); }
        }

        public bool IsHeader => Model.Target == RewriteTarget.Header;
        /// <summary>
        /// Match is only used by Replace and Remove; Set and Add ignore it.
        /// </summary>
        public bool UsesMatch => Model.Action == RewriteAction.Replace || Model.Action == RewriteAction.Remove;
        /// <summary>
        /// Remove is the only action that does not use Value.
        /// </summary>
        public bool UsesValue => Model.Action != RewriteAction.Remove;

        /// <summary>
        /// Any target other than Header or EnvelopeSender gets the recipients caption.
        /// </summary>
        public string TargetText => Model.Target == RewriteTarget.Header ? "Header " + (string.IsNullOrEmpty(Model.Header) ? "(name?)" : Model.Header) : Model.Target == RewriteTarget.EnvelopeSender ? "Envelope sender (MAIL FROM)" : "Envelope recipients (RCPT TO)";
        public string SenderText => !string.IsNullOrEmpty(Model.SenderFilter) ? Model.SenderFilter : "all senders";
        public string Summary
        {
            get
            {
                // An empty pattern means the whole value; otherwise it is shown between slashes,
                // e.g. Match "foo" gives "/foo/".
                var what = string.IsNullOrEmpty(Model.Match) ? "whole value" : "/" + Model.Match + "/";
                switch (Model.Action)
                {
                    case RewriteAction.Set: return "set to \"" + Model.Value + "\"";
                    case RewriteAction.Add: return "add \"" + Model.Value + "\"";
                    case RewriteAction.Remove: return string.IsNullOrEmpty(Model.Match) ? "remove" : "remove where " + what;
                    // Replace, and any action value not listed above, land here: Match "" and
                    // Value "X" give: replace whole value with "X".
                    default: return "replace " + what + " with \"" + Model.Value + "\"";
                }
            }
        }
    }

    internal sealed class RewriteEditor : ObservableObject
    {
        private RewriteRuleItem _selected;
        public RewriteEditor(RewriteConfig model, Action changed)
        {
            Model = model;
            Rules = new ObservableCollection<RewriteRuleItem>(model.Rules.Select(r => new RewriteRuleItem(r)));
            // Any add, remove or move rewrites Model.Rules as a whole, in collection order, and
            // then signals the change, so the model order follows the displayed order.
            Rules.CollectionChanged += (s, e) =>
            {
                Model.Rules.Clear();
                Model.Rules.AddRange(Rules.Select(r => r.Model));
                OnPropertyChanged(nameof(HasRules));
                changed();
            };
            RedirectExceptions = new StringListEditor(model.RedirectExceptions, changed,
                "ceo@contoso.com or @contoso.com", "No exceptions: every message is redirected.", null);

            AddRuleCommand = new RelayCommand(() =>
            {
                // A new rule starts as a header Replace on Subject and is selected at once so it
                // can be edited.
                var rule = new RewriteRuleItem(new RewriteRule { Target = RewriteTarget.Header, Action = RewriteAction.Replace, Header = "Subject" });
                Rules.Add(rule);
                Selected = rule;
            });
            // The field is assigned directly, so no notification or requery happens during
            // construction; it stays null when there are no rules.
            _selected = Rules.FirstOrDefault();

            // These CanExecute checks keep Move away from the list ends, so index + delta is
            // always a valid position.
            RemoveRuleCommand = new RelayCommand(() => Rules.Remove(Selected), () => Selected != null);
            MoveUpCommand = new RelayCommand(() => Move(-1), () => Selected != null && Rules.IndexOf(Selected) > 0);
            MoveDownCommand = new RelayCommand(() => Move(1), () => Selected != null && Rules.IndexOf(Selected) < Rules.Count - 1);
        }

        public RewriteConfig Model { get; }
        public ObservableCollection<RewriteRuleItem> Rules { get; }
        public StringListEditor RedirectExceptions { get; }
        public bool HasRules => Rules.Count > 0;
        public RewriteRuleItem Selected { get => _selected; set { if (Set(ref _selected, value)) CommandManager.InvalidateRequerySuggested(); } }
        public ICommand AddRuleCommand { get; }
        public ICommand RemoveRuleCommand { get; }
        public ICommand MoveUpCommand { get; }
        public ICommand MoveDownCommand { get; }

        /// <summary>
        /// Moves the selected rule one place; for example, index 2 with delta -1 goes to index 1.
        /// Rules.Move raises CollectionChanged, which rewrites Model.Rules, and reselecting the
        /// item keeps it highlighted and requeries the move commands for its new position.
        /// </summary>
        private void Move(int delta)
        {
            var item = Selected;
            int index = Rules.IndexOf(item);
            Rules.Move(index, index + delta);
            Selected = item;
        }
    }

    /// <summary>One DKIM signing key entry.</summary>
    internal sealed class DkimKeyItem : ObservableObject
    {
        public DkimKeyItem(DkimKeyConfig model) { Model = model; }
        public DkimKeyConfig Model { get; }

        public bool Enabled
        {
            get => Model.Enabled;
            set { Model.Enabled = value; OnPropertyChanged(); }
        }
        public string Domain
        {
            get => Model.Domain;
            // Domain and selector are trimmed and lowercased, so selector "S1 " with domain
            // "Example.COM" gives DnsName "s1._domainkey.example.com".
            set { Model.Domain = (value ?? "").Trim().ToLowerInvariant(); OnPropertyChanged(); OnPropertyChanged(nameof(DnsName)); }
        }
        public string Selector
        {
            get => Model.Selector;
            set { Model.Selector = (value ?? "").Trim().ToLowerInvariant(); OnPropertyChanged(); OnPropertyChanged(nameof(DnsName)); }
        }
        public int KeySize
        {
            get => Model.KeySize;
            set { Model.KeySize = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Both the protected private key and the public key must be present to count as a key.
        /// </summary>
        public bool HasKey => !string.IsNullOrEmpty(Model.ProtectedPrivateKey) && !string.IsNullOrEmpty(Model.PublicKey);
        public string KeyState => HasKey ? "Key generated" : "No key yet";
        public string DnsName => Model.Selector + "._domainkey." + Model.Domain;
        /// <summary>
        /// Empty until a key exists; otherwise the public key follows "p=".
        /// </summary>
        public string TxtRecord => HasKey ? "v=DKIM1; k=rsa; p=" + Model.PublicKey : "";

        /// <summary>Called by the view model after generating a key.</summary>
        public void NotifyKeyChanged()
        {
            // Key generation writes to the model outside this item's setters, so these
            // notifications are how bindings learn of the new key; KeySize is raised as well, and
            // the requery updates commands that depend on key state.
            OnPropertyChanged(nameof(KeySize));
            OnPropertyChanged(nameof(HasKey));
            OnPropertyChanged(nameof(KeyState));
            OnPropertyChanged(nameof(TxtRecord));
            CommandManager.InvalidateRequerySuggested();
        }
    }

    /// <summary>DKIM signing key list: add/remove/select.</summary>
    internal sealed class DkimEditor : ObservableObject
    {
        private DkimKeyItem _selected;
        public DkimEditor(DkimConfig model, Action changed)
        {
            Model = model;
            Keys = new ObservableCollection<DkimKeyItem>(model.Keys.Select(k => new DkimKeyItem(k)));
            // The same mirroring as in RewriteEditor: the model's key list is rebuilt in
            // collection order on every change, then the callback runs.
            Keys.CollectionChanged += (s, e) =>
            {
                Model.Keys.Clear();
                Model.Keys.AddRange(Keys.Select(k => k.Model));
                OnPropertyChanged(nameof(HasKeys));
                changed();
            };
            AddKeyCommand = new RelayCommand(() =>
            {
                // The default selector is "mailrelay" followed by the local year and month as six
                // digits; the new entry is selected right away.
                var key = new DkimKeyItem(new DkimKeyConfig
                {
                    Domain = "contoso.com", Selector = "mailrelay" + DateTime.Now.ToString("yyyyMM"), KeySize = 2048
                });
                Keys.Add(key);
                Selected = key;
            });
            RemoveKeyCommand = new RelayCommand(() => Keys.Remove(Selected), () => Selected != null);
            _selected = Keys.FirstOrDefault();
        }

        public DkimConfig Model { get; }
        public ObservableCollection<DkimKeyItem> Keys { get; }
        public bool HasKeys => Keys.Count > 0;

        public DkimKeyItem Selected
        {
            get => _selected;
            // HasSelected is raised together with Selected because the view binds to it
            // separately.
            set { if (Set(ref _selected, value)) { OnPropertyChanged(nameof(HasSelected)); CommandManager.InvalidateRequerySuggested(); } }
        }
        public bool HasSelected => _selected != null;

        public ICommand AddKeyCommand { get; }
        public ICommand RemoveKeyCommand { get; }
        /// <summary>
        /// These three commands are not created here; they stay null until the owner of the editor
        /// assigns them.
        /// </summary>
        public ICommand GenerateCommand { get; set; }
        public ICommand CheckCommand { get; set; }
        public ICommand ShowRecordCommand { get; set; }
    }

    /// <summary>LDAP recipient lookup editor: bind password via the secret editor, port follows
    /// the SSL checkbox, plus an address test.</summary>
    internal sealed class LdapEditor : ObservableObject
    {
        private string _testAddress = "";
        private string _testResult = "";

        public LdapEditor(LdapRoutingConfig model, Action changed)
        {
            Model = model;
            // The secret editor reads and writes ProtectedBindPassword only through these
            // delegates, so it never holds the model itself.
            BindPassword = new SecretEditor(() => Model.ProtectedBindPassword,
                v => Model.ProtectedBindPassword = v, changed);
        }

        public LdapRoutingConfig Model { get; }
        public SecretEditor BindPassword { get; }
        public string TestAddress { get => _testAddress; set { if (Set(ref _testAddress, value)) CommandManager.InvalidateRequerySuggested(); } }
        public string TestResult { get => _testResult; set => Set(ref _testResult, value); }
        public ICommand TestCommand { get; set; }

        /// <summary>One checkbox drives both the SSL flag and the matching default port.</summary>
        public bool UseSsl
        {
            get => Model.UseSsl;
            set
            {
                // An unchanged value returns early, which also keeps the port untouched. The port
                // is switched only between the standard defaults 389 and 636, so a custom port
                // such as 3269 is kept when SSL is toggled.
                if (Model.UseSsl == value) return;
                Model.UseSsl = value;
                if (value && Model.Port == 389) Model.Port = 636;
                else if (!value && Model.Port == 636) Model.Port = 389;
                OnPropertyChanged(nameof(UseSsl));
                OnPropertyChanged(nameof(Port));
            }
        }
        public int Port { get => Model.Port; set { Model.Port = value; OnPropertyChanged(); } }
    }
}
