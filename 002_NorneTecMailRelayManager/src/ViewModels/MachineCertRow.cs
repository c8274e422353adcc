/*
 * Holds one plain row of machine certificate data for a list view, with the expiry text and tone
 * computed from NotAfter compared with the current local time; expired certificates are marked
 * Danger, those expiring within 30 days Warn with a day count, and the rest Ok.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>One row of the machine certificate list.</summary>
    internal sealed class MachineCertRow
    {
        public string Subject { get; set; }
        public List<string> DnsNames { get; set; } = new List<string>();
        public string DnsText { get; set; }
        public string Issuer { get; set; }
        public DateTime NotAfter { get; set; }
        public string Thumbprint { get; set; }
        public bool ClientAuth { get; set; }
        public string ClientAuthText { get { return ClientAuth ? "Yes" : "No"; } }
        public string UsedBy { get; set; }

        public string ExpiresText
        {
            get
            {
                // Floored days: 12.7 days left shows "(12 days)", 45 days left shows only the
                // date, and any time past NotAfter gives -1 or less and "(expired)".
                var days = (int)Math.Floor((NotAfter - DateTime.Now).TotalDays);
                return NotAfter.ToString("yyyy-MM-dd", CultureInfo.CurrentCulture) + (days < 0 ? " (expired)" : days < 30 ? $" ({days} days)" : "");
            }
        }

        public Tone Tone { get { return NotAfter < DateTime.Now ? Manager.Tone.Danger : NotAfter < DateTime.Now.AddDays(30) ? Manager.Tone.Warn : Manager.Tone.Ok; } }
    }
}
