/*
 * Tests connection protection through the running engine, and the SPF evaluator on its own. The
 * engine checks covered are per-client connection and message limits, early-talker refusal,
 * tarpitting, DNS block lists, reverse DNS and SPF checks, greylisting kept across a restart, and
 * the protection.stats admin report. Engine tests bind clients to different 127.0.0.x source
 * addresses so that each gets its own DNS answers and counters. Most tests run inside
 * TestRelay.Pro; the stats test also shows that without it, protection is configured but not
 * applied. The SPF theory gives SpfEvaluator a FakeDns so that every policy sees fixed records.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Protection;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    /// <summary>Protection through the running engine; clients come from 127.0.0.x (DNS answers: tests/sandbox/dnsmasq.conf).</summary>
    public class ProtectionTests
    {
        /// <summary>Protection on, no relay right for 127.0.0.1 (that would exempt it), no greeting delay or tarpit.</summary>
        private static TestRelay Protected(Action<ProtectionConfig> configure, string dataDir = null) => new TestRelay((c, vs) =>
        {
            // A given data directory lets the greylist test start a relay on a greylist file it
            // prepared beforehand.
            if (dataDir != null) c.Global.DataDirectory = dataDir;
            vs.Access.Relay.Entries.Clear();
            vs.Protection = new ProtectionConfig { Enabled = true, GreetingDelaySeconds = 0, TarpitSeconds = 0 };
            // The test's own settings are applied after these defaults, so a test can turn the
            // greeting delay and tarpit back on.
            configure(vs.Protection);
        }).Start();

        [Fact]
        public void ConnectionAndMessageRatesAreLimitedPerClient()
        {
            TestRelay.Pro(() =>
            {
                using (var relay = Protected(p => { p.MaxConnectionsPerIp = 1; p.MaxConnectionsPerMinute = 3; p.MaxMessagesPerHour = 1; }))
                {
                    using (var first = relay.Connect())
                    using (var second = relay.Connect())
                    {
                        Assert.StartsWith("220", first.Greeting);
                        // With MaxConnectionsPerIp = 1, the second connection is refused at the
                        // greeting while the first is still open.
                        Assert.StartsWith("421 4.7.0 Too many concurrent connections from [127.0.0.1]", second.Greeting);
                        first.Send("QUIT");
                    }
                    Thread.Sleep(500);
                    using (var third = relay.Connect())
                    {
                        Assert.StartsWith("250 2.6.0", third.SendMail("a@example.org", new[] { "b@relay.test" }, "one"));
                        // MaxMessagesPerHour = 1: after one accepted message, the next MAIL FROM
                        // gets a temporary 450.
                        Assert.StartsWith("450 4.7.1 Too many messages per hour from [127.0.0.1]", third.Send("MAIL FROM:<a@example.org>"));
                    }
                    // The fourth connect is refused although only three came before it, one of
                    // which was refused. That shows a refused connection still counts toward
                    // MaxConnectionsPerMinute = 3.
                    using (var fourth = relay.Connect())
                        Assert.StartsWith("421 4.7.0 Too many connections per minute from [127.0.0.1]", fourth.Greeting);
                }
            });
        }

        [Fact]
        public void EarlyTalkersAreRefusedUnknownCommandsTarpittedAndExemptClientsSpared()
        {
            TestRelay.Pro(() =>
            {
                using (var relay = Protected(p => { p.GreetingDelaySeconds = 1; p.TarpitSeconds = 1; p.Exempt.Add("127.0.0.1"); }))
                {
                    Assert.StartsWith("554 5.5.0", TalkFirst(relay.Port, "127.0.0.5"));
                    Assert.StartsWith("220", TalkFirst(relay.Port, "127.0.0.1"));
                    using (var smtp = relay.Connect("127.0.0.5"))
                        Assert.True(Timed(() => Assert.StartsWith("500", smtp.Send("FOO"))) >= 900);
                    using (var smtp = relay.Connect())
                        Assert.True(Timed(() => Assert.StartsWith("500", smtp.Send("FOO"))) < 500);
                }
            });
        }

        /// <summary>Sends a command before the greeting and returns the first reply line.</summary>
        private static string TalkFirst(int port, string from)
        {
            // Binding the local end to the given address makes the relay see the connection as
            // coming from that client address.
            using (var c = new TcpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
            {
                c.Connect(IPAddress.Loopback, port);
                c.GetStream().Write(Encoding.ASCII.GetBytes("EHLO early.test\r\n"));
                // Sends a command without reading the greeting first, so the first line read is
                // either the refusal or the delayed greeting.
                return new StreamReader(c.GetStream()).ReadLine();
            }
        }

        private static long Timed(Action a)
        {
            var sw = Stopwatch.StartNew();
            a();
            return sw.ElapsedMilliseconds;
        }

        /// <summary>DNS for the SPF rules: TXT and A records of a few names, err.t fails, anything else does not exist.</summary>
        private sealed class FakeDns : IProtectionDns
        {
            private static readonly Dictionary<string, string> Txt = new Dictionary<string, string>
            {
                ["inc.t"] = "v=spf1 ip4:192.0.2.0/24 -all",
                ["red.t"] = "v=spf1 ip4:192.0.2.8 ~all",
            };
            private static readonly Dictionary<string, string> A = new Dictionary<string, string>
            {
                ["h.t"] = "10.0.0.1",
                ["192.0.2.7.dom.t"] = "127.0.0.2",
            };
            public string Policy;
            /// <summary>
            /// The name err.t gives a failed lookup for any record type. A null record means the
            /// name does not exist. Any other record comes back as a one-record answer.
            /// </summary>
            private static DnsAnswer<T> Answer<T>(string name, T record) => name == "err.t" ? DnsAnswer<T>.Failed("down")
                : record == null ? new DnsAnswer<T> { Status = DnsStatus.NameError } : new DnsAnswer<T> { Records = { record } };
            DnsAnswer<IPAddress> IProtectionDns.A(string name) => Answer(name, A.TryGetValue(name, out string a) ? IPAddress.Parse(a) : null);
            DnsAnswer<IPAddress> IProtectionDns.Aaaa(string name) => Answer<IPAddress>(name, null);
            /// <summary>
            /// The policy under test is served as the TXT record of mail.dom.t, the domain of the
            /// sender passed to Check.
            /// </summary>
            DnsAnswer<string> IProtectionDns.Txt(string name) => Answer(name, name == "mail.dom.t" ? Policy : Txt.GetValueOrDefault(name));
            DnsAnswer<string> IProtectionDns.Mx(string name) => Answer<string>(name, null);
            /// <summary>
            /// PTR lookups always answer that the name does not exist.
            /// </summary>
            DnsAnswer<string> IProtectionDns.Ptr(IPAddress address) => Answer<string>("", null);
        }

        [Theory]
        [InlineData("192.0.2.7", "v=spf1 include:inc.t -all", SpfResult.Pass)]
        [InlineData("192.0.2.9", "v=spf1 redirect=red.t", SpfResult.SoftFail)]
        [InlineData("192.0.2.7", "v=spf1 exists:%{i}.%{d2} -all", SpfResult.Pass)]
        [InlineData("192.0.2.7", "v=spf1 a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t ?all", SpfResult.Neutral)]
        [InlineData("192.0.2.7", "v=spf1 a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t a:h.t ?all", SpfResult.PermError)]
        [InlineData("192.0.2.7", "v=spf1 a:v1.t a:v2.t -all", SpfResult.Fail)]
        [InlineData("192.0.2.7", "v=spf1 a:v1.t a:v2.t a:v3.t -all", SpfResult.PermError)]
        [InlineData("192.0.2.7", "v=spf1 a:err.t -all", SpfResult.TempError)]
        [InlineData("2001:db8::1", "v=spf1 ip6:2001:db8::/32 -all", SpfResult.Pass)]
        [InlineData("192.0.2.7", "v=spf1 ip6:2001:db8::/32 ip4:192.0.2.0/31 -all", SpfResult.Fail)]
        [InlineData("192.0.2.7", "v=spf1 ip6:::ffff:192.0.2.0/120 -all", SpfResult.Pass)]
        public void SpfEvaluationFollowsRfc7208Limits(string ip, string policy, SpfResult expected)
        {
            var dns = new FakeDns { Policy = policy };
            Assert.Equal(expected, new SpfEvaluator(dns).Check(IPAddress.Parse(ip), "user@mail.dom.t", "client.test"));
        }

        [Fact]
        public void BlockListHitsAreTaggedAndReverseDnsMismatchesRejected()
        {
            TestRelay.Pro(() =>
            {
                using (var relay = Protected(p =>
                {
                    p.DnsBlockLists.Add("bl.test");
                    p.DnsBlockListAction = ProtectionAction.Tag;
                    p.ReverseDnsCheck = ProtectionAction.Reject;
                }))
                {
                    using (var other = relay.Connect("127.0.0.4"))
                        Assert.StartsWith("550 5.7.25 Reverse DNS validation failed for [127.0.0.4]", other.Greeting);
                    using (var verified = relay.Connect("127.0.0.3"))
                        Assert.StartsWith("220", verified.Greeting);
                    using (var listed = relay.Connect("127.0.0.2"))
                        Assert.StartsWith("250 2.6.0", listed.SendMail("a@example.org", new[] { "b@relay.test" }, "listed"));
                    Assert.Contains("X-MailRelay-Protection: relay.test; dnsbl=bl.test (127.0.0.2)", relay.DropText());
                }
            });
        }

        [Fact]
        public void SpfFailureIsRejectedAndResultTaggedReplacingTheClientsCopy()
        {
            TestRelay.Pro(() =>
            {
                using (var relay = Protected(p => p.SpfCheck = ProtectionAction.Reject))
                using (var smtp = relay.Connect())
                {
                    smtp.Send("EHLO client.test");
                    // The SPF failure for fail.test is rejected at MAIL FROM with 550 5.7.23, and
                    // the same session can then go on with another sender.
                    Assert.StartsWith("550 5.7.23 SPF validation failed for fail.test", smtp.Send("MAIL FROM:<a@fail.test>"));
                    Assert.StartsWith("250", smtp.Send("MAIL FROM:<a@sender.test>"));
                }
                using (var relay = Protected(p => p.SpfCheck = ProtectionAction.Tag))
                using (var smtp = relay.Connect())
                {
                    // The client supplies its own X-MailRelay-Protection header that claims a
                    // pass.
                    Assert.StartsWith("250 2.6.0", smtp.SendMail("a@sender.test", new[] { "b@relay.test" }, "body",
                        "Hi\r\nX-MailRelay-Protection: relay.test; spf=pass (forged)"));
                    string text = relay.DropText();
                    Assert.Contains("X-MailRelay-Protection: relay.test; spf=pass (sender.test)\r\n", text);
                    // There is exactly one such header, holding the relay's result, so the
                    // client's copy was replaced and not kept beside the new one.
                    Assert.Single(Regex.Matches(text, "X-MailRelay-Protection"));
                }
            });
        }

        [Fact]
        public void GreylistDefersNewTripletsAndIsKeptAcrossRestarts()
        {
            TestRelay.Pro(() =>
            {
                string saved;
                using (var relay = Protected(p => p.GreylistingMinutes = 1))
                {
                    using (var smtp = relay.Connect())
                    {
                        smtp.Send("EHLO client.test");
                        smtp.Send("MAIL FROM:<a@example.org>");
                        // A new client/sender/recipient triplet is deferred. The immediate retry
                        // is deferred again because GreylistingMinutes = 1 has not yet passed.
                        Assert.StartsWith("451 4.7.1 Greylisted", smtp.Send("RCPT TO:<b@relay.test>"));
                        Assert.StartsWith("451 4.7.1 Greylisted", smtp.Send("RCPT TO:<b@relay.test>"));
                    }
                    relay.Engine.Stop();
                    saved = File.ReadAllText(Path.Combine(relay.Config.Global.DataDirectory, "Protection", "greylist.json"));
                }
                // The saved entry, two minutes older, in a new data directory: the retry passes.
                string dir = Path.Combine(Path.GetTempPath(), "mrgrey-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(Path.Combine(dir, "Protection"));
                File.WriteAllText(Path.Combine(dir, "Protection", "greylist.json"),
                    Regex.Replace(saved, @"Date\((\d+)", m => "Date(" + (long.Parse(m.Groups[1].Value) - 120000)));
                try
                {
                    using (var relay = Protected(p => p.GreylistingMinutes = 1, dir))
                    using (var smtp = relay.Connect())
                    {
                        smtp.Send("EHLO client.test");
                        smtp.Send("MAIL FROM:<a@example.org>");
                        Assert.StartsWith("250", smtp.Send("RCPT TO:<b@relay.test>"));
                    }
                }
                finally { Directory.Delete(dir, true); }
            });
        }

        [Fact]
        public void ProtectionStatsReportCountersGreylistTotalsAndLicence()
        {
            using (var relay = Protected(p => p.GreylistingMinutes = 5))
            {
                ProtectionStats Stats(string server) =>
                    AdminData.Parse<ProtectionStats>(relay.Engine.Execute(new AdminRequest("protection.stats", "server", server)).Data);
                string Rcpt()
                {
                    using (var smtp = relay.Connect())
                    {
                        smtp.Send("EHLO client.test");
                        smtp.Send("MAIL FROM:<a@sender.test>");
                        return smtp.Send("RCPT TO:<b@relay.test>");
                    }
                }
                // Lite: configured but not applied.
                Assert.StartsWith("250", Rcpt());
                // Without the Pro license, server "1" reports Licensed = false and Active = false,
                // and the RCPT above passed with no greylisting.
                ProtectionStats lite = Stats("1");
                Assert.False(lite.Licensed);
                Assert.False(lite.Servers.Single().Active);
                TestRelay.Pro(() =>
                {
                    // On the same relay with the Pro license, greylisting now applies, so the
                    // first RCPT is deferred with 451.
                    Assert.StartsWith("451", Rcpt());
                    ProtectionStats st = Stats("1");
                    Assert.True(st.Licensed);
                    ProtectionServerStats s = st.Servers.Single();
                    Assert.True(s.Active);
                    // The one greylist deferral is also counted as one rejection and appears as
                    // the only recent block, with the client's address.
                    Assert.Equal(1, s.GreylistDeferrals);
                    Assert.Equal(1, s.Rejected);
                    Assert.Equal("greylist", s.RecentBlocks.Single().Check);
                    Assert.Equal("127.0.0.1", s.RecentBlocks.Single().Client);
                    // The triplet is stored as one greylist entry, and none has passed yet.
                    Assert.Equal(1, st.GreylistEntries);
                    Assert.Equal(0, st.GreylistPassed);
                    // Server "2" has no protection stats, so its Servers list is empty.
                    Assert.Empty(Stats("2").Servers);
                });
            }
        }
    }
}
