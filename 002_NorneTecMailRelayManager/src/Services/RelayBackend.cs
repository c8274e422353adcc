using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.ServiceProcess;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Migration;

namespace NorneTec.MailRelay.Manager.Services
{
    /// <summary>The admin channel of the service cannot be reached (service not running or not answering).</summary>
    internal sealed class ServiceUnavailableException : Exception
    {
        public ServiceUnavailableException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>What the Manager asks of the installed service.</summary>
    internal interface IRelayBackend
    {
        ServiceStateKind QueryServiceState();
        void StartService(TimeSpan timeout);
        void StopService(TimeSpan timeout);
        /// <summary>Sends an admin command; throws when the service refuses it.</summary>
        AdminResponse Send(string command, params string[] keyValues);
        /// <summary>Sends an admin command and returns the reply, also a refusal.</summary>
        AdminResponse Call(string command, params string[] keyValues);
        IisImportResult ImportIis();
    }

    /// <summary>
    /// The service on this computer: the service control manager for its state, the admin pipe
    /// (one request per connection) for commands.
    /// </summary>
    internal sealed class LiveBackend : IRelayBackend
    {
        private const string PipeName = "NorneTec.MailRelay.Admin";
        private const int ErrorServiceDoesNotExist = 1060;
        /// <summary>Only connecting is limited; a reply may take minutes (acme.testdns waits for DNS).</summary>
        private const int ConnectTimeoutMs = 10000;

        public ServiceStateKind QueryServiceState()
        {
            try
            {
                using (var sc = new ServiceController(NorneTec.MailRelay.Program.ServiceName))
                {
                    switch (sc.Status)
                    {
                        case ServiceControllerStatus.Running: return ServiceStateKind.Running;
                        case ServiceControllerStatus.Stopped: return ServiceStateKind.Stopped;
                        case ServiceControllerStatus.StartPending:
                        case ServiceControllerStatus.ContinuePending: return ServiceStateKind.StartPending;
                        case ServiceControllerStatus.StopPending: return ServiceStateKind.StopPending;
                        default: return ServiceStateKind.Paused;
                    }
                }
            }
            catch (InvalidOperationException ex) when ((ex.InnerException as Win32Exception)?.NativeErrorCode == ErrorServiceDoesNotExist)
            {
                return ServiceStateKind.NotInstalled;
            }
            catch (Exception)
            {
                return ServiceStateKind.Unknown;
            }
        }

        public void StartService(TimeSpan timeout)
        {
            using (var sc = new ServiceController(NorneTec.MailRelay.Program.ServiceName))
            {
                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
        }

        public void StopService(TimeSpan timeout)
        {
            using (var sc = new ServiceController(NorneTec.MailRelay.Program.ServiceName))
            {
                if (sc.Status != ServiceControllerStatus.Stopped && sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
            }
        }

        public AdminResponse Send(string command, params string[] keyValues)
        {
            var response = Call(command, keyValues);
            if (!response.Ok)
                throw new InvalidOperationException(string.IsNullOrEmpty(response.Error) ? "The service refused the command " + command + "." : response.Error);
            return response;
        }

        public AdminResponse Call(string command, params string[] keyValues)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                {
                    pipe.Connect(ConnectTimeoutMs);
                    AdminWire.Write(pipe, new AdminRequest(command, keyValues));
                    return AdminWire.Read<AdminResponse>(pipe);
                }
            }
            catch (Exception ex) when (ex is System.TimeoutException || ex is IOException)
            {
                // No pipe, all instances busy, or the connection broke (service stopping).
                throw new ServiceUnavailableException("The MailRelay service does not answer on its admin channel: " + ex.Message, ex);
            }
        }

        public IisImportResult ImportIis()
        {
            return IisSmtpImport.ImportFile(null);
        }
    }
}
