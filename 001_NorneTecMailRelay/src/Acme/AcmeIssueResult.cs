using System;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>Ergebnis eines ACME-Ausstellungsdurchlaufs.</summary>
    public sealed class AcmeIssueResult
    {
        /// <summary>Thumbprint des neuen Zertifikats.</summary>
        public string Thumbprint { get; set; }
        /// <summary>
        /// NotAfter of the new certificate, in the time zone X509Certificate2 reports it in.
        /// </summary>
        public DateTime NotAfter { get; set; }
        /// <summary>Thumbprints der entfernten Vorversionen ("Lineage").</summary>
        public System.Collections.Generic.List<string> RemovedThumbprints { get; } = new System.Collections.Generic.List<string>();
    }
}
