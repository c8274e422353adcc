/*
 * Builds delivery status notification mails and writes queued messages into drop folders.
 * BuildFailure and BuildDelay both call Build, which assembles a multipart/report with three
 * parts: a plain-text summary, per-recipient delivery-status fields, and the original headers. The
 * two differ only in the delay flag and the optional retry deadline. DropWriter puts x-sender and
 * x-receiver lines before a copy of the queued message file, writes the result under a temporary
 * name and then renames it.
 */
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Util;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace NorneTec.MailRelay.Delivery
{
    /// <summary>
    /// DSN builder, RFC 3464 compliant:
    /// Failure - permanent
    /// Delay   - "your message has not been delivered yet, do not resend".
    /// </summary>
    public static class Reports
    {
        public static string BuildFailure(QueuedMessage msg, IEnumerable<QueuedRecipient> failed, string fqdn, string originalHeaders)
            => Build(msg, failed, fqdn, originalHeaders, false, null);

        public static string BuildDelay(QueuedMessage msg, IEnumerable<QueuedRecipient> pending,
            string fqdn, string originalHeaders, DateTime? retryUntil = null)
            => Build(msg, pending, fqdn, originalHeaders, true, retryUntil);

        private static string Build(QueuedMessage msg, IEnumerable<QueuedRecipient> recipients, string fqdn,
            string originalHeaders, bool delay, DateTime? retryUntil)
        {
            // The recipients are walked twice, once for the text part and once for the status
            // fields, so they are materialised once here.
            var list = recipients.ToList();
            // The boundary takes a GUID in "N" format, which is 32 hex digits, so it is unlikely
            // to match any line in the report.
            string boundary = "=_MailRelay_" + Guid.NewGuid().ToString("N");
            string date = MimeHeaders.FormatDate(DateTime.Now);
            var sb = new StringBuilder();

            sb.Append("From: postmaster@").Append(fqdn).Append("\r\n");
            sb.Append("To: ").Append(msg.Sender).Append("\r\n");
            sb.Append("Date: ").Append(date).Append("\r\n");
            sb.Append("Subject: Delivery Status Notification (").Append(delay ? "Delay" : "Failure").Append(")\r\n");
            sb.Append("Message-ID: <").Append(Guid.NewGuid().ToString("N")).Append('@').Append(fqdn).Append(">\r\n");
            sb.Append("Auto-Submitted: auto-replied\r\n");
            sb.Append("MIME-Version: 1.0\r\n");
            sb.Append("Content-Type: multipart/report; report-type=delivery-status; boundary=\"").Append(boundary).Append("\"\r\n\r\n");
            sb.Append("This is a MIME-formatted message.\r\n\r\n");

            // human-readable part
            sb.Append("--").Append(boundary).Append("\r\nContent-Type: text/plain; charset=utf-8\r\nContent-Transfer-Encoding: 8bit\r\n\r\n");
            if (delay)
            {
                sb.Append("This is an automatically generated Delivery Status Notification.\r\n\r\n");
                sb.Append("THIS IS A WARNING MESSAGE ONLY.\r\n");
                sb.Append("YOU DO NOT NEED TO RESEND YOUR MESSAGE.\r\n\r\n");
                sb.Append("Delivery to the following recipients has been delayed. The server keeps trying.\r\n\r\n");
            }
            else
            {
                sb.Append("This is an automatically generated Delivery Status Notification.\r\n\r\n");
                sb.Append("Delivery to the following recipients failed permanently.\r\n\r\n");
            }
            foreach (var r in list)
            {
                sb.Append("       ").Append(r.Address).Append("\r\n");
                // LastError takes precedence over Response, and "unknown error" is used when both
                // are null; OneLine keeps a multi-line server reply on the single indented line.
                sb.Append("       ").Append(OneLine(r.LastError ?? r.Response ?? "unknown error")).Append("\r\n\r\n");
            }
            if (!string.IsNullOrEmpty(msg.Subject))
                sb.Append("Original subject: ").Append(msg.Subject).Append("\r\n");
            sb.Append("\r\n");

            // machine-readable part
            sb.Append("--").Append(boundary).Append("\r\nContent-Type: message/delivery-status\r\n\r\n");
            sb.Append("Reporting-MTA: dns;").Append(fqdn).Append("\r\n");
            if (!string.IsNullOrEmpty(msg.DsnEnvId))
                sb.Append("Original-Envelope-Id: ").Append(msg.DsnEnvId).Append("\r\n");
            // ReceivedUtc is converted to local time, so Arrival-Date uses the same clock as the
            // Date header built from DateTime.Now.
            sb.Append("Arrival-Date: ").Append(MimeHeaders.FormatDate(msg.ReceivedUtc.ToLocalTime())).Append("\r\n");
            foreach (var r in list)
            {
                // The blank line closes the per-message field group, or the previous recipient's
                // group, before this recipient's fields start.
                sb.Append("\r\n");
                if (!string.IsNullOrEmpty(r.OriginalRecipient))
                    sb.Append("Original-Recipient: ").Append(r.OriginalRecipient).Append("\r\n");
                sb.Append("Final-Recipient: rfc822;").Append(r.Address).Append("\r\n");
                sb.Append("Action: ").Append(delay ? "delayed" : "failed").Append("\r\n");
                // Takes the enhanced status code from the same error text as the summary, without
                // the "unknown error" fallback, so a null error gives the default code.
                sb.Append("Status: ").Append(StatusCode(r.LastError ?? r.Response, delay)).Append("\r\n");
                if (!string.IsNullOrEmpty(r.LastError))
                    sb.Append("Diagnostic-Code: smtp;").Append(OneLine(r.LastError)).Append("\r\n");
                if (delay && retryUntil != null)
                    sb.Append("Will-Retry-Until: ").Append(MimeHeaders.FormatDate(retryUntil.Value.Kind == DateTimeKind.Local ? retryUntil.Value : DateTime.SpecifyKind(retryUntil.Value, DateTimeKind.Utc).ToLocalTime())).Append("\r\n");
            }
            sb.Append("\r\n");

            sb.Append("--").Append(boundary).Append("\r\nContent-Type: text/rfc822-headers\r\n\r\n");
            // Trailing CR and LF are trimmed and exactly one blank line is appended, so the
            // closing boundary always follows a single empty line. A null header block gives an
            // empty part.
            sb.Append((originalHeaders ?? "").TrimEnd('\r', '\n')).Append("\r\n\r\n");
            sb.Append("--").Append(boundary).Append("--\r\n");
            return sb.ToString();
        }

        /// <summary>
        /// Null becomes an empty string, and each CR or LF becomes a space before trimming.
        /// </summary>
        private static string OneLine(string s) => (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();

        private static string StatusCode(string error, bool delay)
        {
            // Matches a class 2, 4 or 5 enhanced code with one to three digit fields and takes the
            // first match. For example, "550 5.7.1 relay denied" gives "5.7.1" for a failure and
            // "4.7.1" for a delay.
            var m = Regex.Match(error ?? "", @"\b([245])\.(\d{1,3})\.(\d{1,3})\b");
            if (m.Success)
            {
                // for failure, the code found as is; for delay, its 4.x.y variant
                if (!delay) return m.Value;
                return "4." + m.Groups[2].Value + "." + m.Groups[3].Value;
            }
            // With no code in the text, a delay reports 4.4.7 and a failure reports 5.0.0.
            return delay ? "4.4.7" : "5.0.0";
        }
    }

    /// <summary>
    /// Writes a message as a drop file into a folder:
    /// first the x-sender / x-receiver lines, then the original message.
    /// </summary>
    public static class DropWriter
    {
        public static string Write(string folder, QueuedMessage msg, IEnumerable<QueuedRecipient> recipients)
        {
            // Creates the folder if it is missing and does nothing if it already exists.
            Directory.CreateDirectory(folder);
            string name = Guid.NewGuid().ToString("N") + ".eml";
            // The file keeps the .tmp suffix until its whole content has been written and flushed;
            // only then does the .eml name appear.
            string tmp = Path.Combine(folder, name + ".tmp");
            // CreateNew throws if a file with that name already exists, so an existing file is
            // never overwritten.
            using (var dest = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var sb = new StringBuilder();
                sb.Append("x-sender: ").Append(msg.Sender).Append("\r\n");
                foreach (var r in recipients) sb.Append("x-receiver: ").Append(r.Address).Append("\r\n");
                // With ASCII encoding, any non-ASCII character in the sender or recipient
                // addresses is written as '?'.
                var pre = Encoding.ASCII.GetBytes(sb.ToString());
                dest.Write(pre, 0, pre.Length);
                using (var src = new FileStream(msg.MessagePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    src.CopyTo(dest);
                // Flush(true) pushes the data to disk before the rename below.
                dest.Flush(true);
            }
            string final = Path.Combine(folder, name);
            // Both paths are in the same folder, so the rename makes the finished file appear
            // under its final name; that name is returned.
            File.Move(tmp, final);
            return final;
        }
    }
}
