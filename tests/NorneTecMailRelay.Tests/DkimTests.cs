/*
 * Tests the DKIM admin commands and the signing of outbound mail against a real relay started by
 * TestRelay. Admin requests go through RelayEngine.Execute, while DnsResolver.TxtOverride serves
 * the TXT lookups. Outbound mail goes to a small local SMTP sink, and MimeKit's DkimVerifier then
 * checks the signature it catches. Every DNS override is made inside Pro, which clears it
 * afterwards so it cannot carry into later tests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using MimeKit.Cryptography;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;
using Org.BouncyCastle.Crypto;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    /// <summary>dkim.generate / dkim.check through RelayEngine.Execute, and signing of outbound mail.</summary>
    public class DkimTests
    {
        /// <summary>
        /// Runs the test through TestRelay.Pro and always resets DnsResolver.TxtOverride in
        /// finally, even when an assertion throws.
        /// </summary>
        private static void Pro(Action test)
        {
            try { TestRelay.Pro(test); }
            finally { DnsResolver.TxtOverride = null; }
        }

        /// <summary>Returns the given key record for every DKIM key lookup.</summary>
        private sealed class Locator : DkimPublicKeyLocatorBase
        {
            /// <summary>
            /// Raw DKIM TXT record text such as "v=DKIM1; k=rsa; p=...", parsed by the base class's
            /// GetPublicKey on every lookup.
            /// </summary>
            private readonly string _record;
            public Locator(string record) { _record = record; }
            /// <summary>
            /// Ignores methods, domain and selector, so verification uses this record whatever the
            /// signature's d= and s= tags name.
            /// </summary>
            public override AsymmetricKeyParameter LocatePublicKey(string methods, string domain, string selector, CancellationToken ct = default)
                => GetPublicKey(_record);
            public override Task<AsymmetricKeyParameter> LocatePublicKeyAsync(string methods, string domain, string selector, CancellationToken ct = default)
                => Task.FromResult(GetPublicKey(_record));
        }

        /// <summary>Accepts one message on the listener and returns its DATA.</summary>
        private static Task<string> ReceiveOne(TcpListener listener) => Task.Run(() =>
        {
            // Serves one connection only; the relay must deliver its message within this single
            // session.
            using (TcpClient c = listener.AcceptTcpClient())
            {
                // Latin1 maps each byte to one char, so the message text returned keeps the exact
                // bytes the signature covered.
                var r = new StreamReader(c.GetStream(), Encoding.Latin1);
                var w = new StreamWriter(c.GetStream(), Encoding.Latin1) { AutoFlush = true, NewLine = "\r\n" };
                var data = new StringBuilder();
                w.WriteLine("220 sink.test");
                // Answers every command except DATA with a bare 250 and stops at QUIT or when the
                // stream closes.
                for (string line; (line = r.ReadLine()) != null && !line.StartsWith("QUIT");)
                {
                    // Reads data lines up to the lone "." and undoes SMTP dot-stuffing, so "..x"
                    // is stored as ".x". The 250 below then acknowledges the end of the data.
                    if (line.StartsWith("DATA"))
                    {
                        w.WriteLine("354 go");
                        while ((line = r.ReadLine()) != ".") data.Append(line.StartsWith("..") ? line.Substring(1) : line).Append("\r\n");
                    }
                    w.WriteLine("250 ok");
                }
                // Holds the text of every DATA block in the session, each line ending in CRLF.
                return data.ToString();
            }
        });

        private static bool Verify(string message, string record)
        {
            MimeMessage m = MimeMessage.Load(new MemoryStream(Encoding.Latin1.GetBytes(message)));
            // Checks the first DKIM-Signature header in the message.
            return new DkimVerifier(new Locator(record)).Verify(m, m.Headers[m.Headers.IndexOf(HeaderId.DkimSignature)]);
        }

        [Fact]
        public void GeneratedKeyIsCheckedAgainstDnsAndSignsOutboundMail()
        {
            // Port 0 lets the OS choose a free port; the relay's smart host route reads the port
            // back from LocalEndpoint.
            var sink = new TcpListener(IPAddress.Loopback, 0);
            sink.Start();
            Pro(() =>
            {
                using (var relay = new TestRelay((c, vs) =>
                {
                    vs.Dkim.Enabled = true;
                    vs.Domains.Add(new DomainConfig { Name = "remote.test", Route = RouteType.SmartHost, SmartHost = "127.0.0.1:" + ((IPEndPoint)sink.LocalEndpoint).Port });
                }).Start())
                {
                    AdminResponse gen = relay.Engine.Execute(new AdminRequest("dkim.generate", "server", "1", "domain", "sender.test", "selector", "mailrelay"));
                    Assert.True(gen.Ok, gen.Error);
                    Assert.StartsWith("mailrelay._domainkey.sender.test IN TXT \"v=DKIM1; k=rsa; p=", gen.Data);
                    // Splitting on quotes and taking index 1 keeps the quoted TXT value, e.g.
                    // v=DKIM1; k=rsa; p=MIIB....
                    string record = gen.Data.Split('"')[1];
                    DkimKeyConfig key = relay.Engine.Config.VirtualServers[0].Dkim.Keys[0];
                    // The p= tag of the DNS record must equal the key just added to the first
                    // virtual server's config.
                    Assert.Equal("p=" + key.PublicKey, record.Substring(record.IndexOf("p=")));
                    // Reloading from ConfigPath shows that the generated key was written to disk
                    // as well as kept in memory.
                    Assert.Equal(key.PublicKey, ConfigStore.Load(relay.ConfigPath).VirtualServers[0].Dkim.Keys[0].PublicKey);

                    string asked = null;
                    DnsResolver.TxtOverride = name => { asked = name; return new DnsResolver.TxtResult { Records = { record } }; };
                    // No selector is passed, so the record name must come from the stored key, as
                    // the asked name below confirms.
                    AdminResponse check = relay.Engine.Execute(new AdminRequest("dkim.check", "server", "1", "domain", "sender.test"));
                    Assert.True(check.Ok);
                    Assert.Equal("mailrelay._domainkey.sender.test: OK (published key matches).", check.Message);
                    Assert.Equal("mailrelay._domainkey.sender.test", asked);

                    Task<string> received = ReceiveOne(sink);
                    using (var smtp = relay.Connect())
                        Assert.StartsWith("250 2.6.0", smtp.SendMail("alice@sender.test", new[] { "bob@remote.test" }, "Signed body\r\nline two"));
                    // Waits up to 15 seconds for the sink to receive the relayed message.
                    Assert.True(received.Wait(15000));
                    string message = received.Result;
                    Assert.Contains("a=rsa-sha256; c=relaxed/relaxed; d=sender.test; s=mailrelay;", message);
                    Assert.True(Verify(message, record));
                    // Changing body text breaks the signature, which shows the body hash covers
                    // the lines the sink received.
                    Assert.False(Verify(message.Replace("line two", "line 2"), record));
                }
            });
            // Stops the listener.
            sink.Stop();
        }

        [Fact]
        public void CheckReportsMismatchOrDnsErrorAndGenerateNeedsLicence()
        {
            // The key is given with no selector, yet the check looks up mailrelay._domainkey, so
            // mailrelay is the selector used when none is set.
            using (var relay = new TestRelay((c, vs) => vs.Dkim.Keys.Add(new DkimKeyConfig { Domain = "sender.test", PublicKey = "AAAA" })).Start())
            {
                // Runs outside Pro, so the licence check rejects generation before any key is
                // made.
                AdminResponse gen = relay.Engine.Execute(new AdminRequest("dkim.generate", "server", "1", "domain", "other.test"));
                Assert.Equal("DKIM needs a Professional license.", gen.Error);
                Pro(() =>
                {
                    DnsResolver.TxtOverride = name => new DnsResolver.TxtResult { Records = { "v=DKIM1; k=rsa; p=BBBB" } };
                    AdminResponse check = relay.Engine.Execute(new AdminRequest("dkim.check", "domain", "sender.test"));
                    Assert.False(check.Ok);
                    // On a key mismatch the response carries both a short Error and a per-record
                    // Message.
                    Assert.Equal("The published DNS record does not match.", check.Error);
                    Assert.Equal("mailrelay._domainkey.sender.test: published key differs from the configured key.", check.Message);
                    // A TXT result with TransientError set is reported as a DNS error in the
                    // Message, not as a key mismatch.
                    DnsResolver.TxtOverride = name => new DnsResolver.TxtResult { TransientError = "timeout" };
                    Assert.Equal("mailrelay._domainkey.sender.test: DNS error: timeout",
                        relay.Engine.Execute(new AdminRequest("dkim.check", "domain", "sender.test")).Message);
                });
            }
        }
    }
}
