using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>
    /// Obtains one certificate: ACME account, order, dns-01 through the configured DNS provider,
    /// finalize, and the result with its key in the certificate store.
    /// </summary>
    public sealed class AcmeIssuer
    {
        private readonly AcmeConfig _acme;
        private readonly AcmeStorage _storage;

        public Action<string> Log { get; set; }
        public Net.ICertificateStore Store { get; set; } = new Net.CertificateStore();
        /// <summary>Finds the authoritative servers and waits for the TXT values; its resolvers can be replaced.</summary>
        public DnsChallengeResolver Resolver { get; set; } = new DnsChallengeResolver();

        public AcmeIssuer(AcmeConfig acme, AcmeStorage storage)
        {
            _acme = acme;
            _storage = storage;
        }

        /// <summary>Trimmed, lower-case, without empty entries and duplicates; "*." stays.</summary>
        public static List<string> NormalizeNames(List<string> names)
        {
            return (names ?? new List<string>()).Where(n => !string.IsNullOrWhiteSpace(n))
                .Select(n => n.Trim().ToLowerInvariant()).Distinct().ToList();
        }

        public AcmeIssueResult Issue(AcmeCertificateConfig cert, CancellationToken ct)
        {
            List<string> names = NormalizeNames(cert.Names);
            if (names.Count == 0) throw new AcmeException("Certificate " + cert.Id + " has no names.");
            DnsProviderConfig providerConfig = ProviderConfig(cert.DnsProviderId);
            IDnsProvider provider = DnsProviders.Create(providerConfig);
            AcmeAccountKey key;
            AcmeClient client = Account(ct, out key);

            Log?.Invoke("Ordering a certificate for " + string.Join(", ", names) + ".");
            AcmeOrder order = client.NewOrder(names);
            var challenges = new List<(AcmeAuthorization Authz, AcmeChallenge Challenge)>();
            foreach (string url in order.Authorizations)
            {
                AcmeAuthorization authz = client.GetAuthorization(url);
                if (authz.Status == "valid")
                {
                    Log?.Invoke("Authorization for " + authz.Identifier + " is still valid.");
                    continue;
                }
                AcmeChallenge challenge = authz.Challenges.FirstOrDefault(c => c.Type == "dns-01")
                    ?? throw new AcmeException("The CA offers no dns-01 challenge for " + authz.Identifier + ".");
                challenges.Add((authz, challenge));
            }
            // A name and its wildcard share one record name, so their values are published together.
            foreach (var group in challenges.GroupBy(c => "_acme-challenge." + c.Authz.Identifier))
            {
                Publish(provider, providerConfig, group.Key,
                    group.Select(c => key.DnsTxtValue(c.Challenge.Token)).Distinct().ToList(), ct, delegate
                    {
                        foreach (var c in group) client.AnswerChallenge(c.Challenge.Url);
                        foreach (var c in group)
                        {
                            AcmeAuthorization done = client.WaitAuthorization(c.Authz.Url);
                            if (done.Status != "valid")
                                throw new AcmeException("Validation of " + (c.Authz.Wildcard ? "*." : "") + c.Authz.Identifier +
                                    " failed (" + done.Status + ")" + (done.Error != null ? ": " + done.Error : "."));
                            Log?.Invoke("Authorization for " + (c.Authz.Wildcard ? "*." : "") + c.Authz.Identifier + " is valid.");
                        }
                    });
            }

            order = client.GetOrder(order.Url);
            if (order.Status != "ready")
                throw new AcmeException("The order is " + order.Status + " instead of ready" + (order.Error != null ? ": " + order.Error : "."));
            AsymmetricAlgorithm certKey;
            byte[] csr = AcmeCertificates.CreateCsr(names, cert.KeyType, out certKey);
            order = client.WaitOrder(client.FinalizeOrder(order, csr));
            if (order.Status != "valid" || string.IsNullOrEmpty(order.Certificate))
                throw new AcmeException("The order ended " + order.Status + (order.Error != null ? ": " + order.Error : "."));
            List<X509Certificate2> chain = AcmeCertificates.ParsePemChain(client.DownloadCertificate(order.Certificate));
            X509Certificate2 issued = AcmeCertificates.Combine(chain[0], certKey);
            // Windows only: elsewhere the platform refuses the friendly name.
            try { issued.FriendlyName = AcmeCertificates.FriendlyName(names, DateTime.UtcNow); }
            catch (PlatformNotSupportedException) { }
            Store.Add(issued);
            Log?.Invoke("Certificate " + issued.Thumbprint + " (" + issued.Issuer + ") valid until " +
                issued.NotAfter.ToString("yyyy-MM-dd HH:mm") + " added to the certificate store.");

            var result = new AcmeIssueResult { Thumbprint = issued.Thumbprint, NotAfter = issued.NotAfter };
            if (cert.RemoveOld)
            {
                List<X509Certificate2> before = Store.List();
                foreach (string thumbprint in AcmeCertificates.RemoveOld(Store, names, issued))
                {
                    result.RemovedThumbprints.Add(thumbprint);
                    Log?.Invoke("Old certificate " + thumbprint + " removed.");
                    X509Certificate2 old = before.FirstOrDefault(c => c.Thumbprint == thumbprint);
                    if (old != null) AcmeCertificates.TryDeletePrivateKey(old);
                }
            }
            return result;
        }

        /// <summary>Publishes a random value at _acme-challenge.&lt;name&gt;, waits until it is visible and removes it.</summary>
        public void TestDns(string providerId, string name, CancellationToken ct)
        {
            if (string.IsNullOrWhiteSpace(name)) throw new AcmeException("No DNS name given.");
            DnsProviderConfig providerConfig = ProviderConfig(providerId);
            string value = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
            Publish(DnsProviders.Create(providerConfig), providerConfig, "_acme-challenge." + DnsWire.NormalizeName(name),
                new List<string> { value }, ct, delegate { });
            Log?.Invoke("DNS test passed.");
        }

        private DnsProviderConfig ProviderConfig(string id)
        {
            return _acme.DnsProviders.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
                ?? throw new AcmeException("The DNS provider '" + id + "' is not configured.");
        }

        /// <summary>The account stored for the directory, or a new one registered and saved.</summary>
        private AcmeClient Account(CancellationToken ct, out AcmeAccountKey key)
        {
            AcmeAccountRecord record = _storage.LoadAccount(_acme.DirectoryUrl, out key);
            if (record == null) key = AcmeAccountKey.Create();
            var client = new AcmeClient(_acme.DirectoryUrl, key, record?.AccountUrl) { Log = Log, Cancellation = ct };
            if (string.IsNullOrEmpty(client.AccountUrl))
            {
                Log?.Invoke("Registering an ACME account for " + _acme.AccountEmail + " at " + _acme.DirectoryUrl +
                    " (terms of service: " + (client.TermsOfService ?? "none") + ").");
                client.RegisterAccount(_acme.AccountEmail, _acme.TermsAccepted);
                _storage.SaveAccount(_acme.DirectoryUrl, client.AccountUrl, _acme.AccountEmail, key);
            }
            return client;
        }

        /// <summary>
        /// Adds the values at the end of the CNAME chain of fqdn, waits until every authoritative server
        /// shows them and the propagation time has passed, runs whileVisible, then removes them again.
        /// </summary>
        private void Publish(IDnsProvider provider, DnsProviderConfig providerConfig, string fqdn, List<string> values,
            CancellationToken ct, Action whileVisible)
        {
            ct.ThrowIfCancellationRequested();
            string target = Resolver.FollowCname(fqdn);
            if (target != DnsWire.NormalizeName(fqdn)) Log?.Invoke(fqdn + " is an alias of " + target + ".");
            AuthoritativeZone zone = Resolver.FindAuthoritative(target);
            provider.CheckRecord(target);
            var tokens = new List<object>();
            try
            {
                foreach (string value in values) tokens.Add(provider.Add(target, zone.Zone, value, Log, ct));
                Resolver.WaitVisible(target, values, Log, ct, zone);
                if (providerConfig.PropagationSeconds > 0)
                {
                    Log?.Invoke("Waiting " + providerConfig.PropagationSeconds + " s for DNS propagation.");
                    Resolver.Clock.Sleep(TimeSpan.FromSeconds(providerConfig.PropagationSeconds), ct);
                }
                whileVisible();
            }
            finally
            {
                for (int i = 0; i < tokens.Count && provider.CanRemove; i++)
                {
                    try { provider.Remove(target, zone.Zone, values[i], tokens[i], Log); }
                    catch (Exception ex) { Log?.Invoke("WARNING: TXT record " + target + " could not be removed: " + ex.Message); }
                }
            }
        }
    }
}
