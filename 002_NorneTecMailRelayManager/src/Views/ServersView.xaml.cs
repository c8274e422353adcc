/*
 * Registers one EditTracker for the servers page with the ConfigViewModel's Probes when a config
 * view model becomes the data context. The view also scrolls the editor back to the top whenever
 * the model's Tab or SelectedNode changes. The scroll handler is moved from the old view model to
 * the new one on each context change.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using NorneTec.MailRelay.Manager.ViewModels;

namespace NorneTec.MailRelay.Manager.Views {
    partial class ServersView : UserControl {
        public ServersView() {
            InitializeComponent();
            var tracker = new EditTracker(this, () => DataContext as ConfigViewModel, Page.Servers);
            PropertyChangedEventHandler scroll = (s, e) => {
                if (e.PropertyName == "Tab" || e.PropertyName == "SelectedNode")
                    EditorScroll.ScrollToTop();
            };
            DataContextChanged += (s, e) => {
                // The old view model loses the handler, so it does not keep this view alive and a
                // view model seen again has the handler once.
                if (e.OldValue is ConfigViewModel old) old.PropertyChanged -= scroll;
                var cfg = DataContext as ConfigViewModel;
                if (cfg == null) return;
                // The Contains check keeps the tracker from being added twice when the same view
                // model returns.
                if (!cfg.Probes.Contains(tracker)) cfg.Probes.Add(tracker);
                cfg.PropertyChanged += scroll;
            };
        }

        private void BrowseFolder(object sender, RoutedEventArgs e) { EditTracker.BrowseFolder(sender); }

        private void BrowseScript(object sender, RoutedEventArgs e) {
            // The filter alternates label and pattern, and its first pair, PowerShell scripts, is
            // the one preselected.
            EditTracker.BrowseFile(sender, "PowerShell scripts (*.ps1)|*.ps1|All files (*.*)|*.*");
        }
    }
}
