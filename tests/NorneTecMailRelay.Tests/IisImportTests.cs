/*
 * Checks that the import.iis admin command turns an IIS metabase file into relay configuration.
 * The XML config comes back in the response Data, and migration warnings come back in the Message.
 * The test parses the XML with ConfigStore.FromXml and checks each imported virtual server
 * setting. It then covers the two path errors.
 */
using System;
using System.IO;
using System.Linq;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using Xunit;
using static NorneTec.MailRelay.Tests.AdminTests;

namespace NorneTec.MailRelay.Tests
{
    public class IisImportTests
    {
        [Fact]
        public void ImportIisTurnsAMetabaseIntoServersListsAndFolders()
        {
            // The sample metabase is read from the TestData folder next to the test assembly.
            string metabase = Path.Combine(AppContext.BaseDirectory, "TestData", "MetaBase.xml");
            using (var relay = new TestRelay().Start())
            {
                // Run, from AdminTests through the static using, sends the request to the started
                // relay.
                AdminResponse r = Run(relay, "import.iis", "path", metabase);
                Assert.True(r.Ok, r.Error);
                RelayConfig cfg = ConfigStore.FromXml(r.Data);
                Assert.Equal(new[] { "Relay", "Submission" }, cfg.VirtualServers.Select(v => v.Name));
                VirtualServerConfig vs = cfg.VirtualServers[0];
                // Each binding is shown as address:port:TLS mode, in the metabase's order.
                Assert.Equal(new[] { "127.0.0.1:2525:StartTls", "10.0.0.5:25:StartTls" }, vs.Bindings.Select(b => b.Address + ":" + b.Port + ":" + b.Tls));
                Assert.Equal("mail.example.test", vs.Fqdn);
                Assert.Equal(50, vs.ConnectionLimit);
                Assert.Equal(300, vs.ConnectionTimeoutSeconds);
                Assert.True(vs.Access.AllowAnonymous && vs.Access.AllowBasic && !vs.Access.AllowIntegrated);
                Assert.Equal(4096, vs.Messages.MaxMessageSizeKB);
                Assert.Equal(200, vs.Messages.MaxRecipientsPerMessage);

                // Entries in the grant lists: only these may relay. Entries in the deny lists: all others may connect.
                Assert.Equal(AccessListMode.OnlyListed, vs.Access.Relay.Mode);
                // Entries keep their metabase order and mix CIDR ranges, a single address and a
                // domain wildcard.
                Assert.Equal(new[] { "127.0.0.0/8", "10.1.16.0/20", "192.0.2.5", "*.example.test" }, vs.Access.Relay.Entries);
                Assert.Equal(AccessListMode.AllExceptListed, vs.Access.ConnectionControl.Mode);
                Assert.Equal(new[] { "198.51.100.7" }, vs.Access.ConnectionControl.Entries);
                Assert.False(vs.Access.AllowAuthenticatedRelay);

                // The smart host is kept as a bracketed IP literal.
                Assert.Equal("[192.0.2.10]", vs.Delivery.SmartHost);
                Assert.False(vs.Delivery.AttemptDirectBeforeSmartHost);
                Assert.Equal(new[] { 10, 20, 40, 120 }, new[] { vs.Delivery.FirstRetryMinutes, vs.Delivery.SecondRetryMinutes, vs.Delivery.ThirdRetryMinutes, vs.Delivery.SubsequentRetryMinutes });
                // Sorted so the check does not depend on import order; Folder and SmartHost are
                // joined, and the alias domain has neither.
                Assert.Equal(new[] { "alias.test:Alias:Default:", "example.test:Local:Default:C:\\Inetpub\\mailroot\\Drop", "partner.test:Remote:SmartHost:smtp.partner.test" },
                    vs.Domains.Select(d => d.Name + ":" + d.Type + ":" + d.Route + ":" + d.Folder + d.SmartHost).OrderBy(x => x));
                Assert.Equal("C:\\Inetpub\\mailroot\\Pickup", vs.Folders.Pickup);
                Assert.Equal("C:\\Inetpub\\mailroot\\Badmail", vs.Folders.Badmail);
                Assert.Equal("W3C", vs.Logging.Format);
                Assert.Equal(LogRollover.Weekly, vs.Logging.Rollover);
                // The log directory is the metabase directory plus SMTPSVC1, built with
                // Path.Combine for the current platform.
                Assert.Equal(Path.Combine("D:\\Logs", "SMTPSVC1"), vs.Logging.Directory);
                // The second server has a single binding on all addresses, port 587.
                Assert.Equal("0.0.0.0:587", cfg.VirtualServers[1].Bindings.Single().Address + ":" + cfg.VirtualServers[1].Bindings.Single().Port);

                // Each warning names its virtual server by number and name, and the Message ends
                // with the source path.
                Assert.Contains("Virtual server 1 (Relay): basic authentication is only accepted after STARTTLS", r.Message);
                Assert.Contains("the IIS queue folder (C:\\Inetpub\\mailroot\\Queue) is not used", r.Message);
                Assert.Contains("relay restrictions: domain name entries need reverse DNS lookups", r.Message);
                Assert.Contains("Virtual server 2 (Submission): no local (default) domain found", r.Message);
                Assert.Contains("Source: " + metabase + ".", r.Message);

                // A missing file yields an error that names the path.
                Assert.StartsWith("The IIS metabase was not found (/nonexistent/MetaBase.xml)", Run(relay, "import.iis", "path", "/nonexistent/MetaBase.xml").Error);
                // A relative path is rejected before any file lookup.
                Assert.StartsWith("The metabase path must be a local file path", Run(relay, "import.iis", "path", "TestData/MetaBase.xml").Error);
            }
        }
    }
}
