using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>
    /// X.509 material for ACME: CSR (RFC 2986) and handling of the chain that comes back.
    /// </summary>
    public static class AcmeCertificates
    {
        /// <summary>Prefix of the <see cref="X509Certificate2.FriendlyName"/> of ACME-issued certificates.</summary>
        public const string FriendlyNamePrefix = "MailRelay ACME ";

        /// <summary>
        /// The date is the local calendar date of nowUtc, so two issuances on the same local day
        /// get the same friendly name; names must be non-empty because only names[0] is used.
        /// </summary>
        public static string FriendlyName(IList<string> names, DateTime nowUtc)
        {
            return FriendlyNamePrefix + names[0] + " " + nowUtc.ToLocalTime().ToString("yyyy-MM-dd");
        }

        /// <summary>
        /// Builds the CSR (DER, PKCS#10) for <paramref name="names"/>; the SAN DNS names
        /// are taken 1:1 from the list.  The new CNG key is handed out via
        /// <paramref name="key"/>.
        /// </summary>
        public static byte[] CreateCsr(IList<string> names, Configuration.AcmeKeyType keyType, out AsymmetricAlgorithm key)
        {
            if (names == null || names.Count == 0)
                throw new AcmeException("The certificate has no names.");

            // The first name becomes the CN; every name, including the first, is also added to the
            // SAN, which is what the comparisons in CoversAll and IsLineage read.
            var subject = new X500DistinguishedName("CN=" + names[0]);
            var san = new SubjectAlternativeNameBuilder();
            foreach (var n in names) san.AddDnsName(n);

            CertificateRequest req;
            switch (keyType)
            {
                case Configuration.AcmeKeyType.EcdsaP256:
                case Configuration.AcmeKeyType.EcdsaP384:
                {
                    // The curve and the hash are paired: P-256 signs with SHA-256 and P-384 with
                    // SHA-384.
                    var ecdsa = ECDsa.Create(keyType == Configuration.AcmeKeyType.EcdsaP256
                        ? ECCurve.NamedCurves.nistP256 : ECCurve.NamedCurves.nistP384);
                    key = ecdsa;
                    req = new CertificateRequest(subject, ecdsa,
                        keyType == Configuration.AcmeKeyType.EcdsaP256 ? HashAlgorithmName.SHA256 : HashAlgorithmName.SHA384);
                    break;
                }
                // Every key type other than the two ECDSA curves falls through to RSA, and only
                // Rsa3072 gets 3072 bits; any other value gets 2048.
                default:
                {
                    var rsa = RSA.Create(keyType == Configuration.AcmeKeyType.Rsa3072 ? 3072 : 2048);
                    key = rsa;
                    req = new CertificateRequest(subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    break;
                }
            }
            // The SAN extension is non-critical because the subject is not empty.
            req.CertificateExtensions.Add(san.Build(critical: false));
            return req.CreateSigningRequest();
        }

        /// <summary>Parses the PEM chain from the ACME server into X509 blobs.</summary>
        public static List<X509Certificate2> ParsePemChain(string pem)
        {
            var result = new List<X509Certificate2>();
            var rx = new Regex(@"-----BEGIN CERTIFICATE-----(.*?)-----END CERTIFICATE-----", RegexOptions.Singleline);
            // A null chain is treated like an empty one and ends in the "no certificate" exception
            // rather than a null reference.
            foreach (Match m in rx.Matches(pem ?? ""))
            {
                // Line breaks inside the PEM body are stripped before decoding, because
                // Convert.FromBase64String rejects embedded whitespace.
                var b64 = Regex.Replace(m.Groups[1].Value, @"\s+", "");
                result.Add(new X509Certificate2(Convert.FromBase64String(b64)));
            }
            if (result.Count == 0)
                throw new AcmeException("The ACME server returned no certificate.");
            return result;
        }

        /// <summary>Binds the private key back (the leaf is the first certificate of the chain).</summary>
        public static X509Certificate2 Combine(X509Certificate2 leaf, AsymmetricAlgorithm key)
        {
            // The key must be the one returned by CreateCsr for this order; CopyWithPrivateKey
            // throws if it does not match the leaf's public key.
            if (key is RSA rsa) return leaf.CopyWithPrivateKey(rsa);
            if (key is ECDsa ecdsa) return leaf.CopyWithPrivateKey(ecdsa);
            throw new AcmeException("Unsupported key type.");
        }

        /// <summary>
        /// Does the certificate cover at least the requested name list?  (Exact DNS-name match.)
        /// </summary>
        public static bool CoversAll(X509Certificate2 cert, IEnumerable<string> names)
        {
            // This is a superset test: a certificate with extra names still counts as covering,
            // and an empty name list is covered by any certificate.
            var have = new HashSet<string>(Net.CertificateResolver.DnsNames(cert), StringComparer.OrdinalIgnoreCase);
            return names.All(have.Contains);
        }

        /// <summary>
        /// Is the certificate an ACME certificate of exactly that lineage (friendly-name
        /// prefix and same set of names)?
        /// </summary>
        public static bool IsLineage(X509Certificate2 cert, IEnumerable<string> names)
        {
            string fn;
            // Reading FriendlyName can throw for some store entries; such a certificate is treated
            // as having no friendly name and so is not in the lineage.
            try { fn = cert.FriendlyName ?? ""; } catch (Exception) { fn = ""; }
            if (!fn.StartsWith(FriendlyNamePrefix, StringComparison.Ordinal)) return false;

            var want = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            var have = new HashSet<string>(Net.CertificateResolver.DnsNames(cert), StringComparer.OrdinalIgnoreCase);
            // Unlike CoversAll, the name sets must be equal, so a certificate with an extra or a
            // missing name belongs to a different lineage and is never removed here.
            return want.SetEquals(have);
        }

        /// <summary>The currently valid certificate with private key that covers all names and expires last.</summary>
        public static X509Certificate2 FindCurrent(Net.ICertificateStore store, IList<string> names, DateTime nowUtc)
        {
            // NotBefore and NotAfter are local times, so the clock is converted before comparing.
            var now = nowUtc.ToLocalTime();
            var candidates = store.List()
                .Where(c => c.HasPrivateKey && c.NotBefore <= now && c.NotAfter > now && CoversAll(c, names));
            return candidates.OrderByDescending(c => c.NotAfter).FirstOrDefault();
        }

        /// <summary>
        /// Removes older ACME certificates of the lineage from the store, keeping the current one
        /// and the newest previous one; returns the removed thumbprints.
        /// </summary>
        public static List<string> RemoveOld(Net.ICertificateStore store, IList<string> names, X509Certificate2 current)
        {
            var removed = new List<string>();
            // The current certificate is excluded by thumbprint before sorting, so Skip(1) keeps
            // the newest other lineage member, whatever its expiry. With four members expiring on
            // 1 May, 1 Apr, 1 Mar and 1 Feb (current = 1 May), the 1 Mar and 1 Feb ones are
            // removed.
            var olds = store.List()
                .Where(c => !string.Equals(c.Thumbprint, current.Thumbprint, StringComparison.OrdinalIgnoreCase)
                            && IsLineage(c, names))
                .OrderByDescending(c => c.NotAfter)
                .Skip(1)                                     // keep a previous cert as a grace period
                .ToList();
            foreach (var c in olds)
            {
                store.Remove(c);
                removed.Add(c.Thumbprint);
            }
            return removed;
        }

        /// <summary>
        /// Deletes the private key container of an old certificate (CNG keys, or a CSP key
        /// that is no longer persisted).
        /// </summary>
        public static void TryDeletePrivateKey(X509Certificate2 cert)
        {
            try
            {
                // The key container is deleted only after the certificate is gone from the store,
                // as the catch below relies on.
                if (!cert.HasPrivateKey) return;
                var rsa = cert.GetRSAPrivateKey();
                if (rsa is RSACng rc) { rc.Key.Delete(); return; }
                // A CSP key is not deleted directly: PersistKeyInCsp = false followed by Clear
                // drops the persisted container.
                if (rsa is RSACryptoServiceProvider csp) { csp.PersistKeyInCsp = false; csp.Clear(); return; }
                var ec = cert.GetECDsaPrivateKey();
                if (ec is ECDsaCng ec2) ec2.Key.Delete();
            }
            catch (Exception) { /* provider issue -- the certificate itself is already gone from the store */ }
        }
    }
}
