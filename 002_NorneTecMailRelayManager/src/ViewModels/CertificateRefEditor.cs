/*
 * Edits a certificate reference that names a certificate either by thumbprint or by subject, and
 * tracks which of the two is active as a mode. The mode is derived from the model at construction.
 * A mode change rewrites the model so that only the active field holds a value, carrying over what
 * the currently resolved certificate offers. The pick callback lets the user choose a certificate
 * and sets the model and the mode directly, bypassing that carry-over. After each change,
 * AfterChange raises notifications for every dependent property, re-resolves the certificate in
 * Refresh to rebuild the summary and warning texts, re-queries command state and reports the
 * change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    internal sealed class CertificateRefEditor : ObservableObject
    {
        private readonly CertificateRef _model;
        private readonly Func<bool, CertificateChoice> _pick;
        private readonly Action _changed;
        private CertificateMode _mode;
        private string _summary = "";
        private string _warning = "";

        public CertificateRefEditor(CertificateRef model, bool forClient, Func<bool, CertificateChoice> pick, Action changed)
        {
            _model = model;
            ForClient = forClient;
            _pick = pick;
            _changed = changed;
            // Thumbprint wins when both fields are filled; when both are blank the mode is None.
            _mode = !string.IsNullOrWhiteSpace(model.Thumbprint) ? CertificateMode.Thumbprint
                : (!string.IsNullOrWhiteSpace(model.Subject) ? CertificateMode.Subject
                   : CertificateMode.None);
            PickCommand = new RelayCommand(Pick, null);
            ClearCommand = new RelayCommand(() => Mode = CertificateMode.None, () => Mode != CertificateMode.None);
            Refresh();
        }

        public bool ForClient { get; }
        public ICommand PickCommand { get; }
        public ICommand ClearCommand { get; }

        public CertificateMode Mode
        {
            get => _mode;
            set
            {
                if (_mode == value) return;
                // The certificate is resolved from the old settings before the model is rewritten,
                // so the switch can carry it over: to Thumbprint it keeps that certificate's
                // thumbprint, to Subject its first DNS name. The using block disposes the
                // certificate afterwards, and a null result is allowed.
                using (var current = Resolve())
                {
                    switch (value)
                    {
                        case CertificateMode.None:
                            _model.Thumbprint = "";
                            _model.Subject = "";
                            break;
                        case CertificateMode.Thumbprint:
                            _model.Thumbprint = current?.Thumbprint ?? "";
                            _model.Subject = "";
                            break;
                        case CertificateMode.Subject:
                            // When nothing resolves, the subject already in the model is kept.
                            // When a certificate resolves but has no DNS name, the subject becomes
                            // empty.
                            _model.Subject = current == null
                                ? _model.Subject : (CertificateResolver.DnsNames(current).FirstOrDefault() ?? "");
                            _model.Thumbprint = "";
                            break;
                    }
                }
                // The field is assigned after the model is rewritten, so the Refresh inside
                // AfterChange sees the new mode and the new model values together.
                _mode = value;
                AfterChange();
            }
        }

        public bool IsNone
        {
            get => Mode == CertificateMode.None;
            // As with the other two flags, a false assignment is ignored; the option set to true
            // drives the change.
            set { if (value) Mode = CertificateMode.None; }
        }

        public bool IsThumbprint
        {
            get => Mode == CertificateMode.Thumbprint;
            set { if (value) Mode = CertificateMode.Thumbprint; }
        }

        public bool IsSubject
        {
            get => Mode == CertificateMode.Subject;
            set { if (value) Mode = CertificateMode.Subject; }
        }

        public bool HasValue => Mode != CertificateMode.None;

        public string Value
        {
            get => Mode == CertificateMode.Thumbprint ? _model.Thumbprint
                : Mode == CertificateMode.Subject ? _model.Subject : "";
            set
            {
                // Input is trimmed, and null becomes empty. In None mode the value is discarded,
                // but Refresh and the changed callback still run.
                value = (value ?? "").Trim();
                if (Mode == CertificateMode.Thumbprint) _model.Thumbprint = value;
                else if (Mode == CertificateMode.Subject) _model.Subject = value;
                Refresh();
                _changed();
            }
        }

        public string ValueLabel => Mode == CertificateMode.Thumbprint
            ? "Thumbprint (fixed certificate)"
            : "DNS name / subject (newest valid certificate is used)";

        public string Summary
        {
            get => _summary;
            private set => Set(ref _summary, value);
        }

        public string Warning
        {
            get => _warning;
            private set => Set(ref _warning, value);
        }

        private X509Certificate2 Resolve()
        {
            // Any exception while resolving is swallowed and treated as no certificate. During a
            // mode switch this means nothing is carried over.
            try { return CertificateResolver.Resolve(_model, true); }
            catch { return null; }
        }

        /// <summary>
        /// Refresh reports through Summary and Warning only. Store read failures, a missing match,
        /// expiry and, for client certificates, a missing Client Authentication usage each become
        /// warning text.
        /// </summary>
        public void Refresh()
        {
            if (Mode == CertificateMode.None)
            {
                Summary = ForClient
                    ? "No client certificate is presented."
                    : "No certificate: STARTTLS is not offered and implicit TLS listeners cannot start.";
                Warning = "";
                return;
            }

            X509Certificate2 certificate;
            // Unlike Resolve, this path keeps the exception message so the warning can say why the
            // store could not be read.
            try { certificate = CertificateResolver.Resolve(_model, true); }
            catch (Exception ex)
            {
                Summary = "";
                Warning = "The certificate store could not be read: " + ex.Message;
                return;
            }

            if (certificate == null)
            {
                Summary = "";
                Warning = Mode == CertificateMode.Thumbprint
                    ? "No certificate with this thumbprint and a private key was found in Local Computer\\Personal."
                    : "No valid certificate with a private key matches this name in Local Computer\\Personal.";
                return;
            }

            // The resolved certificate is disposed once its texts have been built.
            using (certificate)
            {
                Summary = CertificateText.Describe(certificate);
                var warnings = new List<string>();
                // Expired and expiring soon exclude each other. A certificate whose NotAfter lies
                // 10 days ahead gets the message with its expiry date, one already past gets only
                // the expired message, and one 60 days ahead gets neither. Both checks compare
                // against local time.
                if (certificate.NotAfter < DateTime.Now)
                    warnings.Add("The certificate has expired.");
                else if (certificate.NotAfter < DateTime.Now.AddDays(30))
                    warnings.Add(string.Format("The certificate expires on {0:yyyy-MM-dd}.", certificate.NotAfter));
                // The enhanced key usage check runs only for client certificates.
                if (ForClient && !CertificateResolver.HasClientAuthEku(certificate))
                    warnings.Add("The certificate has no \"Client Authentication\" enhanced key usage. Some servers (e.g. Exchange Online certificate-based connectors) may reject it. Let's Encrypt no longer issues this EKU.");
                // Several warnings are joined into one line. With no warnings, Warning becomes
                // empty.
                Warning = string.Join(" ", warnings);
            }
        }

        private void Pick()
        {
            var choice = _pick(ForClient);
            // A null choice leaves the model and the mode unchanged.
            if (choice == null) return;
            // A choice carrying a subject is stored by subject even if it also has a thumbprint.
            // The mode field is assigned directly, so the Mode setter's carry-over logic does not
            // run.
            if (!string.IsNullOrWhiteSpace(choice.Subject))
            {
                _model.Subject = choice.Subject;
                _model.Thumbprint = "";
                _mode = CertificateMode.Subject;
            }
            else
            {
                _model.Thumbprint = choice.Thumbprint;
                _model.Subject = "";
                _mode = CertificateMode.Thumbprint;
            }
            AfterChange();
        }

        private void AfterChange()
        {
            OnPropertyChanged(nameof(Mode));
            OnPropertyChanged(nameof(IsNone));
            OnPropertyChanged(nameof(IsThumbprint));
            OnPropertyChanged(nameof(IsSubject));
            OnPropertyChanged(nameof(HasValue));
            OnPropertyChanged(nameof(Value));
            OnPropertyChanged(nameof(ValueLabel));
            Refresh();
            // Makes WPF re-evaluate the commands' enable state, so Clear follows the new mode.
            CommandManager.InvalidateRequerySuggested();
            _changed();
        }
    }
}
