using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorneTec.MailRelay.Dkim
{
    /// <summary>One header as it appears on the wire (name and value pair; the
    /// value keeps its folding CRLFs and leading space, nothing is rebuilt).</summary>
    public sealed class RawHeader
    {
        public string Name, Value;
        public string Raw { get { return Name + ":" + Value; } }
    }

    /// <summary>Canonicalization for DKIM (RFC 6376): relaxed header and body
    /// canonicalization implemented byte-exact on the raw message stream.</summary>
    public static class DkimCanonicalizer
    {
        /// <summary>
        /// ISO-8859-1 maps each byte to exactly one char and back, so header bytes survive a string
        /// round trip unchanged.
        /// </summary>
        internal static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>Upper bound for one relaxed header (RFC 5322 allows only 998 bytes).</summary>
        private const int MaxHeaderBytes = 1024 * 1024;

        /// <summary>relaxed, RFC 6376 section 3.4.2: lowercase name; unfolded value
        /// with WSP runs collapsed to one space, WSP before EOL dropped and all
        /// leading/trailing WSP removed.</summary>
        public static string RelaxedHeader(string name, string value)
        {
            var sb = new StringBuilder(name.Trim().ToLowerInvariant()).Append(':');
            // Unfolding removes every line break, including bare CR and LF.
            var unfolded = (value ?? "").Replace("\r\n", "").Replace("\n", "").Replace("\r", "");
            bool pendingWsp = false, wroteAny = false;
            foreach (char c in unfolded)
            {
                // Whitespace only becomes a pending space after visible text, so leading WSP
                // vanishes; trailing WSP is never flushed.
                if (c == ' ' || c == '\t') { pendingWsp = wroteAny; continue; }
                if (pendingWsp) sb.Append(' ');
                pendingWsp = false;
                wroteAny = true;
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>Reads the header block (up to and including the empty line)
        /// from a message stream; the stream position afterwards is the first
        /// body byte. Returns the parsed headers.</summary>
        public static List<RawHeader> ReadHeaders(Stream s, out long bodyOffset)
        {
            var raw = new MemoryStream();
            bodyOffset = -1;
            int b, prev1 = -1, prev2 = -1;
            long count = 0;
            while ((b = s.ReadByte()) >= 0)
            {
                count++;
                raw.WriteByte((byte)b);
                // Section ended by an empty line: ...EOL EOL or ...EOL CR EOL.
                if (b == '\n' && (prev1 == '\n' || (prev1 == '\r' && prev2 == '\n')))
                {
                    bodyOffset = count;
                    break;
                }
                // An empty header section: the message starts with the empty line.
                if (count == 1 && b == '\n') { bodyOffset = count; break; }
                if (count == 2 && prev1 == '\r' && b == '\n') { bodyOffset = count; break; }
                if (count > MaxHeaderBytes) throw new InvalidDataException("Header block larger than 1 MB.");
                prev2 = prev1;
                prev1 = b;
            }
            // A stream without an empty line is all header; bodyOffset then equals the bytes read.
            if (bodyOffset < 0) bodyOffset = count;
            return ParseHeaders(Latin1.GetString(raw.ToArray()));
        }

        /// <summary>Splits a raw header block (with its trailing empty line) into
        /// headers of name and raw value (continuation lines stay folded).</summary>
        public static List<RawHeader> ParseHeaders(string block)
        {
            var result = new List<RawHeader>();
            var lines = block.Replace("\r\n", "\n").Split('\n');
            RawHeader current = null;
            foreach (var line in lines)
            {
                // The first empty line ends the header block; anything after it is ignored.
                if (line.Length == 0) { if (current != null) result.Add(current); current = null; break; }
                if (line[0] == ' ' || line[0] == '\t')
                {
                    // A continuation folds the line onto the value with a CRLF; the continuation
                    // of a dropped line is dropped with it.
                    if (current != null) current.Value += "\r\n" + line;
                    continue;
                }
                if (current != null) result.Add(current);
                int colon = line.IndexOf(':');
                // A line without a colon, or starting with one, is dropped along with its
                // continuation lines.
                current = colon <= 0 ? null : new RawHeader { Name = line.Substring(0, colon), Value = line.Substring(colon + 1) };
            }
            if (current != null) result.Add(current);
            return result;
        }

        private sealed class RelaxedBodyHasher
        {
            // RFC 6376 relaxed body canonicalization, applied to a stream so no
            // whole-message string is ever built.
            private static readonly byte[] Crlf = { 13, 10 }, Sp = { 32 };
            private readonly System.Security.Cryptography.HashAlgorithm _h;
            private int _emptyLines;
            private bool _wsp, _prevCr;
            private readonly MemoryStream _line = new MemoryStream();

            public RelaxedBodyHasher(System.Security.Cryptography.HashAlgorithm h) { _h = h; }

            private void Out(byte[] b, int o, int c) { _h.TransformBlock(b, o, c, null, 0); }

            public void Write(byte[] buf, int off, int count)
            {
                for (int i = off; i < off + count; i++)
                {
                    byte c = buf[i];
                    if (c == '\n')
                    {
                        // A CR already ended the line, so the LF of a CRLF is skipped; a lone CR
                        // or lone LF also ends a line.
                        if (_prevCr) { _prevCr = false; continue; }   // CRLF handled at the CR
                        EndLine();
                    }
                    else
                    {
                        if (_prevCr) _prevCr = false;
                        if (c == '\r') { EndLine(); _prevCr = true; continue; }
                        if (c == ' ' || c == '\t') { _wsp = true; continue; }
                        // Pending WSP is written as one space only before a following non-WSP
                        // byte, so WSP before a line end disappears.
                        if (_wsp) { _line.WriteByte(32); _wsp = false; }
                        _line.WriteByte(c);
                    }
                }
            }

            private void EndLine()
            {
                _wsp = false;
                if (_line.Length == 0) { _emptyLines++; return; }
                // Empty lines are held back and only written once a non-empty line follows, which
                // drops trailing empty lines; for example "a\r\n\r\nb\r\n\r\n" hashes as
                // "a\r\n\r\nb\r\n".
                for (; _emptyLines > 0; _emptyLines--) Out(Crlf, 0, 2);
                Out(_line.GetBuffer(), 0, (int)_line.Length);
                Out(Crlf, 0, 2);
                _line.SetLength(0);
            }

            public void Finish()
            {
                // A final partial line gets a CRLF; WSP at end-of-body is dropped;
                // trailing empty lines are never written.
                if (_line.Length > 0 || _wsp) { _wsp = false; if (_line.Length > 0) EndLine(); }
                _h.TransformFinalBlock(new byte[0], 0, 0);
            }
        }

        /// <summary>relaxed, RFC 6376 section 3.4.4: WSP collapsed to one space,
        /// whitespace before line ends dropped, trailing empty lines ignored,
        /// and an entirely empty body canonicalizes to nothing.</summary>
        public static byte[] RelaxedBodyHash(Stream body)
        {
            using (var h = System.Security.Cryptography.SHA256.Create())
            {
                var hasher = new RelaxedBodyHasher(h);
                var buf = new byte[64 * 1024];
                int n;
                while ((n = body.Read(buf, 0, buf.Length)) > 0) hasher.Write(buf, 0, n);
                hasher.Finish();
                return h.Hash;
            }
        }

        public static byte[] RelaxedBodyHash(byte[] body) => RelaxedBodyHash(new MemoryStream(body));
    }
}
