using System;
using System.Windows;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager
{
    /// <summary>Starts the Manager: the first command-line argument names the start page (e.g. "Queue").</summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Copies of messages opened in a viewer are kept for a day, so a viewer still showing one keeps its file.
            FileHelpers.CleanupTempCopies(TimeSpan.FromDays(1));
            new MainWindow(e.Args.Length > 0 ? e.Args[0] : null).Show();
        }
    }
}
