using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NorneTec.MailRelay.Rewrite
{
    // Header block of an RFC 5322 message: fields with their original line endings, line folding,
    // and rewrites that only touch the raw bytes of their own fields (no MIME parsing). The body is
    // never re-parsed - a modified message is written as "new headers" + "original body copied bytewise".

    /// <summary>One header field: the raw bytes as they were in the message, line endings and folding included.</summary>
    public sealed class HeaderField
    {
        /// <summary>Field name, or null for a line with no name:value shape (kept untouched).</summary>
        public string Name { get; internal set; }
        /// <summary>Raw text of the field, from its first line to the last folding line, CRLFs included.</summary>
        public string Raw { get; internal set; }

        /// <summary>Value of the field: what is after the colon, unfolded (line breaks removed).</summary>
        public string Value
        {
            get
            {
                if (Name == null) return "";
                int colon = Raw.IndexOf(':');
                // The colon is always present for a named field, because Parse only gives a name
                // to lines that contain one.
                return Raw.Substring(colon + 1).Replace("\r\n", "").Replace("\n", "").Trim(' ', '\t');
            }
        }

        public override string ToString() => Raw;
    }

    public sealed class HeaderBlock
    {
        /// <summary>Default cap for the header block read in memory - the rest of the message is copied bytewise afterwards.</summary>
        public const int DefaultMaxHeaderBytes = 1024 * 1024;

        public List<HeaderField> Fields { get; } = new List<HeaderField>();
        /// <summary>Offset in the source file where the body starts (just past the blank line).</summary>
        public long BodyOffset { get; private set; }
        /// <summary>Line ending right after the last field ("\r\n" for standard messages, "\n" if the source used bare LFs).</summary>
        public string Separator { get; private set; } = "\r\n";
        public bool Modified { get; private set; }

        /// <summary>
        /// Code page 28591 is Latin-1: every byte maps to one char and back, so header bytes
        /// survive the round trip unchanged.
        /// </summary>
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>Reads the top of the file and parses the headers; body offset computed from the file length.</summary>
        public static HeaderBlock ReadFromFile(string path, int maxBytes = DefaultMaxHeaderBytes)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // +4: the read must go past the blank line that ends the headers, to know where the body starts.
                int count = (int)Math.Min(fs.Length, maxBytes + 4L);
                var buffer = new byte[count];
                int read = 0;
                while (read < count)
                {
                    int n = fs.Read(buffer, read, count - read);
                    if (n <= 0) break;
                    read += n;
                }
                // Latin-1 is a 1:1 byte<->char mapping: offsets in the text are offsets in the file.
                return Parse(Latin1.GetString(buffer, 0, read), fs.Length, maxBytes);
            }
        }

        /// <summary>
        /// text is the beginning of the file (maxBytes + 4 bytes at most read), totalLength is the file size.
        /// Returns null when the headers have no end inside the read window (absurdly long block or not an RFC message).
        /// </summary>
        public static HeaderBlock Parse(string text, long totalLength, int maxBytes = DefaultMaxHeaderBytes)
        {
            var hb = new HeaderBlock();
            int pos = 0;
            HeaderField current = null;
            while (true)
            {
                if (pos >= text.Length)
                {
                    // Headers run to the end of what was read: empty body, unless the block was cut off by the read cap.
                    if (totalLength > text.Length) return null;
                    hb.BodyOffset = totalLength;
                    // An empty Separator marks a message with no blank line; ToText still writes
                    // CRLF after the headers.
                    hb.Separator = "";
                    return hb;
                }
                int nl = text.IndexOf('\n', pos);
                int lineEnd = nl < 0 ? text.Length : nl + 1;
                string line = text.Substring(pos, lineEnd - pos);
                if (line == "\r\n" || line == "\n")
                {
                    hb.Separator = line;
                    hb.BodyOffset = lineEnd;
                    return hb;
                }
                // Checked after the blank-line test, so a separator that ends inside the extra 4
                // bytes is still accepted.
                if (lineEnd > maxBytes) return null;   // the separating line must appear within the first maxBytes
                if (line[0] == ' ' || line[0] == '\t')
                {
                    // A folded line is appended to the field above it. Leading whitespace with no
                    // field before it falls through and becomes its own field.
                    if (current != null) { current.Raw += line; pos = lineEnd; continue; }
                }
                int colon = line.IndexOf(':');
                // colon > 0 treats a line that starts with a colon as having no name.
                string name = colon > 0 ? line.Substring(0, colon).TrimEnd(' ', '\t') : null;
                if (name != null && !IsValidName(name)) name = null;   // a colon alone on a line, or name with forbidden characters: junk line
                // Lines with no name are kept as raw text, so ToText writes them back unchanged.
                current = new HeaderField { Name = name, Raw = line };
                hb.Fields.Add(current);
                pos = lineEnd;
            }
        }

        /// <summary>RFC 5322 field name: printable US-ASCII except space and colon, 1 to 76 characters.</summary>
        public static bool IsValidName(string name)
        {
            if (string.IsNullOrEmpty(name) || name.Length > 76) return false;
            foreach (char ch in name)
                if (ch < 33 || ch > 126 || ch == ':') return false;
            return true;
        }

        private static bool Is(HeaderField f, string name) =>
            f.Name != null && string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase);

        public IEnumerable<HeaderField> Get(string name) => Fields.Where(f => Is(f, name));

        /// <summary>Unfolded value of the first field with this name (trimmed), or null when absent.</summary>
        public string First(string name) => Get(name).FirstOrDefault()?.Value;

        /// <summary>
        /// Value safe for one header line: CR LF collapsed to spaces, other control characters dropped, 900 characters max
        /// (the unfolded field line stays under the 998-character RFC limit as well).
        /// </summary>
        public static string CleanValue(string value)
        {
            var sb = new StringBuilder();
            foreach (char ch in value ?? "")
            {
                if (ch == '\r' || ch == '\n') sb.Append(' ');
                else if (ch >= ' ' || ch == '\t') { sb.Append(ch); if (sb.Length >= 900) break; }
            }
            return sb.ToString().Trim();
        }

        /// <summary>Raw text of a field: "name:" + value folded at 78 characters with \r\n + TAB, ended by \r\n.</summary>
        public static string Fold(string name, string value)
        {
            string[] words = CleanValue(value).Split(' ');
            var sb = new StringBuilder(name + ":");
            int lineLen = sb.Length;
            foreach (string w in words)
            {
                if (w.Length == 0) continue;
                // A break is only made after at least one word on the first line, so a word longer
                // than 78 stays on the name line. Continuation lines count the TAB as 1.
                if (lineLen + 1 + w.Length > 78 && lineLen > name.Length + 1) { sb.Append("\r\n\t"); lineLen = 1; }
                else { sb.Append(' '); lineLen++; }
                sb.Append(w);
                lineLen += w.Length;
            }
            return sb.Append("\r\n").ToString();
        }

        private static void CheckName(string name)
        {
            if (!IsValidName(name)) throw new ArgumentException("Invalid header name '" + name + "'.");
        }

        /// <summary>New field appended at the end of the header block, before the blank separating line.</summary>
        public void Add(string name, string value)
        {
            CheckName(name);
            Fields.Add(new HeaderField { Name = name, Raw = Fold(name, value) });
            Modified = true;
        }

        /// <summary>New field inserted at the given position (0 = first line).</summary>
        public void Insert(int index, string name, string value)
        {
            CheckName(name);
            // The index is clamped, so a negative or too-large index inserts at the start or the
            // end.
            Fields.Insert(Math.Max(0, Math.Min(index, Fields.Count)), new HeaderField { Name = name, Raw = Fold(name, value) });
            Modified = true;
        }

        /// <summary>First field with this name gets the new value (inserted in its place when absent); other fields with the name are removed.</summary>
        public void Set(string name, string value)
        {
            CheckName(name);
            // The index is taken before removal, so the new field goes where the first old one
            // was.
            int idx = Fields.FindIndex(f => Is(f, name));
            Fields.RemoveAll(f => Is(f, name));
            var field = new HeaderField { Name = name, Raw = Fold(name, value) };
            if (idx < 0) Fields.Add(field); else Fields.Insert(idx, field);
            Modified = true;
        }

        /// <summary>Removes the fields with this name whose value satisfies the predicate (all of them when predicate is null). Returns the number removed.</summary>
        public int Remove(string name, Func<string, bool> predicate = null)
        {
            int removed = Fields.RemoveAll(f => Is(f, name) && (predicate == null || predicate(f.Value)));
            if (removed > 0) Modified = true;
            return removed;
        }

        /// <summary>Replaces the value of a field already in the block.</summary>
        public void Replace(HeaderField field, string newValue)
        {
            // When the value is unchanged, the original folding stays and Modified is not set.
            if (field.Name == null || newValue == field.Value) return;
            field.Raw = Fold(field.Name, newValue);
            Modified = true;
        }

        /// <summary>
        /// Text placed right after the colon of a field, keeping the folding whitespace: "Subject: [TAG] original...".
        /// </summary>
        public void Prefix(HeaderField field, string prefix)
        {
            prefix = CleanValue(prefix);
            if (field.Name == null || prefix.Length == 0) return;
            int colon = field.Raw.IndexOf(':');
            string value = field.Raw.Substring(colon + 1).TrimStart(' ', '\t');
            // The remaining value still holds the field's line ending, and any continuation lines
            // stay as they were.
            string sep = (value.StartsWith("\r\n") || value.StartsWith("\n")) ? "" : " ";   // empty value: no stray space
            field.Raw = field.Raw.Substring(0, colon + 1) + " " + prefix + sep + value;
            Modified = true;
        }

        /// <summary>The header block as it is now: every field raw (folding preserved), ended by the original (or \r\n) blank separating line.</summary>
        public string ToText()
        {
            var sb = new StringBuilder();
            foreach (HeaderField f in Fields)
            {
                sb.Append(f.Raw);
                // A field may lack a line ending when the block ends at the end of the file; CRLF
                // is added so the next field starts on its own line.
                if (!f.Raw.EndsWith("\n")) sb.Append("\r\n");
            }
            sb.Append(Separator.Length > 0 ? Separator : "\r\n");
            return sb.ToString();
        }

        /// <summary>Writes the destination file: new header block, then the original body copied bytewise (flushed to disk).</summary>
        public void WriteTo(string sourcePath, string destinationPath)
        {
            // Uses the same Latin-1 mapping as the read, so untouched fields come back byte for
            // byte.
            byte[] headers = Latin1.GetBytes(ToText());
            using (var src = new FileStream(sourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 16))
            using (var dst = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
            {
                dst.Write(headers, 0, headers.Length);
                // BodyOffset equals the file length when there is no body, and then nothing is
                // copied.
                if (BodyOffset < src.Length)
                {
                    src.Seek(BodyOffset, SeekOrigin.Begin);
                    src.CopyTo(dst, 1 << 16);
                }
                dst.Flush(true);   // on disk before returning
            }
        }
    }
}
