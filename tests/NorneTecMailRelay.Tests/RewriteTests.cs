/*
 * Checks the rewrite settings end to end through a TestRelay. Each test sets
 * VirtualServerConfig.Rewrite in the TestRelay constructor callback and sends one message, either
 * over SMTP or through the pickup folder. It then reads the resulting drop file, the tracking log
 * and the service log. Rules and redirect mode run inside TestRelay.Pro, which sets the
 * Professional licence override and clears it again afterwards. The last test runs without the
 * override and shows that redirect settings are then ignored, with a warning in the service log.
 */
using System;
using NorneTec.MailRelay.Configuration;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    /// <summary>Header and envelope rules and redirect (test) mode, for SMTP and the pickup folder.</summary>
    public class RewriteTests
    {
        /// <summary>
        /// The asserts below show how the filter behaves. An empty filter applies the rule to every
        /// sender, while "other.org" keeps X-Other from a sender at example.org and "example.org"
        /// lets the copy@ recipient rule apply.
        /// </summary>
        private static RewriteRule Rule(RewriteTarget target, RewriteAction action, string header, string match, string value, string filter = "")
            => new RewriteRule { Target = target, Action = action, Header = header, Match = match, Value = value, SenderFilter = filter };


        [Fact]
        public void SmtpMessageIsRewrittenByHeaderAndEnvelopeRules()
        {
            TestRelay.Pro(() =>
            {
                using (var relay = new TestRelay((c, vs) => vs.Rewrite.Rules.AddRange(new[]
                {
                    Rule(RewriteTarget.Header, RewriteAction.Set, "X-Test", "", "1"),
                    Rule(RewriteTarget.Header, RewriteAction.Add, "X-Added", "", "yes"),
                    Rule(RewriteTarget.Header, RewriteAction.Replace, "Subject", "^Hello", "Bye"),
                    Rule(RewriteTarget.Header, RewriteAction.Remove, "X-Secret", "", ""),
                    Rule(RewriteTarget.Header, RewriteAction.Set, "X-Other", "", "1", "other.org"),
                    Rule(RewriteTarget.EnvelopeSender, RewriteAction.Replace, "", @"@example\.org$", "@relay.test"),
                    Rule(RewriteTarget.EnvelopeRecipient, RewriteAction.Add, "", "", "copy@relay.test", "example.org"),
                })).Start())
                using (var smtp = relay.Connect())
                {
                    // The subject argument carries an extra "X-Secret: s" line after its CRLF,
                    // which puts a second header into the message for the Remove rule to strip.
                    Assert.StartsWith("250 2.6.0", smtp.SendMail("alice@example.org", new[] { "bob@relay.test" }, "body", "Hello there\r\nX-Secret: s"));
                    string text = relay.DropText();
                    Assert.Contains("x-sender: alice@relay.test\r\n", text);
                    // The added recipient comes directly after the original one, so the Add rule
                    // appends rather than inserts.
                    Assert.Contains("x-receiver: bob@relay.test\r\nx-receiver: copy@relay.test\r\n", text);
                    Assert.Contains("X-Test: 1\r\n", text);
                    Assert.Contains("X-Added: yes\r\n", text);
                    Assert.Contains("Subject: Bye there\r\n", text);
                    Assert.DoesNotContain("X-Secret", text);
                    Assert.DoesNotContain("X-Other", text);
                    // The service log lists each applied rule in rule order; the X-Other rule has
                    // no entry because its filter did not match the sender.
                    Assert.Contains("header X-Test set; header X-Added added; header Subject replaced; header X-Secret removed (1); "
                        + "envelope sender alice@example.org -> alice@relay.test; recipient added: copy@relay.test", relay.ServiceLogText());
                }
            });
        }

        [Fact]
        public void PickupMessageIsRedirectedExceptForListedDomainsAndTheirSubdomains()
        {
            TestRelay.Pro(() =>
            {
                using (var relay = new TestRelay((c, vs) =>
                {
                    vs.Rewrite.RedirectEnabled = true;
                    vs.Rewrite.RedirectTo = "test@relay.test";
                    vs.Rewrite.RedirectExceptions.Add("relay.test");
                }).Start())
                {
                    // A pickup file carries its envelope as leading x-sender and x-receiver lines.
                    // The three recipients are an excepted domain, a subdomain of it, and an
                    // outside domain.
                    relay.Pickup("m.eml", "x-sender: a@example.org\r\nx-receiver: a@relay.test\r\n"
                        + "x-receiver: keep@sub.relay.test\r\nx-receiver: x@example.com\r\nFrom: a@example.org\r\nSubject: Report\r\n\r\nbody\r\n");
                    string text = relay.DropText();
                    Assert.Contains("x-receiver: a@relay.test\r\nx-receiver: test@relay.test\r\n", text);
                    // The replaced recipient is kept in an X-Original-To header.
                    Assert.Contains("X-Original-To: x@example.com\r\n", text);
                    // The subject of a redirected message is given a [TEST] prefix.
                    Assert.Contains("Subject: [TEST] Report\r\n", text);
                    // The subdomain recipient counts as excepted, so the tracking log shows it
                    // unchanged, while the outside address does not appear there at all.
                    Assert.Contains("keep@sub.relay.test", relay.TrackingText());
                    Assert.DoesNotContain("x@example.com", relay.TrackingText());
                }
            });
        }

        [Fact]
        public void WithoutLicenceRedirectIsIgnoredWithAWarning()
        {
            using (var relay = new TestRelay((c, vs) =>
            {
                vs.Rewrite.RedirectEnabled = true;
                vs.Rewrite.RedirectTo = "test@relay.test";
            }).Start())
            using (var smtp = relay.Connect())
            {
                Assert.StartsWith("250 2.6.0", smtp.SendMail("alice@example.org", new[] { "bob@relay.test" }, "body"));
                string text = relay.DropText();
                // The receiver line is followed directly by Received:, so no redirect recipient
                // was added and the message went through unchanged.
                Assert.Contains("x-receiver: bob@relay.test\r\nReceived:", text);
                Assert.DoesNotContain("X-Original-To", text);
                Assert.Contains("redirect (test) mode is configured but needs a Professional license", relay.ServiceLogText());
            }
        }
    }
}
