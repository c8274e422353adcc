/*
 * Adds the "ldap.test" admin action at start; it checks an address, picks a running virtual server
 * and returns that server's router description of the directory lookup for it. Config changes and
 * stop need no work here.
 */
using System;
using System.Linq;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Ldap
{
    /// <summary>LDAP recipient verification: registers the admin/console test
    /// action for directory lookups.</summary>
    public sealed class LdapModule : IRelayModule
    {
        public void Start(RelayEngine engine)
        {
            AdminHandlers.Register("ldap.test", Test);
        }

        public void ConfigChanged(RelayEngine engine, RelayConfig config) { }

        public void Stop() { }

        internal static AdminResponse Test(RelayEngine engine, AdminRequest req)
        {
            string address = (req.Arg("address") ?? "").Trim();
            if (!Address.IsValid(address) || address.Length > 320) return AdminResponse.Fail("Invalid address.");
            string key = req.Arg("server");
            // Matches running servers by comparing the server argument with the Id as text; an
            // empty argument picks the first server.
            var s = string.IsNullOrEmpty(key) ? engine.Servers.FirstOrDefault()
                : engine.Servers.FirstOrDefault(x => x.Config.Id.ToString() == key.Trim());
            if (s == null) return AdminResponse.Fail("Virtual server not found.");
            return AdminResponse.Success(s.Router.DescribeLdap(address));
        }
    }
}
