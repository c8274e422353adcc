/*
 * Handles mail addresses and message headers for the relay. Address parses SMTP command paths and
 * their parameters, checks address syntax against one pattern under a match timeout, splits off
 * domain and local parts, matches domains against wildcard patterns and pulls addresses out of
 * header text; TryParsePath and ExtractFromHeader both pass their candidates through IsValid.
 * MimeHeaders reads the header block at the start of a message and unfolds continuation lines into
 * an ordered list of name/value pairs in which names may repeat, with case-insensitive lookup.
 * Subjects are decoded from encoded words before being shortened, and FormatDate writes a
 * header-style date with the machine's local offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace NorneTec.MailRelay.Util
{
    /// <summary>
    /// E-mail address parsing; RFC 822/5322 "quoted" local parts and address literals are supported.
    /// </summary>
    public static class Address
    {
        /// <summary>
        /// There are three alternatives: an unquoted local part with a domain free of separators
        /// and brackets; a quoted local part without control characters; or any local part with a
        /// bracketed literal of hex digits, colons and dots. The timeout bounds matching time.
        /// </summary>
        private static readonly Regex Simple = new Regex(
            @"^[^\s<>@,;:""\\]+@[^\s<>@,;:""\\\[\]]+$|^""[^""\x00-\x1f\x7f]*""@[^\s<>@]+$|^[^\s<>@]+@\[[0-9a-fA-F:.]+\]$",
            RegexOptions.Compiled | RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

        /// <summary>Parses the "&lt;user@host&gt; PARAM=value PARAM2" form.</summary>
        public static bool TryParsePath(string text, out string address, out Dictionary<string, string> parameters)
        {
            address = null;
            parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Null input is treated as empty.
            text = (text ?? "").Trim();
            string rest;
            if (text.StartsWith("<"))
            {
                int end = text.IndexOf('>');
                if (end < 0) return false;
                address = text.Substring(1, end - 1).Trim();
                rest = text.Substring(end + 1);
            }
            else
            {
                // Without angle brackets, the address runs up to the first space.
                int sp = text.IndexOf(' ');
                address = sp < 0 ? text : text.Substring(0, sp);
                rest = sp < 0 ? "" : text.Substring(sp);
            }
            int col = address.IndexOf(':'); // source routing: @host,@host2:user@host
            // Example: "@h1,@h2:u@h3" keeps u@h3. Requiring a leading @ means that a colon in an
            // ordinary local part is not cut off.
            if (address.StartsWith("@") && col > 0) address = address.Substring(col + 1);
            // An empty address succeeds, so "<>" parses as true with an empty address; callers
            // that need an address must test for this.
            if (address.Length > 0 && !IsValid(address)) return false;
            foreach (string p in rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = p.IndexOf('=');
                // Parameter names compare case-insensitively and a repeated name keeps its last
                // value; a token that starts with '=' is stored whole with an empty value.
                if (eq > 0) parameters[p.Substring(0, eq)] = p.Substring(eq + 1);
                else parameters[p] = "";
            }
            return true;
        }

        public static bool IsValid(string address)
        {
            // Empty strings and anything longer than 320 characters fail before the regex runs,
            // and a regex timeout also counts as invalid.
            if (string.IsNullOrEmpty(address) || address.Length > 320) return false;
            try { return Simple.IsMatch(address); }
            catch (RegexMatchTimeoutException) { return false; }
        }

        public static string Domain(string address)
        {
            if (string.IsNullOrEmpty(address)) return "";
            int at = address.LastIndexOf('@');
            return at < 0 ? "" : address.Substring(at + 1).Trim().TrimEnd('.').ToLowerInvariant();
        }

        public static string Local(string address)
        {
            int at = (address ?? "").LastIndexOf('@');
            // Without an @, the whole input comes back as the local part.
            return at < 0 ? (address ?? "") : address.Substring(0, at);
        }

        /// <summary>Matching of "domain.com", "*.domain.com" or "*".</summary>
        public static bool DomainMatches(string pattern, string domain)
        {
            pattern = (pattern ?? "").Trim().ToLowerInvariant();
            domain = (domain ?? "").ToLowerInvariant();
            if (pattern == "*") return true;
            // "*.domain.com" is matched as the suffix ".domain.com", so "alt.domain.com" and
            // "a.b.domain.com" match but "domain.com" itself does not.
            if (pattern.StartsWith("*."))
                return domain.EndsWith(pattern.Substring(1), StringComparison.Ordinal); // alt.domain.com
            return pattern == domain;
        }

        /// <summary>Address list from From/To/CC header text (commas inside quotes and parentheses are handled safely).</summary>
        public static List<string> ExtractFromHeader(string value)
        {
            var result = new List<string>();
            if (string.IsNullOrWhiteSpace(value)) return result;
            // walk the text tracking quotes and parentheses → keep commas that are not at the top level
            var sb = new StringBuilder();
            bool inQuote = false;
            int depth = 0;
            var parts = new List<string>();
            foreach (char c in value)
            {
                // Both ',' and ';' split at top level only; inside quotes, parentheses and
                // separators are kept as text.
                if (c == '"') inQuote = !inQuote;
                if (!inQuote)
                {
                    if (c == '(') depth++;
                    else if (c == ')' && depth > 0) depth--;
                    else if ((c == ',' || c == ';') && depth == 0) { parts.Add(sb.ToString()); sb.Clear(); continue; }
                }
                sb.Append(c);
            }
            parts.Add(sb.ToString());
            foreach (string seg in parts)
            {
                string s = seg.Trim();
                if (s.Length == 0) continue;
                int lb = s.LastIndexOf('<'), rb = s.LastIndexOf('>');
                string address;
                if (lb >= 0 && rb > lb) address = s.Substring(lb + 1, rb - lb - 1).Trim();
                else
                {
                    address = Regex.Replace(s, @"\([^)]*\)", "").Trim(); // strip comments
                    int col = address.IndexOf(':');
                    if (col >= 0 && address.IndexOf('@') > col) address = address.Substring(col + 1).Trim();
                }
                // Segments that fail IsValid are dropped without an error.
                if (IsValid(address)) result.Add(address);
            }
            return result;
        }
    }

    /// <summary>
    /// Header extraction from the first 1 MB of a mail file (Subject, To/CC/BCC, Message-Id, From, date).
    /// </summary>
    public sealed class MimeHeaders
    {
        /// <summary>
        /// A list rather than a dictionary keeps header order and allows repeated names such as
        /// Received.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _headers = new List<KeyValuePair<string, string>>();
        public string RawText { get; private set; } = "";

        /// <summary>All unfolded headers (in order); several can have the same name.</summary>
        public IReadOnlyList<KeyValuePair<string, string>> All { get { return _headers; } }

        /// <summary>
        /// Returns the first header with a case-insensitive name match, or null.
        /// </summary>
        public string this[string name]
        {
            get
            {
                foreach (var kv in _headers)
                    if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) return kv.Value;
                return null;
            }
        }

        public int Count(string name)
        {
            int n = 0;
            foreach (var kv in _headers)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        public IEnumerable<string> GetAll(string name)
        {
            foreach (var kv in _headers)
                if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)) yield return kv.Value;
        }

        /// <summary>Reads at most 1 MB from the start of the file and parses the header block.</summary>
        public static MimeHeaders ReadFromFile(string path)
        {
            // The sharing flags let headers be read while another process is still writing or
            // deleting the file.
            using (var fs = new FileStream(path, FileMode.Open,
                FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                return Read(fs);
        }

        public static MimeHeaders Read(Stream stream, int maxBytes = 1048576)
        {
            var sb = new StringBuilder();
            // Code page 28591 (ISO-8859-1) maps every byte to one char, so 8-bit header bytes pass
            // through unchanged; leaveOpen true leaves the stream for the caller to dispose.
            var reader = new StreamReader(stream, Encoding.GetEncoding(28591), false, 8192, true);
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                sb.Append(line).Append("\r\n");
                // The length test comes after the append, so the text can exceed maxBytes by up to
                // one line.
                if (line.Length == 0 || sb.Length > maxBytes) break; // empty line → body starts
            }
            return Parse(sb.ToString());
        }

        public static MimeHeaders Parse(string headerBlock)
        {
            var h = new MimeHeaders { RawText = headerBlock };
            string name = null;
            var value = new StringBuilder();
            foreach (string line in headerBlock.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None))
            {
                if (line.Length == 0) break;
                // A folded line is joined to the current header with a single space; an indented
                // line that comes before any header falls through and is handled like a new line.
                if ((line[0] == ' ' || line[0] == '\t') && name != null)
                {
                    value.Append(' ').Append(line.Trim()); // continuation of a folded line
                    continue;
                }
                // A new header line completes the previous header, which is then stored.
                if (name != null) h._headers.Add(new KeyValuePair<string, string>(name, value.ToString().Trim()));
                int colon = line.IndexOf(':');
                // A line with no colon, or one that starts with a colon, is dropped, and any
                // folded lines after it are dropped too.
                if (colon <= 0) { name = null; value.Clear(); continue; }
                name = line.Substring(0, colon).Trim();
                value.Clear().Append(line.Substring(colon + 1));
            }
            // Flushes the last header when the block ends without a blank line.
            if (name != null) h._headers.Add(new KeyValuePair<string, string>(name, value.ToString().Trim()));
            return h;
        }

        public string DecodedSubject(int max = 200)
        {
            string s = DecodeEncodedWords(this["Subject"] ?? "");
            // The cut counts decoded characters, so the default of 200 yields at most 203
            // characters including the ellipsis.
            return s.Length <= max ? s : s.Substring(0, max) + "...";
        }

        /// <summary>
        /// The groups are charset, B or Q, and the payload. Trailing whitespace is consumed only
        /// when another encoded word follows, so adjacent encoded words join without the gap
        /// between them.
        /// </summary>
        private static readonly Regex EncodedWord =
            new Regex(@"=\?([^?\s]+)\?([BbQq])\?([^?\s]*)\?=(\s+(?==\?))?",
                RegexOptions.Compiled);

        public static string DecodeEncodedWords(string text)
        {
            if (string.IsNullOrEmpty(text) || text.IndexOf("=?", StringComparison.Ordinal) < 0) return text ?? "";
            return EncodedWord.Replace(text, m =>
            {
                // Any decoding failure, such as bad Base64, leaves the original encoded word in
                // place.
                try
                {
                    Encoding enc;
                    string cs = m.Groups[1].Value;
                    int star = cs.IndexOf('*'); // RFC 2231: charset*lang
                    if (star > 0) cs = cs.Substring(0, star);
                    // An unknown charset name falls back to UTF-8.
                    try { enc = Encoding.GetEncoding(cs); }
                    catch (ArgumentException) { enc = Encoding.UTF8; }
                    byte[] bytes;
                    if (m.Groups[2].Value.Equals("B", StringComparison.OrdinalIgnoreCase))
                        bytes = Convert.FromBase64String(m.Groups[3].Value);
                    else
                    {
                        // In Q encoding, '_' means a space and "=XX" means a hex byte, so
                        // "a=C3=A9_b" gives the bytes 61 C3 A9 20 62; any other char is cast to a
                        // byte.
                        string q = m.Groups[3].Value.Replace('_', ' ');
                        var list = new List<byte>();
                        for (int i = 0; i < q.Length; i++)
                            if (q[i] == '=' && i + 2 < q.Length && byte.TryParse(q.Substring(i + 1, 2),
                                System.Globalization.NumberStyles.HexNumber, null, out byte b)) { list.Add(b); i += 2; }
                            else list.Add((byte)q[i]);
                        bytes = list.ToArray();
                    }
                    return enc.GetString(bytes);
                }
                catch (Exception) { return m.Value; }
            });
        }

        /// <summary>RFC 2822 date format ("ddd, dd MMM yyyy HH:mm:ss +hhmm") — in the sender's local time.</summary>
        public static string FormatDate(DateTime local)
        {
            // The offset follows the local zone rules at that moment, and Duration makes it
            // positive after the sign is taken, so an offset of -5:30 prints as "-0530".
            TimeSpan off = TimeZoneInfo.Local.GetUtcOffset(local);
            string sign = off < TimeSpan.Zero ? "-" : "+";
            off = off.Duration();
            return local.ToString("ddd, dd MMM yyyy HH:mm:ss ", System.Globalization.CultureInfo.InvariantCulture)
                + sign + off.Hours.ToString("00") + off.Minutes.ToString("00");
        }
    }
}
