using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Plugins;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Rewrite
{
    /// <summary>
    /// Final result of the submission pipeline: either accept, or reject/defer the message with one
    /// reply for the whole transaction.
    /// </summary>
    public sealed class SubmissionResult
    {
        /// <summary>
        /// Shared instance: callers must not change its properties, or every later accept would
        /// carry them.
        /// </summary>
        public static readonly SubmissionResult Accept = new SubmissionResult();

        public PluginAction Action { get; set; }
        /// <summary>Reply text for a plugin Reject/Defer action or a redirect-mode deferral.</summary>
        public string Text { get; set; }
        /// <summary>Plugin id that requested the stop ("redirect mode" for redirect-mode deferrals).</summary>
        public string Plugin { get; set; }
    }

    /// <summary>
    /// Runs the content steps of message submission: redirect mode, header rewrite rules and the
    /// plugin hooks. Called after the message is spooled.
    /// </summary>
    public static class SubmissionPipeline
    {
        /// <summary>
        /// True when this server has work for the pipeline: licensed rewrite rules or redirect mode,
        /// or licensed plugins registered for the server.
        /// </summary>
        public static bool IsActive(VirtualServerConfig server)
        {
            // Same decision as ProcessAsync's license and rewrite checks, so both agree on whether
            // the pipeline runs.
            if (LicenseState.Has(ProFeature.HeaderRewrite)
                && ((server.Rewrite?.RedirectEnabled ?? false) || MessageRewriter.HasWork(server.Rewrite)))
                return true;
            return LicenseState.Has(ProFeature.Plugins)
                && (PluginHost.Current?.HasPlugins(server.Id) ?? false);
        }

        /// <summary>
        /// Processes one submitted message. Mutates <paramref name="msg"/> (sender and recipients)
        /// and may replace the spool file: rewritten headers go to a sibling file that is swapped in.
        /// </summary>
        public static async Task<SubmissionResult> ProcessAsync(VirtualServerConfig server, QueuedMessage msg, string tempPath, PluginSession session)
        {
            // Features require a license: rules configured on a Free instance are not applied
            // (re-check on every message so activating a license takes effect immediately).
            bool headerRewrite = LicenseState.Has(ProFeature.HeaderRewrite);
            bool redirect = server.Rewrite != null && server.Rewrite.RedirectEnabled;
            if (redirect && !headerRewrite) WarnRedirectUnlicensed(server.Id);
            // Without the HeaderRewrite license, redirect is turned off and mail goes to the real
            // recipients; only a throttled warning is logged.
            redirect &= headerRewrite;
            bool rewrite = headerRewrite && (redirect || MessageRewriter.HasWork(server.Rewrite));

            // Plugins need a Professional license; without one (or without registered plugins) no
            // plugin session is run.
            var host = LicenseState.Has(ProFeature.Plugins) ? PluginHost.Current : null;
            if (host != null && !host.HasPlugins(server.Id)) host = null;
            if (!rewrite && host == null) return SubmissionResult.Accept;

            // Checked before anything is read or rewritten: with an invalid target, deferring is
            // the only way to avoid mailing the real recipients.
            if (redirect && !Address.IsValid((server.Rewrite.RedirectTo ?? "").Trim()))
            {
                ServiceLog.Warn("Message " + msg.Id + ": redirect mode is enabled, but the redirect address '" + server.Rewrite.RedirectTo + "' is not valid; message deferred.");
                return RedirectDefer(msg, server);
            }

            // Read the header section of the spooled message (max 1 MB). Parse failures degrade to
            // envelope-only rules; a missing header section must not break delivery either.
            HeaderBlock headers = null;
            // Null here means the section could not be parsed within 1 MB (1048576 bytes); an
            // exception also leaves headers null.
            try { headers = HeaderBlock.ReadFromFile(tempPath, HeaderBlock.DefaultMaxHeaderBytes); }
            catch (Exception e) { ServiceLog.Warn("Message " + msg.Id + ": header section cannot be read for rewriting/plugins", e); }
            if (headers == null) ServiceLog.Warn("Message " + msg.Id + ": header section too large or unreadable; header rules and plugin header changes are skipped.");

            string originalSender = msg.Sender;
            // Deep copies, because rules mutate QueuedRecipient objects in place (Address,
            // OriginalRecipient) and the restore paths need the untouched values.
            var originalRecipients = msg.Recipients.Select(Copy).ToList();
            string redirectedSender = null;
            List<QueuedRecipient> redirectedRecipients = null;

            try
            {
                if (rewrite)
                {
                    // The rewriter works on copies; msg changes only if at least one recipient
                    // remains.
                    var env = new MessageRewriter.Envelope { Sender = msg.Sender, Recipients = msg.Recipients.Select(Copy).ToList() };
                    var log = MessageRewriter.Apply(server.Rewrite, env, headers);
                    // An empty result leaves msg entirely unchanged, so the sender change is
                    // discarded too.
                    if (env.Recipients.Count > 0) { msg.Sender = env.Sender ?? ""; msg.Recipients = env.Recipients; }
                    if (log.Count > 0) ServiceLog.Info("Rewrite " + msg.Id + ": " + string.Join("; ", log));
                    // Snapshot of the settled redirect envelope; the restore and error paths use
                    // it so real recipients never come back in redirect mode.
                    if (redirect) { redirectedSender = msg.Sender; redirectedRecipients = msg.Recipients.Select(Copy).ToList(); }
                }

                // Plugins see the message as rewritten (they may also change or block it).
                if (host != null)
                {
                    var pm = new PluginMessage
                    {
                        QueueId = msg.Id, ServerId = server.Id, Source = msg.Source, Session = session,
                        Sender = msg.Sender ?? "", Recipients = msg.Recipients.Select(r => r.Address).ToList(),
                        MessagePath = tempPath, Size = new FileInfo(tempPath).Length
                    };
                    var (result, plugin) = await host.OnMessageAsync(pm, headers).ConfigureAwait(false);
                    if (result.Action != PluginAction.Continue)
                    {
                        // Rejected/deferred messages are not queued: restore the client's envelope
                        // so the log is not misleading and no retry or DSN uses the changed values.
                        msg.Sender = redirect ? (redirectedSender ?? originalSender) : originalSender;
                        // In redirect mode a rejected or deferred message keeps the redirect
                        // recipients, so no retry or DSN goes to the real recipients.
                        msg.Recipients = redirect && redirectedRecipients != null ? redirectedRecipients : originalRecipients;
                        return new SubmissionResult
                        {
                            Action = result.Action,
                            Plugin = plugin,
                            Text = PluginHost.ReplyText(result.Message, result.Action == PluginAction.Reject
                                ? "Message rejected by policy" : "Message deferred by policy, try again later")
                        };
                    }
                }

                // Write rewritten headers out; the body is streamed from the original file.
                if (headers != null && headers.Modified)
                {
                    string outPath = tempPath + ".rw";
                    // The new header section is written to a sibling file with the body copied
                    // from tempPath, then swapped in; the spool file is never half written.
                    headers.WriteTo(tempPath, outPath);
                    File.Replace(outPath, tempPath, null);
                    // Size, Subject and Message-ID are refreshed because header rules may have
                    // changed them.
                    msg.Size = new FileInfo(tempPath).Length;
                    var parsed = MimeHeaders.Parse(headers.ToText());
                    msg.Subject = parsed.DecodedSubject(200);
                    msg.MessageId = parsed["Message-ID"];
                }
            }
            catch (Exception e)
            {
                // Removes a partly written sibling file; errors while deleting are ignored.
                TryDelete(tempPath + ".rw");
                if (redirect)
                {
                    if (redirectedRecipients != null)
                    {
                        // The settled recipient list must not run again against the changed headers:
                        // deliver to the already chosen redirect recipients with the original headers.
                        ServiceLog.Error("Rewriting/plugins for message " + msg.Id + " failed; redirect mode: the message is queued for the redirect address with unchanged headers", e);
                        // Falls back to the original sender if no redirect snapshot of the sender
                        // exists.
                        msg.Sender = redirectedSender ?? originalSender;
                        msg.Recipients = redirectedRecipients;
                        return SubmissionResult.Accept;
                    }
                    // Failed before the recipient list was settled: never send to the original recipients.
                    ServiceLog.Error("Rewriting for message " + msg.Id + " failed in redirect mode; message deferred (not sent to the original recipients)", e);
                    return RedirectDefer(msg, server);
                }
                // Keep the message deliverable with the original content.
                ServiceLog.Error("Rewriting/plugins for message " + msg.Id + " failed; the message is queued unchanged", e);
                // Outside redirect mode a failure accepts the message with the client's envelope;
                // the spool file may already have been replaced with rewritten headers.
                msg.Sender = originalSender;
                msg.Recipients = originalRecipients;
            }
            return SubmissionResult.Accept;
        }

        /// <summary>
        /// Defers the message safely in redirect mode: if the redirect target is valid it becomes
        /// the sole recipient, otherwise the message keeps no envelope recipients so it can never
        /// be delivered (or bounced) to the original recipients.
        /// </summary>
        private static SubmissionResult RedirectDefer(QueuedMessage msg = null, VirtualServerConfig server = null)
        {
            if (msg != null)
            {
                string target = (server?.Rewrite?.RedirectTo ?? "").Trim();
                // With an invalid target the message keeps no recipients at all, so neither
                // delivery nor a bounce can reach the original recipients.
                msg.Recipients = Address.IsValid(target)
                    ? new List<QueuedRecipient> { new QueuedRecipient { Address = target } }
                    : new List<QueuedRecipient>();
            }
            return new SubmissionResult { Action = PluginAction.Defer, Plugin = "redirect mode", Text = "Message cannot be processed in redirect mode, try again later" };
        }

        private static DateTime _lastUnlicensedWarning = DateTime.MinValue;

        /// <summary>Throttled warning (once per hour) when redirect mode is configured but unlicensed.</summary>
        private static void WarnRedirectUnlicensed(int serverId)
        {
            DateTime now = DateTime.UtcNow;
            // Only the timestamp check and update are locked; the log call runs outside the lock.
            lock (typeof(SubmissionPipeline))
            {
                // Starts at DateTime.MinValue, so the first call always warns; afterwards at most
                // once per hour across all servers.
                if ((now - _lastUnlicensedWarning).TotalHours < 1) return;
                _lastUnlicensedWarning = now;
            }
            ServiceLog.Warn("Virtual server " + serverId + ": redirect (test) mode is configured but needs a Professional license; it is ignored and messages are delivered to their real recipients.");
        }

        /// <summary>
        /// Copies every field that rewriting changes, so changes to the copy never reach the
        /// source.
        /// </summary>
        private static QueuedRecipient Copy(QueuedRecipient r)
            => new QueuedRecipient { Address = r.Address, Notify = r.Notify, OriginalRecipient = r.OriginalRecipient };

        private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    }
}
