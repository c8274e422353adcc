/*
 * Sends one message over SMTP to the Local domain, then checks that an .eml file in the drop
 * folder holds the envelope lines and the body, and that the tracking log records a Receive event.
 */
using System.IO;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    public class StartTests
    {
        [Fact]
        public void MessageToLocalDomainLandsInDropFolderWithEnvelopeLines()
        {
            using (var relay = new TestRelay().Start())
            using (var smtp = relay.Connect())
            {
                Assert.StartsWith("220", smtp.Greeting);
                Assert.StartsWith("250 2.6.0", smtp.SendMail("alice@example.org", new[] { "bob@relay.test" }, "Hello"));
                // The drop file appears after the reply, so the folder is polled.
                string file = relay.WaitForFile(relay.Folder("drop"), "*.eml");
                string text = File.ReadAllText(file);
                Assert.Contains("x-sender: alice@example.org", text);
                Assert.Contains("x-receiver: bob@relay.test", text);
                Assert.Contains("Hello", text);
                // The Receive event is written after the reply, so it may come a moment later.
                TestRelay.WaitFor(() => relay.TrackingText().Contains("\"Receive\""));
            }
        }
    }
}
