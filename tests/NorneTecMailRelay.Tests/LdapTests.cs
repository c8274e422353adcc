/*
 * Tests LDAP recipient checks and routing in a running relay against the sandbox directory server.
 * Each test builds a relay with three parts: a local domain, a smart-host domain whose mail goes
 * to a Receiver, and LDAP routing that rejects unknown recipients and follows target addresses.
 * The tests then check RCPT replies, caching of a negative answer, the admin "ldap.test"
 * description, where a forwarded message lands, and what happens when nothing listens on the
 * directory port.
 */
using System;
using System.Diagnostics;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    /// <summary>LDAP recipient checks against the sandbox's slapd (tests/sandbox: 127.0.0.1:10389, dc=example,dc=test).</summary>
    public class LdapTests
    {
        /// <summary>
        /// port defaults to the sandbox directory port; a test that passes another port aims the
        /// lookup at a port with no server behind it.
        /// </summary>
        private static TestRelay Relay(Receiver rx, int port = 10389) => new TestRelay((c, vs) =>
        {
            vs.Domains.Add(new DomainConfig { Name = "example.test", Type = DomainType.Local });
            vs.Domains.Add(Kit.Smart("remote.test", rx));
            vs.Ldap = new LdapRoutingConfig
            {
                Enabled = true, Server = "127.0.0.1", Port = port, BaseDn = "dc=example,dc=test", Schema = LdapSchema.Exchange,
                BindUser = "cn=admin,dc=example,dc=test", ProtectedBindPassword = ConfigStore.ProtectSecret("secret"),
                RejectUnknownRecipients = true, UseTargetAddress = true
            };
        }).Start();

        /// <summary>
        /// Opens a new connection on each call and returns only the RCPT reply, so every check
        /// starts a fresh session and envelope.
        /// </summary>
        private static string Rcpt(TestRelay relay, string address)
        {
            using (var smtp = relay.Connect())
            {
                smtp.Send("EHLO client.test");
                smtp.Send("MAIL FROM:<s@remote.test>");
                return smtp.Send("RCPT TO:<" + address + ">");
            }
        }

        [Fact]
        public void RcptIsCheckedAgainstTheDirectoryAndTheAnswerIsCached()
        {
            using (var rx = new Receiver())
            using (var relay = Relay(rx))
            {
                Assert.StartsWith("250", Rcpt(relay, "alice@example.test"));
                Assert.StartsWith("250", Rcpt(relay, "c.alias@example.test"));
                // A random eight-character suffix gives a name that no earlier run can have added,
                // so the first lookup is sure to miss.
                string dave = "dave" + Guid.NewGuid().ToString("N").Substring(0, 8);
                Assert.Equal("550 5.1.1 <" + dave + "@example.test>: recipient not found in the directory\n", Rcpt(relay, dave + "@example.test"));
                // Adds the entry straight into the directory with the ldapadd tool, without going
                // through the relay.
                var add = Process.Start(new ProcessStartInfo("ldapadd", "-x -H ldap://127.0.0.1:10389 -D cn=admin,dc=example,dc=test -w secret") { RedirectStandardInput = true });
                add.StandardInput.Write("dn: uid=" + dave + ",ou=people,dc=example,dc=test\nobjectClass: inetOrgPerson\nuid: " + dave + "\ncn: D\nsn: D\nmail: " + dave + "@example.test\n");
                add.StandardInput.Close();
                add.WaitForExit();
                Assert.Equal(0, add.ExitCode);
                // Still 550 although the entry now exists, so this answer came from the cached
                // "not found" and not from a new query.
                Assert.StartsWith("550 5.1.1", Rcpt(relay, dave + "@example.test"));
            }
        }

        [Fact]
        public void TargetAddressForwardsTheRecipientAndLdapTestDescribesIt()
        {
            using (var rx = new Receiver())
            using (var relay = Relay(rx))
            {
                Assert.Equal("Found: uid=carol,ou=people,dc=example,dc=test; target address carol@remote.test. Route: LDAP forward to carol@remote.test",
                    relay.Engine.Execute(new AdminRequest("ldap.test", "address", "carol@example.test")).Message);
                // After the message is sent to the local address, the Receiver behind remote.test
                // must hold a copy for the target address, which proves the forward.
                Assert.Null(Kit.Passes(relay, Kit.Send(relay, "s@remote.test", "carol@example.test"), 1));
                Assert.NotNull(rx.For("carol@remote.test"));
            }
        }

        [Fact]
        public void AnUnreachableDirectoryAcceptsRecipientsWithAWarning()
        {
            using (var rx = new Receiver())
            using (var relay = Relay(rx, TestRelay.FreePort()))
            {
                // With no directory listening, the lookup fails and the recipient is accepted,
                // even though RejectUnknownRecipients is true.
                Assert.StartsWith("250", Rcpt(relay, "nobody@example.test"));
                Assert.Contains("LDAP routing: lookup failed, recipients are accepted without directory check", relay.ServiceLogText());
            }
        }
    }
}
