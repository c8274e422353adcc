/*
 * Covers outbound delivery end to end. Receiver is a minimal loopback SMTP server that records
 * accepted messages, answers RCPT by address prefix, and can offer STARTTLS, implicit TLS and
 * AUTH. Kit sends a message into the relay over SMTP and waits for delivery passes on the queue.
 * Each DeliveryTests case then inspects queue entries, receiver mails, drop and badmail files, or
 * tracking text. Professional features are switched with TestRelay.Pro. Static caches for
 * smart-host state, MTA-STS policies and OAuth tokens outlive a test, so each test resets them in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Delivery;
using NorneTec.MailRelay.Dkim;
using NorneTec.MailRelay.MtaSts;
using NorneTec.MailRelay.OAuth;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Server;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    /// <summary>A loopback SMTP server standing in for a remote one: RCPT "reject*" gets 550, "busy*" 451; STARTTLS with a
    /// self-signed certificate when Tls is set (TLS from the start with Implicit); with Auth, AUTH PLAIN for relay/s3cret
    /// and XOAUTH2 for the bearer tokens in Tokens.</summary>
    internal sealed class Receiver : IDisposable
    {
        /// <summary>
        /// One self-signed certificate shared by every Receiver. CertSha256 is the SHA-256 of its
        /// DER bytes in uppercase hex, the form the pinning options take.
        /// </summary>
        public static readonly X509Certificate2 Cert = CreateCertificate();
        public static readonly string CertSha256 = Convert.ToHexString(SHA256.HashData(Cert.RawData));
        public readonly int Port;
        /// <summary>
        /// Tokens is read at every AUTH command, so assigning a new set takes effect at the next
        /// login.
        /// </summary>
        public bool Tls, Implicit, Auth;
        public HashSet<string> Tokens = new HashSet<string>();
        public readonly List<Mail> Mails = new List<Mail>();
        /// <summary>
        /// Port 0 lets the operating system choose a free port, which the constructor reads back.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);

        /// <summary>
        /// Tls and User are captured at MAIL FROM: whether the session was encrypted then, and who
        /// had authenticated.
        /// </summary>
        public sealed class Mail { public string From, Data, User; public bool Tls; public List<string> To = new List<string>(); }

        public Receiver(bool tls = false, bool implicitTls = false, bool auth = false)
        {
            Tls = tls; Implicit = implicitTls; Auth = auth;
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            // The accept loop serves each client on its own task. Stop in Dispose makes
            // AcceptTcpClient throw, which ends the loop silently.
            Task.Run(() => { try { while (true) { TcpClient c = _listener.AcceptTcpClient(); Task.Run(() => Serve(c)); } } catch (Exception) { } });
        }

        public string Spec => "127.0.0.1:" + Port;
        /// <summary>
        /// Mails is locked because Serve tasks add to it concurrently. The result is null when no
        /// message reached that recipient.
        /// </summary>
        public Mail For(string rcpt) { lock (Mails) return Mails.FirstOrDefault(m => m.To.Contains(rcpt)); }
        public int Count { get { lock (Mails) return Mails.Count; } }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    Stream s = client.GetStream();
                    // With implicit TLS the handshake happens before the greeting.
                    bool tls = Implicit;
                    if (tls) s = Handshake(s);
                    // Latin1 maps every byte to one char, so 8-bit content passes through
                    // unchanged.
                    var r = new StreamReader(s, Encoding.Latin1);
                    void Send(string text) { byte[] b = Encoding.Latin1.GetBytes(text + "\r\n"); s.Write(b, 0, b.Length); s.Flush(); }
                    Send("220 receiver.test ESMTP");
                    Mail m = null; string user = null, line;
                    while ((line = r.ReadLine()) != null)
                    {
                        // The command is the first four characters, upper-cased; padding keeps
                        // short lines from throwing. The argument starts after the fifth
                        // character. For example, "MAIL FROM:<a@b>" gives "MAIL" and "FROM:<a@b>",
                        // and "STARTTLS" gives "STAR".
                        string cmd = (line + "    ").Substring(0, 4).ToUpperInvariant(), arg = line.Length > 5 ? line.Substring(5) : "";
                        // Takes the text between the first '<' and the first '>'. The null sender
                        // "<>" and arguments without '<' give "".
                        string addr = arg.Contains('<') ? arg.Substring(arg.IndexOf('<') + 1, arg.IndexOf('>') - arg.IndexOf('<') - 1) : "";
                        // STARTTLS is advertised only when Tls is set and the session is not
                        // already encrypted, and AUTH only with Auth. On STAR the server replies
                        // 220, wraps the stream in TLS and starts a new reader on it.
                        if (cmd == "EHLO") Send("250-receiver.test\r\n250-SIZE 10000000\r\n250-8BITMIME\r\n" + (Tls && !tls ? "250-STARTTLS\r\n" : "") + (Auth ? "250-AUTH PLAIN XOAUTH2\r\n" : "") + "250 DSN");
                        else if (cmd == "STAR") { Send("220 2.0.0 Ready"); s = Handshake(s); tls = true; r = new StreamReader(s, Encoding.Latin1); }
                        else if (cmd == "AUTH")
                        {
                            // Decodes the base64 after the mechanism name. Splitting on NUL yields
                            // PLAIN's authzid, user and password; splitting on \x01 yields
                            // XOAUTH2's "user=…" and "auth=Bearer …" fields. For example, PLAIN
                            // "\0relay\0s3cret" gives f[1] "relay" and f[2] "s3cret".
                            string[] f = Encoding.UTF8.GetString(Convert.FromBase64String(arg.Substring(arg.IndexOf(' ') + 1))).Split('\0', '\x01');
                            // For XOAUTH2 the user is f[0] without its five-character "user="
                            // prefix, accepted only when the bearer token is in Tokens.
                            string ok = arg.StartsWith("PLAIN ") ? (f[1] == "relay" && f[2] == "s3cret" ? f[1] : null)
                                : Tokens.Contains(f[1].Replace("auth=Bearer ", "")) ? f[0].Substring(5) : null;
                            if (ok != null) { user = ok; Send("235 2.7.0 Authenticated"); } else Send("535 5.7.8 Authentication failed");
                        }
                        else if (cmd == "MAIL") { m = new Mail { From = addr, Tls = tls, User = user }; Send("250 2.1.0 OK"); }
                        else if (cmd == "RCPT")
                        {
                            // "reject" recipients get a permanent 550 and "busy" ones a temporary
                            // 451. Only the rest join the message.
                            if (addr.StartsWith("reject")) Send("550 5.1.1 No such user here");
                            else if (addr.StartsWith("busy")) Send("451 4.2.1 Mailbox busy, try later");
                            else { m.To.Add(addr); Send("250 2.1.5 OK"); }
                        }
                        else if (cmd == "DATA")
                        {
                            Send("354 Go ahead");
                            // Reads lines up to a lone ".", removes one leading dot from each
                            // stuffed line, and rejoins them with CRLF.
                            var sb = new StringBuilder();
                            while ((line = r.ReadLine()) != ".") sb.Append(line.StartsWith(".") ? line.Substring(1) : line).Append("\r\n");
                            m.Data = sb.ToString();
                            lock (Mails) Mails.Add(m);
                            // Count is read after the add, so the queue ids count up from rx-1.
                            Send("250 2.0.0 Queued as rx-" + Count);
                        }
                        else if (cmd == "QUIT") { Send("221 2.0.0 Bye"); break; }
                        else Send("250 2.0.0 OK");
                    }
                }
            }
            catch (Exception) { }
        }

        private static Stream Handshake(Stream s)
        {
            var ssl = new SslStream(s);
            // Server-side handshake with the shared certificate; no client certificate is
            // requested.
            ssl.AuthenticateAsServer(Cert);
            return ssl;
        }

        private static X509Certificate2 CreateCertificate()
        {
            using (RSA rsa = RSA.Create(2048))
            {
                var req = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(IPAddress.Loopback);
                req.CertificateExtensions.Add(san.Build());
                // The self-signed instance is disposed. The returned certificate is rebuilt from
                // its PFX export, private key included.
                using (X509Certificate2 c = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30)))
                    return new X509Certificate2(c.Export(X509ContentType.Pfx));
            }
        }

        public void Dispose() { _listener.Stop(); }
    }

    /// <summary>Helpers for the delivery tests: send through the relay, wait for delivery passes, look at the results.</summary>
    internal static class Kit
    {
        /// <summary>
        /// The relay's first virtual server, whose delivery queue all helpers use.
        /// </summary>
        public static VirtualServerHost Host(TestRelay relay) => relay.Engine.Servers[0];
        public static QueuedMessage Get(TestRelay relay, string id) => Host(relay).Delivery.Store.Get(id);

        /// <summary>Sends one message through the relay's SMTP port; returns its queue id.</summary>
        public static string Send(TestRelay relay, string from, params string[] to)
        {
            using (var smtp = relay.Connect())
            {
                string reply = smtp.SendMail(from, to, "Hello from the tests", "Delivery test");
                Assert.StartsWith("250 2.6.0", reply);
                // The queue id is the text between '<' and '@' in the 250 reply.
                return reply.Substring(reply.IndexOf('<') + 1, reply.IndexOf('@') - reply.IndexOf('<') - 1);
            }
        }

        /// <summary>Waits until the message has finished its n-th delivery pass; returns it, or null once it left the queue.</summary>
        public static QueuedMessage Passes(TestRelay relay, string id, int n)
        {
            // Done when the message has left the queue, or when it has finished at least n passes
            // and none is running.
            TestRelay.WaitFor(() => { QueuedMessage m = Get(relay, id); return m == null || (m.Attempts >= n && !m.InProgress); });
            return Get(relay, id);
        }

        /// <summary>Forces the next pass now (the engine's own retry) and waits for it.</summary>
        public static QueuedMessage Retry(TestRelay relay, string id, int n)
        {
            // The engine runs the next pass immediately. n is the total pass count to wait for,
            // not an increment.
            Host(relay).Delivery.RetryNow(id);
            return Passes(relay, id, n);
        }

        public static QueuedRecipient Rcpt(QueuedMessage m, string address) => m.Recipients.Single(r => r.Address == address);

        public static DomainConfig Smart(string name, Receiver rx, Action<OutboundSecurityConfig> security = null)
        {
            // OutboundSecurity starts at defaults; the optional callback then edits it.
            var d = new DomainConfig { Name = name, Route = RouteType.SmartHost, SmartHost = rx.Spec, OutboundSecurity = new OutboundSecurityConfig() };
            security?.Invoke(d.OutboundSecurity);
            return d;
        }

        /// <summary>The drop folder's files, oldest first.</summary>
        public static string[] Drops(TestRelay relay)
        {
            string dir = relay.Folder("drop");
            // Sorted by creation time so index 0 is the earliest file. A missing folder gives an
            // empty array.
            return Directory.Exists(dir) ? Directory.GetFiles(dir, "*.eml").OrderBy(File.GetCreationTimeUtc).Select(File.ReadAllText).ToArray() : new string[0];
        }

    }

    public class DeliveryTests
    {
        [Fact]
        public void AliasAndFolderRoutesWriteDropFilesWithEnvelopeLines()
        {
            using (var relay = new TestRelay((c, vs) =>
            {
                // Both domains write into folders next to the drop folder, one through the Alias
                // type and one through the Folder route.
                vs.Domains.Add(new DomainConfig { Name = "alias.test", Type = DomainType.Alias, Folder = Path.Combine(Path.GetDirectoryName(vs.Folders.Drop), "alias") });
                vs.Domains.Add(new DomainConfig { Name = "review.test", Route = RouteType.Folder, Folder = Path.Combine(Path.GetDirectoryName(vs.Folders.Drop), "review") });
            }).Start())
            {
                // Null means the message left the queue after its first pass.
                Assert.Null(Kit.Passes(relay, Kit.Send(relay, "s@example.org", "a@alias.test", "r@review.test"), 1));
                foreach (string folder in new[] { "alias", "review" })
                {
                    string text = File.ReadAllText(relay.WaitForFile(relay.Folder(folder), "*.eml"));
                    // Each copy starts with the sender's envelope line and only that copy's
                    // recipient.
                    Assert.StartsWith("x-sender: s@example.org\r\nx-receiver: " + (folder == "alias" ? "a@alias.test" : "r@review.test") + "\r\n", text);
                    Assert.Contains("Hello from the tests", text);
                }
                // Splitting on "Drop" and subtracting one counts its occurrences: one per
                // recipient.
                Assert.Equal(2, relay.TrackingText().Split("\"Drop\"").Length - 1);
            }
        }

        [Fact]
        public void SmartHostGivesEachRecipientItsOutcomeWithNdrAndBadmailForNullSender()
        {
            using (var rx = new Receiver())
            using (var relay = new TestRelay((c, vs) => vs.Domains.Add(Kit.Smart("remote.test", rx))).Start())
            {
                // One message, three recipients, each answered differently by the receiver.
                string id = Kit.Send(relay, "s@relay.test", "ok@remote.test", "reject@remote.test", "busy@remote.test");
                QueuedMessage m = Kit.Passes(relay, id, 1);
                Assert.Equal(new[] { "ok@remote.test" }, rx.For("ok@remote.test").To);
                Assert.Equal(RecipientState.Delivered, Kit.Rcpt(m, "ok@remote.test").State);
                Assert.Equal(RecipientState.Failed, Kit.Rcpt(m, "reject@remote.test").State);
                // The 451 recipient stays Pending with the reply kept as LastError; the 550 one is
                // Failed.
                Assert.Equal(RecipientState.Pending, Kit.Rcpt(m, "busy@remote.test").State);
                Assert.StartsWith("451 4.2.1", Kit.Rcpt(m, "busy@remote.test").LastError);
                string track = relay.TrackingText();
                foreach (string e in new[] { "Deliver", "Fail", "Defer", "Ndr" }) Assert.Contains("\"" + e + "\"", track);

                // The NDR goes to the sender, whose local domain delivers into the drop folder. It
                // lists only the failed recipient, not the deferred one.
                TestRelay.WaitFor(() => Kit.Drops(relay).Length == 1);
                string ndr = Kit.Drops(relay)[0];
                Assert.Contains("x-receiver: s@relay.test", ndr);
                Assert.Contains("Content-Type: multipart/report; report-type=delivery-status", ndr);
                Assert.Contains("Final-Recipient: rfc822;reject@remote.test\r\nAction: failed\r\nStatus: 5.1.1", ndr);
                Assert.DoesNotContain("busy@remote.test", ndr);

                // A null sender cannot be bounced. The failure goes to badmail as a .bad copy with
                // a .bdr report, and the drop folder gains no file.
                string bounce = Kit.Send(relay, "", "reject@remote.test");
                Assert.Null(Kit.Passes(relay, bounce, 1));
                Assert.True(File.Exists(Path.Combine(relay.Folder("badmail"), bounce + ".bad")));
                Assert.Contains("Recipient: <reject@remote.test> - 550 5.1.1", File.ReadAllText(Path.Combine(relay.Folder("badmail"), bounce + ".bdr")));
                Assert.Single(Kit.Drops(relay));
            }
        }

        [Fact]
        public void StartTlsPoliciesAndImplicitTlsDecideWhetherTheMessageGoes()
        {
            using (var plain = new Receiver())
            using (var tls = new Receiver(tls: true))
            using (var implicitTls = new Receiver(implicitTls: true))
            using (var relay = new TestRelay((c, vs) =>
            {
                // Each domain routes to a receiver under one TLS setting, so a single message
                // tests every policy at once.
                vs.Domains.Add(Kit.Smart("opportunistic.test", tls));
                vs.Domains.Add(Kit.Smart("off.test", tls, s => s.Tls = TlsPolicy.None));
                vs.Domains.Add(Kit.Smart("required.test", tls, s => s.Tls = TlsPolicy.Required));
                vs.Domains.Add(Kit.Smart("required-plain.test", plain, s => s.Tls = TlsPolicy.Required));
                vs.Domains.Add(Kit.Smart("verify.test", tls, s => s.Tls = TlsPolicy.RequiredVerifyName));
                vs.Domains.Add(Kit.Smart("pinned.test", tls, s => { s.Tls = TlsPolicy.RequiredPinned; s.PinnedThumbprints = Receiver.CertSha256; }));
                vs.Domains.Add(Kit.Smart("wrong-pin.test", tls, s => { s.Tls = TlsPolicy.RequiredPinned; s.PinnedThumbprints = "00"; }));
                vs.Domains.Add(Kit.Smart("implicit.test", implicitTls, s => s.ImplicitTls = true));
            }).Start())
            {
                string[] to = { "u@opportunistic.test", "u@off.test", "u@required.test", "u@required-plain.test", "u@verify.test", "u@pinned.test", "u@wrong-pin.test", "u@implicit.test" };
                QueuedMessage m = Kit.Passes(relay, Kit.Send(relay, "s@relay.test", to), 1);
                Assert.True(tls.For("u@opportunistic.test").Tls);
                Assert.False(tls.For("u@off.test").Tls);
                Assert.True(tls.For("u@required.test").Tls);
                Assert.True(tls.For("u@pinned.test").Tls);
                Assert.True(implicitTls.For("u@implicit.test").Tls);
                // The plain receiver got nothing: Required gave up there because it offers no
                // STARTTLS.
                Assert.Equal(0, plain.Count);
                // Left pending: no STARTTLS, a self-signed certificate that fails chain
                // validation, and a pin "00" that matches no hash.
                Assert.Equal(new[] { "u@required-plain.test", "u@verify.test", "u@wrong-pin.test" }, m.Pending.Select(r => r.Address));
                Assert.Contains("does not offer STARTTLS", Kit.Rcpt(m, "u@required-plain.test").LastError);
                Assert.Contains("certificate validation failed: RemoteCertificateChainErrors", Kit.Rcpt(m, "u@verify.test").LastError);
                Assert.Contains("does not match the pinned thumbprints", Kit.Rcpt(m, "u@wrong-pin.test").LastError);
            }
        }

        [Fact]
        public void AuthSendsTheProtectedPasswordOnlyAsTheCertificateCheckAllows()
        {
            // The password is protected the same way the config stores it.
            string password = ConfigStore.ProtectSecret("s3cret");
            // Builds a per-domain callback. The pin is set only for the Pinned check.
            Action<OutboundSecurityConfig> auth(CredentialCertificateCheck check) => s =>
            {
                s.Auth = OutboundAuth.Basic; s.UserName = "relay"; s.ProtectedPassword = password;
                s.CredentialCertificateCheck = check; s.PinnedThumbprints = check == CredentialCertificateCheck.Pinned ? Receiver.CertSha256 : "";
            };
            using (var rx = new Receiver(tls: true, auth: true))
            using (var relay = new TestRelay((c, vs) =>
            {
                vs.Domains.Add(Kit.Smart("valid.test", rx, auth(CredentialCertificateCheck.Valid)));
                vs.Domains.Add(Kit.Smart("pinned.test", rx, auth(CredentialCertificateCheck.Pinned)));
                vs.Domains.Add(Kit.Smart("none.test", rx, auth(CredentialCertificateCheck.None)));
            }).Start())
            {
                QueuedMessage m = Kit.Passes(relay, Kit.Send(relay, "s@relay.test", "u@valid.test", "u@pinned.test", "u@none.test"), 1);
                Assert.Equal("relay", rx.For("u@pinned.test").User);
                Assert.Equal("relay", rx.For("u@none.test").User);
                // The Valid check rejects the self-signed certificate, so credentials are never
                // sent and nothing is delivered for valid.test. Pinned matches the hash and None
                // skips the check.
                Assert.Null(rx.For("u@valid.test"));
                Assert.Contains("is not valid (RemoteCertificateChainErrors); credentials not sent", Kit.Rcpt(m, "u@valid.test").LastError);
            }
        }

        [Fact]
        public void FailoverToTheNextSmartHostOnlyWithTheLicence()
        {
            int closed = TestRelay.FreePort();
            using (var rx = new Receiver())
            using (var relay = new TestRelay((c, vs) =>
            {
                DomainConfig d = Kit.Smart("remote.test", rx);
                // The primary smart host is the closed port; the receiver is the alternative entry
                // with priority 10.
                d.SmartHost = "127.0.0.1:" + closed;
                d.SmartHosts.Add(new SmartHostEntry { Host = rx.Spec, Priority = 10 });
                vs.Domains.Add(d);
            }).Start())
            {
                try
                {
                    string id = Kit.Send(relay, "s@relay.test", "u@remote.test");
                    // Without the licence the first pass tries only the primary, fails and reaches
                    // no receiver.
                    Assert.Contains("Cannot connect to 127.0.0.1:" + closed, Kit.Passes(relay, id, 1).LastError);
                    Assert.Equal(0, rx.Count);
                    // With the licence, the retry fails over to the receiver and records the
                    // closed host as down in the static SmartHostSelector, which finally resets.
                    TestRelay.Pro(true);
                    Assert.Null(Kit.Retry(relay, id, 2));
                    Assert.NotNull(rx.For("u@remote.test"));
                    Assert.True(SmartHostSelector.IsDown("127.0.0.1:" + closed, DateTime.UtcNow));
                }
                finally { TestRelay.Pro(false); SmartHostSelector.Reset(); }
            }
        }

        [Fact]
        public void MxDeliveryUsesDnsTheOutboundPortAndTheFallbackSmartHostAndRefusesNullMx()
        {
            using (var mx = new Receiver())
            using (var smart = new Receiver())
            using (var relay = new TestRelay((c, vs) =>
            {
                // Direct MX delivery connects on the receiver's port, so a test domain whose MX
                // lookup succeeds lands in mx. A domain that cannot be reached directly falls back
                // to the smart host.
                vs.Delivery.OutboundPort = mx.Port;
                vs.Delivery.SmartHost = smart.Spec;
                vs.Delivery.AttemptDirectBeforeSmartHost = true;
                // nullmx.test publishes a null MX. The permanent 556 that follows produces an NDR
                // in the drop folder.
                vs.Domains.Add(new DomainConfig { Name = "nullmx.test", Route = RouteType.Dns });
            }).Start())
            {
                Assert.Null(Kit.Passes(relay, Kit.Send(relay, "s@relay.test", "u@direct.test", "u@down.test", "u@nullmx.test"), 1));
                Assert.NotNull(mx.For("u@direct.test"));
                Assert.Null(smart.For("u@direct.test"));
                Assert.NotNull(smart.For("u@down.test"));
                TestRelay.WaitFor(() => Kit.Drops(relay).Length == 1);
                Assert.Contains("556 5.1.10 The domain nullmx.test does not accept mail (null MX)", Kit.Drops(relay)[0]);
            }
        }

        [Fact]
        public void RetriesFollowTheScheduleSurviveARestartSendOneDelayNoticeAndExpireWithAnNdr()
        {
            using (var rx = new Receiver())
            using (var relay = new TestRelay((c, vs) =>
            {
                vs.Domains.Add(Kit.Smart("remote.test", rx));
                // Retries come after 3, 7 and 11 minutes; a delay notice is due after 5 minutes
                // and expiry after 30.
                vs.Delivery.FirstRetryMinutes = 3; vs.Delivery.SecondRetryMinutes = 7; vs.Delivery.ThirdRetryMinutes = 11;
                vs.Delivery.RemoteDelayNotificationMinutes = 5; vs.Delivery.RemoteExpirationMinutes = 30;
                vs.Messages.NdrCopyTo = "copy@relay.test";
            }).Start())
            {
                // The next attempt must fall between minutes minus 0.2 and minutes from now.
                void Due(QueuedMessage msg, double minutes) => Assert.InRange((msg.NextAttemptUtc.Value - DateTime.UtcNow).TotalMinutes, minutes - 0.2, minutes);
                string id = Kit.Send(relay, "s@relay.test", "ok@remote.test", "busy@remote.test");
                QueuedMessage m = Kit.Passes(relay, id, 1);
                Due(m, 3);

                // Restarting reloads the queue from disk as a new object. Attempts, the due time
                // within 1 ms and each recipient's state survive.
                relay.Engine.Stop();
                relay.Start();
                QueuedMessage loaded = Kit.Get(relay, id);
                Assert.NotSame(m, loaded);
                Assert.Equal(1, loaded.Attempts);
                Assert.Equal(m.NextAttemptUtc.Value, loaded.NextAttemptUtc.Value, TimeSpan.FromMilliseconds(1));
                Assert.Equal(RecipientState.Delivered, Kit.Rcpt(loaded, "ok@remote.test").State);
                Assert.Equal(1, Kit.Rcpt(loaded, "busy@remote.test").Attempts);
                Assert.StartsWith("451 4.2.1", Kit.Rcpt(loaded, "busy@remote.test").LastError);

                // Backdating to 6 minutes passes the 5-minute notice threshold. The change affects
                // the following pass because loaded is the instance the store returns.
                loaded.ReceivedUtc = DateTime.UtcNow.AddMinutes(-6);
                Due(Kit.Retry(relay, id, 2), 7);
                TestRelay.WaitFor(() => Kit.Drops(relay).Length == 1);
                string dsn = Kit.Drops(relay)[0];
                Assert.Contains("x-receiver: s@relay.test\r\n", dsn);
                // The delay notice reports only the deferred recipient, and gives a
                // Will-Retry-Until time.
                Assert.Contains("Final-Recipient: rfc822;busy@remote.test\r\nAction: delayed\r\nStatus: 4.2.1", dsn);
                Assert.Contains("Will-Retry-Until: ", dsn);

                Due(Kit.Retry(relay, id, 3), 11);
                // 31 minutes is past the 30-minute expiry. The fourth pass fails the recipient
                // with 5.4.7 and sends the NDR to both the sender and NdrCopyTo.
                loaded.ReceivedUtc = DateTime.UtcNow.AddMinutes(-31);
                Assert.Null(Kit.Retry(relay, id, 4));
                TestRelay.WaitFor(() => Kit.Drops(relay).Length == 2);
                string ndr = Kit.Drops(relay)[1];
                Assert.Contains("x-receiver: s@relay.test\r\nx-receiver: copy@relay.test\r\n", ndr);
                Assert.Contains("Action: failed\r\nStatus: 5.4.7\r\nDiagnostic-Code: smtp;550 5.4.7 Message expired after 30 minutes. Last error: 451 4.2.1", ndr);
                // Only the first recipient's delivery ever reached the receiver.
                Assert.Single(rx.Mails);
            }
        }

        [Fact]
        public void DkimSignatureIsAddedOnlyWhenConfiguredAndLicensed()
        {
            // Generates a 2048-bit key; only the private key is kept for the config.
            DkimSigner.GenerateKey(2048, out string key, out _);
            using (var rx = new Receiver())
            using (var relay = new TestRelay((c, vs) =>
            {
                vs.Domains.Add(Kit.Smart("remote.test", rx));
                vs.Dkim.Enabled = true;
                vs.Dkim.Keys.Add(new DkimKeyConfig { Domain = "relay.test", ProtectedPrivateKey = ConfigStore.ProtectSecret(key) });
            }).Start())
            {
                try
                {
                    // The licence is on for the first message and off for the second, so only the
                    // first is signed.
                    TestRelay.Pro(true);
                    Kit.Passes(relay, Kit.Send(relay, "s@relay.test", "pro@remote.test"), 1);
                    TestRelay.Pro(false);
                    Kit.Passes(relay, Kit.Send(relay, "s@relay.test", "lite@remote.test"), 1);
                }
                finally { TestRelay.Pro(false); }
                Assert.StartsWith("DKIM-Signature: v=1; a=rsa-sha256;", rx.For("pro@remote.test").Data);
                // The signature uses the configured domain and the selector "mailrelay".
                Assert.Contains("d=relay.test; s=mailrelay;", rx.For("pro@remote.test").Data);
                Assert.DoesNotContain("DKIM-Signature", rx.For("lite@remote.test").Data);
            }
        }

        /// <summary>
        /// Counts fetches. The policy mode is testing for sts-testing.test and enforce otherwise.
        /// Only sts-enforce.test lists mx.relay.test as its MX; the others list other.example.
        /// </summary>
        private sealed class PolicyHost : IMtaStsFetcher
        {
            public int Fetches;
            public string Fetch(string domain)
            {
                Interlocked.Increment(ref Fetches);
                return "version: STSv1\nmode: " + (domain == "sts-testing.test" ? "testing" : "enforce") + "\nmx: "
                    + (domain == "sts-enforce.test" ? "mx.relay.test" : "other.example") + "\nmax_age: 86400\n";
            }
        }

        [Fact]
        public void MtaStsEnforceRequiresAValidCertificateAndAMatchingMxWhileTestingOnlyReports()
        {
            var policies = new PolicyHost();
            using (var rx = new Receiver(tls: true))
            using (var relay = new TestRelay((c, vs) => { vs.Delivery.OutboundPort = rx.Port; vs.Delivery.MtaSts = MtaStsMode.Enforce; }).Start())
            {
                try
                {
                    TestRelay.Pro(true);
                    MtaStsService.Fetcher = policies;
                    string id = Kit.Send(relay, "s@relay.test", "u@sts-enforce.test", "u@sts-other.test", "u@sts-testing.test");
                    QueuedMessage m = Kit.Passes(relay, id, 1);
                    // A testing policy only reports, so the message goes over TLS despite the
                    // self-signed certificate.
                    Assert.True(rx.For("u@sts-testing.test").Tls);
                    Assert.Equal(1, rx.Count);
                    // The MX matches for sts-enforce.test, but its certificate fails validation.
                    // sts-other.test fails earlier because no MX matches its policy.
                    Assert.Contains("certificate validation failed", Kit.Rcpt(m, "u@sts-enforce.test").LastError);
                    Assert.Equal("451 4.7.5 MTA-STS: no MX host of sts-other.test matches its policy", Kit.Rcpt(m, "u@sts-other.test").LastError);
                    // One fetch per domain. The policy is persisted under data/MtaSts, and the
                    // retry reuses the cached policies without fetching again.
                    Assert.Equal(3, policies.Fetches);
                    Assert.True(File.Exists(Path.Combine(relay.Dir, "data", "MtaSts", "sts-enforce.test.policy")));
                    Kit.Retry(relay, id, 2);
                    Assert.Equal(3, policies.Fetches);
                    Assert.Equal(1, rx.Count);
                }
                finally { TestRelay.Pro(false); MtaStsService.Fetcher = new HttpsMtaStsFetcher(); MtaStsService.ClearCache(); }
            }
        }

        [Fact]
        public void OAuth2TokenIsFetchedCachedAndRenewedAfterA535()
        {
            // requests counts only successful token grants and supplies the N in tok-N.
            int port = TestRelay.FreePort(), requests = 0;
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Task.Run(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext ctx = http.GetContext();
                        string form = new StreamReader(ctx.Request.InputStream).ReadToEnd();
                        // Only a client-credentials grant with the expected id and secret
                        // succeeds. It returns tok-N with a 3600-second lifetime; anything else
                        // gets 401.
                        bool ok = form.Contains("client_id=app-1") && form.Contains("client_secret=cs-1") && form.Contains("grant_type=client_credentials");
                        byte[] body = Encoding.UTF8.GetBytes(ok ? "{\"access_token\":\"tok-" + Interlocked.Increment(ref requests) + "\",\"expires_in\":3600}" : "{\"error\":\"invalid_client\"}");
                        ctx.Response.StatusCode = ok ? 200 : 401;
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                }
                catch (Exception) { }
            });
            // The receiver initially accepts only tok-1.
            using (var rx = new Receiver(tls: true, auth: true) { Tokens = { "tok-1" } })
            using (var relay = new TestRelay((c, vs) => vs.Domains.Add(Kit.Smart("remote.test", rx, s =>
            {
                s.Auth = OutboundAuth.OAuth2; s.CredentialCertificateCheck = CredentialCertificateCheck.None;
                s.OAuth2 = new OAuth2Config { ClientId = "app-1", ProtectedClientSecret = ConfigStore.ProtectSecret("cs-1"), TokenEndpoint = "http://127.0.0.1:" + port + "/token", Mailbox = "relay@example.test" };
            }))).Start())
            {
                try
                {
                    TestRelay.Pro(true);
                    Kit.Passes(relay, Kit.Send(relay, "s@relay.test", "one@remote.test"), 1);
                    Kit.Passes(relay, Kit.Send(relay, "s@relay.test", "two@remote.test"), 1);
                    // The authenticated user is the configured Mailbox, taken from the XOAUTH2
                    // user field.
                    Assert.Equal("relay@example.test", rx.For("one@remote.test").User);
                    Assert.NotNull(rx.For("two@remote.test"));
                    // Two deliveries but one token request: the token was cached.
                    Assert.Equal(1, requests);
                    // The receiver now accepts only tok-2, so the cached tok-1 is refused with
                    // 535.
                    rx.Tokens = new HashSet<string> { "tok-2" };
                    string id = Kit.Send(relay, "s@relay.test", "three@remote.test");
                    Assert.Contains("XOAUTH2 authentication failed: 535", Kit.Passes(relay, id, 1).LastError);
                    // After the 535 the next pass fetches a fresh token and delivers, making two
                    // token requests in all.
                    Assert.Null(Kit.Retry(relay, id, 2));
                    Assert.NotNull(rx.For("three@remote.test"));
                    Assert.Equal(2, requests);
                }
                finally { TestRelay.Pro(false); OAuthTokenProvider.ClearCache(); http.Stop(); }
            }
        }
    }
}
