/*
 * Starts the relay engine either under the Windows service control manager or as a foreground
 * console process. An optional first argument replaces the config path before either branch reads
 * it. In console mode the main thread blocks on an event that Ctrl+C or SIGTERM sets, then stops
 * the engine. As a service, OnStart and OnStop start and stop the engine instead.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay
{
    /// <summary>Start of the service: a console host (Ctrl+C / SIGTERM stop it), or on Windows a service under the
    /// service control manager.</summary>
    public static class Program
    {
        /// <summary>The Windows service name; the Manager controls the service under this name.</summary>
        public const string ServiceName = "NorneTecMailRelay";

        public static int Main(string[] args)
        {
            // Registers the legacy code-page encodings, which .NET does not otherwise provide.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (args.Length > 0) ConfigStore.ConfigPath = Path.GetFullPath(args[0]);

            // A non-interactive process on Windows is taken as launched by the service control
            // manager, and ServiceBase.Run blocks until the service stops.
            if (OperatingSystem.IsWindows() && !Environment.UserInteractive)
            {
                RelayEngine.IsService = true;
                ServiceBase.Run(new RelayService());
                return 0;
            }

            ServiceLog.Initialize(null, console: true);
            var engine = new RelayEngine(ConfigStore.ConfigPath, enableAdminPipe: OperatingSystem.IsWindows());
            engine.Start();
            using (var stop = new ManualResetEventSlim())
            using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); }))
            {
                // Setting Cancel in both handlers keeps the runtime from ending the process, so
                // control returns past Wait and engine.Stop still runs.
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
                stop.Wait();
            }
            engine.Stop();
            return 0;
        }

        private sealed class RelayService : ServiceBase
        {
            private RelayEngine _engine;

            public RelayService() { ServiceName = Program.ServiceName; }

            protected override void OnStart(string[] args)
            {
                _engine = new RelayEngine(ConfigStore.ConfigPath);
                _engine.Start();
            }

            /// <summary>
            /// The null check covers a stop when OnStart never assigned an engine.
            /// </summary>
            protected override void OnStop() { _engine?.Stop(); }
        }
    }
}
