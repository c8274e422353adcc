/*
 * Wraps one ACME certificate configuration entry for a data-bound list, passing the editable
 * fields straight through to the shared config object and raising change notifications. Runtime
 * data arrives as a whole status object through the Status setter, and the read-only display
 * properties (state chip, tone, expiry, next check, thumbprint, log) are all computed from it on
 * each read. Because several computed properties also read Model.Enabled, both the Enabled setter
 * and the Status setter re-raise the properties that depend on them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>
    /// One entry of the "Let's Encrypt certificates" list. Editable fields bind the
    /// <see cref="AcmeCertificateConfig"/> of the configuration; the status part
    /// (issuer state, expiry, running) is set from outside through <see cref="Status"/>.
    /// </summary>
    internal sealed class AcmeCertificateItem : ObservableObject
    {
        /// <summary>
        /// Stays null until a status is assigned, and every status-based property returns a
        /// placeholder ("–", "", "Status unknown") in that case.
        /// </summary>
        private AcmeCertificateStatus _status;

        public AcmeCertificateItem(AcmeCertificateConfig model)
        {
            Model = model;
        }

        public AcmeCertificateConfig Model { get; }

        public bool Enabled
        {
            get { return Model.Enabled; }
            // StateText reads Model.Enabled, so the chip text and its tone must be re-raised with
            // Enabled.
            set
            {
                Model.Enabled = value;
                OnPropertyChanged(nameof(Enabled));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(Tone));
            }
        }

        /// <summary>ID of the certificate entry.</summary>
        public string Id
        {
            get { return Model.Id; }
            set
            {
                Model.Id = (value ?? "").Trim();
                OnPropertyChanged(nameof(Id));
            }
        }

        public string DnsProviderId
        {
            get { return Model.DnsProviderId; }
            set
            {
                Model.DnsProviderId = value ?? "";
                OnPropertyChanged(nameof(DnsProviderId));
            }
        }

        public AcmeKeyType KeyType
        {
            get { return Model.KeyType; }
            set
            {
                Model.KeyType = value;
                OnPropertyChanged(nameof(KeyType));
            }
        }

        /// <summary>Remove a previous certificate with the same names after renewal.</summary>
        public bool RemoveOld
        {
            get { return Model.RemoveOld; }
            set
            {
                Model.RemoveOld = value;
                OnPropertyChanged(nameof(RemoveOld));
            }
        }

        /// <summary>DNS names of the certificate, as they are edited in the grid (comma separated).</summary>
        public string NamesText
        {
            get { return string.Join(", ", Model.Names); }
            // Splits on commas, semicolons and any whitespace, then trims, lowercases and removes
            // duplicates after lowercasing, so "A.example.com; b.example.com, a.example.com" is
            // stored as two names and shown as "a.example.com, b.example.com"; a null or empty
            // value clears the list.
            set
            {
                Model.Names.Clear();
                Model.Names.AddRange((value ?? "")
                    .Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(n => n.Trim().ToLowerInvariant()).Distinct());
                OnPropertyChanged(nameof(NamesText));
            }
        }

        // ----- status -----

        public AcmeCertificateStatus Status
        {
            get { return _status; }
            // Replaces the whole status at once, so every property derived from it is re-raised
            // here; a new derived property must be added to this list or bound views keep the old
            // value.
            set
            {
                _status = value;
                OnPropertyChanged(nameof(Status));
                OnPropertyChanged(nameof(StateText));
                OnPropertyChanged(nameof(Tone));
                OnPropertyChanged(nameof(ExpiresText));
                OnPropertyChanged(nameof(NextCheckText));
                OnPropertyChanged(nameof(Log));
                OnPropertyChanged(nameof(LastResult));
                OnPropertyChanged(nameof(Running));
                OnPropertyChanged(nameof(Thumbprint));
                OnPropertyChanged(nameof(CertificateText));
            }
        }

        public bool Running { get { return _status?.Running == true; } }

        /// <summary>Thumbprint of the certificate.</summary>
        public string Thumbprint { get { return !string.IsNullOrEmpty(_status?.Thumbprint) ? _status.Thumbprint : "–"; } }

        /// <summary>Thumbprint and expiry of the certificate.</summary>
        public string CertificateText
        {
            get
            {
                if (_status == null) return "–";
                // A thumbprint alone decides that a certificate exists; the expiry part then comes
                // from ExpiresText.
                if (!string.IsNullOrEmpty(_status.Thumbprint)) return _status.Thumbprint + " · expires " + ExpiresText;
                return "No certificate in Local Computer\\Personal covers these names yet.";
            }
        }

        public string LastResult { get { return _status?.LastResult ?? ""; } }

        public string Log { get { return _status?.Log ?? ""; } }

        public string ExpiresText
        {
            get
            {
                // With a status but no NotAfter the entry has no certificate yet; without any
                // status nothing is known.
                if (_status?.NotAfter == null) return _status != null ? "No certificate yet" : "–";
                // NotAfter is treated as UTC and then converted to local time; the day count is
                // floored, so 10.6 days left shows "(10 days)", 0.4 days left shows "(0 days)",
                // and 0.4 days past floors to -1 and shows "(expired)".
                var utc = DateTime.SpecifyKind(_status.NotAfter.Value, DateTimeKind.Utc);
                var local = utc.ToLocalTime();
                var days = (int)Math.Floor((local - DateTime.Now).TotalDays);
                return local.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.CurrentCulture) + (days < 0 ? " (expired)" : $" ({days} days)");
            }
        }

        public string NextCheckText
        {
            get
            {
                if (_status?.NextCheckUtc != null)
                {
                    var utc = DateTime.SpecifyKind(_status.NextCheckUtc.Value, DateTimeKind.Utc);
                    var local = utc.ToLocalTime();
                    return local.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.CurrentCulture);
                }
                return "–";
            }
        }

        /// <summary>Compact state name for the chip of the entry.</summary>
        public string StateText
        {
            // The checks run in priority order: a running issuance wins over Disabled, and
            // Disabled wins over every certificate state; without a NotAfter, a LastResult
            // beginning with "OK" (any case) means "Issued", otherwise Failures picks "Failed" or
            // "Not issued yet".
            get
            {
                if (_status == null) return "Status unknown";
                if (_status.Running) return "Issuing…";
                if (!Model.Enabled) return "Disabled";
                if (_status.NotAfter == null && !(_status.LastResult ?? "").StartsWith("OK", StringComparison.OrdinalIgnoreCase))
                    return _status.Failures > 0 ? "Failed" : "Not issued yet";
                if (_status.NotAfter == null) return "Issued";
                if (_status.NotAfter < DateTime.UtcNow) return "Expired";
                if (_status.Failures > 0) return "Renewal failing";
                return "Valid";
            }
        }

        public Tone Tone
        {
            // Maps the exact StateText strings, so renaming a state text also requires changing
            // its case here; "Status unknown" and "Disabled" fall through to Idle.
            get
            {
                switch (StateText)
                {
                    case "Valid": case "Issued": return Manager.Tone.Ok;
                    case "Issuing…": return Manager.Tone.Accent;
                    case "Failed": case "Expired": return Manager.Tone.Danger;
                    case "Renewal failing": case "Not issued yet": return Manager.Tone.Warn;
                    default: return Manager.Tone.Idle;
                }
            }
        }
    }
}
