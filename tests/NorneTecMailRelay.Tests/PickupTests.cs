/*
 * Tests the path from the pickup folder into the queue. A file dropped in the folder becomes a
 * queued message, a file with no recipients goes to badmail, and work files left by an interrupted
 * run are recovered. Recipients come from x-sender/x-receiver envelope lines at the top of the
 * file or, when those are absent, from the To, Cc and Bcc headers. Delivered text is read back
 * from the drop folder.
 */
using System.IO;
using System.Linq;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Queue;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    public class PickupTests
    {
        [Fact]
        public void PickupFilesAreQueuedWithEnvelopeLinesOrHeaderRecipients()
        {
            using (var relay = new TestRelay().Start())
            {
                relay.Pickup("m1.eml", "x-sender: a@example.org\r\nx-receiver: <b@relay.test>\r\nSubject: p1\r\n\r\nfirst\r\n");
                relay.Pickup("m2.eml", "From: a@example.org\r\nTo: c@relay.test\r\nCc: \"D, x\" <d@relay.test>\r\nBcc: e@relay.test\r\nSubject: p2\r\n\r\nsecond\r\n");
                string first = SmtpSessionTests.DropText(relay, "first");
                // The queued copy writes the x-receiver address without angle brackets, and the
                // Received header comes right after the envelope lines.
                Assert.StartsWith("x-sender: a@example.org\r\nx-receiver: b@relay.test\r\nReceived: from mail pickup service by relay.test", first);
                string second = SmtpSessionTests.DropText(relay, "second");
                foreach (string r in new[] { "c", "d", "e" }) Assert.Contains("x-receiver: " + r + "@relay.test", second);
                // The Bcc recipient is still delivered (e appears as an x-receiver line), but the
                // Bcc header itself is removed from the message text.
                Assert.DoesNotContain("Bcc:", second);
                SmtpSessionTests.Tracked(relay, "\"Pickup\"", 2);
                Assert.Empty(Directory.GetFiles(relay.Folder("pickup")));
            }
        }

        [Fact]
        public void PickupFileWithoutRecipientGoesToBadmail()
        {
            using (var relay = new TestRelay().Start())
            {
                relay.Pickup("none.eml", "Subject: nobody\r\n\r\nlost\r\n");
                // Badmail is written as a pair with one base name: the .bdr file holds the reason
                // and the .bad file holds the message text.
                string bdr = relay.WaitForFile(relay.Folder("badmail"), "pickup-*-none.bdr");
                Assert.Contains("No recipients", File.ReadAllText(bdr));
                Assert.Contains("lost", File.ReadAllText(Path.ChangeExtension(bdr, ".bad")));
                SmtpSessionTests.Tracked(relay, "\"Badmail\"");
            }
        }

        [Fact]
        public void WorkFilesLeftByAnInterruptedRunAreRecoveredOnce()
        {
            using (var relay = new TestRelay((c, vs) => vs.Domains.Add(new DomainConfig
            {
                Name = "far.test", Route = RouteType.SmartHost, SmartHost = "127.0.0.1:" + TestRelay.FreePort()
            })).Start())
            {
                // A message that stays queued (its smart host is down) stands for one committed before the stop.
                string reply;
                using (var s = relay.Connect()) reply = s.SendMail("a@example.org", new[] { "u@far.test" }, "queued");
                // Cuts the queued message id out of the reply, from index 11 up to the first '@'.
                // That id is reused below to name a work file for a message that is already
                // committed.
                string committed = reply.Substring(11, reply.IndexOf('@') - 11);
                relay.Engine.Stop();
                string pickup = relay.Folder("pickup");
                // Of the two leftover work files, one carries the id of the message already in the
                // queue and the other a new id from QueuedMessage.NewId().
                File.WriteAllText(Path.Combine(pickup, "a.eml." + committed + ".mrwork"), "x-receiver: b@relay.test\r\nSubject: s\r\n\r\nalready queued\r\n");
                File.WriteAllText(Path.Combine(pickup, "b.eml." + QueuedMessage.NewId() + ".mrwork"), "x-receiver: b@relay.test\r\nSubject: s\r\n\r\nnot queued\r\n");
                relay.Start();
                SmtpSessionTests.DropText(relay, "not queued");
                SmtpSessionTests.Tracked(relay, "\"Pickup\"");
                Assert.Empty(Directory.GetFiles(pickup));
                // No drop file contains "already queued", so the work file whose id was already
                // committed was not delivered a second time.
                Assert.DoesNotContain(Directory.GetFiles(relay.Folder("drop"), "*.eml"), f => File.ReadAllText(f).Contains("already queued"));
            }
        }
    }
}
