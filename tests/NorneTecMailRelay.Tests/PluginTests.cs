/*
 * Tests the message plugin host with plugin classes defined in this file. Their verdicts at
 * connect, MAIL FROM and RCPT TO become SMTP replies, their header edits reach delivered mail, a
 * slow OnMessage is cut off, and plugins that fail to load leave mail flowing. Plugins are
 * configured by assembly-qualified type name and an optional Servers list. PluginHost.Current
 * shows how many plugins loaded. The tests run inside TestRelay.Pro, and the last one also shows
 * that outside it no plugin is loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Plugins;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    /// <summary>Refuses 127.0.0.2, defers sender later@..., rejects blocked@relay.test, stamps its "tag" setting on messages.</summary>
    public sealed class SamplePlugin : MessagePluginBase
    {
        public override PluginResult OnConnect(PluginSession session) =>
            session.RemoteAddress.Equals(IPAddress.Parse("127.0.0.2")) ? PluginResult.Reject("No entry") : PluginResult.Continue;
        public override PluginResult OnMailFrom(PluginSession session, string sender) =>
            sender.StartsWith("later@") ? PluginResult.Defer("Come back later") : PluginResult.Continue;
        public override PluginResult OnRcptTo(PluginSession session, string sender, string recipient) =>
            recipient == "blocked@relay.test" ? PluginResult.Reject("Blocked here") : PluginResult.Continue;
        public override PluginResult OnMessage(PluginMessage message)
        {
            // The test stores "tag" protected and expects the header to carry the plain value, so
            // Context.Settings gives plugins the unprotected setting.
            message.Headers.Set("X-Plugin", Context.Settings["tag"]);
            // Drops a header that the client sent, to show that a plugin can remove headers as
            // well as set them.
            message.Headers.Remove("X-Drop");
            return PluginResult.Continue;
        }
    }

    public sealed class ClosedPlugin : MessagePluginBase
    {
        public override PluginResult OnConnect(PluginSession session) => PluginResult.Reject("Closed");
    }

    public sealed class SlowPlugin : MessagePluginBase
    {
        public override PluginResult OnMessage(PluginMessage message)
        {
            // Sleeps far past the host's 10-second OnMessage limit, so the header added after the
            // sleep must not reach the delivered message.
            Thread.Sleep(30000);
            message.Headers.Add("X-Slow", "1");
            return PluginResult.Continue;
        }
    }

    public class PluginTests
    {
        /// <summary>Plugins from the test assembly (already loaded, so nothing is read from the plugins folder).</summary>
        private static TestRelay Relay(bool allowUnsigned, params PluginConfig[] plugins) => new TestRelay((c, vs) =>
        {
            c.Global.Plugins.Directory = Path.Combine(c.Global.DataDirectory, "..", "plugins");
            c.Global.Plugins.AllowUnsigned = allowUnsigned;
            c.Global.Plugins.Items.AddRange(plugins);
        }).Start();

        /// <summary>
        /// Builds a type string of the form "Namespace.Class, AssemblyName" that names this test
        /// assembly. Servers lists the servers the plugin acts on and is empty by default.
        /// </summary>
        private static PluginConfig Plugin(string type, string servers = "") =>
            new PluginConfig { Type = type + ", NorneTec.MailRelay.Tests", Servers = servers };


        [Fact]
        public void ManagedPluginVerdictsAndHeaderChangesApplyOnItsServers()
        {
            TestRelay.Pro(() =>
            {
                // SamplePlugin is bound to server "1" and ClosedPlugin to server "2". The
                // connections below get SamplePlugin's verdicts and are never refused with
                // "Closed", so only the server-1 plugin acts on them.
                PluginConfig sample = Plugin("NorneTec.MailRelay.Tests.SamplePlugin", "1");
                sample.Settings.Add(new NameValue { Name = "tag", Value = ConfigStore.ProtectSecret("secret-1"), Protected = true });
                using (var relay = Relay(true, sample, Plugin("NorneTec.MailRelay.Tests.ClosedPlugin", "2")))
                {
                    // Both plugins count as loaded, even though only one of them acts on the
                    // server in use.
                    Assert.Equal(2, PluginHost.Current.Count);
                    using (var refused = relay.Connect("127.0.0.2"))
                        Assert.StartsWith("554 5.7.1 No entry", refused.Greeting);
                    using (var smtp = relay.Connect())
                    {
                        smtp.Send("EHLO client.test");
                        // A Defer verdict becomes a 451 4.7.1 temporary reply and keeps the
                        // session open, so the next MAIL FROM succeeds.
                        Assert.StartsWith("451 4.7.1 Come back later", smtp.Send("MAIL FROM:<later@example.org>"));
                        Assert.StartsWith("250", smtp.Send("MAIL FROM:<a@example.org>"));
                        Assert.StartsWith("550 5.7.1 Blocked here", smtp.Send("RCPT TO:<blocked@relay.test>"));
                        // RSET clears the envelope that still holds the rejected recipient, before
                        // SendMail starts a new transaction.
                        smtp.Send("RSET");
                        Assert.StartsWith("250 2.6.0", smtp.SendMail("a@example.org", new[] { "b@relay.test" }, "body", "Hi\r\nX-Drop: 1"));
                    }
                    string text = relay.DropText();
                    Assert.Contains("X-Plugin: secret-1\r\n", text);
                    Assert.DoesNotContain("X-Drop", text);
                }
            });
        }

        [Fact]
        public void SlowPluginIsBypassedAfterTenSecondsAndItsChangesDropped()
        {
            TestRelay.Pro(() =>
            {
                using (var relay = Relay(true, Plugin("NorneTec.MailRelay.Tests.SlowPlugin")))
                using (var smtp = relay.Connect())
                {
                    var sw = Stopwatch.StartNew();
                    Assert.StartsWith("250 2.6.0", smtp.SendMail("a@example.org", new[] { "b@relay.test" }, "body"));
                    // The lower bound, just under 10 s, shows the relay waited out the timeout.
                    // The upper bound, well under the 30 s sleep, shows it did not wait for the
                    // plugin to finish.
                    Assert.InRange(sw.ElapsedMilliseconds, 9500, 25000);
                    Assert.DoesNotContain("X-Slow", relay.DropText());
                    Assert.Contains("OnMessage timed out after 10 s", relay.ServiceLogText());
                }
            });
        }

        [Fact]
        public void UnsignedUnlicensedAndScriptPluginsLeaveMailFlowing()
        {
            TestRelay.Pro(() =>
            {
                // Authenticode needs Windows: without AllowUnsigned the plugin is not loaded. A script plugin
                // loads, but Windows PowerShell is missing, so the message is accepted unchanged.
                using (var relay = new TestRelay((c, vs) =>
                {
                    string dir = Path.Combine(c.Global.DataDirectory, "..", "plugins");
                    Directory.CreateDirectory(dir);
                    // The script outputs a reject action as JSON, so if it ever ran the message
                    // would be refused; a 250 below shows it did not run.
                    File.WriteAllText(Path.Combine(dir, "filter.ps1"), "'{\"action\":\"reject\"}'");
                    c.Global.Plugins.Directory = dir;
                    c.Global.Plugins.Items.Add(Plugin("NorneTec.MailRelay.Tests.SamplePlugin"));
                    c.Global.Plugins.Items.Add(new PluginConfig { Type = "script:filter.ps1" });
                }).Start())
                using (var smtp = relay.Connect())
                {
                    // The single loaded plugin is the script plugin. SamplePlugin fails the
                    // signature check because AllowUnsigned is left unset here.
                    Assert.Equal(1, PluginHost.Current.Count);
                    Assert.Contains("not loaded: Unable to load shared library 'wintrust.dll'", relay.ServiceLogText());
                    Assert.StartsWith("250 2.6.0", smtp.SendMail("a@example.org", new[] { "blocked@relay.test" }, "body"));
                    Assert.Contains("Plugin script:filter.ps1: script failed", relay.ServiceLogText());
                }
            });
            // Outside TestRelay.Pro the same configuration loads nothing: PluginHost.Current is
            // null, the log names the missing license, and the blocked recipient is accepted.
            using (var relay = Relay(true, Plugin("NorneTec.MailRelay.Tests.SamplePlugin")))
            using (var smtp = relay.Connect())
            {
                Assert.Null(PluginHost.Current);
                Assert.Contains("Plugins are configured but need a Professional license; they are not loaded.", relay.ServiceLogText());
                Assert.StartsWith("250 2.6.0", smtp.SendMail("a@example.org", new[] { "blocked@relay.test" }, "body"));
            }
        }
    }
}
