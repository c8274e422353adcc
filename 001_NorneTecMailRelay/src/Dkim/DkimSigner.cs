/*
 * Creates the DKIM-Signature header (rsa-sha256, relaxed/relaxed) for a stored message file and
 * manages the RSA keys behind it. SignFile reads the headers through DkimCanonicalizer, picks a
 * key by the From domain, skips mails already signed with that key, hashes the body from its start
 * offset, then passes everything to Sign. Sign builds the canonical header block, signs it and
 * folds the result into header text that the caller prepends. The second half generates keys,
 * encodes the public key as DER SubjectPublicKeyInfo for the DNS TXT record, and parses that
 * encoding back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Dkim
{
    /// <summary>
    /// Prepends a DKIM signature.
    /// Signs only when a matching key exists — without one, mails are
    /// not signed. Algorithm rsa-sha256, relaxed/relaxed.
    /// </summary>
    public static class DkimSigner
    {
        /// <summary>
        /// Returns the header text to prepend, or null with info set to the reason: no From header,
        /// no matching key, or already signed.
        /// </summary>
        public static string SignFile(string path, DkimConfig cfg, out string info)
        {
            info = null;
            using (var src = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536))
            {
                long bodyStart;
                var headers = DkimCanonicalizer.ReadHeaders(src, out bodyStart);
                var from = headers.FirstOrDefault(h => h.Name.Trim().Equals("From", StringComparison.OrdinalIgnoreCase));
                if (from == null) { info = "no From header"; return null; }
                // CRLFs are removed so a folded From value parses as one line. The first address's
                // domain is lowercased, and with no address the empty domain makes SelectKey
                // return null.
                var fromDomain = Address.Domain(Address.ExtractFromHeader(from.Value.Replace("\r\n", "")).FirstOrDefault() ?? "").ToLowerInvariant();
                var key = SelectKey(cfg, fromDomain);
                if (key == null) { info = "no DKIM key for " + fromDomain; return null; }
                if (AlreadySigned(headers, key.Domain, key.Selector)) { info = "already signed by d=" + key.Domain + " s=" + key.Selector; return null; }

                // ReadHeaders has consumed the stream, so it is repositioned to bodyStart to hash
                // only the body.
                src.Position = bodyStart;
                var bodyHash = DkimCanonicalizer.RelaxedBodyHash(src);
                using (var rsa = LoadPrivateKey(key))
                {
                    // The domain is lowercased and the selector trimmed so that d= and s= match
                    // the key config that AlreadySigned checked against.
                    return Sign(headers, bodyHash, key.Domain.Trim().ToLowerInvariant(), key.Selector.Trim(),
                                cfg.Headers, rsa, DateTime.UtcNow);
                }
            }
        }

        /// <summary>Key selection: enabled, has a key, longest matching domain (subdomains included).</summary>
        public static DkimKeyConfig SelectKey(DkimConfig cfg, string fromDomain)
        {
            // A key matches the exact domain or any subdomain, and the longest key domain wins.
            // For From domain mail.example.org, keys example.org and mail.example.org both match
            // and mail.example.org is chosen, while badexample.org never matches example.org
            // because the suffix needs a leading dot.
            if (cfg == null || string.IsNullOrEmpty(fromDomain)) return null;
            return cfg.Keys
                .Where(k => k.Enabled && !string.IsNullOrWhiteSpace(k.Domain) && !string.IsNullOrWhiteSpace(k.ProtectedPrivateKey))
                .Where(k => { var d = k.Domain.Trim().ToLowerInvariant();
                    return fromDomain == d || fromDomain.EndsWith("." + d, StringComparison.Ordinal); })
                .OrderByDescending(k => k.Domain.Trim().Length)
                .FirstOrDefault();
        }

        /// <summary>Suppresses re-signing when d= and s= already match.</summary>
        public static bool AlreadySigned(IEnumerable<RawHeader> headers, string domain, string selector)
        {
            // Only a signature whose d and s both match, case-insensitively, suppresses signing;
            // signatures by other domains or selectors do not.
            foreach (var sig in headers.Where(h => h.Name.Trim().Equals("DKIM-Signature", StringComparison.OrdinalIgnoreCase)))
            {
                var tags = ParseTags(sig.Value);
                string d, s;
                if (tags.TryGetValue("d", out d) && tags.TryGetValue("s", out s)
                    && string.Equals(d, domain?.Trim(), StringComparison.OrdinalIgnoreCase)
                    && string.Equals(s, selector?.Trim(), StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static RSA LoadPrivateKey(DkimKeyConfig key)
        {
            // The stored key is unprotected to the XML form that GenerateKey writes with
            // ToXmlString(true). The caller owns and disposes the returned RSA.
            var xml = ConfigStore.UnprotectSecret(key.ProtectedPrivateKey);
            var rsa = RSA.Create();
            rsa.FromXmlString(xml);
            return rsa;
        }

        public static string Sign(IList<RawHeader> headers, byte[] bodyHash, string domain, string selector,
                                  string headerList, RSA rsa, DateTime nowUtc)
        {
            // The configured list is colon-separated, with empty names dropped. From is forced to
            // the front because DKIM requires the From header to be signed.
            var signed = (headerList ?? "").Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries)
                           .Select(n => n.Trim()).Where(n => n.Length > 0).ToList();
            if (!signed.Any(n => n.Equals("From", StringComparison.OrdinalIgnoreCase))) signed.Insert(0, "From");

            var block = new StringBuilder();
            var used = new List<string>();
            // Names are deduplicated case-insensitively. Every instance of a header is signed from
            // the bottom up, and each instance adds one h= entry, so two Received headers give
            // received:received. Names absent from the message add nothing.
            foreach (var name in signed.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                foreach (var h in headers.Where(h => h.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)).Reverse().ToList())
                {
                    block.Append(DkimCanonicalizer.RelaxedHeader(h.Name, h.Value)).Append("\r\n");
                    used.Add(name.ToLowerInvariant());
                }
            }

            // Seconds since the Unix epoch, with fractions truncated.
            var t = (long)(nowUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // The leading space follows "DKIM-Signature:". The same tag text, with b= empty, is
            // both hashed and emitted, so they match exactly apart from the b value.
            var tagsNoB = " v=1; a=rsa-sha256; c=relaxed/relaxed; d=" + domain + "; s=" + selector + ";\r\n" +
                          "\tt=" + t + "; bh=" + Convert.ToBase64String(bodyHash) + ";\r\n" +
                          "\th=" + FoldList(used) + ";\r\n" +
                          "\tb=";
            // The signature header goes last and without a trailing CRLF, as the DKIM signing
            // rules require.
            block.Append(DkimCanonicalizer.RelaxedHeader("DKIM-Signature", tagsNoB));
            // Latin1 maps each character to one byte, so the bytes signed equal the canonical
            // text.
            var sig = Convert.ToBase64String(rsa.SignData(DkimCanonicalizer.Latin1.GetBytes(block.ToString()),
                HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));

            var sb = new StringBuilder("DKIM-Signature:").Append(tagsNoB);
            // The base64 value is split into 72-character pieces joined by CRLF, tab and space. A
            // 2048-bit key gives 256 bytes and 344 characters, which makes pieces of 72, 72, 72,
            // 72 and 56.
            for (int i = 0; i < sig.Length; i += 72)
            {
                if (i > 0) sb.Append("\r\n\t ");
                sb.Append(sig, i, Math.Min(72, sig.Length - i));
            }
            sb.Append("\r\n");
            return sb.ToString();
        }

        // Folds the h= list into lines of at most 70 characters
        private static string FoldList(List<string> names)
        {
            var sb = new StringBuilder();
            // Column 3 accounts for the tab and "h=" before the list, and after a fold only the
            // tab counts. A name that would pass column 70 starts a new line.
            int col = 3;
            for (int i = 0; i < names.Count; i++)
            {
                var part = (i > 0 ? ":" : "") + names[i];
                if (col + part.Length > 70) { sb.Append("\r\n\t"); col = 1; }
                sb.Append(part);
                col += part.Length;
            }
            return sb.ToString();
        }

        /// <summary>Tag list of a DKIM signature; whitespace in the values is removed (RFC 6376, 3.2).</summary>
        public static Dictionary<string, string> ParseTags(string value)
        {
            // Tag names are case-sensitive and the first occurrence wins. Parts without '=' or
            // starting with '=' are skipped.
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var part in (value ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                var name = part.Substring(0, eq).Trim();
                // Removing the whitespace makes folded values such as b= and bh= compare as single
                // tokens.
                var val = Regex.Replace(part.Substring(eq + 1), @"[ \t\r\n]+", "");
                if (name.Length > 0 && !d.ContainsKey(name)) d[name] = val;
            }
            return d;
        }

        // ----- Key generation -----
        public static void GenerateKey(int keySize, out string privateKeyXml, out string publicKeyBase64)
        {
            // Only these four sizes are accepted; any other throws.
            if (keySize != 1024 && keySize != 2048 && keySize != 3072 && keySize != 4096)
                throw new ArgumentException("Key size must be 2048, 3072 or 4096.");
            using (var rsa = RSA.Create(keySize))
            {
                privateKeyXml = rsa.ToXmlString(true);
                var prm = rsa.ExportParameters(false);
                // The public key becomes base64 DER SubjectPublicKeyInfo, the form that TxtRecord
                // puts in p=.
                publicKeyBase64 = Convert.ToBase64String(SubjectPublicKeyInfo(prm.Modulus, prm.Exponent));
            }
        }

        public static byte[] SubjectPublicKeyInfo(byte[] modulus, byte[] exponent)
        {
            // The layout is SEQUENCE { algorithm SEQUENCE, BIT STRING { zero unused-bits byte,
            // SEQUENCE { INTEGER modulus, INTEGER exponent } } }.
            var rsaKey = Der(0x30, Concat(DerInteger(modulus), DerInteger(exponent)));
            var alg = Der(0x30, Concat(new byte[] { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 }, new byte[] { 0x05, 0x00 }));
            var bits = Der(0x03, Concat(new byte[] { 0x00 }, rsaKey));
            return Der(0x30, Concat(alg, bits));
        }

        public static RSAParameters ParseSubjectPublicKeyInfo(byte[] der)
        {
            // Walks the same fixed layout that SubjectPublicKeyInfo writes and skips the algorithm
            // sequence unread. Leading zero bytes are stripped from both integers to give unsigned
            // big-endian values.
            int p = 0; int outer, algLen, modLen, expLen;
            ReadTag(der, ref p, 0x30, out outer);
            ReadTag(der, ref p, 0x30, out algLen); p += algLen;
            ReadTag(der, ref p, 0x03, out outer);
            if (der[p++] != 0) throw new FormatException("Unexpected unused bits.");
            ReadTag(der, ref p, 0x30, out outer);
            ReadTag(der, ref p, 0x02, out modLen);
            var mod = der.Skip(p).Take(modLen).SkipWhile(x => x == 0).ToArray(); p += modLen;
            ReadTag(der, ref p, 0x02, out expLen);
            var exp = der.Skip(p).Take(expLen).SkipWhile(x => x == 0).ToArray();
            return new RSAParameters { Modulus = mod, Exponent = exp };
        }

        /// <summary>
        /// Checks the tag, reads a short or long-form length and leaves pos at the content. For 82
        /// 01 0A, n is 2 and the length is 266. More than three length bytes, or content past the
        /// array end, throws.
        /// </summary>
        private static void ReadTag(byte[] d, ref int pos, byte tag, out int len)
        {
            if (pos >= d.Length || d[pos] != tag) throw new FormatException("DER: expected tag 0x" + tag.ToString("X2"));
            pos++;
            int l = d[pos++];
            if (l >= 0x80)
            {
                int n = l & 0x7F;
                if (n > 3) throw new FormatException("DER: length too large");
                l = 0;
                for (int i = 0; i < n; i++) l = (l << 8) | d[pos++];
            }
            if (pos + l > d.Length) throw new FormatException("DER: truncated");
            len = l;
        }

        /// <summary>
        /// Leading zeros are stripped, a zero value becomes one 0 byte, and a 0 byte is prepended
        /// when the high bit is set so the integer stays positive: C3 … becomes 00 C3 ….
        /// </summary>
        private static byte[] DerInteger(byte[] value)
        {
            var v = value.SkipWhile(x => x == 0).ToArray();
            if (v.Length == 0) v = new byte[1];
            if ((v[0] & 0x80) != 0) v = Concat(new byte[] { 0 }, v);
            return Der(0x02, v);
        }

        /// <summary>
        /// Lengths under 128 use one byte; otherwise 81, 82 or 83 is followed by one to three
        /// big-endian bytes. A 270-byte content gets 82 01 0E.
        /// </summary>
        private static byte[] Der(byte tag, byte[] content)
        {
            byte[] len;
            if (content.Length < 128) len = new[] { (byte)content.Length };
            else if (content.Length < 256) len = new byte[] { 0x81, (byte)content.Length };
            else if (content.Length < 65536) len = new byte[] { 0x82, (byte)(content.Length >> 8), (byte)content.Length };
            else len = new byte[] { 0x83, (byte)(content.Length >> 16), (byte)(content.Length >> 8), (byte)content.Length };
            return Concat(new[] { tag }, len, content);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            // The arrays are joined in argument order into one new array.
            var r = new byte[parts.Sum(p => p.Length)];
            int o = 0;
            foreach (var p in parts) { Buffer.BlockCopy(p, 0, r, o, p.Length); o += p.Length; }
            return r;
        }

        /// <summary>Single-line TXT zone form of a key.</summary>
        public static string TxtRecord(string selector, string domain, string publicKeyBase64)
        {
            // Produces selector._domainkey.domain IN TXT with the whole value in one quoted
            // string.
            return selector + "._domainkey." + domain + " IN TXT \"v=DKIM1; k=rsa; p=" + publicKeyBase64 + "\"";
        }
    }
}
