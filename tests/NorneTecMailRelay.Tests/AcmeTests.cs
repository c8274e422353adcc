using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NorneTec.MailRelay.Acme;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Server;
using Xunit;

namespace NorneTec.MailRelay.Tests
{
    /// <summary>Debian's pebble on loopback with its own certificate, trusted through the global
    /// ServicePointManager validation that AcmeHttp's requests use; DNS goes to the stand-in on 127.0.0.2
    /// (stubs/cloudflare_dns.py, started by tests/sandbox/inside).</summary>
    public sealed class Pebble : IDisposable
    {
        /// <summary>
        /// A fresh temp directory per fixture keeps the cert, key and config of separate runs
        /// apart.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pebble-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// The ACME listener's port. The management listener gets its own free port in the config
        /// below.
        /// </summary>
        public readonly int Port = TestRelay.FreePort();
        private readonly Process _process;

        public Pebble()
        {
            Directory.CreateDirectory(Dir);
            using (var key = ECDsa.Create(ECCurve.NamedCurves.nistP256))
            {
                var req = new CertificateRequest("CN=pebble", key, HashAlgorithmName.SHA256);
                var san = new SubjectAlternativeNameBuilder();
                san.AddIpAddress(IPAddress.Loopback);
                req.CertificateExtensions.Add(san.Build());
                X509Certificate2 cert = req.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
                File.WriteAllText(Path.Combine(Dir, "cert.pem"), cert.ExportCertificatePem());
                File.WriteAllText(Path.Combine(Dir, "key.pem"), key.ExportPkcs8PrivateKeyPem());
                string thumbprint = cert.Thumbprint;
                // The callback accepts only a certificate whose hash string equals this
                // certificate's thumbprint; both are the SHA-1 hash in hex. The callback is
                // process-wide, so Dispose clears it.
                ServicePointManager.ServerCertificateValidationCallback = (s, c, ch, e) => c?.GetCertHashString() == thumbprint;
            }
            // Pebble listens on Port for ACME and on a second free port for management, and serves
            // TLS from the PEM files just written.
            File.WriteAllText(Path.Combine(Dir, "pebble.json"), "{\"pebble\":{\"listenAddress\":\"127.0.0.1:" + Port +
                "\",\"managementListenAddress\":\"127.0.0.1:" + TestRelay.FreePort() + "\",\"certificate\":\"" + Dir +
                "/cert.pem\",\"privateKey\":\"" + Dir + "/key.pem\"}}");
            var psi = new ProcessStartInfo("pebble", "-config " + Dir + "/pebble.json -dnsserver 127.0.0.2:53")
            {
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // These two variables turn off pebble's random validation delay and its random
            // rejection of good nonces. Either would slow the tests or make them fail at random.
            psi.Environment["PEBBLE_VA_NOSLEEP"] = "1";
            psi.Environment["PEBBLE_WFE_NONCEREJECT"] = "0";
            _process = Process.Start(psi);
            // Empty handlers plus the async reads keep draining the redirected output, so pebble
            // never blocks on a full pipe.
            _process.OutputDataReceived += delegate { };
            _process.ErrorDataReceived += delegate { };
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Polls the port every 100 ms. The exception filter catches failures while i is 0 to
            // 99, so after about 10 s the 101st failure propagates and the constructor throws.
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", Port)) break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(100); }
            }
        }

        public string DirectoryUrl => "https://127.0.0.1:" + Port + "/dir";

