/*
 * Checks the relay's access lists over real SMTP sessions. Each case sets one entry and mode,
 * connects from a chosen loopback source address, and reads the RCPT reply or the greeting to see
 * whether access was granted. Name entries depend on the static resolver overrides in
 * ClientNameResolver. Those overrides are process-wide, so every case clears them in its finally
 * block.
 */
using System.Net;
using System.Threading.Tasks;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Smtp;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    public class AccessListTests
    {
        private static readonly IPAddress Named = IPAddress.Parse("127.0.0.3");

        /// <summary>Entries as IP range, address and mask, host name or domain. Host names come from the verified reverse
        /// lookup: 127.0.0.3 is client.test.</summary>
        [Theory]
        [InlineData(AccessListMode.OnlyListed, "127.0.0.0/30", "127.0.0.9", false)]
        [InlineData(AccessListMode.OnlyListed, "127.0.0.0 255.255.255.252", "127.0.0.2", true)]
        [InlineData(AccessListMode.OnlyListed, "client.test", "127.0.0.3", true)]
        [InlineData(AccessListMode.OnlyListed, "test", "127.0.0.3", true)]
        [InlineData(AccessListMode.AllExceptListed, "client.test", "127.0.0.3", false)]
        [InlineData(AccessListMode.AllExceptListed, "127.0.0.0/30", "127.0.0.9", true)]
        public void RelayListGrantsPerEntryAndMode(AccessListMode mode, string entry, string client, bool granted)
        {
            // Reverse lookup answers "client.test" for Named and null for every other address.
            // Name and domain entries can therefore match only 127.0.0.3.
            ClientNameResolver.ReverseOverride = ip => Task.FromResult(ip.Equals(Named) ? "client.test" : null);
            // Every name resolves forward to Named, which confirms the reverse result for
            // 127.0.0.3.
            ClientNameResolver.ForwardOverride = name => Task.FromResult(new[] { Named });
            try
            {
                var relay = new TestRelay((c, vs) => { vs.Access.Relay.Entries[0] = entry; vs.Access.Relay.Mode = mode; });
                using (relay.Start())
                using (var s = new Smtp(relay.Port, IPAddress.Parse(client)))
                {
                    s.Send("EHLO client.test");
                    s.Send("MAIL FROM:<a@example.org>");
                    // The recipient is in a remote domain, so the reply reflects the relay
                    // decision: 250 2.1.5 when granted, 550 5.7.1 when refused.
                    Assert.StartsWith(granted ? "250 2.1.5" : "550 5.7.1", s.Send("RCPT TO:<x@remote.example>"));
                }
            }
            finally
            {
                // Without this reset, later tests would keep the fake lookups.
                ClientNameResolver.ReverseOverride = null;
                ClientNameResolver.ForwardOverride = null;
            }
        }

        [Fact]
        public void ConnectionControlRefusesBeforeTheGreeting()
        {
            using (var relay = new TestRelay((c, vs) => vs.Access.ConnectionControl.Entries.Add("127.0.0.1")).Start())
            {
                using (var s = relay.Connect())
                    Assert.Equal("554 5.7.1 Access denied\n", s.Greeting);
                // A source address that is not on the connection control list is greeted normally.
                using (var s = new Smtp(relay.Port, SmtpSessionTests.Unlisted))
                    Assert.StartsWith("220", s.Greeting);
                // The refusal must also appear in the tracking log.
                SmtpSessionTests.Tracked(relay, "Connection refused by connection control");
            }
        }
    }
}
