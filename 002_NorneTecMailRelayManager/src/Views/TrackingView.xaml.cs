/*
 * Loads the tracking view and scrolls the sending text box to its end on every text change, so the
 * newest log lines stay in view.
 */
using System.Windows;
using System.Windows.Controls;

namespace NorneTec.MailRelay.Manager.Views {
    partial class TrackingView : UserControl {
        public TrackingView() { InitializeComponent(); }

        private void LogTextChanged(object sender, TextChangedEventArgs e) {
            ((TextBox)sender).ScrollToEnd();
        }
    }
}
