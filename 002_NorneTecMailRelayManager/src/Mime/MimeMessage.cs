/*
 * Turns an e-mail file into display fields for the mail folder preview. The header block is read
 * first for addresses, subject, date and header text; Load then parses the whole file again with
 * MimeKit for the body and attachments. The body is the plain text part when present, otherwise
 * the HTML part reduced to visible text, and each attachment is decoded into an in-memory byte
 * array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using MimeKit.Text;
using MimeKit.Utils;

namespace NorneTec.MailRelay.Manager.Mime
{
    /// <summary>An e-mail file as the mail folder preview shows it; parsing is done by MimeKit.</summary>
    internal sealed class MimeMessage
    {
        public string From { get; private set; }
        public string To { get; private set; }
        public string Cc { get; private set; }
        public string Subject { get; private set; }
        /// <summary>The Date header in UTC; null when missing or unreadable.</summary>
        public DateTime? Date { get; private set; }
        /// <summary>All header lines, decoded.</summary>
        public string Headers { get; private set; }
        public string Body { get; private set; } = "";
        /// <summary>True when <see cref="Body"/> is the text of an HTML-only message.</summary>
        public bool BodyFromHtml { get; private set; }
        public List<MimeAttachment> Attachments { get; } = new List<MimeAttachment>();

        /// <summary>Reads only the header block of the file.</summary>
        public static MimeMessage LoadHeaders(string path)
        {
            return FromHeaders(MimeKit.HeaderList.Load(path));
        }

        public static MimeMessage Load(string path)
        {
            // The header block is read on its own: MimeKit keeps the Content-* headers with the body.
            var m = LoadHeaders(path);
            // This second, full parse supplies only the body and attachments; the header fields
            // stay as the first read filled them.
            var source = MimeKit.MimeMessage.Load(path);
            string text = source.TextBody;
            // The HTML part is used only when there is no plain text part; with neither, Body
            // stays empty and BodyFromHtml false.
            if (text == null && source.HtmlBody != null)
            {
                text = HtmlToText(source.HtmlBody);
                m.BodyFromHtml = true;
            }
            m.Body = text ?? "";
            foreach (var entity in source.Attachments)
            {
                using (var ms = new MemoryStream())
                {
                    var part = entity as MimeKit.MimePart;
                    string name;
                    if (part != null)
                    {
                        // DecodeTo undoes the transfer encoding such as base64, so the stored
                        // bytes are the real content; a part without content yields zero bytes.
                        part.Content?.DecodeTo(ms);
                        name = part.FileName ?? "attachment";
                    }
                    else
                    {
                        var message = ((MimeKit.MessagePart)entity).Message;
                        message?.WriteTo(ms);
                        // An attached message with subject "Report" is named "Report.eml"; a blank
                        // or missing subject gives "message.eml".
                        name = (string.IsNullOrWhiteSpace(message?.Subject) ? "message" : message.Subject) + ".eml";
                    }
                    m.Attachments.Add(new MimeAttachment(name, entity.ContentType.MimeType, new MimePart(ms.ToArray())));
                }
            }
            return m;
        }

        private static MimeMessage FromHeaders(MimeKit.HeaderList headers)
        {
            // Missing headers become empty strings; Headers lists every field as "Field: Value" in
            // file order, repeated fields included.
            var m = new MimeMessage
            {
                From = headers[MimeKit.HeaderId.From] ?? "",
                To = headers[MimeKit.HeaderId.To] ?? "",
                Cc = headers[MimeKit.HeaderId.Cc] ?? "",
                Subject = headers[MimeKit.HeaderId.Subject] ?? "",
                Headers = string.Join(Environment.NewLine, headers.Select(h => h.Field + ": " + h.Value))
            };
            DateTimeOffset date;
            // Contains is checked first, so a missing Date header leaves Date null; an offset time
            // such as 10:00 +0200 is stored as 08:00 UTC.
            if (headers.Contains(MimeKit.HeaderId.Date) && DateUtils.TryParse(headers[MimeKit.HeaderId.Date], out date))
                m.Date = date.UtcDateTime;
            return m;
        }

        /// <summary>The visible text of an HTML body: no scripts, styles or head, one line per block element.</summary>
        private static string HtmlToText(string html)
        {
            var text = new StringBuilder();
            var tokenizer = new HtmlTokenizer(new StringReader(html));
            HtmlToken token;
            // A start tag of script, style or head turns hiding on and any end tag of those turns
            // it off; only data outside them is kept.
            bool hidden = false;
            while (tokenizer.ReadNextToken(out token))
            {
                var tag = token as HtmlTagToken;
                // Start and end tags of the listed block elements both add a line break, so
                // "<p>a</p><p>b</p>" builds "\na\n\nb\n".
                if (tag != null)
                {
                    if (tag.Id == HtmlTagId.Script || tag.Id == HtmlTagId.Style || tag.Id == HtmlTagId.Head)
                        hidden = !tag.IsEndTag;
                    else if (tag.Id == HtmlTagId.Br || tag.Id == HtmlTagId.P || tag.Id == HtmlTagId.Div || tag.Id == HtmlTagId.TR
                             || tag.Id == HtmlTagId.LI || tag.Id == HtmlTagId.H1 || tag.Id == HtmlTagId.H2 || tag.Id == HtmlTagId.H3
                             || tag.Id == HtmlTagId.Table || tag.Id == HtmlTagId.BlockQuote || tag.Id == HtmlTagId.HR)
                        text.Append('\n');
                }
                else if (!hidden && token.Kind == HtmlTokenKind.Data)
                {
                    // Whitespace runs, source line breaks included, shrink to one space, so line
                    // structure comes only from the block tags.
                    text.Append(Regex.Replace(((HtmlDataToken)token).Data, @"\s+", " "));
                }
            }
            var lines = text.ToString().Split('\n').Select(l => l.Trim());
            // Each line is trimmed and three or more line breaks shrink to one blank line; the
            // example above ends as "a", a blank line, "b".
            return Regex.Replace(string.Join(Environment.NewLine, lines), @"(\r?\n){3,}", Environment.NewLine + Environment.NewLine).Trim();
        }
    }

    /// <summary>One attachment of a previewed message.</summary>
    internal sealed class MimeAttachment
    {
        public MimeAttachment(string name, string contentType, MimePart part)
        {
            Name = name;
            ContentType = contentType;
            Part = part;
        }

        public string Name { get; }
        public string ContentType { get; }
        public MimePart Part { get; }
        public long Size => Part.DecodedBody().LongLength;
    }

    /// <summary>The decoded content of an attachment.</summary>
    internal sealed class MimePart
    {
        private readonly byte[] _body;

        public MimePart(byte[] body) { _body = body; }

        /// <summary>
        /// The stored array itself is returned, so a caller changing it changes the part and its
        /// Size.
        /// </summary>
        public byte[] DecodedBody() { return _body; }
    }
}
