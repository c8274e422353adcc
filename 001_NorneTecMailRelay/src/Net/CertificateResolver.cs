using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Net
{
    /// <summary>Turns a certificate reference from config (a thumbprint, or else a subject name) into an X509Certificate2 from the
    /// machine's personal store (LocalMachine\My).</summary>
    public static class CertificateResolver
    {
        /// <summary>The certificate for this reference; null if the reference is empty or no matching certificate is found.</summary>
        /// <param name="requirePrivateKey">Whether only certificates with a private key qualify; a server/client certificate needs one.</param>
        public static X509Certificate2 Resolve(CertificateRef reference, bool requirePrivateKey = true)
        {
            if (reference == null || reference.IsEmpty) return null;
            // OpenExistingOnly fails instead of creating the store when it doesn't exist.
            using (var store = CertificateStore.Open(OpenFlags.OpenExistingOnly))
            {
                DateTime now = DateTime.Now;
                IEnumerable<X509Certificate2> candidates = store.Certificates;
                if (!string.IsNullOrWhiteSpace(reference.Thumbprint))
                {
                    string tp = Normalize(reference.Thumbprint);
                    // A thumbprint match is not filtered on validity dates, so an expired
                    // certificate can still be chosen this way.
                    candidates = candidates.Where(c => string.Equals(c.Thumbprint, tp, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // Subject may be saved as "contoso.com" or "CN=contoso.com"; both match the certificate the user picked.
                    string name = reference.Subject.Trim();
                    if (name.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) name = name.Substring(3);
                    // Subject matching accepts only certificates that are currently within their
                    // validity dates.
                    candidates = candidates.Where(c => Matches(c, name) && c.NotBefore <= now && c.NotAfter > now);
                }
                if (requirePrivateKey) candidates = candidates.Where(c => c.HasPrivateKey);
                // Newest expiry first: if there are two currently valid certificates with the same name during a rollover, the one being rolled in wins.
                return candidates.OrderByDescending(c => c.NotAfter).FirstOrDefault();
            }
        }

        /// <summary>Every certificate with a private key in the machine's personal store, ordered by subject.</summary>
        public static List<X509Certificate2> ListMachineCertificates()
        {
            using (var store = CertificateStore.Open(OpenFlags.OpenExistingOnly))
            {
                return store.Certificates.Where(c => c.HasPrivateKey).OrderBy(c => c.Subject).ToList();
            }
        }

        /// <summary>The certificate's DNS names: the subject's simple name plus the Subject Alternative Name extension's DNS entries.
        /// Distinct, case-insensitive.</summary>
        public static IEnumerable<string> DnsNames(X509Certificate2 cert)
        {
            var names = new List<string>();
            string simple = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            if (!string.IsNullOrEmpty(simple)) names.Add(simple);
            foreach (X509Extension ext in cert.Extensions)
            {
                if (ext.Oid?.Value != "2.5.29.17") continue;    // id-ce-subjectAltName
                // The Windows text formatting of the SAN extension is parsed, so its label and
                // separator may be "DNS Name=" or "DNS:".
                string[] entries = ext.Format(false).Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string entry in entries)
                {
                    string e = entry.Trim();
                    int sep = e.IndexOf('=');
                    if (sep < 0) sep = e.IndexOf(':');
                    if (sep > 0 && e.Substring(0, sep).IndexOf("DNS", StringComparison.OrdinalIgnoreCase) >= 0)
                        names.Add(e.Substring(sep + 1).Trim());
                }
            }
            return names.Distinct(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>True if the certificate is valid for `hostName`: an exact name or a wildcard `*.example.com` (one label).</summary>
        public static bool Matches(X509Certificate2 cert, string hostName)
        {
            foreach (string name in DnsNames(cert))
            {
                if (string.Equals(name, hostName, StringComparison.OrdinalIgnoreCase)) return true;
                // Only the first label is replaced by the wildcard: *.a.com matches x.a.com but
                // not a.com or y.x.a.com.
                if (name.StartsWith("*.") && hostName.IndexOf('.') > 0 &&
                    string.Equals(name.Substring(2), hostName.Substring(hostName.IndexOf('.') + 1), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>Removes everything but hex characters, uppercased: certificate management tools have been known to pad the
        /// thumbprint they display with invisible mark characters, so copied values can contain more than the hash itself.</summary>
        public static string Normalize(string thumbprint) =>
            new string((thumbprint ?? "").Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();

        /// <summary>True if the certificate may be used for client authentication (id-kp-clientAuth in the extended key
        /// usage extension). A certificate with no extended key usage extension at all is valid for any purpose and passes.</summary>
        public static bool HasClientAuthEku(X509Certificate2 cert)
        {
            foreach (X509Extension ext in cert.Extensions)
            {
                // Only the first EKU extension is checked.
                if (ext is X509EnhancedKeyUsageExtension eku)
                    return eku.EnhancedKeyUsages.Cast<System.Security.Cryptography.Oid>().Any(o => o.Value == "1.3.6.1.5.5.7.3.2");
            }
            return true;
        }

    }
}
