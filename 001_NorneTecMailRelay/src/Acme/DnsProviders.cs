/*
 * Turns a configured DNS provider account into an IDnsProvider that can create and delete the
 * challenge TXT record. Create picks the provider class from the configured type and reads its
 * settings through Required and Optional, which match names ignoring case and decrypt protected
 * values. The two REST providers here follow one pattern: a private Api helper adds the
 * authentication header, sends JSON and turns error replies into AcmeException. Their Add resolves
 * the zone id, creates the TXT record and returns a two-string token of zone id and record id,
 * which Remove uses to delete that record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Acme
{
    // factory: configured DNS provider accounts -> IDnsProvider instances
    public static class DnsProviders
    {
        /// <summary>
        /// TTL in seconds given to every TXT record the REST providers create.
        /// </summary>
        public const int TxtTtl = 60;

        public const string CloudflareApi = "https://api.cloudflare.com/client/v4";
        public const string IonosApi = "https://api.hosting.ionos.com/dns/v1";

        public static IDnsProvider Create(DnsProviderConfig cfg)
        {
            if (cfg == null) throw new ArgumentNullException(nameof(cfg));
            // Each case reads its required settings first, so a missing one throws before any
            // provider is built. Only API and service URLs have defaults.
            switch (cfg.Type)
            {
                case DnsProviderType.Cloudflare:
                    return new CloudflareDnsProvider(
                        Required(cfg, "ApiToken"),
                        Optional(cfg, "ApiUrl") ?? CloudflareApi)
                    { DisplayName = Label(cfg) };
                case DnsProviderType.Ionos:
                    return new IonosDnsProvider(
                        Required(cfg, "ApiKey"),
                        Optional(cfg, "ApiUrl") ?? IonosApi)
                    { DisplayName = Label(cfg) };
                // This provider needs host name, record, user and password, and only its URL has a
                // default.
                case DnsProviderType.NorneTecDdns:
                    return new NorneTecDdnsProvider(
                        Optional(cfg, "Url") ?? "https://ddns.nornetec.com/",
                        Required(cfg, "HostName"),
                        Required(cfg, "Record"),
                        Required(cfg, "User"),
                        Required(cfg, "Password"))
                    { DisplayName = Label(cfg) };
                case DnsProviderType.Script:
                    return new ScriptDnsProvider(Required(cfg, "Path"))
                    { DisplayName = Label(cfg) };
                default:
                    throw new AcmeException("Unknown DNS provider type " + cfg.Type + ".");
            }
        }

        /// <summary>
        /// Display label: Name, or Id when Name is empty, followed by the type in parentheses.
        /// </summary>
        static string Label(DnsProviderConfig cfg) =>
            (string.IsNullOrEmpty(cfg.Name) ? cfg.Id : cfg.Name) + " (" + cfg.Type + ")";

        public static string Optional(DnsProviderConfig cfg, string name)
        {
            var s = cfg.Settings?.FirstOrDefault(
                x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
            // A missing setting and an empty one both count as absent, so Required rejects both.
            if (s == null || string.IsNullOrEmpty(s.Value)) return null;

            // a protected setting that cannot be opened (machine key gone) is a
            // configuration problem worth naming, not a raw FormatException
            if (!s.Protected) return s.Value.Trim();
            // Protected values are returned as decrypted, without the trimming that plain values
            // get. Any decryption failure becomes an AcmeException that names the setting and the
            // exception type but not the value.
            try
            {
                return ConfigStore.UnprotectSecret(s.Value);
            }
            catch (Exception ex)
            {
                throw new AcmeException("DNS provider " + cfg +
                    ": setting " + name + " cannot be decrypted on this computer (" +
                    ex.GetType().Name + ").");
            }
        }

        public static string Required(DnsProviderConfig cfg, string name)
        {
            string v = Optional(cfg, name);
            if (v == null)
                throw new AcmeException("DNS provider " + cfg + ": setting " + name + " is missing.");
            return v;
        }

        internal static string PlainText(string html)
        {
            // Tags become spaces. Splitting on an empty separator array splits on whitespace and
            // drops empty entries, so "<p>a</p>\n<b>b</b>" becomes "a b".
            string t = Regex.Replace(html ?? "", "<[^>]+>", " ");
            return string.Join(" ", t.Split(new char[0], StringSplitOptions.RemoveEmptyEntries));
        }

        internal static string Short(string text, int max = 200)
        {
            // Null gives an empty string. A 250-character text with max 200 becomes its first 200
            // characters plus "...", 203 characters in all.
            return text == null ? "" : (text.Length <= max ? text : text.Substring(0, max) + "...");
        }
    }

    // Cloudflare API v4.
    public sealed class CloudflareDnsProvider : IDnsProvider
    {
        readonly string _token, _api;
        public string DisplayName { get; set; } = "Cloudflare";
        public bool CanRemove => true;
        public bool SharedRecord => false;

        /// <summary>
        /// No record check is done for this provider.
        /// </summary>
        public void CheckRecord(string fqdn) { }

        public CloudflareDnsProvider(string apiToken, string apiUrl = DnsProviders.CloudflareApi)
        {
            _token = apiToken;
            // Trailing slashes are removed because every path appended later starts with "/".
            _api = apiUrl.TrimEnd('/');
        }

        object Api(string method, string path, object body = null)
        {
            var headers = new Dictionary<string, string>
            {
                ["Authorization"] = "Bearer " + _token,
                ["Accept"] = "application/json"
            };
            var r = AcmeHttp.SendJson(method, _api + path, headers, body);
            var doc = AcmeJson.TryParse(r.Text);
            // Success is read from the JSON success flag, not the HTTP status. On failure the
            // errors array is rendered as "code: message" pairs, or the shortened body when it is
            // empty, and the query string is cut from the path shown.
            if (!AcmeJson.Bool(doc, "success"))
            {
                string errs = string.Join("; ", AcmeJson.Arr(AcmeJson.Get(doc, "errors"))
                    .Select(e => AcmeJson.Str(e, "code") + ": " + AcmeJson.Str(e, "message")));
                throw new AcmeException("Cloudflare API " + method + " " + path.Split('?')[0] +
                    ": HTTP " + r.Status + " " + (errs.Length > 0 ? errs : DnsProviders.Short(r.Text)));
            }
            return doc;
        }

        public string ZoneId(string zone)
        {
            var doc = Api("GET", "/zones?name=" + Uri.EscapeDataString(zone));
            // The first zone in the result list is taken, and an empty list throws.
            return AcmeJson.Str(AcmeJson.Arr(AcmeJson.Get(doc, "result")).FirstOrDefault(), "id")
                ?? throw new AcmeException("Zone " + zone + " not found in this Cloudflare account.");
        }

        public object Add(string fqdn, string zone, string value, Action<string> log, System.Threading.CancellationToken ct)
        {
            string zoneId = ZoneId(zone);
            var doc = Api("POST", "/zones/" + zoneId + "/dns_records", new Dictionary<string, object>
            {
                ["type"] = "TXT",
                ["name"] = fqdn,
                ["content"] = "\"" + value + "\"",
                ["ttl"] = DnsProviders.TxtTtl,
                ["comment"] = "ACME challenge (NorneTec MailRelay)"
            });
            string id = AcmeJson.Str(AcmeJson.Get(doc, "result"), "id");
            log?.Invoke("Cloudflare: TXT record " + fqdn + " created.");
            // Token for Remove: zone id first, then record id.
            return new[] { zoneId, id };
        }

        public void Remove(string fqdn, string zone, string value, object token, Action<string> log)
        {
            // Anything other than a two-string token with a record id makes Remove return
            // silently, so nothing is deleted without an exact id.
            if (!(token is string[] ids) || ids.Length != 2 || string.IsNullOrEmpty(ids[1])) return;
            Api("DELETE", "/zones/" + ids[0] + "/dns_records/" + ids[1]);
            log?.Invoke("Cloudflare: TXT record " + fqdn + " deleted.");
        }
    }

    // IONOS DNS API v1.
    public sealed class IonosDnsProvider : IDnsProvider
    {
        public string DisplayName { get; set; } = "IONOS";
        public bool CanRemove => true;
        public bool SharedRecord => false;

        readonly string _key, _api;

        public IonosDnsProvider(string apiKey, string apiUrl = DnsProviders.IonosApi)
        {
            // Only checks that a dot is present; the whole key is sent in the X-API-Key header.
            if (apiKey.IndexOf('.') < 0)
                throw new AcmeException("The IONOS API key must have the form prefix.secret.");
            _key = apiKey;
            _api = apiUrl.TrimEnd('/');
        }

        object Api(string method, string path, object body = null)
        {
            var headers = new Dictionary<string, string>
            {
                ["X-API-Key"] = _key,
                ["Accept"] = "application/json"
            };
            var r = AcmeHttp.SendJson(method, _api + path, headers, body);
            // Status 300 and above is an error. The body may be a list of error objects, joined as
            // "code: message", or an object with a message; otherwise the shortened raw body is
            // shown.
            if (r.Status >= 300)
            {
                var doc = AcmeJson.TryParse(r.Text);
                string msg = DnsProviders.Short(r.Text);
                var list = doc as List<object>;
                if (list != null && list.Count > 0) msg = string.Join("; ",
                    list.Select(e => AcmeJson.Str(e, "code") + ": " + AcmeJson.Str(e, "message")));
                else if (AcmeJson.Str(doc, "message") != null) msg = AcmeJson.Str(doc, "message");
                throw new AcmeException("IONOS API " + method + " " + path.Split('?')[0] +
                    ": HTTP " + r.Status + " " + msg);
            }
            return AcmeJson.TryParse(r.Text);
        }

        public void CheckRecord(string fqdn) { }

        public string ZoneId(string zone)
        {
            // Fetches all zones in one call and returns the id of the first zone whose name
            // matches, ignoring case.
            foreach (var z in AcmeJson.Arr(Api("GET", "/zones")))
            {
                if (string.Equals(AcmeJson.Str(z, "name"), zone, StringComparison.OrdinalIgnoreCase))
                    return AcmeJson.Str(z, "id");
            }
            throw new AcmeException("Zone " + zone + " not found in this IONOS account.");
        }

        public object Add(string fqdn, string zone, string value, Action<string> log, System.Threading.CancellationToken ct)
        {
            string zoneId = ZoneId(zone);
            // The records endpoint takes an array, so the single record is wrapped in a list and
            // the id is read from the first element of the returned array. Content is sent
            // unquoted here.
            var doc = Api("POST", "/zones/" + zoneId + "/records", new List<object>
            {
                new Dictionary<string, object>
                {
                    ["name"] = fqdn, ["type"] = "TXT", ["content"] = value,
                    ["ttl"] = DnsProviders.TxtTtl, ["prio"] = 0, ["disabled"] = false
                }
            });
            string id = AcmeJson.Str(AcmeJson.Arr(doc).FirstOrDefault(), "id");
            log?.Invoke("IONOS: TXT record " + fqdn + " created.");
            return new[] { zoneId, id };
        }

        public void Remove(string fqdn, string zone, string value, object token, Action<string> log)
        {
            // Unlike the Cloudflare provider, a token with an empty record id is accepted and
            // resolved by the lookup below. A malformed token still returns without any action.
            if (!(token is string[] ids) || ids.Length != 2) return;
            string id = ids[1];
            if (string.IsNullOrEmpty(id))
            {
                // no stored record id: find the record by name and content,
                // ignoring surrounding quotes in the returned content
                var records = AcmeJson.Get(Api("GET", "/zones/" + ids[0] + "?recordName=" +
                    Uri.EscapeDataString(fqdn) + "&recordType=TXT"), "records");
                id = AcmeJson.Arr(records).Where(r =>
                        (AcmeJson.Str(r, "content") ?? "").Trim('"') == value)
                    .Select(r => AcmeJson.Str(r, "id")).FirstOrDefault();
            }
            // When there is neither a stored id nor a found one, the case is logged and Remove
            // returns without an exception.
            if (string.IsNullOrEmpty(id))
            {
                log?.Invoke("IONOS: TXT record not found (already removed?).");
                return;
            }
            Api("DELETE", "/zones/" + ids[0] + "/records/" + id);
            log?.Invoke("IONOS: TXT record " + fqdn + " deleted.");
        }
    }
}
