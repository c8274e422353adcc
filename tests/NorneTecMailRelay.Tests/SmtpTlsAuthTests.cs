/*
 * Tests STARTTLS, implicit-TLS listeners and AUTH against a running TestRelay. WithCertificate
 * puts a self-signed certificate into the current user's store for the length of one body, and
 * WithUsers points LogonUserStandIn.UsersFileVariable at a temporary file holding alice:secret.
 * Handshake starts a client TLS session over a given stream and accepts whatever certificate the
 * server presents. Both helpers undo their changes in finally blocks, so a failing assertion
 * leaves neither the certificate nor the variable behind.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Smtp;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    public class SmtpTlsAuthTests
    {
        /// <summary>
        /// AUTH PLAIN and AUTH LOGIN both carry base64 of the UTF-8 bytes, as built here.
        /// </summary>
        private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

        /// <summary>Runs the body with a users file for the LogonUser stand-in (alice:secret).</summary>
        private static void WithUsers(Action body)
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "alice:secret\n");
            // The variable is set only while body runs and is cleared afterwards; tests share one
            // process environment, and the assembly disables test parallelization.
            Environment.SetEnvironmentVariable(LogonUserStandIn.UsersFileVariable, file);
            try { body(); }
            finally { Environment.SetEnvironmentVariable(LogonUserStandIn.UsersFileVariable, null); File.Delete(file); }
        }

        /// <summary>Runs the body with a self-signed certificate in CurrentUser\My, named uniquely so that no other
        /// certificate in the store matches its subject.</summary>
        private static void WithCertificate(Action<X509Certificate2, string> body)
        {
            string name = Guid.NewGuid().ToString("N") + ".relay.test";
            using (RSA rsa = RSA.Create(2048))
            {
                // Uses 2048-bit RSA signed with SHA-256, and the same DNS name is added as a
                // subject alternative name.
                var req = new CertificateRequest("CN=" + name, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var san = new SubjectAlternativeNameBuilder();
                san.AddDnsName(name);
                req.CertificateExtensions.Add(san.Build());
                // The validity starts a day in the past, so the certificate is already valid when
                // the relay loads it.
                using (X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(30)))
                using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
                {
                    // ReadWrite access is needed both to add the certificate and to remove it in
                    // the finally block.
                    store.Open(OpenFlags.ReadWrite);
                    store.Add(cert);
                    try { body(cert, name); }
                    finally { store.Remove(cert); }
                }
            }
        }

        private static SslStream Handshake(Stream inner, SslProtocols protocols)
        {
            // The validation callback returns true for any certificate, so neither the self-signed
            // chain nor the host name can fail the handshake.
            var ssl = new SslStream(inner, false, (a, b, c, d) => true);
            // SslProtocols.None leaves the choice of version to the operating system, and false
            // skips the revocation check.
            ssl.AuthenticateAsClient("relay.test", null, protocols, false);
            return ssl;
        }

        [Fact]
        public void StartTlsWithStoreCertificateThenAuthPlain()
        {
            WithUsers(() => WithCertificate((cert, name) =>
            {
                var relay = new TestRelay((c, vs) => { vs.Access.ServerCertificate.Subject = name; vs.Access.AllowBasic = true; });
                using (relay.Start())
                using (var s = new Smtp(relay.Port, SmtpSessionTests.Unlisted))
                {
                    // Without TLS, AUTH is not advertised and is refused with 538, because basic
                    // auth requires TLS unless RequireTlsForBasic is turned off.
                    string ehlo = s.Send("EHLO client.test");
                    Assert.Contains("250-STARTTLS\n", ehlo);
                    Assert.DoesNotContain("AUTH", ehlo);
                    Assert.StartsWith("538 5.7.11", s.Send("AUTH PLAIN " + B64("\0alice\0secret")));
                    Assert.StartsWith("220 2.0.0", s.Send("STARTTLS"));
                    // The handshake runs over the plain network stream after the 220 reply; Wrap
                    // then moves all further reads and writes onto the SslStream.
                    SslStream ssl = Handshake(s.Stream, SslProtocols.None);
                    // Equal thumbprints show that the relay found this store certificate by its
                    // subject.
                    Assert.Equal(cert.Thumbprint, new X509Certificate2(ssl.RemoteCertificate).Thumbprint);
                    s.Wrap(ssl);
                    ehlo = s.Send("EHLO client.test");
                    // After TLS, AUTH offers LOGIN and PLAIN, and STARTTLS is no longer listed.
                    Assert.Contains("250-AUTH LOGIN PLAIN\n", ehlo);
                    Assert.DoesNotContain("STARTTLS", ehlo);
                    Assert.StartsWith("235 2.7.0", s.Send("AUTH PLAIN " + B64("\0alice\0secret")));
                    Assert.StartsWith("250 2.6.0", s.SendMail("a@example.org", new[] { "b@relay.test" }, "over tls"));
                    string text = SmtpSessionTests.DropText(relay, "over tls");
                    // ESMTPSA in the Received header marks an authenticated session, and the
                    // header also records the TLS version.
                    Assert.Contains(" with ESMTPSA id ", text);
                    Assert.Contains("(using TLSv1.", text);
                    SmtpSessionTests.Tracked(relay, "\"user\":\"alice\"");
                }
                // Commands pipelined behind STARTTLS end the connection before any handshake.
                relay = new TestRelay((c, vs) => vs.Access.ServerCertificate.Subject = name);
                using (relay.Start())
                using (var s = relay.Connect())
                {
                    s.Send("EHLO client.test");
                    // NOOP sent in the same write as STARTTLS gets 503, and the server then closes
                    // the connection, as the empty Read shows.
                    s.Raw("STARTTLS\r\nNOOP\r\n");
                    Assert.StartsWith("503 5.5.1", s.Read());
                    Assert.Equal("", s.Read());
                }
            }));
        }

        [Fact]
        public void ImplicitTlsListenerHonoursTls13Options()
        {
            WithCertificate((cert, name) =>
            {
                // RequireTls13 refuses TLS 1.2; Tls12And13 offers TLS 1.3 too (off Windows it comes from OpenSSL).
                foreach (TlsProtocolOption option in new[] { TlsProtocolOption.RequireTls13, TlsProtocolOption.Tls12And13 })
                {
                    // Each option gets a fresh free port for the implicit-TLS binding, which is
                    // added next to the plain one.
                    int port = TestRelay.FreePort();
                    using (var relay = new TestRelay((c, vs) =>
                    {
                        // The certificate is picked by thumbprint here, instead of by subject as
                        // in the STARTTLS test.
                        vs.Access.ServerCertificate.Thumbprint = cert.Thumbprint;
                        vs.Bindings.Add(new BindingConfig { Address = "127.0.0.1", Port = port, Tls = ListenerTlsMode.Implicit });
                        // TlsProtocols is set on the global configuration, not on the virtual
                        // server.
                        c.Global.TlsProtocols = option;
                    }).Start())
                    {
                        if (option == TlsProtocolOption.RequireTls13)
                            using (var tcp = new TcpClient("127.0.0.1", port))
                                Assert.ThrowsAny<Exception>(() => Handshake(tcp.GetStream(), SslProtocols.Tls12));
                        using (var tcp = new TcpClient("127.0.0.1", port))
                        using (SslStream ssl = Handshake(tcp.GetStream(), SslProtocols.Tls13))
                        {
                            // Both options negotiate TLS 1.3, and on an implicit listener the
                            // greeting arrives already encrypted.
                            Assert.Equal(SslProtocols.Tls13, ssl.SslProtocol);
                            Assert.StartsWith("220 relay.test ESMTP", new StreamReader(ssl).ReadLine());
                        }
                    }
                }
            });
        }

        [Fact]
        public void AuthLoginAndPlainCheckTheUsersFileAndGrantRelay()
        {
            WithUsers(() =>
            {
                using (var relay = new TestRelay((c, vs) =>
                {
                    vs.Access.AllowBasic = vs.Access.AllowIntegrated = true;
                    vs.Access.RequireTlsForBasic = false;
                }).Start())
                {
                    using (var s = new Smtp(relay.Port, SmtpSessionTests.Unlisted))
                    {
                        // AUTH before EHLO is out of order.
                        Assert.StartsWith("503 5.5.2 Send EHLO first", s.Send("AUTH LOGIN"));
                        s.Send("EHLO client.test");
                        // Integrated authentication needs Windows SSPI: the code's own temporary failure.
                        Assert.StartsWith("454 4.7.0 Temporary authentication failure", s.Send("AUTH NTLM"));
                        // CRAM-MD5 is not among the offered mechanisms.
                        Assert.StartsWith("504 5.7.4", s.Send("AUTH CRAM-MD5"));
                        // AUTH LOGIN sends two base64 prompts, answered in turn with the base64
                        // user name and password.
                        Assert.StartsWith("334 VXNlcm5hbWU6", s.Send("AUTH LOGIN"));
                        Assert.StartsWith("334 UGFzc3dvcmQ6", s.Send(B64("alice")));
                        Assert.StartsWith("235 2.7.0", s.Send(B64("secret")));
                        // A second AUTH in the same session is refused.
                        Assert.StartsWith("503 5.5.2 Already authenticated", s.Send("AUTH PLAIN"));
                        s.Send("MAIL FROM:<a@example.org>");
                        // Once authenticated, the Unlisted client may relay to a remote domain
                        // that RcptRelaysForRouterRelayListAndAllowRelayDomainsOnly refuses
                        // without authentication.
                        Assert.StartsWith("250 2.1.5", s.Send("RCPT TO:<x@remote.example>"));
                    }
                    using (var s = new Smtp(relay.Port, SmtpSessionTests.Unlisted))
                    {
                        s.Send("EHLO client.test");
                        // AUTH PLAIN without an initial response gets an empty 334 challenge, and
                        // the credentials follow on the next line.
                        Assert.StartsWith("334 ", s.Send("AUTH PLAIN"));
                        Assert.StartsWith("235 2.7.0", s.Send(B64("\0alice\0secret")));
                    }
                }
            });
        }

        [Fact]
        public void AuthFailuresBackOffCloseAndLockOutTheAddress()
        {
            // A client address of its own keeps this test's failure count and lockout apart from
            // the addresses the other tests use.
            var from = IPAddress.Parse("127.0.0.5");
            WithUsers(() =>
            {
                using (var relay = new TestRelay((c, vs) =>
                {
                    vs.Access.AllowBasic = true;
                    vs.Access.RequireTlsForBasic = false;
                    // One failure ends the session, two failures from the address lock it out, and
                    // the lockout lasts one minute.
                    vs.Access.MaxAuthFailures = 1;
                    vs.Access.AuthLockoutFailures = 2;
                    vs.Access.AuthLockoutMinutes = 1;
                }).Start())
                {
                    using (var s = new Smtp(relay.Port, from))
                    {
                        s.Send("EHLO client.test");
                        var watch = Stopwatch.StartNew();
                        Assert.StartsWith("535 5.7.3", s.Send("AUTH PLAIN " + B64("\0alice\0wrong")));
                        // The reply to a failed attempt is delayed by roughly a second.
                        Assert.True(watch.ElapsedMilliseconds >= 900);
                        // 421 follows without a command and closes the connection.
                        Assert.StartsWith("421 4.7.0", s.Read());
                        Assert.Equal("", s.Read());
                    }
                    using (var s = new Smtp(relay.Port, from))
                    {
                        s.Send("EHLO client.test");
                        // A second failure from the same address on a new connection reaches
                        // AuthLockoutFailures = 2.
                        Assert.StartsWith("535 5.7.3", s.Send("AUTH PLAIN " + B64("\0alice\0wrong")));
                        Assert.StartsWith("421 4.7.0", s.Read());
                    }
                    using (var s = new Smtp(relay.Port, from))
                    {
                        s.Send("EHLO client.test");
                        // While the lockout lasts, even the right password is refused with 454.
                        Assert.StartsWith("454 4.7.0 Too many failed", s.Send("AUTH PLAIN " + B64("\0alice\0secret")));
                    }
                }
            });
        }
    }
}
