/*
 * Drives the relay's admin command layer in process through RelayEngine.Execute. Each AdminRequest
 * carries the command name and alternating argument names and values. The tests cover status,
 * queue handling, sessions, config reload, pause and resume, test mail, unknown commands and the
 * licence commands, plus AdminWire framing on its own. A module initializer sets the entry
 * assembly before any test runs. Delivery, pickup and config reloads happen on background threads,
 * so tests poll with TestRelay.WaitFor rather than checking right away.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Server;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    public class AdminTests
    {
        /// <summary>The service's licence client manages the licence only in the service process: the tests run as it.</summary>
        [ModuleInitializer]
        internal static void RunAsService() => Assembly.SetEntryAssembly(typeof(RelayEngine).Assembly);

        /// <summary>
        /// Arguments pair up in order, for example "id", first.Id, "ndr", "true".
        /// </summary>
        internal static AdminResponse Run(TestRelay relay, string command, params string[] args)
            => relay.Engine.Execute(new AdminRequest(command, args));

        [Fact]
        public void StatusListsServerListenersAndPickupFolder()
        {
            using (var relay = new TestRelay().Start())
            {
                AdminResponse r = Run(relay, "status");
                Assert.True(r.Ok);
                ServerStatusInfo s = Assert.Single(r.Status.Servers);
                Assert.Equal(ServerState.Running, s.State);
                Assert.Contains("127.0.0.1:" + relay.Port + " - listening", s.Listeners.First());
                Assert.Contains(s.Listeners, l => l.StartsWith("Pickup folder "));
                Assert.Null(r.Status.ConfigError);
            }
        }

        [Fact]
        public void QueueListGetRetryAndDeleteWithAndWithoutNdr()
        {
            // Nothing listens on this free port, so smart-host delivery fails and both messages
            // stay queued in Retry.
            int dead = TestRelay.FreePort();
            using (var relay = new TestRelay((c, vs) => vs.Domains.Add(new DomainConfig
            {
                Name = "remote.test", Route = RouteType.SmartHost, SmartHost = "127.0.0.1:" + dead
            })).Start())
            {
                using (var smtp = relay.Connect())
                {
                    smtp.SendMail("a@relay.test", new[] { "x@remote.test" }, "one", "First");
                    smtp.SendMail("a@relay.test", new[] { "y@remote.test" }, "two", "Second");
                }
                List<QueueItemInfo> queue = null;
                // The lambda also captures the list, so queue holds the last result that satisfied
                // the wait.
                TestRelay.WaitFor(() => (queue = Run(relay, "queue.list").Queue).Count == 2 && queue.All(q => q.State == QueueItemState.Retry));
                QueueItemInfo first = queue.Single(q => q.Subject == "First"), second = queue.Single(q => q.Subject == "Second");
                Assert.Equal("x@remote.test", first.Recipients);
                // Filtering by server "2" returns no messages, since both belong to server 1.
                Assert.Empty(Run(relay, "queue.list", "server", "2").Queue);

                AdminResponse get = Run(relay, "queue.get", "id", first.Id);
                Assert.Contains("Subject: First", get.Detail.Headers);
                Assert.Equal("x@remote.test", get.Detail.Recipients.Single().Address);
                // An unknown id produces an error reply, not an exception.
                Assert.Equal("Message not found (already delivered?).", Run(relay, "queue.get", "id", "nosuch").Error);

                Assert.Equal("The message is retried now.", Run(relay, "queue.retry", "id", first.Id).Message);
                // The forced retry is the second attempt. It fails again on the closed port, so
                // the message returns to Retry with Attempts 2. The is-var pattern lets both
                // checks use one Detail.Info.
                TestRelay.WaitFor(() => Run(relay, "queue.get", "id", first.Id).Detail.Info is var i && i.Attempts == 2 && i.State == QueueItemState.Retry);

                Assert.Equal("Message deleted.", Run(relay, "queue.delete", "id", first.Id, "ndr", "false").Message);
                Assert.Equal("Message deleted.", Run(relay, "queue.delete", "id", second.Id, "ndr", "true").Message);
                // Deleting the same id a second time fails.
                Assert.False(Run(relay, "queue.delete", "id", first.Id).Ok);
                // Only the second deletion sends a non-delivery report, to the local sender.
                string ndr = File.ReadAllText(relay.WaitForFile(relay.Folder("drop"), "*.eml"));
                // The report names the deleted recipient and the administrator as the reason.
                Assert.Contains("y@remote.test", ndr);
                Assert.Contains("Deleted by the administrator", ndr);
                TestRelay.WaitFor(() => Run(relay, "queue.list").Queue.Count == 0);
                // Exactly one drop file remains after the queue empties, so the ndr=false deletion
                // sent nothing.
                Assert.Single(Directory.GetFiles(relay.Folder("drop"), "*.eml"));
            }
        }

        [Fact]
        public void SessionsListsAConnectionAndSessionKillClosesIt()
        {
            using (var relay = new TestRelay().Start())
            using (var smtp = relay.Connect())
            {
                // EHLO gives the session a HeloName for the sessions listing.
                smtp.Send("EHLO client.test");
                SessionInfo s = Assert.Single(Run(relay, "sessions").Sessions);
                Assert.StartsWith("127.0.0.1:", s.Remote);
                Assert.Equal("client.test", s.HeloName);
                Assert.Equal("Session disconnected.", Run(relay, "session.kill", "id", s.Id).Message);
                // After the kill, the next read brings no 250 reply on the closed connection.
                Assert.DoesNotContain("250", smtp.Read());
                TestRelay.WaitFor(() => Run(relay, "sessions").Sessions.Count == 0);
                // A killed session drops out of the list, so killing it again reports not found.
                Assert.Equal("Session not found.", Run(relay, "session.kill", "id", s.Id).Error);
            }
        }

        [Fact]
        public void BrokenConfigKeepsRunningConfigurationAndTheWatcherReloadsAFixedFile()
        {
            using (var relay = new TestRelay().Start())
            {
                // Truncated XML makes the file invalid.
                File.WriteAllText(relay.ConfigPath, "<RelayConfig><Global>");
                AdminResponse r = Run(relay, "config.reload");
                Assert.False(r.Ok);
                Assert.StartsWith("The configuration file is invalid: ", r.Error);
                Assert.EndsWith("The previous configuration stays active.", r.Error);
                ServiceStatusInfo st = Run(relay, "status").Status;
                // The same error text appears in ConfigError and Warnings. The server keeps
                // running on the old configuration and still greets new clients.
                Assert.Equal(r.Error, st.ConfigError);
                Assert.Contains(r.Error, st.Warnings);
                Assert.Equal(ServerState.Running, st.Servers.Single().State);
                using (var smtp = relay.Connect()) Assert.StartsWith("220", smtp.Greeting);

                // Saving a valid file is enough: the file watcher reloads it without any admin
                // command, which the wait on the engine's server name shows.
                relay.Server.Name = "Renamed";
                ConfigStore.Save(relay.Config, relay.ConfigPath);
                TestRelay.WaitFor(() => relay.Engine.Config.VirtualServers[0].Name == "Renamed");
                st = Run(relay, "status").Status;
                Assert.Null(st.ConfigError);
                Assert.Equal("Renamed", st.Servers.Single().Name);
                // Once the file is valid, an explicit reload also succeeds.
                Assert.Equal("Configuration reloaded.", Run(relay, "config.reload").Message);
            }
        }

        [Fact]
        public void PauseRefusesConnectionsAndHoldsPickupUntilResume()
        {
            using (var relay = new TestRelay().Start())
            {
                // Virtual servers are addressed by id; "1" is the only one.
                Assert.True(Run(relay, "server.pause", "server", "1").Ok);
                Assert.Equal(ServerState.Paused, Run(relay, "status").Status.Servers[0].State);
                // A paused server answers new connections with 421 instead of 220.
                using (var smtp = relay.Connect()) Assert.StartsWith("421", smtp.Greeting);
                string file = Path.Combine(relay.Folder("pickup"), "m.eml");
                // Pickup files start with x-sender and x-receiver envelope lines before the
                // message.
                File.WriteAllText(file, "x-sender: a@example.org\r\nx-receiver: b@relay.test\r\nSubject: p\r\n\r\nbody\r\n");
                // The file still exists after the wait, which shows pickup is held while paused.
                Thread.Sleep(1500);
                Assert.True(File.Exists(file));

                Assert.Equal("Virtual server resumed.", Run(relay, "server.resume", "server", "1").Message);
                // After resume the pickup file is processed into the drop folder and removed.
                relay.WaitForFile(relay.Folder("drop"), "*.eml");
                Assert.False(File.Exists(file));
                using (var smtp = relay.Connect()) Assert.StartsWith("220", smtp.Greeting);
                // An unknown server id is refused with an error.
                Assert.Equal("Virtual server not found or not running.", Run(relay, "server.pause", "server", "7").Error);
            }
        }

        [Fact]
        public void TestmailIsQueuedTrackedAndDelivered()
        {
            using (var relay = new TestRelay().Start())
            {
                // The test message goes through server 1's queue like any other message and lands
                // in the drop folder.
                AdminResponse r = Run(relay, "testmail", "server", "1", "from", "a@example.org", "to", "b@relay.test");
                Assert.StartsWith("Test message queued (id ", r.Message);
                string text = File.ReadAllText(relay.WaitForFile(relay.Folder("drop"), "*.eml"));
                Assert.Contains("Subject: MailRelay test message", text);
                // The tracking log labels it as a Manager test message.
                Assert.Contains("Manager test message", relay.TrackingText());
                // "a" is not a valid address, so nothing is queued.
                Assert.Equal("Enter valid sender and recipient addresses.", Run(relay, "testmail", "from", "a", "to", "b@relay.test").Error);
            }
        }

        [Fact]
        public void UnknownCommandIsAnsweredAsSuch()
        {
            using (var relay = new TestRelay().Start())
                Assert.Equal("Unknown command: nosuch", Run(relay, "nosuch").Error);
        }

        [Fact]
        public void AdminWireRoundTripsRequestsAndResponsesAndRefusesBadLengths()
        {
            var ms = new MemoryStream();
            // Two frames go back to back into one stream. Reading them back in order shows each
            // frame carries its own length.
            AdminWire.Write(ms, new AdminRequest("queue.delete", "id", "Q1", "ndr", "true"));
            AdminWire.Write(ms, new AdminResponse
            {
                Ok = true, Message = "m",
                Status = new ServiceStatusInfo { Servers = { new ServerStatusInfo { Id = 1, State = ServerState.Paused } } },
                Queue = new List<QueueItemInfo> { new QueueItemInfo { Id = "Q1", State = QueueItemState.Retry, NextAttemptUtc = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc) } }
            });
            // Rewinds the stream so both frames are read from the start.
            ms.Position = 0;
            AdminRequest req = AdminWire.Read<AdminRequest>(ms);
            Assert.Equal("queue.delete", req.Command);
            Assert.Equal("true", req.Arg("ndr"));
            AdminResponse resp = AdminWire.Read<AdminResponse>(ms);
            Assert.Equal(ServerState.Paused, resp.Status.Servers[0].State);
            // Compared after ToUniversalTime because the round trip may not keep DateTimeKind.Utc.
            Assert.Equal(new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc), resp.Queue[0].NextAttemptUtc.Value.ToUniversalTime());
            Assert.Equal(QueueItemState.Retry, resp.Queue[0].State);

            // Length prefixes of 0, -1 and MaxLength+1 are refused before any body is read.
            // BitConverter writes the int as four bytes in machine order.
            foreach (int len in new[] { 0, -1, AdminWire.MaxLength + 1 })
                Assert.Throws<InvalidDataException>(() => AdminWire.ReadLength(new MemoryStream(BitConverter.GetBytes(len))));
            // Two bytes are too short for a length prefix.
            Assert.Throws<EndOfStreamException>(() => AdminWire.ReadLength(new MemoryStream(new byte[2])));
            // The prefix announces 10 bytes, but only one body byte follows.
            Assert.Throws<EndOfStreamException>(() => AdminWire.Read<AdminRequest>(new MemoryStream(new byte[] { 10, 0, 0, 0, (byte)'{' })));
        }

        [Fact]
        public void WithoutTheLicenceComponentTheServiceIsLiteSaysWhyAndNoCommandMakesItProfessional()
        {
            using (var relay = new TestRelay().Start())
            {
                // With no licence component beside the test binaries, the service runs as Lite and
                // a warning says why.
                Assert.Equal("Lite (free)", Run(relay, "status").Status.Edition);
                Assert.Contains(Run(relay, "status").Status.Warnings, w => w.StartsWith("License: License component not found ("));

                AdminResponse get = Run(relay, "license.get", "refresh", "true");
                Assert.True(get.Ok);
                LicenseStatusInfo st = AdminData.Parse<LicenseStatusInfo>(get.Data);
                // State -1 is what the status reports when the component is missing.
                Assert.Equal(-1, st.State);
                Assert.False(st.Licensed);
                Assert.Equal("Lite", st.Edition);
                Assert.Equal(LicenseClient.ProductIdText, st.ProductId);
                Assert.Contains("NorneTec.License.dll not found", st.Message);

                // Every licence-changing command fails the same way and still returns status data
                // with State -1.
                foreach (string[] cmd in new[]
                {
                    new[] { "license.activate", "key", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY" }, new[] { "license.renew" },
                    new[] { "license.request" }, new[] { "license.phone", "code", "X" }
                })
                {
                    AdminResponse r = Run(relay, cmd[0], cmd.Skip(1).ToArray());
                    Assert.False(r.Ok);
                    Assert.StartsWith("License component not found (", r.Error);
                    Assert.Equal(-1, AdminData.Parse<LicenseStatusInfo>(r.Data).State);
                }
                // A missing product key gets its own error instead of the missing-component one.
                Assert.Equal("The product key is required.", Run(relay, "license.activate").Error);

                // A component that is there but not the vendor's signed one is not loaded either.
                string dll = Path.Combine(AppContext.BaseDirectory, "NorneTec.License.dll");
                // A two-byte file is not a real assembly. With no .sig beside it, the status
                // reports the missing signature.
                File.WriteAllText(dll, "MZ");
                try
                {
                    st = AdminData.Parse<LicenseStatusInfo>(Run(relay, "license.get", "refresh", "true").Data);
                    Assert.Equal("NorneTec.License.dll: module signature (.sig) missing", st.Message);
                    // A malformed signature file still leaves activation failing.
                    File.WriteAllText(dll + ".sig", "a.b.c");
                    Assert.False(Run(relay, "license.activate", "key", "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY").Ok);
                }
                finally
                {
                    // Removes both files so later tests again see no component.
                    File.Delete(dll);
                    File.Delete(dll + ".sig");
                }
                // After all this the edition is still Lite and Plugins is still unavailable.
                Assert.Equal(Edition.Lite, LicenseState.Current.Edition);
                Assert.False(LicenseState.Has(ProFeature.Plugins));
                Assert.Equal("Lite", AdminData.Parse<LicenseStatusInfo>(Run(relay, "license.get").Data).Edition);
            }
        }
    }
}
