/*
 * Evaluates a client address and envelope sender against SPF policies in DNS TXT records. Check
 * resets the counters, fills in a postmaster sender when needed, and calls CheckHost on the
 * sender's domain. CheckHost fetches the single v=spf1 record, Parse turns it into terms, and
 * Matches tries the mechanisms in order, recursing into CheckHost for include and redirect.
 * TempError and PermError are thrown as SpfException from any depth and caught in Check. The
 * counters and the client, sender and HELO fields are instance state shared by the whole
 * recursion, so one instance runs one Check at a time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace NorneTec.MailRelay.Protection {
    /// <summary>SPF (RFC 7208). All DNS lookups - including those made by a policy pulled in via
    /// include or redirect - count against the ten-lookup limit.</summary>
    public sealed class SpfEvaluator {
        public const int MaxDnsLookups = 10;
        public const int MaxVoidLookups = 2;
        /// <summary>
        /// More MX records than this is a PermError, while surplus PTR names are simply dropped by
        /// ValidatedNames.
        /// </summary>
        private const int MaxMxOrPtrNames = 10;

        /// <summary>Human-readable trail of the last evaluation, for the logs.</summary>
        public string Explanation { get; private set; } = "";

        private readonly IProtectionDns _dns;
        /// <summary>
        /// Reset by Check and accumulated across every nested policy. Lookups are counted for a,
        /// mx, ptr, exists, include, redirect and %{p}; the TXT query of the sender's own domain is
        /// not counted.
        /// </summary>
        private int _lookups, _voids;
        private IPAddress _ip;
        /// <summary>
        /// Inputs for macro expansion; once Check has filled it in, _sender always contains an '@'.
        /// </summary>
        private string _sender, _helo;

        /// <summary>
        /// A null resolver falls back to WindowsProtectionDns.Instance.
        /// </summary>
        public SpfEvaluator(IProtectionDns dns) => _dns = dns ?? WindowsProtectionDns.Instance;

        /// <summary>Evaluates the envelope sender. 'helo' is used for the null sender and %{h}.</summary>
        public SpfResult Check(IPAddress ip, string sender, string helo) {
            _lookups = 0;
            _voids = 0;
            _ip = WindowsProtectionDns.Normalize(ip);
            // A null HELO becomes empty, and the trailing dot is dropped so %{h} and the
            // postmaster fallback carry no root dot.
            _helo = (helo ?? "").Trim().TrimEnd('.');

            sender = (sender ?? "").Trim();
            if (sender.Length == 0) sender = "postmaster@" + _helo;
            var at = sender.LastIndexOf('@');
            if (at < 0) sender = "postmaster@" + sender;
            else if (at == 0) sender = "postmaster" + sender;
            _sender = sender;

            var domain = sender.Substring(sender.LastIndexOf('@') + 1).TrimEnd('.');
            // Errors thrown at any include or redirect depth land here and end the whole
            // evaluation with their result.
            try { return CheckHost(domain, 0); }
            catch (SpfException e) { Explanation = e.Message; return e.Result; }
        }

        private sealed class SpfException : Exception {
            public SpfResult Result { get; }
            public SpfException(SpfResult result, string message) : base(message) => Result = result;
        }

        /// <summary>
        /// One DNS label of 1 to 63 characters: letters, digits, underscores and inner hyphens,
        /// with no hyphen at either end.
        /// </summary>
        private static readonly Regex Label = new Regex(
            "^[A-Za-z0-9_]([A-Za-z0-9_-]{0,61}[A-Za-z0-9_])?$", RegexOptions.CultureInvariant);

        private static readonly Regex ModifierName = new Regex(
            "^[A-Za-z][A-Za-z0-9_.-]*$", RegexOptions.CultureInvariant);

        /// <summary>Checks that a domain is a real hostname - at least two labels, each a plausible
        /// one. No TXT lookup is sent for anything else.</summary>
        private static bool IsValidDomain(string domain) {
            // Names over 253 characters, single-label names such as 'localhost' and names with an
            // empty label such as 'example..org' all fail.
            if (string.IsNullOrEmpty(domain) || domain.Length > 253) return false;
            var labels = domain.Split('.');
            return labels.Length >= 2 && labels.All(l =>
                l.Length > 0 && l.Length <= 63 && Label.IsMatch(l));
        }

        private SpfResult CheckHost(string domain, int depth) {
            // Nesting grows only through include and redirect, and anything past 20 levels is a
            // PermError.
            if (depth > 20) throw new SpfException(SpfResult.PermError, "include/redirect nesting too deep");

            // Inside an include or a redirect, the caller turns this None into a PermError.
            if (!IsValidDomain(domain)) {
                // Not resolvable as a policy holder, so it holds no SPF record.
                Explanation = "invalid domain '" + domain + "'";
                return SpfResult.None;
            }

            var txt = _dns.Txt(domain);
            // Only an Error status aborts with TempError. Any other status is judged by its
            // records, so a name without TXT records gives None.
            if (txt.Status == DnsStatus.Error) throw new SpfException(SpfResult.TempError, "DNS error looking up TXT " + domain);
            // A record must be exactly 'v=spf1' or start with 'v=spf1 ', in any case, so 'v=spf10'
            // does not count.
            var records = txt.Records.Where(r => r.Equals("v=spf1", StringComparison.OrdinalIgnoreCase) ||
                                                 r.StartsWith("v=spf1 ", StringComparison.OrdinalIgnoreCase)).ToList();
            if (records.Count == 0) {
                Explanation = "no SPF record for " + domain;
                return SpfResult.None;
            }
            if (records.Count > 1) throw new SpfException(SpfResult.PermError, "multiple SPF records for " + domain);

            // The whole record is parsed before any mechanism is tried. A syntax error anywhere
            // gives PermError, even when an earlier term would have matched.
            var terms = Parse(records[0], domain);
            // Mechanisms are tried left to right, and the first match decides with its qualifier;
            // modifiers are skipped here.
            foreach (var t in terms.Where(x => !x.IsModifier)) {
                if (Matches(t, domain, depth)) {
                    Explanation = "matched '" + t.Text + "' in the policy of " + domain;
                    return t.Qualifier;
                }
            }
            // Redirect is consulted only when no mechanism matched, so a record containing 'all'
            // never reaches it.
            var redirect = terms.FirstOrDefault(x => x.IsModifier && x.Name == "redirect");
            if (redirect != null) {
                CountLookup();
                var target = ExpandDomain(redirect.Value, domain);
                var inner = CheckHost(target, depth + 1);
                // A redirect target without SPF, an invalid domain name included, is a PermError
                // rather than None.
                if (inner == SpfResult.None) throw new SpfException(SpfResult.PermError, "redirect target " + target + " has no SPF record");
                return inner;
            }
            Explanation = "no mechanism matched in the policy of " + domain;
            return SpfResult.Neutral;
        }

        /// <summary>Parses the terms of a record. Unknown modifiers are accepted and ignored (RFC 7208,
        /// section 6); anything that is neither a modifier nor a known mechanism is a PermError.</summary>
        private static List<Term> Parse(string record, string domain) {
            var terms = new List<Term>();
            bool sawRedirect = false;
            // Empty entries are removed, so runs of spaces are harmless. The first token is the
            // 'v=spf1' tag that CheckHost already checked.
            foreach (var raw in record.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Skip(1)) {
                var body = raw;
                var t = new Term { Text = raw };

                // Modifier: name=value, where '=' sits before any ':' of a ptr/a/mx target.
                var eq = body.IndexOf('=');
                var colon = body.IndexOf(':');
                var slash = body.IndexOf('/');
                // Example: 'redirect=_spf.example.org' is a modifier. 'exists:%{i}.x=y.example'
                // has a ':' before its '=', so it is parsed as a mechanism.
                if (eq > 0 && (colon < 0 || eq < colon) && (slash < 0 || eq < slash) &&
                    ModifierName.IsMatch(body.Substring(0, eq))) {
                    t.IsModifier = true;
                    t.Name = body.Substring(0, eq).ToLowerInvariant();
                    t.Value = body.Substring(eq + 1);
                    if (t.Name == "redirect") {
                        if (sawRedirect) throw new SpfException(SpfResult.PermError, "duplicate redirect modifier in the policy of " + domain);
                        if (t.Value.Length == 0) throw new SpfException(SpfResult.PermError, "empty redirect modifier");
                        sawRedirect = true;
                    } else if (t.Name == "exp" && t.Value.Length == 0) {
                        throw new SpfException(SpfResult.PermError, "empty exp modifier");
                    }
                    // Macro syntax is checked in every modifier, unknown ones included, so a bad
                    // macro in an ignored modifier still gives PermError.
                    ValidateMacros(t.Value, domain);
                    terms.Add(t);
                    continue;
                }

                // With no prefix, the Pass qualifier from Term's initializer stays. A lone '+'
                // leaves an empty name and ends as an invalid term.
                switch (body[0]) {
                    case '+': t.Qualifier = SpfResult.Pass; body = body.Substring(1); break;
                    case '-': t.Qualifier = SpfResult.Fail; body = body.Substring(1); break;
                    case '~': t.Qualifier = SpfResult.SoftFail; body = body.Substring(1); break;
                    case '?': t.Qualifier = SpfResult.Neutral; body = body.Substring(1); break;
                }
                var sep = body.IndexOfAny(new[] { ':', '/' });
                t.Name = (sep < 0 ? body : body.Substring(0, sep)).ToLowerInvariant();
                var rest = sep < 0 ? "" : body.Substring(sep);

                switch (t.Name) {
                    case "all":
                        if (rest.Length > 0) throw Unknown(raw, domain);
                        break;
                    case "include":
                    case "exists":
                        if (!rest.StartsWith(":") || rest.Length < 2) throw Unknown(raw, domain);
                        t.Value = rest.Substring(1);
                        ValidateMacros(t.Value, domain);
                        break;
                    case "a":
                    case "mx":
                        ParseDomainAndCidr(t, rest, raw, domain);
                        break;
                    case "ptr":
                        // The domain is optional here. Without one, Value stays null and Matches
                        // uses the current domain.
                        if (rest.Length > 0) {
                            if (!rest.StartsWith(":") || rest.Length < 2) throw Unknown(raw, domain);
                            t.Value = rest.Substring(1);
                            ValidateMacros(t.Value, domain);
                        }
                        break;
                    case "ip4":
                    case "ip6":
                        if (!rest.StartsWith(":")) throw Unknown(raw, domain);
                        var addrPart = rest.Substring(1);
                        var slashIp = addrPart.IndexOf('/');
                        var addrText = slashIp < 0 ? addrPart : addrPart.Substring(0, slashIp);
                        if (!IPAddress.TryParse(addrText, out var addr))
                            throw Unknown(raw, domain);
                        bool v6 = t.Name == "ip6";
                        if (v6 != (addr.AddressFamily == AddressFamily.InterNetworkV6)) throw Unknown(raw, domain);
                        // IPAddress.TryParse also accepts shortened IPv4 forms such as '10.1', so
                        // ip4 requires exactly four dotted parts.
                        if (!v6 && addrText.Count(c => c == '.') != 3) throw Unknown(raw, domain);
                        t.Value = addr.ToString();
                        if (slashIp >= 0) {
                            // NumberStyles.None admits digits only, with no sign or spaces. '/024'
                            // is rejected for its leading zero, '/0' is allowed, and an empty
                            // prefix fails TryParse.
                            if (!int.TryParse(addrPart.Substring(slashIp + 1),
                                    System.Globalization.NumberStyles.None,
                                    System.Globalization.CultureInfo.InvariantCulture, out var n) ||
                                n > (v6 ? 128 : 32) ||
                                addrPart.Substring(slashIp + 1).StartsWith("0") && n != 0) throw Unknown(raw, domain);
                            if (v6) t.Cidr6 = n; else t.Cidr4 = n;
                        }
                        break;
                    default:
                        throw Unknown(raw, domain);
                }
                terms.Add(t);
            }
            return terms;
        }

        private static SpfException Unknown(string term, string domain) => new SpfException(
            SpfResult.PermError, "invalid term '" + term + "' in the policy of " + domain);

        /// <summary>
        /// Splits a or mx arguments into an optional ':domain' and an optional dual CIDR. Example:
        /// ':mail.example.org/24//64' sets Value 'mail.example.org', Cidr4 24 and Cidr6 64, while
        /// '//64' alone changes only Cidr6.
        /// </summary>
        private static void ParseDomainAndCidr(Term t, string rest, string raw, string domain) {
            var slash = rest.IndexOf('/');
            var head = slash < 0 ? rest : rest.Substring(0, slash);
            var tail = slash < 0 ? "" : rest.Substring(slash);
            if (head.Length > 0) {
                if (!head.StartsWith(":") || head.Length < 2) throw Unknown(raw, domain);
                t.Value = head.Substring(1);
                ValidateMacros(t.Value, domain);
            }
            if (tail.Length == 0) return;

            // The pattern allows at most two digits for IPv4 and three for IPv6, so '/100' fails
            // the pattern and '/33' fails the range check.
            var m = Regex.Match(tail, @"^(/(\d{1,2}))?(//(\d{1,3}))?$");
            if (!m.Success || tail.Length == 0) throw Unknown(raw, domain);
            if (m.Groups[2].Success) {
                var v = int.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                // A leading zero such as '/08' is invalid; a plain '/0' passes.
                if (v > 32 || m.Groups[2].Value.Length > 1 && m.Groups[2].Value[0] == '0') throw Unknown(raw, domain);
                t.Cidr4 = v;
            }
            if (m.Groups[4].Success) {
                var v = int.Parse(m.Groups[4].Value, System.Globalization.CultureInfo.InvariantCulture);
                if (v > 128 || m.Groups[4].Value.Length > 1 && m.Groups[4].Value[0] == '0') throw Unknown(raw, domain);
                t.Cidr6 = v;
            }
        }

        /// <summary>
        /// The counter is raised before the test, so lookups one through ten pass and the eleventh
        /// throws PermError.
        /// </summary>
        private void CountLookup() {
            if (++_lookups > MaxDnsLookups) throw new SpfException(SpfResult.PermError, "more than " + MaxDnsLookups + " DNS lookups");
        }

        /// <summary>
        /// An Error status is TempError whether or not the answer is void. The third void answer is
        /// a PermError.
        /// </summary>
        private void CheckVoid<T>(DnsAnswer<T> answer, string name) {
            if (answer.Status == DnsStatus.Error) throw new SpfException(SpfResult.TempError, "DNS error looking up " + name);
            if (answer.IsVoid && ++_voids > MaxVoidLookups) throw new SpfException(SpfResult.PermError, "more than " + MaxVoidLookups + " void DNS lookups");
        }

        /// <summary>
        /// Each DNS mechanism counts its lookup before querying, so the limit is reached before the
        /// query that would exceed it.
        /// </summary>
        private bool Matches(Term t, string domain, int depth) {
            switch (t.Name) {
                case "all":
                    return true;
                case "ip4":
                case "ip6": {
                        var network = IPAddress.Parse(t.Value);
                        return InNetwork(_ip, network, t.Name == "ip4" ? t.Cidr4 : t.Cidr6);
                    }
                case "a": {
                        CountLookup();
                        // With no explicit domain, the current policy's domain is used. The
                        // client's address family picks A or AAAA and the matching CIDR.
                        var name = t.Value == null ? domain : ExpandDomain(t.Value, domain);
                        var addrs = AddressLookup(name);
                        CheckVoid(addrs, name);
                        return addrs.Records.Any(a => InNetwork(_ip, a, Cidr(t)));
                    }
                case "mx": {
                        CountLookup();
                        var name = t.Value == null ? domain : ExpandDomain(t.Value, domain);
                        var mxs = _dns.Mx(name);
                        CheckVoid(mxs, name);
                        // The per-host address lookups that follow are neither counted against the
                        // limit nor checked for voids, but a DNS error on any of them is
                        // TempError.
                        if (mxs.Records.Count > MaxMxOrPtrNames) throw new SpfException(SpfResult.PermError, "more than " + MaxMxOrPtrNames + " MX records for " + name);
                        // Hosts with empty names are skipped, and the first host with an address
                        // inside the prefix ends the loop.
                        foreach (var host in mxs.Records.Where(h => h.Length > 0)) {
                            var addrs = AddressLookup(host);
                            if (addrs.Status == DnsStatus.Error) throw new SpfException(SpfResult.TempError, "DNS error looking up " + host);
                            if (addrs.Records.Any(a => InNetwork(_ip, a, Cidr(t)))) return true;
                        }
                        return false;
                    }
                case "ptr": {
                        CountLookup();
                        var target = (t.Value == null ? domain : ExpandDomain(t.Value, domain)).ToLowerInvariant();
                        foreach (var name in ValidatedNames()) {
                            // The dot keeps matches on label boundaries: target 'example.org'
                            // matches 'mail.example.org' but not 'mail.badexample.org'.
                            if (name == target || name.EndsWith("." + target, StringComparison.Ordinal)) return true;
                        }
                        return false;
                    }
                case "exists": {
                        CountLookup();
                        var name = ExpandDomain(t.Value, domain);
                        // Exists always queries A, whatever the client's family, and matches on
                        // any record at all.
                        var a = _dns.A(name);
                        CheckVoid(a, name);
                        return a.Records.Count > 0;
                    }
                case "include": {
                        CountLookup();
                        var target = ExpandDomain(t.Value, domain);
                        // The nested evaluation shares the counters, so its lookups count against
                        // the same limit. Its Explanation is overwritten if a later term of this
                        // policy matches.
                        switch (CheckHost(target, depth + 1)) {
                            case SpfResult.Pass: return true;
                            case SpfResult.Neutral:
                            case SpfResult.Fail:
                            case SpfResult.SoftFail: return false; // no match: carry on with the next term
                            case SpfResult.TempError:
                                throw new SpfException(SpfResult.TempError, "temporary error in included policy " + target);
                            default: // PermError or None
                                throw new SpfException(SpfResult.PermError, "included policy " + target + " is invalid or missing");
                        }
                    }
                default:
                    return false;
            }
        }

        private int Cidr(Term t) => _ip.AddressFamily == AddressFamily.InterNetwork ? t.Cidr4 : t.Cidr6;

        private DnsAnswer<IPAddress> AddressLookup(string name) =>
            _ip.AddressFamily == AddressFamily.InterNetwork ? _dns.A(name) : _dns.Aaaa(name);

        /// <summary>Forward-confirmed reverse DNS: PTR names that really resolve back to the client.</summary>
        private IEnumerable<string> ValidatedNames() {
            // The enumeration is lazy: ptr stops at its first matching name, so later names get no
            // forward lookup, while %{p} enumerates them all. A PTR answer that is not Ok yields
            // no names rather than an error.
            var ptr = _dns.Ptr(_ip);
            if (ptr.Status != DnsStatus.Ok) yield break;
            // Only the first ten PTR names are checked, and their forward lookups are not counted
            // against the lookup limit.
            foreach (var name in ptr.Records.Take(MaxMxOrPtrNames)) {
                var forward = AddressLookup(name);
                if (forward.Status == DnsStatus.Ok && forward.Records.Any(x => x.Equals(_ip)))
                    yield return name.ToLowerInvariant().TrimEnd('.');
            }
        }

        internal static bool InNetwork(IPAddress ip, IPAddress network, int prefix) {
            ip = WindowsProtectionDns.Normalize(ip);
            // An IPv4-mapped network is compared as IPv4, so its prefix loses the 96 mapping bits.
            if (network.IsIPv4MappedToIPv6) prefix = Math.Max(0, prefix - 96);
            network = WindowsProtectionDns.Normalize(network);
            if (ip.AddressFamily != network.AddressFamily) return false;
            var a = ip.GetAddressBytes();
            var b = network.GetAddressBytes();
            int whole = prefix / 8;
            for (int i = 0; i < whole; i++) if (a[i] != b[i]) return false;
            int rest = prefix % 8;
            if (rest == 0) return true;
            // The shift happens in int and the cast keeps the low byte, so rest 2 gives 0x3FC0,
            // which becomes 0xC0.
            byte mask = (byte)(0xFF << (8 - rest));
            return (a[whole] & mask) == (b[whole] & mask);
        }

        /// <summary>RFC 7208, section 7.1: checks the macro syntax of a domain spec.</summary>
        private static void ValidateMacros(string spec, string domain) {
            // '%%', '%_' and '%-' are escapes. Any other '%' must open a '{' macro closed by '}',
            // holding a letter, optional digits, an optional 'r' and delimiter characters.
            // Example: '%{ir}.%{v}._spf.%{d2}' passes, while '%x' or a trailing '%' is a
            // PermError.
            for (int i = 0; i < spec.Length; i++) {
                if (spec[i] != '%') continue;
                if (i + 1 >= spec.Length) throw new SpfException(SpfResult.PermError, "invalid macro in '" + spec + "' (" + domain + ")");
                char c = spec[i + 1];
                if (c == '%' || c == '_' || c == '-') { i++; continue; }
                if (c != '{') throw new SpfException(SpfResult.PermError, "invalid macro in '" + spec + "' (" + domain + ")");
                int close = spec.IndexOf('}', i);
                if (close < 0 || !Regex.IsMatch(spec.Substring(i + 2, close - i - 2), @"^[slodiphvSLODIPHV]\d*[rR]?[.\-+,/_=]*$"))
                    throw new SpfException(SpfResult.PermError, "invalid macro in '" + spec + "' (" + domain + ")");
                i = close;
            }
        }

        private string ExpandDomain(string spec, string domain) {
            // When the expansion exceeds 253 characters, leading labels are dropped one at a time
            // until it fits or no dot is left.
            var expanded = Expand(spec, domain).TrimEnd('.');
            while (expanded.Length > 253) { var dot = expanded.IndexOf('.'); if (dot < 0) break; expanded = expanded.Substring(dot + 1); }
            return expanded;
        }

        /// <summary>
        /// Relies on the spec having passed ValidateMacros during Parse; it does no syntax checking
        /// of its own.
        /// </summary>
        internal string Expand(string spec, string domain) {
            var sb = new StringBuilder();
            for (int i = 0; i < spec.Length; i++) {
                char c = spec[i];
                if (c != '%') { sb.Append(c); continue; }
                char next = spec[++i];
                if (next == '%') { sb.Append('%'); continue; }
                if (next == '_') { sb.Append(' '); continue; }
                if (next == '-') { sb.Append("%20"); continue; }
                int close = spec.IndexOf('}', i);
                var macro = spec.Substring(i + 1, close - i - 1);
                i = close;

                char letter = macro[0];
                var rest = Regex.Match(macro.Substring(1), @"^(\d*)([rR]?)(.*)$");
                string value = MacroValue(char.ToLowerInvariant(letter), domain);
                // Without delimiters the value is split on dots, and parts are always rejoined
                // with dots, so %{l-} on the local part 'first-last' gives 'first.last'.
                var splitters = rest.Groups[3].Value.Length > 0 ? rest.Groups[3].Value.ToCharArray() : new[] { '.' };
                var parts = value.Split(splitters).ToList();
                if (rest.Groups[2].Value.Length > 0) parts.Reverse();
                if (rest.Groups[1].Value.Length > 0) {
                    int keep = int.Parse(rest.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                    if (keep == 0) throw new SpfException(SpfResult.PermError, "invalid macro transformer 0");
                    // A count at or above the number of parts keeps them all.
                    if (keep < parts.Count) parts = parts.Skip(parts.Count - keep).ToList();
                }
                var expanded = string.Join(".", parts);
                if (char.IsUpper(letter)) expanded = Uri.EscapeDataString(expanded);
                sb.Append(expanded);
                if (sb.Length > 1024) throw new SpfException(SpfResult.PermError, "macro expansion too long");
            }
            return sb.ToString();
        }

        /// <summary>
        /// The 'l' and 'o' letters split _sender at its last '@', which Check guarantees is
        /// present.
        /// </summary>
        private string MacroValue(char letter, string domain) {
            var at = _sender.LastIndexOf('@');
            switch (letter) {
                case 's': return _sender;
                case 'l': return _sender.Substring(0, at);
                case 'o': return _sender.Substring(at + 1);
                case 'd': return domain;
                case 'h': return _helo;
                case 'v': return _ip.AddressFamily == AddressFamily.InterNetwork ? "in-addr" : "ip6";
                case 'i':
                    return _ip.AddressFamily == AddressFamily.InterNetwork
                        ? _ip.ToString()
                        : string.Join(".", _ip.GetAddressBytes().SelectMany(b => new[] { (b >> 4).ToString("x"), (b & 0xF).ToString("x") }));
                case 'p': {
                        // Counts as a lookup. Prefers a validated name equal to or under the
                        // domain, then the first validated name, then 'unknown'.
                        CountLookup();
                        var names = ValidatedNames().ToList();
                        return names.FirstOrDefault(x => x == domain || x.EndsWith("." + domain, StringComparison.Ordinal)) ?? names.FirstOrDefault() ?? "unknown";
                    }
                default: throw new SpfException(SpfResult.PermError, "invalid macro letter " + letter);
            }
        }

        /// <summary>
        /// Value stays null when a mechanism names no domain, which Matches reads as the current
        /// domain. The CIDR defaults mean a single address.
        /// </summary>
        private sealed class Term {
            public string Text, Name, Value;
            public bool IsModifier;
            public int Cidr4 = 32, Cidr6 = 128;
            public SpfResult Qualifier = SpfResult.Pass;
        }
    }
}
