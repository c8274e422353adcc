/*
 * Shows a modal list of machine certificates and returns the user's pick as a reference, either by
 * one DNS name or by thumbprint. Pick builds the window, whose constructor sets the texts for
 * server or client use and fills the list. ShowDialog yields the result only after OnSelect has
 * set it and closed the dialog. Load copies the certificate details into plain rows and disposes
 * the certificates at once, so the grid never holds certificate objects. Each selection change
 * refills the name list and the warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Input;
using NorneTec.MailRelay.Manager.ViewModels;
using NorneTec.MailRelay.Net;

namespace NorneTec.MailRelay.Manager.Views
{
    /// <summary>List picker for TLS certificates from Local Computer\Personal. The result is
    /// a certificate reference: by DNS name (certificates renew with new thumbprints) or by
    /// thumbprint. The client picker also shows the TLS client EKU, Exchange Online rejects
    /// certificates without it as client certificate.</summary>
    internal partial class CertificatePickerWindow : Window
    {
        /// <summary>
        /// Client mode adds the missing-EKU warning on selection; otherwise only heading and
        /// description differ.
        /// </summary>
        private readonly bool _forClient;
        /// <summary>
        /// Set only by OnSelect right before the dialog closes with true; it stays null when the
        /// dialog is cancelled.
        /// </summary>
        private CertificateChoice _result;

        private CertificatePickerWindow(Window owner, bool forClient)
        {
            InitializeComponent();
            Owner = owner;
            _forClient = forClient;
            Heading.Text = forClient ? "Select the client certificate" : "Select the server certificate";
            Description.Text = forClient
                ? "Presented to the remote server for outbound TLS. Certificates with a private key " +
                  "in Local Computer\\Personal; the \"Client auth\" column shows the TLS client " +
                  "authentication EKU."
                : "Used for STARTTLS and implicit TLS on the listeners. Certificates with a private " +
                  "key in Local Computer\\Personal.";
            // Runs after InitializeComponent, so the grid and the empty text already exist.
            Load();
        }

        public static CertificateChoice Pick(Window owner, bool forClient)
        {
            var window = new CertificatePickerWindow(owner, forClient);
            // Cancelling or closing the window yields null, so callers must treat null as no
            // choice made.
            return window.ShowDialog() == true ? window._result : null;
        }

        private void Load()
        {
            List<CertRow> rows;
            try
            {
                // The finally below disposes every listed certificate even when building a row
                // throws; the rows keep only copied strings, dates and flags.
                var certs = CertificateResolver.ListMachineCertificates();
                try
                {
                    // The sort key is false before true, so valid certificates come first and
                    // expired ones last, each group by subject; an expired "a" and a valid "z"
                    // list as "z", "a".
                    rows = certs.Select(c => new CertRow
                    {
                        Subject = c.GetNameInfo(X509NameType.SimpleName, false),
                        DnsNames = CertificateResolver.DnsNames(c).ToList(),
                        Issuer = c.GetNameInfo(X509NameType.SimpleName, true),
                        NotAfter = c.NotAfter,
                        HasClientAuth = CertificateResolver.HasClientAuthEku(c),
                        Thumbprint = c.Thumbprint
                    }).OrderBy(r => r.NotAfter < DateTime.Now).ThenBy(r => r.Subject).ToList();
                }
                finally
                {
                    foreach (var c in certs)
                        c.Dispose();
                }
            }
            catch (Exception ex)
            {
                // On any read or conversion failure the list is empty and the message replaces the
                // empty text, which is then shown.
                rows = new List<CertRow>();
                EmptyText.Text = "The certificate store could not be read: " + ex.Message;
            }

            CertGrid.ItemsSource = rows;
            EmptyText.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private CertRow Selected => CertGrid.SelectedItem as CertRow;

        private void OnSelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            var row = Selected;
            SelectButton.IsEnabled = row != null;
            NameBox.ItemsSource = row?.DnsNames;
            // The first DNS name is preselected; a certificate without SAN names leaves no
            // selection, so OnSelect falls back to the thumbprint.
            NameBox.SelectedIndex = row != null && row.DnsNames.Count > 0 ? 0 : -1;
            var warnings = new List<string>();
            if (row != null)
            {
                if (row.NotAfter < DateTime.Now)
                    warnings.Add("This certificate has expired.");
                if (_forClient && !row.HasClientAuth)
                    warnings.Add(
                        "This certificate has no \"Client Authentication\" EKU. Some servers (e.g. " +
                        "Exchange Online) may reject it as a client certificate.");
            }
            // Both warnings join into one line; the box is hidden when there is none.
            WarningText.Text = string.Join(" ", warnings);
            WarningBox.Visibility = warnings.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        private void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double click with no selected row does nothing.
            if (Selected != null)
                OnSelect(sender, e);
        }

        private void OnSelect(object sender, RoutedEventArgs e)
        {
            var row = Selected;
            if (row == null)
                return;
            // The name is used only when "by name" is checked and a non-empty name is selected;
            // otherwise the thumbprint, so a certificate without DNS names still gives a result.
            if (ByName.IsChecked == true && NameBox.SelectedItem is string subject && subject.Length > 0)
                _result = new CertificateChoice { Subject = subject };
            else
                _result = new CertificateChoice { Thumbprint = row.Thumbprint };
            // Setting DialogResult closes the modal window and makes ShowDialog return true, which
            // Pick turns into _result.
            DialogResult = true;
        }

        /// <summary>Display row of the certificate list.</summary>
        internal sealed class CertRow
        {
            public string Subject { get; set; }
            /// <summary>All DNS names of the certificate (SAN), as a list for the name choice.</summary>
            public List<string> DnsNames { get; set; }
            public string DnsText => string.Join(", ", DnsNames);
            public string Issuer { get; set; }
            public DateTime NotAfter { get; set; }
            /// <summary>
            /// Date in year-month-day order; "(expired)" is decided against the current clock each
            /// time the text is read.
            /// </summary>
            public string ExpiresText => NotAfter.ToString("yyyy-MM-dd") + (NotAfter < DateTime.Now ? " (expired)" : "");
            public bool HasClientAuth { get; set; }
            public string ClientAuthText => HasClientAuth ? "Yes" : "No";
            public string Thumbprint { get; set; }
        }
    }
}
