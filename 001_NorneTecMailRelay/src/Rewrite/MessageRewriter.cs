using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Rewrite
{
    /// <summary>
    /// Applies rewrite rules and redirect mode to a submitted message: the envelope (sender,
    /// recipients, added recipients) and the transport header section. Rules run in the configured
    /// order, once each. All header values live as ISO-8859-1 text during processing, so rule
    /// patterns match and store the bytes exactly as they appear on the wire.
    /// </summary>
    public static class MessageRewriter
    {
        /// <summary>Per-match Regex timeout: rules are admin controlled, ReDoS would stall a session.</summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Keyed by the exact pattern text (ordinal), so patterns differing only in case or spacing
        /// compile separately.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Regex> Cache = new ConcurrentDictionary<string, Regex>(StringComparer.Ordinal);
        /// <summary>
        /// Code page 28591 maps each byte 0-255 to the char of the same value, so decoding and
        /// re-encoding header bytes round-trips losslessly.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>True when the config has at least one enabled rule (cheap pre-check for the hot path).</summary>
        public static bool HasWork(RewriteConfig cfg)
        {
            // A null rule list counts as no rules; redirect counts as work only when its target,
            // after trimming, is a valid address.
            return cfg != null && ((cfg.Rules ?? new List<RewriteRule>()).Any(r => r != null && r.Enabled)
                 || (cfg.RedirectEnabled && Address.IsValid((cfg.RedirectTo ?? "").Trim())));
        }

        /// <summary>Envelope part acting as both input and output of the pipeline.</summary>
        public sealed class Envelope
        {
            public string Sender { get; set; }
            public List<QueuedRecipient> Recipients { get; set; } = new List<QueuedRecipient>();
        }

        /// <summary>
        /// Applies all enabled rules and redirect mode in order. Mutates <paramref name="env"/> and
        /// <paramref name="headers"/> (null when the header section could not be parsed - header
        /// rules are then skipped). Returns one human readable log entry per applied change.
        /// </summary>
        public static List<string> Apply(RewriteConfig cfg, Envelope env, HeaderBlock headers)
        {
            var log = new List<string>();
            if (cfg == null) return log;

            // Captured before the loop so that a sender rule earlier in the order cannot change
            // which later rules apply; a null sender is matched as "".
            string originalEnvelopeSender = env.Sender ?? "";
            // Filters match the original envelope sender, not one changed by an earlier rule.
            foreach (var rule in (cfg.Rules ?? new List<RewriteRule>()).Where(r => r != null && r.Enabled))
            {
                // Filter check happens before the try block, so a rule whose filter does not match
                // is skipped silently and never logged.
                if (!SenderMatches(rule.SenderFilter, originalEnvelopeSender)) continue;
                try
                {
                    switch (rule.Target)
                    {
                        case RewriteTarget.Header:    ApplyHeader(rule, headers, log); break;
                        case RewriteTarget.EnvelopeSender: ApplySender(rule, env, log); break;
                        case RewriteTarget.EnvelopeRecipient: ApplyRecipients(rule, env, log); break;
                    }
                }
                catch (RegexMatchTimeoutException) { log.Add("rule skipped: regular expression timeout (" + rule.Match + ")"); }
                catch (ArgumentException e) { log.Add("rule skipped: " + e.Message); }
            }

            // Redirect runs after all rules, so it sees recipients as the rules left them and its
            // exceptions match rewritten addresses.
            if (cfg.RedirectEnabled) ApplyRedirect(cfg, env, headers, log);
            return log;
        }

        /// <summary>Compiled (and cached) regex for a match pattern; an empty pattern matches everything.</summary>
        internal static Regex GetRegex(string pattern)
        {
            // "^.*$" with Singleline matches any value, including an empty one, so Replace and
            // Remove treat a missing Match as "every value".
            if (string.IsNullOrEmpty(pattern)) pattern = "^.*$";
            // The whole cache is dropped rather than trimmed; the check and the add are not
            // atomic, so the count can briefly pass 500 under concurrency.
            if (Cache.Count > 500) Cache.Clear(); // bounded for pathological rule sets
            return Cache.GetOrAdd(pattern, p => new Regex(p, RegexOptions.IgnoreCase | RegexOptions.Singleline | RegexOptions.CultureInvariant, RegexTimeout));
        }

        /// <summary>
        /// Exchange-style address condition pattern: an exact address ("user@domain.com"), a bare
        /// domain ("domain.com" - subdomains match too) or "@domain.com". An empty pattern matches
        /// everything. Used for rule sender filters and redirect exceptions.
        /// </summary>
        public static bool AddressMatches(string pattern, string address)
        {
            pattern = (pattern ?? "").Trim();
            if (pattern.Length == 0) return true;
            address = address ?? "";
            int at = pattern.IndexOf('@');
            // An "@" after the first character means an exact address: compared whole and
            // case-insensitively, with no domain logic.
            if (at > 0) return string.Equals(pattern, address, StringComparison.OrdinalIgnoreCase);
            // "@domain.com" and "domain.com" are the same condition and take in subdomains; a lone
            // "@" leaves an empty domain and matches nothing.
            string domain = at == 0 ? pattern.Substring(1) : pattern;
            return domain.Length > 0 && (Address.DomainMatches(domain, Address.Domain(address))
                || Address.DomainMatches("*." + domain, Address.Domain(address)));
        }

        private static bool SenderMatches(string filter, string sender)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            return filter.Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                         .Any(f => AddressMatches(f, sender));
        }

        /// <summary>Encodes config text (UTF-8) for the ISO-8859-1 header text representation.</summary>
        private static string ToHeaderText(string configValue) => Latin1.GetString(Encoding.UTF8.GetBytes(configValue ?? ""));

        private static void ApplyHeader(RewriteRule rule, HeaderBlock headers, List<string> log)
        {
            // Without a parsed header section, header rules do nothing and log nothing.
            if (headers == null) return;
            string name = (rule.Header ?? "").Trim();
            // Thrown as ArgumentException so Apply logs "rule skipped" and carries on with the
            // next rule.
            if (!HeaderBlock.IsValidName(name)) throw new ArgumentException("invalid header name '" + name + "'");
            string value = ToHeaderText(HeaderBlock.CleanValue(rule.Value));

            switch (rule.Action)
            {
                case RewriteAction.Replace:
                {
                    var regex = GetRegex(rule.Match);
                    // The replacement is not passed through CleanValue here, so "$1"-style groups
                    // survive; the result is cleaned after substitution.
                    string replacement = ToHeaderText(rule.Value ?? ""); // backreferences are passed through
                    // ToList snapshots the fields so Replace can modify the header block while
                    // this loop runs.
                    foreach (var field in headers.Get(name).ToList())
                    {
                        string newValue = HeaderBlock.CleanValue(regex.Replace(field.Value, replacement));
                        // Only fields whose value actually changed are replaced and logged, which
                        // keeps headers.Modified false on no-op matches.
                        if (newValue != field.Value) { headers.Replace(field, newValue); log.Add("header " + name + " replaced"); }
                    }
                    break;
                }
                case RewriteAction.Set: headers.Set(name, value); log.Add("header " + name + " set"); break;
                case RewriteAction.Add: headers.Add(name, value); log.Add("header " + name + " added"); break;
                case RewriteAction.Remove:
                {
                    var rx = string.IsNullOrEmpty(rule.Match) ? null : GetRegex(rule.Match);
                    // A null predicate is passed when Match is empty; what Remove does with null
                    // is up to HeaderBlock.
                    int n = headers.Remove(name, rx == null ? (Func<string, bool>)null : v => rx.IsMatch(v));
                    if (n > 0) log.Add("header " + name + " removed (" + n + ")");
                    break;
                }
            }
        }

        private static string Clean(string address) => (address ?? "").Trim().Trim('<', '>').Trim();

        private static void ApplySender(RewriteRule rule, Envelope env, List<string> log)
        {
            string result;
            switch (rule.Action)
            {
                // Replace runs on the current sender, which may already be changed by an earlier
                // rule, unlike the filter, which uses the original.
                case RewriteAction.Replace: result = GetRegex(rule.Match).Replace(env.Sender ?? "", rule.Value ?? ""); break;
                case RewriteAction.Set:     result = rule.Value ?? ""; break;
                default: log.Add("envelope sender: action " + rule.Action + " not supported (use Replace or Set)"); return;
            }
            result = Clean(result);
            // Compared after Clean, so "<a@b>" against a current "a@b" counts as no change.
            if (result == (env.Sender ?? "")) return;
            // An empty result is allowed and becomes the null reverse-path; any other value must
            // be a valid address or the sender stays as it is.
            if (result.Length > 0 && !Address.IsValid(result))
            {
                log.Add("envelope sender not changed: '" + result + "' is not a valid address");
                return;
            }
            log.Add("envelope sender " + (env.Sender?.Length > 0 ? env.Sender : "<>") + " -> " + (result.Length > 0 ? result : "<>"));
            env.Sender = result; // empty = null sender (NDR/MDN), recipients are not touched
        }

        private static void ApplyRecipients(RewriteRule rule, Envelope env, List<string> log)
        {
            switch (rule.Action)
            {
                case RewriteAction.Replace:
                {
                    var regex = GetRegex(rule.Match);
                    foreach (var recip in env.Recipients)
                    {
                        string result = Clean(regex.Replace(recip.Address, rule.Value ?? ""));
                        if (result == recip.Address) continue;
                        if (!Address.IsValid(result)) { log.Add("recipient " + recip.Address + " not changed: '" + result + "' is not a valid address"); continue; }
                        log.Add("recipient " + recip.Address + " -> " + result);
                        // Only the first rewrite records the original recipient, so after several
                        // rules it still names the address the client sent.
                        if (string.IsNullOrEmpty(recip.OriginalRecipient)) recip.OriginalRecipient = "rfc822;" + recip.Address;
                        recip.Address = result;
                    }
                    break;
                }
                case RewriteAction.Set:
                {
                    string target = Clean(rule.Value);
                    if (!Address.IsValid(target)) throw new ArgumentException("recipient '" + target + "' is not a valid address");
                    log.Add("recipients (" + env.Recipients.Count + ") -> " + target);
                    var first = env.Recipients.FirstOrDefault();
                    // All recipients collapse into one that takes the first one's Notify; with no
                    // recipients, Notify is null.
                    env.Recipients = new List<QueuedRecipient> { new QueuedRecipient { Address = target, Notify = first?.Notify } };
                    break;
                }
                case RewriteAction.Add:
                {
                    string target = Clean(rule.Value);
                    if (!Address.IsValid(target)) throw new ArgumentException("recipient '" + target + "' is not a valid address");
                    if (!env.Recipients.Any(r => string.Equals(r.Address, target, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Added recipients get Notify NEVER, so they never trigger delivery status
                        // notices for the sender.
                        env.Recipients.Add(new QueuedRecipient { Address = target, Notify = "NEVER" });
                        log.Add("recipient added: " + target);
                    }
                    break;
                }
                case RewriteAction.Remove:
                {
                    if (string.IsNullOrEmpty(rule.Match)) throw new ArgumentException("Remove of recipients needs a Match pattern");
                    var regex = GetRegex(rule.Match);
                    var remaining = env.Recipients.Where(r => !regex.IsMatch(r.Address)).ToList();
                    // A Remove that would empty the list is refused as a whole, so a message
                    // always keeps at least one recipient.
                    if (remaining.Count == 0) { log.Add("recipients not removed: no recipient would remain"); break; }
                    if (remaining.Count != env.Recipients.Count) log.Add("recipients removed: " + (env.Recipients.Count - remaining.Count));
                    env.Recipients = remaining;
                    break;
                }
            }
            // Runs after every recipient action, because Replace can map two recipients to the
            // same address.
            Dedupe(env);
        }

        /// <summary>Drops duplicate recipients (keeps the first occurrence); rewrites can merge recipients.</summary>
        private static void Dedupe(Envelope env)
        {
            env.Recipients = env.Recipients.GroupBy(r => r.Address, StringComparer.OrdinalIgnoreCase)
                                           .Select(g => g.First()).ToList();
        }

        /// <summary>
        /// Redirect (test) mode: every recipient that is not excepted is replaced by a single
        /// target; excepted recipients keep the message unchanged.
        /// </summary>
        private static void ApplyRedirect(RewriteConfig cfg, Envelope env, HeaderBlock headers, List<string> log)
        {
            string target = Clean(cfg.RedirectTo);
            if (!Address.IsValid(target))
            {
                log.Add("redirect mode: RedirectTo '" + target + "' is not a valid address");
                return;
            }
            var exceptions = cfg.RedirectExceptions ?? new List<string>();
            var redirected = new List<QueuedRecipient>();
            var kept = new List<QueuedRecipient>();
            foreach (var recip in env.Recipients)
            {
                if (exceptions.Any(e => !string.IsNullOrWhiteSpace(e) && AddressMatches(e, recip.Address))) kept.Add(recip);
                else redirected.Add(recip);
            }
            // When every recipient is excepted, the envelope and headers are left untouched, with
            // no subject prefix or X-Original-To.
            if (redirected.Count == 0) return; // nothing to redirect

            var first = redirected[0];
            // If the target is itself an excepted recipient it is not added twice; the kept entry
            // keeps its own Notify.
            if (!kept.Any(k => string.Equals(k.Address, target, StringComparison.OrdinalIgnoreCase)))
                kept.Add(new QueuedRecipient { Address = target, Notify = first.Notify });
            env.Recipients = kept;
            log.Add("redirect mode: " + redirected.Count + " recipient(s) -> " + target);

            if (headers == null) return;
            // One X-Original-To per distinct redirected address, capped at 1000 so a huge
            // recipient list cannot inflate the header section.
            foreach (string addr in redirected.Select(x => x.Address).Distinct(StringComparer.OrdinalIgnoreCase).Take(1000))
                headers.Add("X-Original-To", addr);

            // Converted like the stored header text, so a non-ASCII prefix is found again and not
            // added twice.
            string prefix = ToHeaderText(HeaderBlock.CleanValue(cfg.RedirectSubjectPrefix));
            if (prefix.Length > 0)
            {
                var subject = headers.Get("Subject").FirstOrDefault();
                if (subject == null) headers.Add("Subject", prefix);
                else if (!subject.Value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) headers.Prefix(subject, prefix);
            }
        }
    }
}
