/*
 * Shows the dashboard page and passes its one button click to the shell's navigation through the
 * view model.
 */
using System.Windows;
using System.Windows.Controls;
using NorneTec.MailRelay.Manager.ViewModels;

namespace NorneTec.MailRelay.Manager.Views
{
    internal partial class DashboardView : UserControl
    {
        public DashboardView() => InitializeComponent();

        // The button navigates to the "About" page.
        private void OpenAbout(object sender, RoutedEventArgs e)
            => (DataContext as DashboardViewModel)?.Shell.Navigate(Page.About);
    }
}
