/*
 * Rebuilds the plugin host on each configuration change, publishes it through PluginHost.Current
 * and then disposes the previous host. Stop clears Current and disposes the host.
 */
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Plugins
{
    /// <summary>
    /// Module that ties the plugin host to the relay engine: reads the plugin config after every
    /// (re)load round and loads the plugins (Professional).
    /// </summary>
    public sealed class PluginModule : IRelayModule
    {
        public void Start(RelayEngine engine) { }

        public void ConfigChanged(RelayEngine engine, RelayConfig config)
        {
            // The old host is captured first and disposed only after the new host, or null, has
            // been published.
            var old = PluginHost.Current;
            PluginHost? host = null;
            try
            {
                var pc = config?.Global?.Plugins;
                if (PluginHost.IsConfigured(pc))
                    host = PluginHost.Load(pc!);
                else if (pc?.Items != null && pc.Items.Count > 0 && !LicenseState.Has(ProFeature.Plugins))
                    ServiceLog.Warn("Plugins are configured but need a Professional license; they are not loaded.", null);
            }
            catch (System.Exception ex)
            {
                // After a failed load, host stays null, so plugins are off until the next change,
                // and the old host is still disposed.
                ServiceLog.Error("Loading plugins failed", ex);
            }
            PluginHost.Current = host;
            old?.Dispose();
        }

        public void Stop()
        {
            var host = PluginHost.Current;
            // Current is cleared before Dispose, so it never points to a disposed host.
            PluginHost.Current = null;
            if (host == null) return;
            host.Dispose();
        }
    }
}
