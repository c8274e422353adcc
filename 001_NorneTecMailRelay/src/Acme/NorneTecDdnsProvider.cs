using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>
    /// NorneTec DDNS: one append-only TXT record per account, reached through a CNAME
    /// _acme-challenge.&lt;domain&gt; → record created once by the user. Updates are dyndns2-style
    /// requests with HTTP basic authentication.
    /// </summary>
    public sealed class NorneTecDdnsProvider : IDnsProvider
    {
        readonly string _url, _hostName, _record, _user, _password;
        public string DisplayName { get; set; } = "NorneTec DDNS";
        public bool CanRemove => false;

        public NorneTecDdnsProvider(string url, string hostName, string record, string user, string password)
        {
            _url = url.TrimEnd('/');
            _hostName = hostName;
            _record = DnsWire.NormalizeName(record);
            _user = user;
            _password = password;
        }

        public void CheckRecord(string fqdn)
        {
            if (DnsWire.NormalizeName(fqdn) != _record)
                throw new AcmeException("NorneTec DDNS: the challenge name leads to " + fqdn + ", not to the DDNS record " +
                    _record + ". Create the CNAME _acme-challenge.<domain> → " + _record + " once.");
        }

        public object Add(string fqdn, string zone, string value, Action<string> log, CancellationToken ct)
        {
            var r = AcmeHttp.Send("GET", _url + "/nic/update?hostname=" + Uri.EscapeDataString(_hostName) +
                "&record=" + Uri.EscapeDataString(_record) + "&txt=" + Uri.EscapeDataString(value),
                new Dictionary<string, string>
                {
                    ["Authorization"] = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(_user + ":" + _password))
                });
            // dyndns2 answers "good" or "nochg" on success, a code such as "badauth" otherwise.
            string answer = r.Text.Trim();
            if (!r.IsSuccess || !(answer.StartsWith("good", StringComparison.OrdinalIgnoreCase) ||
                                  answer.StartsWith("nochg", StringComparison.OrdinalIgnoreCase)))
                throw new AcmeException("NorneTec DDNS update: HTTP " + r.Status + " " +
                    DnsProviders.Short(DnsProviders.PlainText(answer)));
            log?.Invoke("NorneTec DDNS: TXT value appended to " + _record + ".");
            return null;
        }

        // Append-only: values are never removed (CanRemove is false).
        public void Remove(string fqdn, string zone, string value, object token, Action<string> log) { }
    }
}
