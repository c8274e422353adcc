using System;
using Admin = NorneTec.MailRelay.Admin;

namespace NorneTec.MailRelay.Licensing
{
    /// <summary>
    /// Product editions: Lite is free with limited capability, Professional is
    /// the paid edition. Limits always fail gracefully - mail relaying itself is
    /// never blocked by a license problem.
    /// </summary>
    public enum Edition
    {
        Lite,
        Professional
    }

    /// <summary>
    /// License data as the rest of the product sees it: the edition view
    /// derived from the license component (LicenseClient) is copied into the
    /// Shared object - nobody else reads the component itself.
    /// </summary>
    public sealed class LicenseInfo
    {
        /// <summary>Lite: free, limited capability. Professional: the paid edition.</summary>
        public Edition Edition { get; set; }

        /// <summary>Licensee text.</summary>
        public string Licensee { get; set; } = "";

        /// <summary>Non-secret reference: the masked product key.</summary>
        public string LicenseId { get; set; } = "";

        /// <summary>License expiry; null when unlimited or unknown.</summary>
        public DateTime? ExpiresUtc { get; set; }

        /// <summary>License parameter MaxServers.</summary>
        public int MaxServers { get; set; }

        /// <summary>The license currently entitles to the Professional edition.</summary>
        public bool IsValid { get; set; }

        /// <summary>Raw license state; -1 while the component is not available.</summary>
        public int State { get; set; }

        /// <summary>Problem text of the last license check (empty when there is nothing to report).</summary>
        public string Problem { get; set; } = "";

        /// <summary>English edition text for logs.</summary>
        public string EditionText =>
            Edition == Edition.Professional ? "Professional" : "Lite (free)";

        /// <summary>True if a Pro feature is available with this license.</summary>
        public bool Has(ProFeature feature)
        {
            // Every Pro feature is currently tied to the edition alone; the feature argument is
            // not consulted.
            return Edition == Edition.Professional;
        }

        /// <summary>A Lite object (problem as text; tests and first use).</summary>
        public static LicenseInfo Lite(string problem = "")
        {
            return new LicenseInfo { Edition = Edition.Lite, Problem = problem ?? "" };
        }

        /// <summary>
        /// Copies all values of <paramref name="other"/> into this object - the Shared
        /// object content is replaced this way with no new references needed.
        /// </summary>
        internal void CopyFrom(LicenseInfo other)
        {
            // Updates field by field, so a reader without the Shared lock may briefly see a mix of
            // old and new values.
            Edition = other.Edition;
            Licensee = other.Licensee ?? "";
            LicenseId = other.LicenseId ?? "";
            ExpiresUtc = other.ExpiresUtc;
            MaxServers = other.MaxServers;
            IsValid = other.IsValid;
            Problem = other.Problem ?? "";
            State = other.State;
        }
    }

    /// <summary>
    /// The entry point for the license data: initializes and exposes the Shared LicenseInfo object.
    /// </summary>
    public static class LicenseManager
    {
        /// <summary>Returns the Shared object after the first full license check.</summary>
        public static LicenseInfo Load(string path)
        {
            LicenseClient.Instance.EnsureInitialized();
            return LicenseClient.Instance.Shared;
        }
    }
}
