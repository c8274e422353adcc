/*
 * Hosts the certificate settings page and connects an EditTracker to it, so edits and validation
 * errors on this page reach the configuration view model.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NorneTec.MailRelay.Manager.ViewModels;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager.Views
{
    internal partial class CertificatesView : UserControl
    {
        public CertificatesView()
        {
            InitializeComponent();
            // The tracker reads Config through the delegate on demand, so it can exist before the
            // DataContext is set.
            var tracker = new EditTracker(this, () => (DataContext as CertificatesViewModel)?.Config, Page.Certificates);
            DataContextChanged += (s, e) =>
            {
                // The Contains check keeps one tracker from being registered twice when the
                // DataContext changes again.
                if (DataContext is CertificatesViewModel vm && !vm.Config.Probes.Contains(tracker))
                    vm.Config.Probes.Add(tracker);
            };
        }

        private void BrowseScript(object sender, RoutedEventArgs e) =>
            EditTracker.BrowseFile(sender, "PowerShell scripts (*.ps1)|*.ps1|All files (*.*)|*.*");

        // Focus loss on the provider id field refreshes the suggested provider ids.
        private void ProviderIdChanged(object sender, RoutedEventArgs e) =>
            Dispatcher.BeginInvoke(new System.Action(() => (DataContext as CertificatesViewModel)?.RefreshProviderIds()),
                DispatcherPriority.Background);
    }
}
