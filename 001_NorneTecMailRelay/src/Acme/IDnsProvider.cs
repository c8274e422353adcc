using System;
using System.Threading;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>Publishes dns-01 TXT values through a DNS hosting API.</summary>
    public interface IDnsProvider
    {
        /// <summary>False when values stay published (the provider cannot delete them).</summary>
        bool CanRemove { get; }

        /// <summary>Throws when the provider cannot serve this record name (after CNAMEs were followed).</summary>
        void CheckRecord(string fqdn);

        /// <summary>Adds one TXT value; the returned token is handed back to <see cref="Remove"/>.</summary>
        object Add(string fqdn, string zone, string value, Action<string> log, CancellationToken ct);

        void Remove(string fqdn, string zone, string value, object token, Action<string> log);
    }
}
