/*
 * Adds two admin actions for DKIM keys and a licence warning on every config change. Generate
 * checks the licence and its arguments, makes an RSA key pair, then under SaveLock loads the saved
 * config, replaces or adds the key entry for the domain and selector, saves, and reloads the
 * engine. Check works on the in-memory engine config instead: for each matching key it fetches the
 * TXT record at selector._domainkey.domain and compares its p= value with the configured public
 * key. FindServer picks the virtual server for both actions.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Dkim
{
    /// <summary>DKIM signing module: key generation/DNS check admin actions and
    /// license warnings.</summary>
    public sealed class DkimModule : IRelayModule
    {
        // Serializes config read-modify-write of admin actions so concurrent
        // writes from different admin connections cannot lose an update.
        private static readonly object SaveLock = new object();

        public void Start(RelayEngine engine)
        {
            // The action names registered here are what admin requests must send to reach these
            // handlers.
            AdminHandlers.Register("dkim.generate", Generate);
            AdminHandlers.Register("dkim.check", Check);
        }

        public void ConfigChanged(RelayEngine engine, RelayConfig config)
        {
            // Runs on each config change, so the warning repeats on every reload while DKIM stays
            // enabled without the licence.
            if (!LicenseState.Has(ProFeature.Dkim) && config.VirtualServers.Any(s => s.Dkim.Enabled))
                ServiceLog.Warn("DKIM signing is configured but needs a Professional license; messages are sent unsigned.");
        }

        public void Stop() { }

        /// <summary>
        /// Only lowercase matches, so callers lowercase first; at least one dot is needed, so
        /// "example.com" passes and "localhost" fails.
        /// </summary>
        internal static bool IsValidDomain(string d) =>
            d != null && d.Length <= 253 && Regex.IsMatch(d, @"^[a-z0-9]([a-z0-9\-]{0,62}\.)+[a-z0-9\-]{1,63}$");

        /// <summary>
        /// Must start with a letter or digit, then up to 62 more of letters, digits, '-', '_' or
        /// '.'.
        /// </summary>
        internal static bool IsValidSelector(string s) =>
            s != null && s.Length <= 63 && Regex.IsMatch(s, @"^[a-z0-9]([a-z0-9\-_.]{0,62})$");

        internal static AdminResponse Generate(RelayEngine engine, AdminRequest req)
        {
            if (!LicenseState.Has(ProFeature.Dkim))
                return AdminResponse.Fail("DKIM needs a Professional license.");
            string domain = (req.Arg("domain") ?? "").Trim().ToLowerInvariant();
            // The default applies only when the argument is absent; an empty value trims to "" and
            // fails validation.
            string selector = (req.Arg("selector") ?? "mailrelay").Trim().ToLowerInvariant();
            if (!IsValidDomain(domain)) return AdminResponse.Fail("Invalid domain.");
            if (!IsValidSelector(selector)) return AdminResponse.Fail("Invalid selector (letters, digits, '-', '_', '.').");
            int bits = 2048;
            // Only a non-empty keysize is checked; "1024" parses but is not allowed, so it fails
            // like "abc".
            if (!string.IsNullOrEmpty(req.Arg("keysize")) &&
                !(int.TryParse(req.Arg("keysize"), out bits) && (bits == 2048 || bits == 3072 || bits == 4096)))
                return AdminResponse.Fail("Key size must be 2048, 3072 or 4096.");
            // The key pair is made before taking the lock, so other saves do not wait on RSA
            // generation.
            DkimSigner.GenerateKey(bits, out string privatePem, out string publicKey);
            lock (SaveLock)
            {
                // Loading from disk inside the lock, not using engine.Config, makes load, change
                // and save one step against the latest file.
                var cfg = ConfigStore.Load(engine.ConfigPath);
                var vs = FindServer(cfg, req.Arg("server"));
                // Leaving here inside the lock discards the freshly made key without saving
                // anything.
                if (vs == null) return AdminResponse.Fail("Virtual server not found.");
                // Trimmed, case-insensitive matching means a second run for the same domain and
                // selector replaces the key instead of adding a duplicate.
                var key = vs.Dkim.Keys.FirstOrDefault(k =>
                    string.Equals(k.Domain?.Trim(), domain, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(k.Selector?.Trim(), selector, StringComparison.OrdinalIgnoreCase));
                if (key == null)
                {
                    key = new DkimKeyConfig { Domain = domain, Selector = selector };
                    vs.Dkim.Keys.Add(key);
                }
                key.ProtectedPrivateKey = ConfigStore.ProtectSecret(privatePem);
                key.PublicKey = publicKey;
                key.KeySize = bits;
                key.Enabled = true;
                ConfigStore.Save(cfg, engine.ConfigPath);
            }
            ServiceLog.Info("DKIM key generated for " + domain + " (selector " + selector + ", " + bits + " bit)" + By(req) + ".");
            // Reload runs after the save and outside the lock so the engine picks up the new key.
            engine.Reload();
            return new AdminResponse
            {
                Ok = true,
                Message = "Key generated. Publish the TXT record (in zone files split the value " +
                          "into strings of at most 255 characters) and enable DKIM for the virtual server.",
                Data = DkimSigner.TxtRecord(selector, domain, publicKey),
            };
        }

        internal static AdminResponse Check(RelayEngine engine, AdminRequest req)
        {
            string domain = (req.Arg("domain") ?? "").Trim().ToLowerInvariant();
            if (!IsValidDomain(domain)) return AdminResponse.Fail("Invalid domain.");
            // Reads engine.Config, so a key saved but not yet reloaded is not seen here.
            var vs = FindServer(engine.Config, req.Arg("server"));
            if (vs == null) return AdminResponse.Fail("Virtual server not found.");
            var keys = vs.Dkim.Keys.Where(k => string.Equals(k.Domain?.Trim(), domain, StringComparison.OrdinalIgnoreCase)).ToList();
            string sel = req.Arg("selector");
            // Without a selector, every key of the domain is checked.
            if (!string.IsNullOrEmpty(sel)) keys = keys.Where(k => string.Equals(k.Selector?.Trim(), sel.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            if (keys.Count == 0) return AdminResponse.Fail("No DKIM key configured for " + domain + ".");
            var sb = new StringBuilder();
            bool all = true;
            foreach (var k in keys)
            {
                // The non-short-circuit &= checks and reports every key even after one fails.
                all &= CheckKey(k, out string text);
                sb.AppendLine(text);
            }
            return new AdminResponse { Ok = all, Message = sb.ToString().TrimEnd(),
                Error = all ? null : "The published DNS record does not match." };
        }

        internal static bool CheckKey(DkimKeyConfig k, out string text)
        {
            // For selector "mailrelay" and domain "example.com" this queries
            // "mailrelay._domainkey.example.com".
            string query = k.Selector.Trim().ToLowerInvariant() + "._domainkey." + k.Domain.Trim().ToLowerInvariant();
            var r = DnsResolver.QueryTxt(query);
            if (r.TransientError != null) { text = query + ": DNS error: " + r.TransientError; return false; }
            // Only the first TXT record containing "p=" is used; the others are ignored.
            string record = r.Records.FirstOrDefault(x => x.IndexOf("p=", StringComparison.Ordinal) >= 0);
            if (record == null) { text = query + ": no DKIM TXT record found."; return false; }
            var tags = DkimSigner.ParseTags(record);
            // v= and k= are optional: a missing tag passes, only a different value fails.
            if (tags.TryGetValue("v", out string v) && v != "DKIM1") { text = query + ": unexpected version " + v + "."; return false; }
            if (tags.TryGetValue("k", out string kt) && !kt.Equals("rsa", StringComparison.OrdinalIgnoreCase)) { text = query + ": key type " + kt + " is not rsa."; return false; }
            tags.TryGetValue("p", out string pub);
            if (string.IsNullOrEmpty(pub)) { text = query + ": key revoked (empty p=)."; return false; }
            // Exact, case-sensitive comparison against the trimmed configured key.
            if (!string.Equals(pub, (k.PublicKey ?? "").Trim(), StringComparison.Ordinal))
            { text = query + ": published key differs from the configured key."; return false; }
            text = query + ": OK (published key matches).";
            return true;
        }

        internal static VirtualServerConfig FindServer(RelayConfig cfg, string id)
        {
            if (cfg == null) return null;
            // An empty id means the first virtual server; a non-numeric id finds none.
            if (string.IsNullOrEmpty(id)) return cfg.VirtualServers.FirstOrDefault();
            return int.TryParse(id, out int i) ? cfg.VirtualServers.FirstOrDefault(s => s.Id == i) : null;
        }

        private static string By(AdminRequest req)
        {
            string u = req.Arg("user");
            // Gives " by <user>" for log lines, or nothing when no user was sent.
            return string.IsNullOrWhiteSpace(u) ? "" : " by " + u.Trim();
        }
    }
}
