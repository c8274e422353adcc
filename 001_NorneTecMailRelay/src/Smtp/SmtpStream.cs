using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace NorneTec.MailRelay.Smtp
{
    /// <summary>
    /// SMTP session line/data reader over a stream (TLS may replace the
    /// inner stream at STARTTLS). SMTP lines end in CRLF, bare CR/LF are
    /// tracked so callers can reject (or normalize).
    /// </summary>
    public sealed class SmtpStream
    {
        // Latin-1: a command line is arbitrary bytes (RFC 5321/6531); UTF-8 would discard
        // invalid sequences and corrupt them. Header decoding is handled separately.
        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        public Stream Inner { get; private set; }
        public long BytesRead { get; private set; }
        public long BytesWritten { get; private set; }

        /// <summary>
        /// The buffer belongs to the current Inner stream; Replace discards any unread bytes in it.
        /// </summary>
        private readonly byte[] _buffer = new byte[16 * 1024];
        private int _pos, _len;
        public int TimeoutMs { get; set; } = 600000; // 10 min

        public SmtpStream(Stream inner) { Inner = inner; }

        /// <summary>
        /// Resetting the buffer drops plaintext bytes that were read ahead before STARTTLS, so they
        /// can't be taken as part of the TLS stream.
        /// </summary>
        public void Replace(Stream inner) { Inner = inner; _pos = _len = 0; }

        public bool HasBufferedData => _pos < _len;

        private async Task<bool> FillAsync(CancellationToken ct)
        {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // The limit applies to each read, not to the whole line or message, so a peer
                // sending one byte per interval is never timed out.
                timeout.CancelAfter(TimeoutMs);
                var read = Inner.ReadAsync(_buffer, 0, _buffer.Length, timeout.Token);
                // A Delay(-1) tied to the linked token ends the wait on timeout or cancellation
                // even if the inner stream ignores the token.
                var done = await Task.WhenAny(read, Task.Delay(-1, timeout.Token)).ConfigureAwait(false);
                if (done != read)
                {
                    // Caller cancellation takes precedence over the timeout, so shutdown isn't
                    // reported as a peer timeout.
                    if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
                    throw new TimeoutException("SMTP read timeout.");
                }
                var n = await read.ConfigureAwait(false);
                if (n <= 0) return false;
                _pos = 0; _len = n; BytesRead += n;
                return true;
            }
        }

        /// <summary>Read one CRLF- (or lone LF-) terminated line. Returns null on clean EOF.</summary>
        public async Task<string> ReadLineAsync(int maxLength, CancellationToken ct)
        {
            var sb = new StringBuilder();
            while (true)
            {
                // A final line without LF before EOF is still returned; null means EOF with
                // nothing buffered.
                if (_pos >= _len && !await FillAsync(ct).ConfigureAwait(false)) return sb.Length > 0 ? sb.ToString() : null;
                while (_pos < _len)
                {
                    byte b = _buffer[_pos++];
                    if (b == (byte)'\n')
                    {
                        if (sb.Length > 0 && sb[sb.Length - 1] == '\r') sb.Length--;
                        return sb.ToString();
                    }
                    sb.Append((char)b);
                    // maxLength counts characters before the terminator, but a CR at the end still
                    // counts toward it.
                    if (sb.Length > maxLength)
                    {
                        // drain the rest of the overlong line
                        while (_pos < _len || await FillAsync(ct).ConfigureAwait(false))
                        {
                            if (_pos < _len && _buffer[_pos++] == (byte)'\n') break;
                        }
                        throw new InvalidDataException("Line too long.");
                    }
                }
            }
        }

        /// <summary>
        /// Read the message body up to the &lt;CRLF&gt;.&lt;CRLF&gt; terminator, streaming decoded, dot-unstuffed
        /// content to <paramref name="output"/>. Bare LF/CR are written as CRLF; unless
        /// <paramref name="normalizeBareLf"/> is set, they make the result <see cref="DataReadResult.BareLineFeed"/>.
        /// </summary>
        public async Task<(DataReadResult Result, long Size)> ReadDataAsync(Stream output, long maxBytes, bool normalizeBareLf, CancellationToken ct)
        {
            var line = new MemoryStream();
            long size = 0;
            bool tooLarge = false, bare = false;
            // prevLineCrlf starts true, so a bare '.' line sent straight after DATA ends the
            // message right away.
            bool prevLineCrlf = true, pendingCr = false, lineStart = true;
            var crlf = new byte[] { 0x0d, 0x0a };

            while (true)
            {
                if (_pos >= _len && !await FillAsync(ct).ConfigureAwait(false))
                    return (DataReadResult.Disconnected, size);

                while (_pos < _len)
                {
                    byte b = _buffer[_pos++];
                    if (b == (byte)'\n')
                    {
                        bool hadCr = pendingCr; pendingCr = false;
                        var buf = line.GetBuffer(); int n = (int)line.Length;
                        // An LF without a CR before it marks the body bare, even though it is
                        // written out as CRLF.
                        if (!hadCr) bare = true;

                        // <CRLF>.<CRLF> terminator: CR + LF + CR + LF
                        if (lineStart && hadCr && prevLineCrlf && n == 1 && buf[0] == (byte)'.')
                        {
                            // Too-large takes priority over bare line breaks, and both only take
                            // effect at the terminator, so the whole body is read before
                            // rejecting.
                            if (tooLarge) return (DataReadResult.TooLarge, size);
                            if (bare && !normalizeBareLf) return (DataReadResult.BareLineFeed, size);
                            return (DataReadResult.Ok, size);
                        }

                        int start = lineStart && n > 0 && buf[0] == (byte)'.' ? 1 : 0;
                        // Size counts output bytes: the stuffed dot is removed and 2 bytes added
                        // for CRLF. Example: "..abc" counts 4 + 2 = 6.
                        size += (n - start) + 2;
                        // Once set, tooLarge stays set; later lines are counted but not written. A
                        // maxBytes of 0 or less means no limit.
                        if (maxBytes > 0 && size > maxBytes) tooLarge = true;
                        if (!tooLarge) { await output.WriteAsync(buf, start, n - start, ct).ConfigureAwait(false); await output.WriteAsync(crlf, 0, 2, ct).ConfigureAwait(false); }
                        // Only a CRLF-ended line can come before the terminator, so ".\r\n" after
                        // a bare LF does not end the message.
                        line.SetLength(0); lineStart = true; prevLineCrlf = hadCr;
                        continue;
                    }

                    // pending CR (or CR at EOL-less line) is a bare CR
                    if (pendingCr)
                    {
                        bare = true; pendingCr = false;
                        var buf = line.GetBuffer(); int n = (int)line.Length;
                        int start = lineStart && n > 0 && buf[0] == (byte)'.' ? 1 : 0;
                        size += (n - start) + 2;
                        if (maxBytes > 0 && size > maxBytes) tooLarge = true;
                        if (!tooLarge) { await output.WriteAsync(buf, start, n - start, ct).ConfigureAwait(false); await output.WriteAsync(crlf, 0, 2, ct).ConfigureAwait(false); }
                        line.SetLength(0); lineStart = true; prevLineCrlf = false;
                    }

                    if (b == (byte)'\r') { pendingCr = true; continue; }

                    line.WriteByte(b);
                    // Flush *unterminated* overlong content as it arrives, so a line with no LF
                    // can't accumulate unbounded in memory (a valid line is ≤1000 bytes).
                    // The stuffed dot is removed from the first chunk only; later chunks
                    // continue the same line and are not line starts.
                    if (line.Length >= 0x10000)
                    {
                        var buf = line.GetBuffer(); int n = (int)line.Length;
                        // Example: a 65,536-byte line starting with '.' is written as 65,535
                        // bytes, and its later chunks keep any leading dots.
                        int start = lineStart && buf[0] == (byte)'.' ? 1 : 0;
                        size += (n - start);
                        if (maxBytes > 0 && size > maxBytes) tooLarge = true;
                        if (!tooLarge) await output.WriteAsync(buf, start, n - start, ct).ConfigureAwait(false);
                        line.SetLength(0); lineStart = false;
                    }
                }
            }
        }

        /// <summary>Read exactly count bytes (CHUNKING) into output (or discard if null). Returns false on EOF.</summary>
        public async Task<bool> ReadExactAsync(Stream output, long count, CancellationToken ct)
        {
            while (count > 0)
            {
                if (_pos >= _len && !await FillAsync(ct).ConfigureAwait(false)) return false;
                // The cast is safe because the result is no larger than the int number of bytes in
                // the buffer.
                int n = (int)Math.Min(count, _len - _pos);
                if (output != null) await output.WriteAsync(_buffer, _pos, n, ct).ConfigureAwait(false);
                _pos += n; count -= n;
            }
            return true;
        }

        public async Task WriteLineAsync(string line, CancellationToken ct)
        {
            // Latin-1 maps each char to one byte, so a reply never gets a multibyte sequence;
            // characters above U+00FF become '?'.
            var bytes = Latin1.GetBytes(line + "\r\n");
            await Inner.WriteAsync(bytes, 0, bytes.Length, ct).ConfigureAwait(false);
            await Inner.FlushAsync(ct).ConfigureAwait(false);
            BytesWritten += bytes.Length;
        }

        /// <summary>
        /// No flush here, unlike WriteLineAsync; the caller decides when to flush.
        /// </summary>
        public async Task WriteRawAsync(byte[] data, int offset, int count, CancellationToken ct)
        {
            await Inner.WriteAsync(data, offset, count, ct).ConfigureAwait(false);
            BytesWritten += count;
        }

        /// <summary>Maximum lines kept for a multi-line reply, and per-reply character cap —
        /// a buggy or hostile remote can't grow client memory without bound.</summary>
        public const int MaxReplyLines = 100;
        public const int MaxReplyChars = 64 * 1024;

        public async Task<SmtpReply> ReadReplyAsync(CancellationToken ct)
        {
            var text = new StringBuilder();
            int lines = 0;
            string line;
            do
            {
                line = await ReadLineAsync(4096, ct).ConfigureAwait(false);
                if (line == null) throw new IOException("Connection closed by remote host.");
                // Counts line lengths without their separators, so MaxReplyChars caps the text,
                // not the bytes on the wire.
                if (++lines > MaxReplyLines || text.Length + line.Length > MaxReplyChars)
                    throw new IOException("SMTP reply too long (more than "
                        + MaxReplyLines + " lines or " + (MaxReplyChars / 1024) + " KB).");
                int code;
                // NumberStyles.None rejects signs and spaces, so only three leading digits count
                // as a reply code.
                if (line.Length < 3 || !int.TryParse(line.Substring(0, 3), NumberStyles.None, CultureInfo.InvariantCulture, out code))
                    throw new InvalidDataException("Invalid SMTP reply: " + (line.Length <= 100 ? line : line.Substring(0, 100) + "..."));
                if (text.Length > 0) text.Append('\n');
                // Skips the code and the separator; a line like "250" with nothing after it adds
                // an empty text line.
                text.Append(line.Length > 4 ? line.Substring(4) : "");
                // A three-character line or a space after the code ends the reply; any other
                // fourth character, not just '-', continues it.
                if (line.Length == 3 || line[3] == ' ')
                    return new SmtpReply(code, text.ToString());
            } while (true);
        }
    }

    public enum DataReadResult { Ok, TooLarge, Disconnected, BareLineFeed }

    public struct SmtpReply
    {
        public int Code { get; }
        public string Text { get; }
        public SmtpReply(int code, string text) { Code = code; Text = text; }
        /// <summary>
        /// 3xx counts as positive because it asks for more input, as after DATA.
        /// </summary>
        public bool IsPositive => Code >= 200 && Code < 400;
        public bool IsTransient => Code >= 400 && Code < 500;
        public bool IsPermanent => Code >= 500;
        public string FirstLine => Text.Split('\n')[0];
        public override string ToString() => Code + " " + FirstLine;
    }
}
