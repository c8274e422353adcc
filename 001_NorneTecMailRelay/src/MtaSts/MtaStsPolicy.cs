using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace NorneTec.MailRelay.MtaSts
{
    /// <summary>An MTA-STS policy (RFC 8461): the mode and max_age (the first of each counts), the mx patterns, and when it was fetched; id is
    /// in the _mta-sts.&lt;domain&gt; TXT record. Text keeps the policy text as fetched.</summary>
    public sealed class MtaStsPolicy
    {
        public MtaStsPolicyMode Mode { get; set; }
        public long MaxAge { get; set; }
        public List<string> Mx { get; set; } = new List<string>();
        public string Id { get; set; }                  // from the TXT record, not the policy file
        public DateTime FetchedUtc { get; set; }
        public string Text { get; set; }

        /// <summary>
        /// For example, a policy fetched at 10:00 with max_age 3600 is expired at 11:00 exactly.
        /// </summary>
        public bool IsExpired(DateTime nowUtc) => FetchedUtc.AddSeconds(MaxAge) <= nowUtc;

        /// <summary>Parses policy text; strict about the parts we depend on (version, mode, a numeric max_age), tolerant of unknown
        /// keys and surrounding whitespace. `null` with a reason if the file isn't usable.</summary>
        public static MtaStsPolicy Parse(string text, out string error)
        {
            error = null;
            if (text == null) { error = "empty policy"; return null; }
            var policy = new MtaStsPolicy { Text = text };
            string version = null, mode = null;
            long? age = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.TrimEnd('\r').Trim();
                if (line.Length == 0) continue;
                int colon = line.IndexOf(':');
                if (colon < 1) continue;
                string key = line.Substring(0, colon).Trim().ToLowerInvariant();
                string value = line.Substring(colon + 1).Trim();
                switch (key)
                {
                    case "version": version = version ?? value; break;
                    case "mode":    mode    = mode    ?? value; break;
                    // The 10-digit limit keeps absurd values out; anything larger than the cap is
                    // clamped further down.
                    case "max_age": if (age == null && long.TryParse(value, out long a) && a >= 0 && value.Length <= 10) age = a; break;
                    case "mx":
                        string pattern = value.ToLowerInvariant().TrimEnd('.');
                        // Invalid patterns are skipped rather than failing the policy, and no more
                        // than 100 patterns are kept.
                        if (Regex.IsMatch(pattern, @"^(\*\.)?[a-z0-9]([a-z0-9\-]{0,62}\.)*[a-z0-9\-]{1,63}$") && policy.Mx.Count < 100)
                            policy.Mx.Add(pattern);
                        break;
                }
            }
            if (version != "STSv1") { error = "unsupported or missing version"; return null; }
            switch (mode)
            {
                case "enforce": policy.Mode = MtaStsPolicyMode.Enforce; break;
                case "testing": policy.Mode = MtaStsPolicyMode.Testing; break;
                case "none":    policy.Mode = MtaStsPolicyMode.None;    break;
                default: error = "invalid mode"; return null;
            }
            if (age == null) { error = "missing max_age"; return null; }
            policy.MaxAge = Math.Min(age.Value, 31557600L);   // RFC 8461's maximum, about one year
            // A policy in none mode may list no mx patterns; enforce and testing need at least
            // one.
            if (policy.Mode != MtaStsPolicyMode.None && policy.Mx.Count == 0) { error = "no mx patterns"; return null; }
            return policy;
        }

        /// <summary>Whether a recipient domain's MX host matches one of the policy's patterns (case-insensitive; a trailing dot ignored).
        /// Pattern * matches exactly one DNS label: plain subdomains only ("*.contoso.com" matches "a.contoso.com" but not "contoso.com" or
        /// "b.a.contoso.com"): that is RFC 8461 s4.1.</summary>
        public bool MatchesMx(string host)
        {
            host = (host ?? "").Trim().TrimEnd('.').ToLowerInvariant();
            if (host.Length == 0) return false;
            foreach (string pattern in Mx)
            {
                if (pattern.StartsWith("*."))
                {
                    int dot = host.IndexOf('.');
                    // The first-label rule means "*.a.com" against "x.y.a.com" compares "y.a.com"
                    // with "a.com" and does not match.
                    if (dot > 0 && host.Substring(dot + 1) == pattern.Substring(2)) return true;
                }
                else if (host == pattern) return true;
            }
            return false;
        }

        /// <summary>ID value from _mta-sts TXT records: the matching STSv1 record's id tag, or null with a reason.
        /// RFC 8461 s3.1: more than one STSv1-matching TXT record is an error.</summary>
        public static string ParseTxtId(IEnumerable<string> records, out string error)
        {
            error = null;
            // A record counts only when "v=STSv1" is followed by a ";" or the end of the text, so
            // "v=STSv10" doesn't match.
            var matching = records.Where(r => r != null && Regex.IsMatch(r.TrimStart(), @"^v=STSv1\s*(;|$)")).ToList();
            if (matching.Count == 0) { error = "no STSv1 TXT record"; return null; }
            if (matching.Count > 1) { error = "more than one STSv1 TXT record"; return null; }
            // The id is 1 to 32 alphanumeric characters; a longer value fails because it must be
            // followed by ";" or the end of the text.
            Match id = Regex.Match(matching[0], @"(^|;)\s*id\s*=\s*([A-Za-z0-9]{1,32})\s*(;|$)");
            if (!id.Success) { error = "TXT record without valid id"; return null; }
            return id.Groups[2].Value;
        }
    }
}