        public void Dispose()
        {
            // Restores default certificate validation for the rest of the test run.
            ServicePointManager.ServerCertificateValidationCallback = null;
            // Errors are ignored: the process may already have exited, or the directory may be in
            // use.
            try { _process.Kill(); _process.WaitForExit(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }
    }

    public class AcmeTests : IClassFixture<Pebble>
    {
        private readonly Pebble _pebble;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own random name.
        /// Certificates and _acme-challenge records from different tests therefore never collide.
        /// </summary>
        private readonly string _name = "r" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".example.test";

        public AcmeTests(Pebble pebble) { _pebble = pebble; }

        /// <summary>ACME enabled against pebble: provider "cf" with the stand-in's token, "bad" with a wrong one;
        /// certificate "cert1" for the name and its wildcard through cf, "cert2" through bad.</summary>
        private TestRelay Start()
        {
            var relay = new TestRelay((c, vs) =>
            {
                AcmeConfig acme = c.Global.Acme;
                acme.Enabled = true;
                acme.DirectoryUrl = _pebble.DirectoryUrl;
                acme.AccountEmail = "admin@example.test";
                acme.TermsAccepted = true;
                // Builds two providers that differ only in token and Id: "test-token" becomes
                // "cf", and the other becomes "bad". Both point at the same Cloudflare-style API
                // on 127.0.0.2.
                foreach (string token in new[] { "test-token", "bad-token" })
                {
                    acme.DnsProviders.Add(new DnsProviderConfig
                    {
                        Id = token == "test-token" ? "cf" : "bad", Type = DnsProviderType.Cloudflare, PropagationSeconds = 1,
                        Settings = new List<NameValue>
                        {
                            new NameValue { Name = "ApiToken", Value = token },
                            new NameValue { Name = "ApiUrl", Value = "http://127.0.0.2:8089/client/v4" }
                        }
                    });
                }
                // cert1 covers the name and its wildcard with a P-256 key through cf. cert2 uses
                // the bad provider, so its issuance fails at the first API call.
                acme.Certificates.Add(new AcmeCertificateConfig { Id = "cert1", Names = { _name, "*." + _name }, KeyType = AcmeKeyType.EcdsaP256, DnsProviderId = "cf" });
                acme.Certificates.Add(new AcmeCertificateConfig { Id = "cert2", Names = { _name }, DnsProviderId = "bad" });
            }).Start();
            // Reads the engine's private module list by reflection. Single throws unless exactly
            // one AcmeModule is present.
            var modules = (List<IRelayModule>)typeof(RelayEngine).GetField("_modules", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(relay.Engine);
            // The ConfigureIssuer hook swaps in a resolver that queries only 127.0.0.2. It polls
            // every 200 ms and gives up after 10 s.
            modules.OfType<AcmeModule>().Single().ConfigureIssuer = i => i.Resolver =
                new DnsChallengeResolver { PublicResolvers = new[] { IPAddress.Parse("127.0.0.2") }, PollInterval = TimeSpan.FromMilliseconds(200), VisibleTimeout = TimeSpan.FromSeconds(10) };
            return relay;
        }

        private static AcmeCertificateStatus Status(TestRelay relay, string id)
        {
            // acme.status returns one JSON entry per certificate. Single throws if the id is
            // missing or repeated.
            AdminResponse r = relay.Engine.Execute(new AdminRequest("acme.status"));
            Assert.True(r.Ok, r.Error);
            return AdminData.Parse<List<AcmeCertificateStatus>>(r.Data).Single(s => s.Id == id);
        }

        private static AcmeCertificateStatus IssueAndWait(TestRelay relay, string id)
        {
            // acme.issue only starts a background job; the reply confirms the start, not the
            // result.
            AdminResponse r = relay.Engine.Execute(new AdminRequest("acme.issue", "id", id));
            Assert.Equal("Issuance of " + id + " started; follow acme.status.", r.Message);
            DateTime end = DateTime.UtcNow.AddSeconds(60);
            AcmeCertificateStatus s;
            // Waiting also while LastResult is null covers the moment before the job sets Running.
            // After 60 s the test fails and reports the job log.
            while ((s = Status(relay, id)).Running || s.LastResult == null)
            {
                Assert.True(DateTime.UtcNow < end, "issuance still running: " + s.Log);
                Thread.Sleep(200);
            }
            return s;
        }

        [Fact]
        public void TestDnsPublishesWaitsAndRemovesTheValueAndReportsABadToken()
        {
            // The override is static state that every later test would see, hence the finally.
            LicenseState.TestOverride = new LicenseInfo { Edition = Edition.Professional };
            try
            {
                using (TestRelay relay = Start())
                {
                    // The DNS test publishes a TXT record under _acme-challenge.<name>, checks it
                    // on the authoritative server, waits out PropagationSeconds and deletes the
                    // record.
                    AdminResponse ok = relay.Engine.Execute(new AdminRequest("acme.testdns", "provider", "cf", "name", _name));
                    Assert.True(ok.Ok, ok.Error + "\n" + ok.Message);
                    string fqdn = "_acme-challenge." + _name;
                    // Each \s+ allows any whitespace or line break between the logged steps. The
                    // regex metacharacters in the fixed text are escaped.
                    Assert.Matches("Cloudflare: TXT record " + fqdn + " created.\\s+" +
                        "Authoritative zone example.test: ns1.example.test \\(127.0.0.2\\)\\s+TXT value\\(s\\) visible on all 1 authoritative server\\(s\\) \\(TTL 60 s\\).\\s+" +
                        "Waiting 1 s for DNS propagation.\\s+Cloudflare: TXT record " + fqdn + " deleted.\\s+DNS test passed.", ok.Message);

                    // With the wrong token, the API's 403 on the zone lookup comes back verbatim
                    // as the error.
                    AdminResponse bad = relay.Engine.Execute(new AdminRequest("acme.testdns", "provider", "bad", "name", _name));
                    Assert.False(bad.Ok);
                    Assert.Equal("Cloudflare API GET /zones: HTTP 403 10000: Authentication error", bad.Error);
                }
            }
            finally { LicenseState.TestOverride = null; }
        }

        [Fact]
        public void IssueObtainsACertificateForANameAndItsWildcardIntoTheStoreAndStatusReportsIt()
        {
            LicenseState.TestOverride = new LicenseInfo { Edition = Edition.Professional };
            string thumbprint = null;
            try
            {
                using (TestRelay relay = Start())
                {
                    AcmeCertificateStatus s = IssueAndWait(relay, "cert1");
                    thumbprint = s.Thumbprint;
                    // The success message embeds the thumbprint, and the Failures counter stays at
                    // zero.
                    Assert.StartsWith("OK: certificate " + thumbprint + " valid until ", s.LastResult);
                    Assert.Equal(0, s.Failures);
                    Assert.NotNull(s.NotAfter);
                    Assert.Contains("TXT value(s) visible on all 1 authoritative server(s)", s.Log);
                    // The issued certificate is in the relay's store with its private key, signed
                    // by pebble's intermediate. Resolving by subject name picks it up.
                    X509Certificate2 cert = new CertificateStore().List().Single(c => c.Thumbprint == thumbprint);
                    Assert.True(cert.HasPrivateKey);
                    Assert.StartsWith("CN=Pebble Intermediate CA", cert.Issuer);
                    Assert.Equal(thumbprint, CertificateResolver.Resolve(new CertificateRef { Subject = _name })?.Thumbprint);
                }
            }
            finally
            {
                LicenseState.TestOverride = null;
                // Removes the issued certificate so the store does not grow across runs. If
                // issuance failed, thumbprint is null and nothing matches.
                foreach (X509Certificate2 c in new CertificateStore().List().Where(c => c.Thumbprint == thumbprint))
                    new CertificateStore().Remove(c);
            }
        }

        [Fact]
        public void AFailedIssuanceRecordsItsErrorAndBackoff()
        {
            LicenseState.TestOverride = new LicenseInfo { Edition = Edition.Professional };
            try
            {
                using (TestRelay relay = Start())
                {
                    // Taken before issuing, so before plus Backoff(1) bounds the retry time from
                    // below.
                    DateTime before = DateTime.UtcNow;
                    AcmeCertificateStatus s = IssueAndWait(relay, "cert2");
                    Assert.Equal(1, s.Failures);
                    Assert.Equal("Cloudflare API GET /zones: HTTP 403 10000: Authentication error", s.LastResult);
                    Assert.Null(s.Thumbprint);
                    // The persisted state holds the same error. RetryNotBeforeUtc must fall
                    // between this run's start and now, each plus the first backoff.
                    AcmeCertState state = AcmeStorage.ForConfig(relay.Config).GetState("cert2");
                    Assert.Equal(s.LastResult, state.LastError);
                    Assert.InRange(state.RetryNotBeforeUtc.Value, before + AcmeSchedule.Backoff(1), DateTime.UtcNow + AcmeSchedule.Backoff(1));
                }
            }
            finally { LicenseState.TestOverride = null; }
        }

        [Fact]
        public void WithoutProfessionalIssueAnswersInactive()
        {
            // No licence override here, so the admin command refuses outright instead of starting
            // a job.
            using (TestRelay relay = Start())
            {
                AdminResponse r = relay.Engine.Execute(new AdminRequest("acme.issue", "id", "cert1"));
                Assert.False(r.Ok);
                Assert.Equal("ACME is inactive: a Professional license is required.", r.Error);
            }
        }
    }
}
