/*
 * Wraps one DNS provider configuration entry for a data-bound editor, storing each field as a
 * named entry in the config's settings list rather than in dedicated fields. Plain fields go
 * through Get and SetPlain and hold only unprotected entries, while the four SecretEditor
 * properties read and write protected entries through closures built in Secret. The static Keys
 * table lists, per provider type, the setting names, whether each is required and its display
 * label; changing Type prunes settings not listed for the new type and rebuilds the secret
 * editors. MissingSettings checks a config against the same table for required settings that are
 * absent or blank.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>
    /// One entry of the "DNS providers" list. The fixed fields map onto the
    /// provider settings of the configuration ("Cloudflare"/"Ionos" → ApiToken /
    /// ApiKey; "Ddns" → Url / HostName / Record / User / Password; "Script" →
    /// Path). Secrets are stored as protected settings.
    /// </summary>
    internal sealed class DnsProviderItem : ObservableObject
    {
        public const string DdnsDefaultUrl = "https://ddns.nornetec.example/";

        /// <summary>
        /// Per provider type: the setting name (matched case-insensitively), a secret flag, whether
        /// the setting is required, and the label MissingSettings reports for it.
        /// </summary>
        private static readonly Dictionary<DnsProviderType, (string Name, bool Secret, bool Required, string Label)[]> Keys =
            new Dictionary<DnsProviderType, (string, bool, bool, string)[]>
            {
                { DnsProviderType.Cloudflare, new[] { ("ApiToken", true, true, "API token"), ("ApiUrl", false, false, "API URL") } },
                { DnsProviderType.Ionos, new[] { ("ApiKey", true, true, "API key"), ("ApiUrl", false, false, "API URL") } },
                { DnsProviderType.NorneTecDdns, new[] { ("Url", false, false, "URL"), ("HostName", false, true, "host name"), ("Record", false, true, "record"), ("User", true, true, "user"), ("Password", true, true, "password") } },
                { DnsProviderType.Script, new[] { ("Path", false, true, "script path") } }
            };

        /// <summary>
        /// Passed on to every SecretEditor and called after a type change, so the owner learns of
        /// edits that don't go through a property of this item.
        /// </summary>
        private readonly Action _changed;

        public DnsProviderItem(DnsProviderConfig model, Action changed)
        {
            Model = model;
            _changed = changed;
            // Settings must exist before CreateSecrets and before any Find call reads the list.
            if (model.Settings == null) model.Settings = new List<NameValue>();
            CreateSecrets();
        }

        public DnsProviderConfig Model { get; }

        public SecretEditor ApiToken { get; private set; }
        public SecretEditor ApiKey { get; private set; }
        public SecretEditor User { get; private set; }
        public SecretEditor Password { get; private set; }

        public string Id
        {
            get { return Model.Id; }
            set
            {
                Model.Id = (value ?? "").Trim();
                OnPropertyChanged(nameof(Id));
                OnPropertyChanged(nameof(Display));
            }
        }

        public string Name
        {
            get { return Model.Name; }
            set
            {
                Model.Name = value ?? "";
                OnPropertyChanged(nameof(Name));
                OnPropertyChanged(nameof(Display));
            }
        }

        public int PropagationSeconds
        {
            get { return Model.PropagationSeconds; }
            set
            {
                Model.PropagationSeconds = value;
                OnPropertyChanged(nameof(PropagationSeconds));
            }
        }

        /// <summary>Name (or ID, when unnamed) with the provider type.</summary>
        public string Display
        {
            // A blank name falls back to the ID, so Name "" with Id "cf1" on Cloudflare gives "cf1
            // (Cloudflare)".
            get { return (string.IsNullOrWhiteSpace(Model.Name) ? Model.Id : Model.Name) + " (" + TypeText + ")"; }
        }

        public DnsProviderType Type
        {
            get { return Model.Type; }
            set
            {
                // Returning early on the same type keeps its settings from being pruned and the
                // secret editors from being rebuilt.
                if (Model.Type == value) return;
                Model.Type = value;
                // Keep only the settings the new type uses; drop everything that no longer applies.
                var keep = new HashSet<string>(Keys[value].Select(k => k.Name), StringComparer.OrdinalIgnoreCase);
                // Example: switching Cloudflare to Script removes ApiToken and ApiUrl, and keeps a
                // Path entry if one exists.
                Model.Settings.RemoveAll(s => !keep.Contains(s.Name));
                // New editor instances replace the old ones, and OnAllPropertiesChanged then
                // refreshes every binding, including these editor properties.
                CreateSecrets();
                OnAllPropertiesChanged();
                _changed();
            }
        }

        public string TypeText
        {
            get
            {
                // Any type other than the three listed, Cloudflare included, displays as
                // "Cloudflare".
                switch (Model.Type)
                {
                    case DnsProviderType.Ionos: return "IONOS DNS API";
                    case DnsProviderType.NorneTecDdns: return "NorneTec DDNS";
                    case DnsProviderType.Script: return "PowerShell script";
                    default: return "Cloudflare";
                }
            }
        }

        public bool IsCloudflare { get { return Model.Type == DnsProviderType.Cloudflare; } }
        public bool IsIonos { get { return Model.Type == DnsProviderType.Ionos; } }
        public bool IsApi { get { return IsCloudflare || IsIonos; } }
        public bool IsDdns { get { return Model.Type == DnsProviderType.NorneTecDdns; } }
        public bool IsScript { get { return Model.Type == DnsProviderType.Script; } }

        public string ApiUrl
        {
            get { return Get("ApiUrl"); }
            set { SetPlain("ApiUrl", value); }
        }

        public string Url
        {
            get { return Get("Url"); }
            set { SetPlain("Url", value); }
        }

        public string HostName
        {
            get { return Get("HostName"); }
            set { SetPlain("HostName", value); }
        }

        public string Record
        {
            get { return Get("Record"); }
            set { SetPlain("Record", value); }
        }

        public string ScriptPath
        {
            get { return Get("Path"); }
            set { SetPlain("Path", value); }
        }

        public string ApiUrlPlaceholder
        {
            // Every non-IONOS type gets the Cloudflare hint, though the field is only relevant for
            // the API types.
            get { return IsIonos ? "empty = https://api.hosting.ionos.com/dns/v1" : "empty = https://api.cloudflare.com/client/v4"; }
        }

        public string TypeHint
        {
            get
            {
                switch (Model.Type)
                {
                    case DnsProviderType.Ionos:
                        return "IONOS DNS API key in the form \"prefix.secret\" (IONOS developer portal). The zone of each DNS name must be hosted at IONOS.";
                    case DnsProviderType.NorneTecDdns:
                        return "Create the CNAME _acme-challenge.<domain> → <record> once; the TXT value is then appended to the DDNS record (append-only, issuances are serialized).";
                    case DnsProviderType.Script:
                        return "PowerShell script called as script.ps1 -Action Add|Remove -Name <FQDN> -Value <TXT value>. Use a signed script in a folder only administrators can write to.";
                    default:
                        return "Cloudflare API token with the permission Zone → DNS → Edit for the zones of the certificate names.";
                }
            }
        }

        private NameValue Find(string name)
        {
            return Model.Settings.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// A protected entry reads as empty here, so a secret stored under the same name never
        /// appears in a plain text field.
        /// </summary>
        private string Get(string name)
        {
            var s = Find(name);
            return s != null && !s.Protected ? s.Value : "";
        }

        /// <summary>
        /// The value is trimmed, and an empty value creates no new entry; an existing entry is
        /// overwritten even when empty and marked unprotected. CallerMemberName supplies the
        /// calling property's name, so ScriptPath raises "ScriptPath" although the setting is named
        /// "Path".
        /// </summary>
        private void SetPlain(string name, string value, [CallerMemberName] string property = null)
        {
            value = (value ?? "").Trim();
            var setting = Find(name);
            if (setting == null)
            {
                if (value.Length == 0) return;
                setting = new NameValue { Name = name };
                Model.Settings.Add(setting);
            }
            setting.Protected = false;
            setting.Value = value;
            OnPropertyChanged(property);
        }

        /// <summary>
        /// Both closures look the entry up by name on every call, so they follow the current
        /// settings list rather than an entry captured when the editor was built. Reading yields a
        /// value only for a protected entry; writing creates the entry if needed, marks it
        /// protected and stores null as "".
        /// </summary>
        private SecretEditor Secret(string name)
        {
            return new SecretEditor(
                () =>
                {
                    var setting = Find(name);
                    return setting != null && setting.Protected ? setting.Value : "";
                },
                value =>
                {
                    var setting = Find(name);
                    if (setting == null)
                    {
                        setting = new NameValue { Name = name };
                        Model.Settings.Add(setting);
                    }
                    setting.Protected = true;
                    setting.Value = value ?? "";
                },
                _changed);
        }

        private void CreateSecrets()
        {
            ApiToken = Secret("ApiToken");
            ApiKey = Secret("ApiKey");
            User = Secret("User");
            Password = Secret("Password");
        }

        /// <summary>Names of empty required settings.</summary>
        public static IEnumerable<string> MissingSettings(DnsProviderConfig p)
        {
            if (p == null) yield break;
            if (!Keys.TryGetValue(p.Type, out var keys)) yield break;
            foreach (var k in keys.Where(k => k.Required))
            {
                var s = p.Settings?.FirstOrDefault(x => string.Equals(x.Name, k.Name, StringComparison.OrdinalIgnoreCase));
                if (s == null || string.IsNullOrWhiteSpace(s.Value))
                    yield return k.Label;
            }
        }
    }
}
