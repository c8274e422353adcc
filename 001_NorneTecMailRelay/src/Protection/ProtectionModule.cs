using System.Linq;
using System.Text;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Server;

namespace NorneTec.MailRelay.Protection
{
    /// <summary>Admin command protection.stats: the counters of the running servers (optionally one, arg server),
    /// the greylist totals and whether the feature is licensed.</summary>
    public sealed class ProtectionModule : IRelayModule
    {
        public void Start(RelayEngine engine)
        {
            AdminHandlers.Register("protection.stats", Stats);
        }

        public void ConfigChanged(RelayEngine engine, RelayConfig config) { }

        public void Stop() { }

        internal static AdminResponse Stats(RelayEngine engine, AdminRequest req)
        {
            string server = (req.Arg("server") ?? "").Trim();
            var hosts = engine.Servers;
            var stats = new ProtectionStats
            {
                Licensed = LicenseState.Has(ProFeature.Protection),
                Servers = hosts.Where(h => server.Length == 0 || h.Config.Id.ToString() == server)
                               .Select(h => h.Protection.GetStats(h.Config.Name)).ToList()
            };
            // Servers sharing a data directory share one greylist; each list is counted once.
            foreach (Greylist g in hosts.Select(h => h.Protection.Greylist).Distinct())
            {
                stats.GreylistEntries += g.Count;
                stats.GreylistPassed += g.Passed;
            }
            return new AdminResponse { Ok = true, Data = Encoding.UTF8.GetString(AdminWire.Serialize(stats)) };
        }
    }
}
