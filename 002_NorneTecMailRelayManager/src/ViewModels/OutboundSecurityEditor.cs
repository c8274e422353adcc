/*
 * Provides the editing model for outbound delivery security. It covers the authentication method,
 * the account and password, the TLS policy and the credential certificate check. A client
 * certificate and OAuth2 settings are edited by child editors over model objects that the
 * constructor fills in if missing. Each enum setter raises notifications for the flags and
 * explanation texts that depend on it, then reports the change. The model receives only the
 * protected form of a password. The protected value present at load, or after the last
 * AcceptSaved, serves as a baseline for the status text and for reverting an empty entry.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    internal static class CertificateText
    {
        /// <summary>
        /// Builds a single line from the subject and issuer simple names, the expiry date and the
        /// thumbprint.
        /// </summary>
        public static string Describe(X509Certificate2 cert)
        {
            var subject = cert.GetNameInfo(X509NameType.SimpleName, false);
            var issuer = cert.GetNameInfo(X509NameType.SimpleName, true);
            return string.Format("{0} · issued by {1} · valid until {2:yyyy-MM-dd} · {3}",
                subject, issuer, cert.NotAfter, cert.Thumbprint);
        }
    }

    internal sealed class OutboundSecurityEditor : ObservableObject, ISecretBaseline
    {
        public OutboundSecurityEditor(OutboundSecurityConfig model, Func<bool, CertificateChoice> pick, Action changed)
        {
            Model = model;
            _changed = changed;
            // The baseline starts as the protected password loaded with the configuration; null is
            // treated as empty.
            _originalPassword = model.ProtectedPassword ?? "";
            SecretBaselines.Register(this);
            if (model.ClientCertificate == null) model.ClientCertificate = new CertificateRef();
            if (model.OAuth2 == null) model.OAuth2 = new OAuth2Config();
            ClientCertificate = new CertificateRefEditor(model.ClientCertificate, true, pick, changed);
            OAuth2 = new OAuth2Editor(model.OAuth2, pick, changed);
            // Clearing empties the stored password, raises PasswordCleared for subscribers, then
            // notifies and reports the change. The command is enabled only while a password is
            // stored.
            ClearPasswordCommand = new RelayCommand(() =>
            {
                Model.ProtectedPassword = "";
                PasswordCleared?.Invoke(this, EventArgs.Empty);
                OnPasswordChanged();
            }, () => HasStoredPassword);
        }

        public OutboundSecurityConfig Model { get; }
        public CertificateRefEditor ClientCertificate { get; }
        public OAuth2Editor OAuth2 { get; }
        public ICommand ClearPasswordCommand { get; }

        public event EventHandler PasswordCleared;

        public OutboundAuth Auth
        {
            get => Model.Auth;
            set
            {
                if (Model.Auth == value) return;
                Model.Auth = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(IsBasic));
                OnPropertyChanged(nameof(IsIntegrated));
                OnPropertyChanged(nameof(IsOAuth2));
                OnPropertyChanged(nameof(AuthExplanation));
                OnPropertyChanged(nameof(ShowCredentialCheck));
                OnPropertyChanged(nameof(ShowPins));
                _changed();
            }
        }

        public bool IsBasic => Model.Auth == OutboundAuth.Basic;
        public bool IsIntegrated => Model.Auth == OutboundAuth.Integrated;
        public bool IsOAuth2 => Model.Auth == OutboundAuth.OAuth2;

        public string AuthExplanation
        {
            get
            {
                switch (Model.Auth)
                {
                    case OutboundAuth.Basic:
                        return "AUTH LOGIN / PLAIN with the account below. Credentials are only sent over TLS unless the TLS policy is None.";
                    case OutboundAuth.Integrated:
                        return "AUTH NTLM / GSSAPI (Kerberos) as the service account (LocalSystem = the computer account), like IIS \"Integrated Windows Authentication\".";
                    case OutboundAuth.OAuth2:
                        return "AUTH XOAUTH2 with an OAuth 2.0 access token (client credentials), e.g. for Exchange Online SMTP AUTH. Professional edition.";
                    default:
                        return "No authentication (anonymous). Typical for delivery by DNS and for smart hosts that allow relaying by IP address.";
                }
            }
        }

        public string UserName
        {
            get => Model.UserName;
            set { Model.UserName = (value ?? "").Trim(); OnPropertyChanged(); _changed(); }
        }

        public bool HasStoredPassword => !string.IsNullOrEmpty(Model.ProtectedPassword);

        public string PasswordStatus
        {
            get
            {
                if (!HasStoredPassword) return "No password is stored.";
                // Comparing with the baseline distinguishes a password unchanged since load or the
                // last save from one replaced since then.
                return Model.ProtectedPassword == _originalPassword
                    ? "A password is stored (encrypted with DPAPI). Type a new one to replace it."
                    : "A new password will be stored (encrypted with DPAPI) when you save.";
            }
        }

        public void SetPassword(string plain)
        {
            // An empty input restores the baseline instead of clearing the password, so emptying
            // the box undoes a pending new password. Only ClearPasswordCommand removes a stored
            // password. For example, after a save, typing text and then erasing it leaves the
            // saved password in place.
            Model.ProtectedPassword = string.IsNullOrEmpty(plain) ? _originalPassword : ConfigStore.ProtectSecret(plain);
            OnPasswordChanged();
        }

        public void AcceptSaved()
        {
            // The stored value becomes the new baseline, so PasswordStatus returns to the
            // unchanged wording. The changed callback is not called here.
            _originalPassword = Model.ProtectedPassword ?? "";
            PasswordCleared?.Invoke(this, EventArgs.Empty);
            OnPropertyChanged(nameof(HasStoredPassword));
            OnPropertyChanged(nameof(PasswordStatus));
            // Refreshes the enable state of Clear for the new stored value.
            CommandManager.InvalidateRequerySuggested();
        }

        private void OnPasswordChanged()
        {
            OnPropertyChanged(nameof(HasStoredPassword));
            OnPropertyChanged(nameof(PasswordStatus));
            CommandManager.InvalidateRequerySuggested();
            _changed();
        }

        public TlsPolicy Tls
        {
            get => Model.Tls;
            set
            {
                if (Model.Tls == value) return;
                Model.Tls = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(TlsExplanation));
                OnPropertyChanged(nameof(IsPinned));
                OnPropertyChanged(nameof(UsesTls));
                OnPropertyChanged(nameof(ShowCredentialCheck));
                OnPropertyChanged(nameof(ShowPins));
                _changed();
            }
        }

        public bool IsPinned => Model.Tls == TlsPolicy.RequiredPinned;
        /// <summary>
        /// True for every policy except None.
        /// </summary>
        public bool UsesTls => Model.Tls != TlsPolicy.None;

        public CredentialCertificateCheck CredentialCheck
        {
            get => Model.CredentialCertificateCheck;
            set
            {
                if (Model.CredentialCertificateCheck == value) return;
                Model.CredentialCertificateCheck = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CredentialCheckExplanation));
                _changed();
            }
        }

        /// <summary>
        /// The credential check is shown only when some authentication is chosen and TLS is used.
        /// Pins are shown for the pinned policy, or whenever the credential check is visible.
        /// </summary>
        public bool ShowCredentialCheck => Model.Auth != OutboundAuth.None && UsesTls;
        public bool ShowPins => IsPinned || ShowCredentialCheck;

        public string CredentialCheckExplanation
        {
            get
            {
                switch (Model.CredentialCertificateCheck)
                {
                    case CredentialCertificateCheck.Pinned:
                        return "Credentials are sent only when the server certificate matches a pinned thumbprint.";
                    case CredentialCertificateCheck.None:
                        return "Credentials are sent over any TLS connection, even to a server with an invalid or self-signed certificate (IIS behaviour). Not recommended.";
                    // Every value other than Pinned and None lands here.
                    default:
                        return "Credentials are sent only when the server certificate is valid (trusted chain, matching name) or matches a pinned thumbprint. For a smart host with a self-signed certificate, pin its thumbprint.";
                }
            }
        }

        public string TlsExplanation
        {
            get
            {
                switch (Model.Tls)
                {
                    case TlsPolicy.None:
                        return "TLS is never used. Mail and credentials are sent in clear text - only for legacy servers in a trusted network.";
                    case TlsPolicy.Required:
                        return "TLS is required; delivery is deferred when the server does not offer STARTTLS. Any server certificate is accepted (like IIS \"TLS encryption\").";
                    case TlsPolicy.RequiredVerifyName:
                        return "TLS is required and the server certificate must be valid and match the host name. Recommended for smart hosts such as Exchange Online.";
                    case TlsPolicy.RequiredPinned:
                        return "TLS is required and the server certificate must match one of the pinned thumbprints below (SHA-1 or SHA-256, separated by ';').";
                    // Every policy not listed above falls back to opportunistic STARTTLS wording.
                    default:
                        return "STARTTLS is used when the remote server offers it. Certificate errors are logged but tolerated (behavior of most mail servers).";
                }
            }
        }

        private readonly Action _changed;
        private string _originalPassword;
    }
}
