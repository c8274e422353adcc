/*
 * Drives the SMTP session of a running TestRelay through the Smtp client and asserts the exact
 * reply codes. The tests cover the command order of HELO, MAIL, RCPT and DATA, and the EHLO
 * extension list as the settings change it. They also cover size and count limits, relay
 * permission by client address, DATA and BDAT content checks, release of held mail by ETRN, and
 * refused connections. Each test builds and disposes its own relay. Tracked and DropText poll
 * because the tracking log and drop files are written after the reply; SmtpTlsAuthTests reuses
 * them together with Unlisted.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    public class SmtpSessionTests
    {
        internal static readonly IPAddress Unlisted = IPAddress.Parse("127.0.0.2");

        /// <summary>Waits until that many tracking lines contain the text (events are written just after the reply).</summary>
        internal static void Tracked(TestRelay relay, string text, int count = 1)
            => TestRelay.WaitFor(() => relay.TrackingText().Split('\n').Count(l => l.Contains(text)) == count, count + " x " + text);

        /// <summary>The drop file whose text contains the marker (*.eml: a file is written as .eml.tmp, then renamed).</summary>
        internal static string DropText(TestRelay relay, string marker)
        {
            string text = null;
            // Every poll re-reads each .eml file and keeps the first one containing the marker.
            // This finds the right message even when several are in the folder, and the null
            // result keeps WaitFor looping.
            TestRelay.WaitFor(() => (text = Directory.Exists(relay.Folder("drop")) ? Directory.GetFiles(relay.Folder("drop"), "*.eml")
                .Select(File.ReadAllText).FirstOrDefault(t => t.Contains(marker)) : null) != null, "drop file with " + marker);
            return text;
        }

        [Fact]
        public void CommandsAnswerInEveryState()
        {
            using (var relay = new TestRelay().Start())
            using (var s = relay.Connect())
            {
                Assert.StartsWith("220 relay.test ESMTP MailRelay ready at ", s.Greeting);
                Assert.StartsWith("503 5.5.2 Send hello first", s.Send("MAIL FROM:<a@example.org>"));
                Assert.StartsWith("501 5.5.4", s.Send("EHLO"));
                // HELO gets a single-line reply that names the client by address in brackets. Read
                // ends each reply line with \n only.
                Assert.Equal("250 relay.test Hello [127.0.0.1]\n", s.Send("HELO client.test"));
                Assert.StartsWith("503 5.5.2 Need mail command", s.Send("RCPT TO:<b@relay.test>"));
                // MAIL without the FROM: keyword is a syntax error (501), which is distinct from
                // the 503 replies for commands sent out of order.
                Assert.StartsWith("501 5.5.4", s.Send("MAIL <a@example.org>"));
                Assert.StartsWith("250 2.1.0", s.Send("MAIL FROM:<a@example.org>"));
                Assert.StartsWith("503 5.5.2 Sender already specified", s.Send("MAIL FROM:<a@example.org>"));
                // The null path <> is accepted nowhere as a recipient.
                Assert.StartsWith("501 5.1.3", s.Send("RCPT TO:<>"));
                Assert.StartsWith("503 5.5.2 Need rcpt command", s.Send("DATA"));
                // RSET drops the sender, so the next RCPT is out of order again.
                Assert.StartsWith("250 2.0.0 Resetting", s.Send("RSET"));
                Assert.StartsWith("503 5.5.2 Need mail command", s.Send("RCPT TO:<b@relay.test>"));
                Assert.StartsWith("250 2.0.0 OK", s.Send("NOOP"));
                Assert.StartsWith("252 2.1.5", s.Send("VRFY bob"));
                Assert.StartsWith("502 5.3.3", s.Send("EXPN list"));
                Assert.StartsWith("214 2.0.0 Commands: HELO EHLO", s.Send("HELP"));
                Assert.StartsWith("502 5.3.3", s.Send("TURN"));
                Assert.StartsWith("502 5.3.3", s.Send("ATRN"));
                Assert.StartsWith("500 5.3.3 Unrecognized command", s.Send("FOO bar"));
                // A control character inside the command word gives 501 rather than 500
                // Unrecognized.
                Assert.StartsWith("501 5.5.2", s.Send("NO\u0001OP"));
                // A 5000-character line gets 500, and the session still answers the next command,
                // here sent in lower case.
                Assert.StartsWith("500 5.5.2 Line too long", s.Send("NOOP " + new string('x', 5000)));
                Assert.StartsWith("250", s.Send("noop"));
                Assert.StartsWith("221 2.0.0 relay.test", s.Send("QUIT"));
                // After 221 the server closes the connection, so Read returns an empty string.
                Assert.Equal("", s.Read());
            }
        }

        [Fact]
        public void EhloListsTheExtensionsTheSettingsAllow()
        {
            // With default settings, SIZE gives the limit in bytes (2097152 = 2048 KB). AUTH,
            // STARTTLS, VRFY and EXPN are not listed.
            using (var relay = new TestRelay().Start())
            using (var s = relay.Connect())
                Assert.Equal("250-relay.test Hello [127.0.0.1]\n250-SIZE 2097152\n250-PIPELINING\n250-DSN\n250-ENHANCEDSTATUSCODES\n"
                    + "250-8BITMIME\n250-CHUNKING\n250-ETRN\n250 OK\n", s.Send("EHLO client.test"));
            using (var relay = new TestRelay((c, vs) =>
            {
                // A size limit of 0 makes SIZE appear without a number.
                vs.Messages.MaxMessageSizeKB = 0;
                vs.Access.AllowBasic = vs.Access.AllowIntegrated = vs.Access.EnableVrfy = vs.Access.EnableExpn = true;
                vs.Access.RequireTlsForBasic = vs.Access.AllowEtrn = false;
            }).Start())
            using (var s = relay.Connect())
            {
                string ehlo = s.Send("EHLO client.test");
                Assert.Contains("250-SIZE\n", ehlo);
                // With both auth kinds allowed and RequireTlsForBasic off, all four mechanisms are
                // offered without TLS.
                Assert.Contains("250-AUTH GSSAPI NTLM LOGIN PLAIN\n250-VRFY\n250-EXPN\n250 OK\n", ehlo);
                Assert.DoesNotContain("ETRN", ehlo);
                // With EnableExpn on, EXPN answers 252 instead of the 502 seen in
                // CommandsAnswerInEveryState.
                Assert.StartsWith("252 2.1.5", s.Send("EXPN list"));
                Assert.StartsWith("502 5.3.3", s.Send("ETRN relay.test"));
                // HELP lists VRFY and EXPN only when they are enabled.
                Assert.EndsWith(" VRFY EXPN\n", s.Send("HELP"));
            }
        }

        [Fact]
        public void MailAndRcptEnforceSizeBodyAndLimits()
        {
            using (var relay = new TestRelay((c, vs) =>
            {
                vs.Messages.MaxMessageSizeKB = 1;
                vs.Messages.MaxSessionSizeKB = 3;
                vs.Messages.MaxRecipientsPerMessage = 2;
                vs.Messages.MaxMessagesPerConnection = 1;
            }).Start())
            {
                using (var s = relay.Connect())
                {
                    s.Send("EHLO client.test");
                    // A declared 5000 bytes exceed the 1 KB limit, so the refusal comes at MAIL,
                    // before any data is sent.
                    Assert.StartsWith("552 5.3.4", s.Send("MAIL FROM:<a@example.org> SIZE=5000"));
                    // BINARYMIME is not among the EHLO extensions and is refused with 555.
                    Assert.StartsWith("555 5.5.4", s.Send("MAIL FROM:<a@example.org> BODY=BINARYMIME"));
                    Assert.StartsWith("250", s.Send("MAIL FROM:<a@example.org> SIZE=500 BODY=8BITMIME"));
                    Assert.StartsWith("250", s.Send("RCPT TO:<b@relay.test>"));
                    Assert.StartsWith("250", s.Send("RCPT TO:<c@relay.test>"));
                    // A third recipient exceeds MaxRecipientsPerMessage = 2. The reply 452 is
                    // temporary, and the two recipients already accepted remain.
                    Assert.StartsWith("452 4.5.3", s.Send("RCPT TO:<d@relay.test>"));
                    Assert.StartsWith("354", s.Send("DATA"));
                    // About 2 KB of body against the 1 KB limit; the refusal is the reply to the
                    // final dot.
                    Assert.StartsWith("552 5.3.4", s.Send("Subject: big\r\n\r\n" + new string('x', 2000) + "\r\n."));
                    s.Send("MAIL FROM:<a@example.org>");
                    s.Send("RCPT TO:<b@relay.test>");
                    // The 2000-byte BDAT chunk is sent in a single write and refused in the same
                    // way as the DATA above.
                    s.Raw("BDAT 2000 LAST\r\n" + new string('x', 2000));
                    Assert.StartsWith("552 5.3.4", s.Read());
                    // The refused 4 KB still count towards the session's 3 KB.
                    Assert.StartsWith("421 4.7.0 Session size limit exceeded", s.Send("MAIL FROM:<a@example.org>"));
                    // The 421 reply also ends the session.
                    Assert.Equal("", s.Read());
                }
                using (var s = relay.Connect())
                {
                    // A fresh connection: one message reaches MaxMessagesPerConnection = 1, so the
                    // next MAIL gets 421 and the connection closes.
                    Assert.StartsWith("250 2.6.0", s.SendMail("a@example.org", new[] { "b@relay.test" }, "small"));
                    Assert.StartsWith("421 4.7.0 Too many messages", s.Send("MAIL FROM:<a@example.org>"));
                    Assert.Equal("", s.Read());
                }
            }
        }

        [Theory]
        [InlineData(true, "530 5.7.0 Must issue a STARTTLS command first")]
        [InlineData(false, "530 5.7.1 Client was not authenticated")]
        public void MailRefusedWithoutTlsOrAuthenticationWhenRequired(bool requireTls, string reply)
        {
            // When requireTls is true, anonymous use is allowed, so the refusal comes from the
            // missing TLS. When it is false, anonymous use is off and the refusal names
            // authentication.
            using (var relay = new TestRelay((c, vs) => { vs.Access.RequireTls = requireTls; vs.Access.AllowAnonymous = requireTls; }).Start())
            using (var s = relay.Connect())
            {
                s.Send("EHLO client.test");
                Assert.StartsWith(reply, s.Send("MAIL FROM:<a@example.org>"));
            }
        }

        [Fact]
        public void RcptRelaysForRouterRelayListAndAllowRelayDomainsOnly()
        {
            // open.example is not a Local domain, but AllowRelay accepts mail for it from any
            // client.
            using (var relay = new TestRelay((c, vs) => vs.Domains.Add(new DomainConfig { Name = "open.example", AllowRelay = true })).Start())
            {
                // From Unlisted, the Local domain and the AllowRelay domain are accepted, and any
                // other domain is refused.
                using (var s = new Smtp(relay.Port, Unlisted))
                {
                    s.Send("EHLO client.test");
                    s.Send("MAIL FROM:<a@example.org>");
                    Assert.StartsWith("250 2.1.5", s.Send("RCPT TO:<b@relay.test>"));
                    Assert.StartsWith("250 2.1.5", s.Send("RCPT TO:<x@open.example>"));
                    Assert.StartsWith("550 5.7.1 Unable to relay for x@remote.example", s.Send("RCPT TO:<x@remote.example>"));
                }
                using (var s = relay.Connect())
                {
                    s.Send("EHLO client.test");
                    s.Send("MAIL FROM:<a@example.org>");
                    Assert.StartsWith("250 2.1.5", s.Send("RCPT TO:<x@remote.example>"));
                }
                // The refusal is written to the tracking log after the reply, so it is polled for.
                Tracked(relay, "\"Relay denied\"");
            }
        }

        [Fact]
        public void DataAndBdatCheckLineEndingsHopsAndChunks()
        {
            using (var relay = new TestRelay((c, vs) => vs.Delivery.MaxHopCount = 2).Start())
            using (var s = relay.Connect())
            {
                s.Send("EHLO client.test");
                // BDAT before MAIL gets 503, and its 4 announced bytes ("NOOP", with no CRLF) are
                // still consumed as chunk data. If they were not, they would run into the next
                // command, so the 250 reply to NOOP shows that the session stayed in step.
                s.Raw("BDAT 4\r\nNOOP");
                Assert.StartsWith("503 5.5.1", s.Read());
                Assert.StartsWith("250 2.0.0 OK", s.Send("NOOP"));
                s.Send("MAIL FROM:<a@example.org>");
                s.Send("RCPT TO:<b@relay.test>");
                s.Send("DATA");
                // A bare LF in the body is refused with 550 under the default BareLineFeeds
                // setting; the end of this test shows that Normalize accepts it.
                Assert.StartsWith("550 5.6.0", s.Send("Subject: x\r\n\r\nbare\nlf\r\n."));
                s.Send("MAIL FROM:<a@example.org>");
                s.Send("RCPT TO:<b@relay.test>");
                s.Send("DATA");
                // Two Received headers reach MaxHopCount = 2, so the message is refused as
                // looping.
                Assert.StartsWith("554 5.4.6", s.Send("Received: from a\r\nReceived: from b\r\nSubject: x\r\n\r\nloop\r\n."));
                s.Send("MAIL FROM:<a@example.org>");
                s.Send("RCPT TO:<b@relay.test>");
                string chunk = "Subject: chunked\r\n\r\n";
                s.Raw("BDAT " + chunk.Length + "\r\n" + chunk);
                // A chunk without LAST is answered with its byte count, and the transaction stays
                // open for more chunks.
                Assert.Equal("250 2.0.0 " + chunk.Length + " octets received\n", s.Read());
                Assert.StartsWith("503 5.5.1 DATA not allowed after BDAT", s.Send("DATA"));
                // 14 bytes are the 12 characters of "body in BDAT" plus CRLF. LAST ends the
                // message and it is queued.
                s.Raw("BDAT 14 LAST\r\nbody in BDAT\r\n");
                string done = s.Read();
                Assert.StartsWith("250 2.6.0 <", done);
                // The reply begins "250 2.6.0 <", which is 11 characters long, so the id runs from
                // index 11 up to the @.
                string id = done.Substring(11, done.IndexOf('@') - 11);
                string text = DropText(relay, "body in BDAT");
                // The same id appears in the Received header and in the tracking Receive event.
                Assert.Contains("with ESMTP id " + id + ";", text);
                Assert.Contains("Subject: chunked", text);
                Tracked(relay, "\"event\":\"Receive\",\"id\":\"" + id + "\"");
            }
            using (var relay = new TestRelay((c, vs) => vs.Access.BareLineFeeds = BareLineFeedHandling.Normalize).Start())
            using (var s = relay.Connect())
                Assert.StartsWith("250 2.6.0", s.SendMail("a@example.org", new[] { "b@relay.test" }, "bare\nlf"));
        }

        [Fact]
        public void EtrnReleasesMessagesHeldForTheDomain()
        {
            // etrn.test mail is held for ETRN and routed to a smart host on this relay's own port.
            using (var relay = new TestRelay((c, vs) => vs.Domains.Add(new DomainConfig
            {
                Name = "etrn.test", QueueForEtrn = true, Route = RouteType.SmartHost, SmartHost = "127.0.0.1:" + vs.Bindings[0].Port
            })).Start())
            using (var s = relay.Connect())
            {
                // ETRN before any hello is out of order.
                Assert.StartsWith("503 5.5.2", s.Send("ETRN etrn.test"));
                Assert.StartsWith("250 2.6.0", s.SendMail("a@example.org", new[] { "u@etrn.test" }, "held"));
                Tracked(relay, "Held for remote triggered delivery");
                // "#queue" is refused with 458 4.5.4, and a domain without held mail gets 459.
                Assert.StartsWith("458 4.5.4", s.Send("ETRN #queue"));
                Assert.StartsWith("459 4.7.1", s.Send("ETRN other.test"));
                Assert.StartsWith("253 2.0.0 OK, 1 pending messages for node etrn.test started", s.Send("ETRN etrn.test"));
                // Released, the message goes to the smart host - this relay - and is received a second time.
                Tracked(relay, "\"Receive\"", 2);
                // Eight more ETRN commands exceed a per-session limit, after which ETRN is refused
                // with 458 4.7.0 even for etrn.test.
                for (int i = 3; i <= 10; i++) s.Send("ETRN other.test");
                Assert.StartsWith("458 4.7.0", s.Send("ETRN etrn.test"));
            }
        }

        [Fact]
        public void ConnectionLimitAndPausedServerRefuseNewConnections()
        {
            using (var relay = new TestRelay((c, vs) => vs.ConnectionLimit = 1).Start())
            {
                using (var first = relay.Connect())
                using (var second = relay.Connect())
                {
                    Assert.StartsWith("220", first.Greeting);
                    // The second connection is over ConnectionLimit = 1 and gets 421 in place of
                    // the greeting.
                    Assert.StartsWith("421 4.3.2 Too many connections", second.Greeting);
                }
                // Waits until the disposed sessions have ended, so that they no longer count
                // against the limit.
                TestRelay.WaitFor(() => !relay.Engine.Servers[0].Sessions.Any(), "session end");
                // server.pause through the admin interface makes new connections get 421 Service
                // not available. After server.resume, and once that refused session is gone, a new
                // connection gets 220 again.
                Assert.True(relay.Engine.Execute(new AdminRequest("server.pause", "server", "1")).Ok);
                using (var s = relay.Connect())
                    Assert.StartsWith("421 4.3.2 relay.test Service not available", s.Greeting);
                relay.Engine.Execute(new AdminRequest("server.resume", "server", "1"));
                TestRelay.WaitFor(() => !relay.Engine.Servers[0].Sessions.Any(), "session end");
                using (var s = relay.Connect())
                    Assert.StartsWith("220", s.Greeting);
            }
        }
    }
}
