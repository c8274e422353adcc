using System;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>Result of one ACME issuance run.</summary>
    public sealed class AcmeIssueResult
    {
        /// <summary>Thumbprint of the new certificate.</summary>
        public string Thumbprint { get; set; }
        /// <summary>
        /// NotAfter of the new certificate, in the time zone X509Certificate2 reports it in.
        /// </summary>
        public DateTime NotAfter { get; set; }
        /// <summary>Thumbprints of the removed previous versions ("lineage").</summary>
        public System.Collections.Generic.List<string> RemovedThumbprints { get; } = new System.Collections.Generic.List<string>();
    }
}
