/*
 * Wraps one domain configuration for editing. Each property writes straight into the model and
 * raises notifications for the display properties derived from it, such as the route text, folder
 * visibility, folder label and explanation. The constructor replaces missing lists so the TURN
 * account and smart host list editors always get a list. It creates an outbound security editor
 * only when the domain already has its own security settings. HasOwnSecurity switches between no
 * per-domain block and a fresh default one, creating or dropping the editor with it. Type, Route
 * and HasOwnSecurity call the changed callback; the plain field setters only raise notifications.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Services;
using NorneTec.MailRelay.Net;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    internal sealed class DomainItem : ObservableObject
    {
        public DomainItem(DomainConfig model, Func<bool, CertificateChoice> pick, Action changed)
        {
            Model = model;
            _pick = pick;
            _changed = changed;
            // Without its own security block the domain has no security editor, and Security stays
            // null.
            if (model.OutboundSecurity != null)
                _security = new OutboundSecurityEditor(model.OutboundSecurity, pick, changed);
            // Null lists are replaced in the model itself, so the list editors below are never
            // given null.
            if (model.TurnAccounts == null) model.TurnAccounts = new List<string>();
            if (model.SmartHosts == null) model.SmartHosts = new List<SmartHostEntry>();
            TurnAccounts = new StringListEditor(model.TurnAccounts, changed,
                "CONTOSO\\branch-relay", "No accounts: TURN is refused for this domain.",
                a => a.Contains("\\") || a.Contains("@") ? null : "Enter the account as DOMAIN\\user (or user@domain).");
            SmartHosts = new SmartHostListEditor(model.SmartHosts, changed);
        }

        public DomainConfig Model { get; }
        public StringListEditor TurnAccounts { get; }
        public SmartHostListEditor SmartHosts { get; }

        public bool QueueForEtrn
        {
            get => Model.QueueForEtrn;
            set { Model.QueueForEtrn = value; OnPropertyChanged(); OnPropertyChanged(nameof(RouteText)); }
        }

        public string Name
        {
            get => Model.Name;
            // Names are trimmed, and null becomes empty, so Explanation can call StartsWith and
            // Substring on a non-null name.
            set { Model.Name = (value ?? "").Trim(); OnPropertyChanged(); OnPropertyChanged(nameof(Explanation)); }
        }

        public DomainType Type
        {
            get => Model.Type;
            set
            {
                // Setting the current type again is a no-op, so it raises no notifications and
                // marks nothing changed.
                if (Model.Type == value) return;
                Model.Type = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TypeText));
                OnPropertyChanged(nameof(IsRemote));
                OnPropertyChanged(nameof(IsLocal));
                OnPropertyChanged(nameof(IsSmartHostRoute));
                OnPropertyChanged(nameof(RouteText));
                OnPropertyChanged(nameof(ShowFolder));
                OnPropertyChanged(nameof(FolderLabel));
                OnPropertyChanged(nameof(Explanation));
                _changed();
            }
        }

        public RouteType Route
        {
            get => Model.Route;
            set
            {
                if (Model.Route == value) return;
                Model.Route = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(RouteText));
                OnPropertyChanged(nameof(IsSmartHostRoute));
                OnPropertyChanged(nameof(ShowFolder));
                OnPropertyChanged(nameof(FolderLabel));
                OnPropertyChanged(nameof(Explanation));
                _changed();
            }
        }

        public string Folder
        {
            get => Model.Folder;
            set { Model.Folder = (value ?? "").Trim(); OnPropertyChanged(); OnPropertyChanged(nameof(RouteText)); }
        }

        public string SmartHost
        {
            get => Model.SmartHost;
            set { Model.SmartHost = (value ?? "").Trim(); OnPropertyChanged(); OnPropertyChanged(nameof(RouteText)); }
        }

        public bool AllowRelay
        {
            get => Model.AllowRelay;
            set { Model.AllowRelay = value; OnPropertyChanged(); }
        }

        public bool UseHelo
        {
            get => Model.UseHelo;
            set { Model.UseHelo = value; OnPropertyChanged(); }
        }

        public bool IsRemote => Model.Type == DomainType.Remote;
        /// <summary>
        /// Every type other than Remote counts as local.
        /// </summary>
        public bool IsLocal => Model.Type != DomainType.Remote;
        public bool IsSmartHostRoute => IsRemote && Model.Route == RouteType.SmartHost;

        /// <summary>
        /// Local domains use a drop folder; a remote domain needs a folder only for the Folder
        /// route.
        /// </summary>
        public bool ShowFolder => IsLocal || Model.Route == RouteType.Folder;

        public string FolderLabel => IsLocal
            ? "Drop folder (empty = drop folder of the virtual server)"
            : "Review folder (messages are written here instead of being delivered)";

        public string TypeText => Model.Type.ToString();

        public string RouteText
        {
            get
            {
                // A local domain always shows the drop folder, whatever route the model stores.
                if (IsLocal)
                {
                    return string.IsNullOrWhiteSpace(Model.Folder) ? "Drop folder" : "Drop folder: " + Model.Folder;
                }
                string r;
                switch (Model.Route)
                {
                    case RouteType.Dns: r = "DNS (MX)"; break;
                    case RouteType.SmartHost:
                        // For example, smart host "hostA" with two failover entries reads "Smart
                        // host: hostA +2 failover".
                        r = "Smart host: " + (string.IsNullOrWhiteSpace(Model.SmartHost) ? "(not set)" : Model.SmartHost)
                            + (Model.SmartHosts != null && Model.SmartHosts.Count > 0
                                ? " +" + Model.SmartHosts.Count + " failover" : "");
                        break;
                    case RouteType.Folder: r = "Folder: " + (string.IsNullOrWhiteSpace(Model.Folder) ? "(not set)" : Model.Folder); break;
                    // Any route value not listed above falls back to this default text.
                    default: r = "Default (server smart host or DNS)"; break;
                }
                // The ETRN/TURN hold note is appended to whichever route text was built.
                return Model.QueueForEtrn ? r + " · held for ETRN/TURN" : r;
            }
        }

        public string Explanation
        {
            get
            {
                // For example, "*.branch.local" explains that it matches all sub domains of
                // branch.local. A name that is neither "*" nor starts with "*." adds no wildcard
                // sentence.
                var wildcard = Model.Name == "*" ? "\"*\" matches every domain that no other entry matches."
                    : Model.Name.StartsWith("*.", StringComparison.Ordinal)
                        ? "\"" + Model.Name + "\" matches all sub domains of " + Model.Name.Substring(2) + "." : "";
                string field;
                if (IsLocal) field = "Mail for this domain is accepted and written to the drop folder (IIS local domain).";
                else if (Model.Route == RouteType.Folder) field = "Mail for this domain is written to the review folder instead of being delivered - e.g. for a staging system.";
                else field = "Mail for this domain is delivered by the selected route; relaying to it can be allowed below.";
                // Trim removes the leading space left when there is no wildcard sentence.
                return (wildcard + " " + field).Trim();
            }
        }

        public bool HasOwnSecurity
        {
            get => Model.OutboundSecurity != null;
            set
            {
                // Without this guard, setting true again would replace the existing security block
                // with a default one and lose its settings.
                if (value == HasOwnSecurity) return;
                // Turning this on starts from a default security block; turning it off discards
                // the domain's settings.
                Model.OutboundSecurity = value ? new OutboundSecurityConfig() : null;
                Security = value ? new OutboundSecurityEditor(Model.OutboundSecurity, _pick, _changed) : null;
                OnPropertyChanged();
                _changed();
            }
        }

        /// <summary>
        /// Set notifies when the editor instance changes, so bindings see the new editor or null.
        /// </summary>
        public OutboundSecurityEditor Security { get => _security; private set => Set(ref _security, value); }

        private readonly Func<bool, CertificateChoice> _pick;
        private readonly Action _changed;
        private OutboundSecurityEditor _security;
    }
}
