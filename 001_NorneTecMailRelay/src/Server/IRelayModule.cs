using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Server
{
    /// <summary>An optional part of the service, found by RelayModules and driven by RelayEngine.</summary>
    public interface IRelayModule
    {
        void Start(RelayEngine engine);
        /// <summary>Called after Start and after every configuration reload.</summary>
        void ConfigChanged(RelayEngine engine, RelayConfig config);
        void Stop();
    }
}
