/*
 * Tests the relay's admin commands against a started TestRelay. Each test calls Run, brought in
 * through the static import of AdminTests, and checks the Data, Message, Error or Status of the
 * response. Between them they cover reading, validating and saving the configuration, the limits
 * placed on non-privileged pipe clients, secret protection, tracking and log reads, listing,
 * reading and deleting mail files, and certificate listing with status warnings. Every relay is
 * disposed by its using block, and the certificate test removes the certificate it adds to a store
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.WebAdmin;
using Xunit;
using static NorneTec.MailRelay.Tests.AdminTests;

namespace NorneTec.MailRelay.Tests
{
    public class WebAdminTests
    {
        [Fact]
        public void ConfigGetValidateAndSave()
        {
            using (var relay = new TestRelay().Start())
            {
                // config.get has to return the saved file's text unchanged, because it is compared
                // with the raw file contents.
                Assert.Equal(File.ReadAllText(relay.ConfigPath), Run(relay, "config.get").Data);

                // config.validate checks the XML of the edited in-memory config, not the file, and
                // the error names the server by id and display name.
                relay.Server.Id = 0;
                Assert.Equal("Virtual server 0 (Default SMTP Virtual Server): the id must be a positive number.",
                    Run(relay, "config.validate", "xml", ConfigStore.ToXml(relay.Config)).Error);
                // The id is put back so that the next check fails only because of the drop folder.
                relay.Server.Id = 1;
                // Sub-folders of protected roots (here the program folder) are refused.
                string program = Path.GetDirectoryName(typeof(ConfigValidator).Assembly.Location);
                relay.Server.Folders.Drop = Path.Combine(program, "drop");
                // Contains is used because the error text may hold more than this one problem.
                Assert.Contains("drop folder: '" + relay.Server.Folders.Drop + "' is not allowed (inside the MailRelay program folder).",
                    Run(relay, "config.validate", "xml", ConfigStore.ToXml(relay.Config)).Error);
                // A folder inside the test relay's own area passes, and so does a freshly created
                // default config.
                relay.Server.Folders.Drop = relay.Folder("drop");
                Assert.Equal("OK", Run(relay, "config.validate", "xml", ConfigStore.ToXml(relay.Config)).Message);
                Assert.Equal("OK", Run(relay, "config.validate", "xml", ConfigStore.ToXml(RelayConfig.CreateDefault())).Message);

                relay.Server.Name = "Saved";
                // Saving writes the file and reloads the engine. The next two asserts check the
                // running engine and a fresh load from disk.
                Assert.Equal("Configuration saved and reloaded.", Run(relay, "config.save", "xml", ConfigStore.ToXml(relay.Config)).Message);
                Assert.Equal("Saved", relay.Engine.Config.VirtualServers[0].Name);
                Assert.Equal("Saved", ConfigStore.Load(relay.ConfigPath).VirtualServers[0].Name);
            }
        }

        [Fact]
        public void RestrictedClientsCannotChangePluginsPipeAccountsOrScriptDnsProviders()
        {
            using (var relay = new TestRelay().Start())
            {
                // These arguments go before the command's own arguments and mark the caller as the
                // pipe account IIS APPPOOL\web with privileged set to false.
                string[] web = { RelayEngine.PipeClientArg, "IIS APPPOOL\\web", RelayEngine.PipeClientPrivilegedArg, "false" };
                relay.Config.Global.Plugins.Directory = "/tmp/plugins";
                relay.Config.Global.AdminPipeAccounts.Add("web");
                relay.Server.Name = "ByWeb";
                // For this client the save still succeeds. The name change is kept, but the
                // plugins directory and admin pipe accounts are not taken from the request, so
                // they come back empty.
                Assert.True(Run(relay, "config.save", web.Concat(new[] { "xml", ConfigStore.ToXml(relay.Config) }).ToArray()).Ok);
                RelayConfig saved = ConfigStore.Load(relay.ConfigPath);
                Assert.Equal("ByWeb", saved.VirtualServers[0].Name);
                Assert.Equal("", saved.Global.Plugins.Directory);
                Assert.Empty(saved.Global.AdminPipeAccounts);

                // A Script-type DNS provider goes further and makes the restricted save fail as a
                // whole, so no provider reaches the file.
                relay.Config.Global.Acme.DnsProviders.Add(new DnsProviderConfig
                {
                    Id = "ps", Type = DnsProviderType.Script, Settings = { new NameValue { Name = "Path", Value = "/tmp/x.ps1" } }
                });
                AdminResponse r = Run(relay, "config.save", web.Concat(new[] { "xml", ConfigStore.ToXml(relay.Config) }).ToArray());
                Assert.StartsWith("PowerShell script DNS providers run programs in the MailRelay service", r.Error);
                Assert.Empty(ConfigStore.Load(relay.ConfigPath).Global.Acme.DnsProviders);
                // The same save in-process (no pipe client) is not restricted.
                Assert.True(Run(relay, "config.save", "xml", ConfigStore.ToXml(relay.Config)).Ok);
                // Without pipe client arguments the plugins directory is stored as sent.
                Assert.Equal("/tmp/plugins", ConfigStore.Load(relay.ConfigPath).Global.Plugins.Directory);
            }
        }

        [Fact]
        public void SecretProtectReturnsAProtectedValue()
        {
            using (var relay = new TestRelay().Start())
            {
                // The protected value differs from the input and ConfigStore.UnprotectSecret turns
                // it back. An empty input gives an empty output.
                string p = Run(relay, "secret.protect", "value", "s3cret").Data;
                Assert.NotEqual("s3cret", p);
                Assert.Equal("s3cret", ConfigStore.UnprotectSecret(p));
                Assert.Equal("", Run(relay, "secret.protect", "value", "").Data);
            }
        }

        [Fact]
        public void TrackingLogsAndMailFoldersAreReadableAndDropFilesDeletable()
        {
            using (var relay = new TestRelay().Start())
            {
                using (var smtp = relay.Connect())
                {
                    smtp.SendMail("alice@example.org", new[] { "bob@relay.test" }, "Body text", "Hello");
                    smtp.Send("QUIT");
                }
                // Only the file name is kept. It must match the folder.list entry and is used as
                // the name argument later on.
                string file = Path.GetFileName(relay.WaitForFile(relay.Folder("drop"), "*.eml"));

                // Tracking days are keyed by the UTC date in yyyyMMdd form.
                string today = DateTime.UtcNow.ToString("yyyyMMdd");
                Assert.Contains(today, AdminData.Parse<List<string>>(Run(relay, "tracking.days").Data));
                // The text filter matches the sender. A filter with no matches returns the empty
                // JSON array.
                Assert.Contains("\"Receive\"", Run(relay, "tracking.query", "day", today, "text", "alice@").Data);
                Assert.Equal("[]", Run(relay, "tracking.query", "day", today, "text", "nobody").Data);
                // A day written with dashes is rejected instead of being parsed.
                Assert.Equal("Invalid day (expected yyyyMMdd).", Run(relay, "tracking.query", "day", "2024-01-01").Error);

                LogFileInfo log = null;
                // The log file may appear late, so this polls. The assignment inside the lambda
                // keeps the entry found for the reads below.
                TestRelay.WaitFor(() => (log = AdminData.Parse<List<LogFileInfo>>(Run(relay, "log.list", "server", "1").Data).FirstOrDefault()) != null);
                // The wait lasts until the QUIT of the SMTP session has reached the log. ?? ""
                // covers a null Data while polling.
                TestRelay.WaitFor(() => (Run(relay, "log.read", "server", "1", "file", log.Name).Data ?? "").Contains("QUIT"));
                // A tail of 1000 lines covers this short log, so its #Fields header line is
                // included.
                Assert.Contains("#Fields:", Run(relay, "log.read", "server", "1", "file", log.Name, "tail", "1000").Data);
                // A name that climbs out of the log folder is refused.
                Assert.Equal("Invalid file name.", Run(relay, "log.read", "server", "1", "file", "../" + log.Name).Error);

                // The drop folder holds exactly the one message sent above, and its sender,
                // recipients and subject are read back from the file.
                MailFileInfo mail = Assert.Single(AdminData.Parse<List<MailFileInfo>>(Run(relay, "folder.list", "server", "1", "folder", "drop").Data));
                Assert.Equal(file, mail.Name);
                Assert.Equal("alice@example.org", mail.Sender);
                Assert.Equal("bob@relay.test", mail.Recipients);
                Assert.Equal("Hello", mail.Subject);
                Assert.True(mail.CanDelete);
                Assert.Contains("Body text", Run(relay, "folder.read", "server", "1", "folder", "drop", "name", file).Data);
                // Deleting is limited to the drop folder, so a request for the queue is refused.
                Assert.StartsWith("Files can only be deleted in the drop", Run(relay, "folder.delete", "server", "1", "folder", "queue", "name", file).Error);
                Assert.Equal("Invalid file name.", Run(relay, "folder.delete", "server", "1", "folder", "drop", "name", "../" + file).Error);
                Assert.Equal("File deleted.", Run(relay, "folder.delete", "server", "1", "folder", "drop", "name", file).Message);
                Assert.False(File.Exists(Path.Combine(relay.Folder("drop"), file)));
                // Deleting the same file a second time reports that it is missing.
                Assert.Equal("The file does not exist.", Run(relay, "folder.delete", "server", "1", "folder", "drop", "name", file).Error);
            }
        }

        [Fact]
        public void CertListShowsTheStoreAndStatusWarnsOfExpiringAndMissingCertificates()
        {
            X509Certificate2 cert;
            using (RSA key = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=expiring.relay.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName("expiring.relay.test");
                req.CertificateExtensions.Add(san.Build());
                // The certificate became valid yesterday and expires in 10 days, which is close
                // enough to make status warn about it. The DNS name is set as a SAN.
                cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(10));
            }
            // The certificate goes into a store so the relay can find it by thumbprint. The
            // finally block removes it even when an assertion fails.
            var store = new Net.CertificateStore();
            store.Add(cert);
            try
            {
                using (var relay = new TestRelay((c, vs) =>
                {
                    // The server certificate is chosen by thumbprint. The client certificate's
                    // subject matches no installed certificate.
                    vs.Access.ServerCertificate.Thumbprint = cert.Thumbprint;
                    vs.Delivery.OutboundSecurity.ClientCertificate.Subject = "CN=missing.relay.test";
                }).Start())
                {
                    // Single picks out this test's certificate among everything cert.list reports
                    // from the store.
                    CertificateInfo info = AdminData.Parse<List<CertificateInfo>>(Run(relay, "cert.list").Data).Single(c => c.Thumbprint == cert.Thumbprint);
                    Assert.Equal(new[] { "expiring.relay.test" }, info.DnsNames);
                    Assert.True(info.SelfSigned);
                    List<string> warnings = Run(relay, "status").Status.Warnings;
                    // StartsWith is used because the text in parentheses after the expiry date is
                    // not fixed.
                    Assert.Contains(warnings, w => w.StartsWith("Default SMTP Virtual Server server certificate expires on " + cert.NotAfter.ToString("yyyy-MM-dd") + " ("));
                    Assert.Contains("Default SMTP Virtual Server client certificate 'CN=missing.relay.test' was not found.", warnings);
                }
            }
            finally
            {
                store.Remove(cert);
            }
        }
    }
}
