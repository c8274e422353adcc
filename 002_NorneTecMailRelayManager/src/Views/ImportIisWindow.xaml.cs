/*
 * Reads the IIS SMTP configuration on a worker task, shows the converted virtual servers and the
 * conversion warnings, and lets the user replace the configuration with them. Loaded and the
 * reload button both call Read, whose continuation runs on the UI thread and either shows the
 * error or hands the result to Display. Display stores the converted configuration in _imported,
 * which OnApply needs, and enables Apply only when at least one server was converted. OnApply asks
 * for confirmation, puts the saved global settings into the import and hands it to ReplaceWith.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.ViewModels;
using NorneTec.MailRelay.Migration;

namespace NorneTec.MailRelay.Manager.Views
{
    /// <summary>
    /// Import wizard: IIS SMTP Server configuration as virtual servers. The import result
    /// replaces the complete configuration - except global settings, which stay - and is
    /// saved (the previous file is kept as backup).
    /// </summary>
    internal partial class ImportIisWindow : Window
    {
        private readonly ConfigViewModel _config;
        /// <summary>
        /// Null before a read succeeds and after a failed read; OnApply does nothing while it is
        /// null.
        /// </summary>
        private RelayConfig _imported;

        private ImportIisWindow(Window owner, ConfigViewModel config)
        {
            InitializeComponent();
            Owner = owner;
            _config = config;
            // Reading starts once the window is loaded, so the dialog is already visible while the
            // import runs.
            Loaded += (s, e) => Read();
        }

        public static void Show(Window owner, ConfigViewModel config)
        {
            new ImportIisWindow(owner, config).ShowDialog();
        }

        private void OnReload(object sender, RoutedEventArgs e) => Read();

        private void Read()
        {
            // Apply stays disabled until the new result has arrived and been displayed.
            ApplyButton.IsEnabled = false;
            ErrorBox.Visibility = Visibility.Collapsed;
            ServersLabel.Text = "Reading the IIS configuration…";
            var backend = _config.Shell.Backend;
            // ImportIis runs off the UI thread; the scheduler from the current synchronization
            // context makes the continuation run on the UI thread, where the controls may be
            // touched.
            Task.Run(() => backend.ImportIis()).ContinueWith(
                t =>
                {
                    if (t.IsFaulted)
                    {
                        // GetBaseException unwraps the AggregateException to the exception thrown
                        // inside the task.
                        var ex = t.Exception?.GetBaseException();
                        _imported = null;
                        ServerGrid.ItemsSource = null;
                        WarningsBox.Text = "";
                        ServersLabel.Text = "Virtual servers";
                        // A FileNotFoundException message is shown as it is; other errors get the
                        // prefix.
                        ErrorText.Text = ex is FileNotFoundException
                            ? ex.Message
                            : "The IIS SMTP configuration could not be imported: " + ex?.Message;
                        ErrorBox.Visibility = Visibility.Visible;
                        return;
                    }
                    Display(t.Result);
                },
                TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void Display(IisImportResult result)
        {
            _imported = result.Config;
            // A result without a configuration shows an empty list, and Apply then stays disabled.
            var servers = _imported?.VirtualServers ?? new System.Collections.Generic.List<VirtualServerConfig>();
            // Relay text example: mode OnlyListed with entries A and B gives "Only: A, B"; an
            // empty list gives "(none)" after the prefix.
            ServerGrid.ItemsSource = servers.Select(s => new ServerRow
            {
                Id = s.Id,
                Name = s.Name,
                Listeners = string.Join(", ", s.Bindings.Select(b => b.ToString())),
                Domains = string.Join(", ", s.Domains.Select(d => d.Name + " (" + d.Type + ")")),
                Relay = (s.Access.Relay.Mode == AccessListMode.OnlyListed ? "Only: " : "All except: ")
                    + (s.Access.Relay.Entries.Count == 0 ? "(none)" : string.Join(", ", s.Access.Relay.Entries)),
                SmartHost = s.Delivery.SmartHost
            }).ToList();
            // Singular only for exactly one; zero gives "0 virtual servers".
            ServersLabel.Text = servers.Count == 1 ? "1 virtual server" : servers.Count + " virtual servers";
            WarningsLabel.Text = result.Warnings.Count == 0
                ? "Warnings of the conversion: none"
                : "Warnings of the conversion (" + result.Warnings.Count + ")";
            WarningsBox.Text = string.Join(Environment.NewLine, result.Warnings.Select(w => "• " + w));
            ApplyButton.IsEnabled = servers.Count > 0;
        }

        private void OnApply(object sender, RoutedEventArgs e)
        {
            if (_imported == null)
                return;
            // Example: 3 current and 2 imported servers give "(3 virtual server(s)) is replaced by
            // the 2 imported virtual server(s)".
            string message = "The complete MailRelay configuration ("
                + _config.Servers.Count + " virtual server(s)) is replaced by the "
                + _imported.VirtualServers.Count
                + " imported virtual server(s) and saved now. The previous file is kept as .bak."
                + (_config.IsDirty ? "\n\nYour unsaved changes are discarded." : "");
            // Only button index 0, "Replace", continues; any other result returns without changes.
            if (DialogWindow.Show(this, DialogKind.Warning, "Replace the configuration?", message,
                new[] { "Replace", "Cancel" }, 0, true) != 0)
                return;

            // Snapshot at the time of confirmation: global settings stay.
            _imported.Global = ConfigStore.FromXml(ConfigStore.ToXml(_config.SavedConfig)).Global;
            // The window closes whether ReplaceWith succeeds or not; only success sets the status
            // message.
            if (_config.ReplaceWith(_imported))
            {
                _config.Shell.StatusMessage = "The IIS configuration was imported and saved.";
                Close();
            }
            else
                Close();
        }

        /// <summary>
        /// Flat display row, so the grid binds to ready-made strings rather than to the
        /// configuration objects.
        /// </summary>
        internal sealed class ServerRow
        {
            public int Id { get; set; }
            public string Name { get; set; }
            public string Listeners { get; set; }
            public string Domains { get; set; }
            public string Relay { get; set; }
            public string SmartHost { get; set; }
        }
    }
}
