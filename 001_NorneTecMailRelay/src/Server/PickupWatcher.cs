using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Plugins;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Rewrite;
using NorneTec.MailRelay.Tracking;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Server
{
    /// <summary>Watches and scans a pickup folder: complete files are taken over into the queue like
    /// submissions - plugins apply - and afterwards deleted from the folder. File systems do not
    /// deliver a final event for every rename/creation, so watcher + timer. A message that is still
    /// being written is skipped for the next round.</summary>
    public sealed class PickupWatcher
    {
        /// <summary>A file is renamed to this extension while it is handed over; the queue id in the
        /// name lets the recovery tell whether the message was already committed.</summary>
        public const string WorkExtension = ".mrwork";

        /// <summary>Files that are committed, but could not be deleted: hidden from the scan and
        /// removed at the next start.</summary>
        public const string DoneExtension = ".mrdone";

        private readonly VirtualServerHost _host;
        private readonly string _folder;
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);
        private FileSystemWatcher _watcher;
        private CancellationTokenSource _cts;
        private Task _loop;

        /// <summary>How often a file was found locked by another process.</summary>
        private readonly Dictionary<string, int> _busyCount =
            new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Retry horizon of the deferred files after a Defer answer of a plugin.</summary>
        internal static TimeSpan DeferRetry { get; set; } = TimeSpan.FromMinutes(5.0);

        /// <summary>Files deferred by a plugin; they are picked up again once this time has passed.</summary>
        private readonly Dictionary<string, DateTime> _deferredUntil =
            new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);

        public PickupWatcher(VirtualServerHost host, string folder)
        {
            _host = host;
            _folder = folder;
        }

        public void Start()
        {
            Directory.CreateDirectory(_folder);
            _cts = new CancellationTokenSource();
            try
            {
                _watcher = new FileSystemWatcher(_folder)
                {
                    IncludeSubdirectories = false,
                    // LastWrite fires multiple times while a file is being written - harmless.
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite
                };
                _watcher.Created += (object sender, FileSystemEventArgs e) => { _signal.Set(); };
                _watcher.Renamed += (object sender, RenamedEventArgs e) => { _signal.Set(); };
                _watcher.Changed += (object sender, FileSystemEventArgs e) => { _signal.Set(); };
                _watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                ServiceLog.Warn("Pickup folder watcher unavailable, polling only (" + _folder + ")", ex);
            }
            _loop = Task.Run(() => { Loop(_cts.Token); });
        }

        public void Stop()
        {
            try { _cts?.Cancel(); } catch (Exception) { }
            // Setting the signal wakes the loop at once instead of letting it finish its 3-second
            // wait.
            _signal.Set();
            try { _watcher?.Dispose(); } catch (Exception) { }
            // Waits at most 30 seconds for the current round to end; a file still being handed
            // over afterwards is dealt with by the recovery at the next start.
            try { _loop?.Wait(30000); } catch (Exception) { }
        }

        private void Loop(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Entries for files that have gone away are dropped so that the dictionary
                    // does not grow with names that will never be seen again.
                    ForgetMissingDeferred();
                    if (!_host.Paused)
                    {
                        // Deferred files are skipped until their time has passed; at most 500 files
                        // per round, oldest first.
                        foreach (string file in Directory.GetFiles(_folder).Where(f => IsPickable(f) && DueNow(f))
                                                         .OrderBy(File.GetCreationTimeUtc).Take(500))
                        {
                            if (ct.IsCancellationRequested) break;
                            ProcessFile(file);
                        }
                    }
                }
                catch (Exception ex)
                {
                    ServiceLog.Warn("Pickup folder scan failed (" + _folder + ")", ex);
                }
                // The wait ends on a watcher event, on cancellation or after 3 seconds, so files
                // are still found by polling when events are missed or the watcher could not be
                // created.
                WaitHandle.WaitAny(new[] { _signal, ct.WaitHandle }, 3000);
            }
        }

        /// <summary>*.tmp are in flight, *.mrwork are handovers not yet removed from the folder
        /// (the recovery cleans them up again); *.mrdone are committed leftovers that
        /// did not want to disappear.</summary>
        internal static bool IsPickable(string file)
        {
            return !file.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase)
                && !file.EndsWith(WorkExtension, StringComparison.OrdinalIgnoreCase)
                && !file.EndsWith(DoneExtension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Leftovers of handovers cut short - queued, but not removed from the folder, or the process
        /// gone. A *.mrwork does not clash with the *.eml of the same message - otherwise the message
        /// would be queued twice.</summary>
        internal void RecoverLeftovers()
        {
            string[] files;
            try { files = Directory.Exists(_folder) ? Directory.GetFiles(_folder) : new string[0]; }
            catch (Exception ex) { ServiceLog.Warn("Pickup recovery: cannot list " + _folder, ex); return; }

            foreach (string file in files)
            {
                try
                {
                    // Done files are renamed only after the queue accepted the message, so
                    // deleting them loses nothing.
                    if (file.EndsWith(DoneExtension, StringComparison.OrdinalIgnoreCase))
                    {
                        // Committed; the message is in the queue.
                        File.Delete(file);
                        continue;
                    }
                    if (!file.EndsWith(WorkExtension, StringComparison.OrdinalIgnoreCase)) continue;

                    // The id sits between the original name and the extension; a committed id means
                    // the message is already in the queue.
                    string name = Path.GetFileName(file);
                    // Stripping the work extension and splitting at the last dot: "a.eml.X" gives
                    // the id "X" and the original "a.eml". A name with no dot after the first
                    // character gives a null id.
                    name = name.Substring(0, name.Length - WorkExtension.Length);
                    int dot = name.LastIndexOf('.');
                    string id = dot > 0 ? name.Substring(dot + 1) : null;
                    string original = dot > 0 ? name.Substring(0, dot) : name;

                    // Only a committed id means the message is in the queue; otherwise the file is
                    // moved back so that it is picked up again, and the message is never queued
                    // twice.
                    if (_host.Delivery.Store.IsCommitted(id))
                    {
                        File.Delete(file);
                        ServiceLog.Info("Pickup recovery: " + original + " was already queued as " + id
                            + "; leftover work file removed.");
                        continue;
                    }
                    // Back under its original name, or a fresh one if that is taken or not pickable.
                    string target = Path.Combine(_folder, original);
                    // An existing file under the original name is never overwritten, and a name
                    // the scan would skip (.tmp and the like) is swapped for a fresh .eml name so
                    // that the message is actually picked up again.
                    if (File.Exists(target) || !IsPickable(target))
                        target = Path.Combine(_folder, Path.GetFileNameWithoutExtension(original)
                            + "-recovered-" + (id ?? Guid.NewGuid().ToString("N")) + ".eml");
                    File.Move(file, target);
                    ServiceLog.Info("Pickup recovery: " + original + " was not queued before the last stop; it is picked up again.");
                }
                catch (Exception ex) { ServiceLog.Warn("Pickup recovery of " + file + " failed", ex); }
            }
        }

        private void ProcessFile(string path)
        {
            string id = QueuedMessage.NewId();

            // 1) RENAME FIRST. A file that another process still holds open cannot be opened
            // exclusively, so it is left for the next round. The id in the name is what the
            // recovery relies on.
            string work = path + "." + id + WorkExtension;
            try
            {
                // Opening with FileShare.None fails with an IOException while any other process
                // still has the file open, so a file that is still being written never gets
                // renamed; the empty using block releases the handle again before the move.
                using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
                File.Move(path, work);
            }
            catch (IOException)
            {
                // Still being written - take it up next round, whenever it is free. Files that stay
                // locked unusually long are reported once.
                lock (_busyCount)
                {
                    // The count is kept per path and removed once the rename succeeds, so the
                    // warning is written only once, on the 201st failed attempt for the same file.
                    _busyCount.TryGetValue(path, out int n);
                    _busyCount[path] = n + 1;
                    if (n == 200) ServiceLog.Warn("Pickup file is locked for a long time: " + path, null);
                }
                return;
            }
            catch (UnauthorizedAccessException ex)
            {
                ServiceLog.Warn("Pickup file not accessible: " + path, ex);
                return;
            }
            lock (_busyCount) _busyCount.Remove(path);

            FileStream input;
            // The work file is opened again exclusively and kept open until the outcome is known,
            // so no other process can change it while it is parsed and handed over.
            try { input = new FileStream(work, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
            catch (Exception ex)
            {
                ServiceLog.Warn("Pickup file " + path + " cannot be opened after renaming; it is picked up again later", ex);
                TryRestore(work, path);
                return;
            }
            string tempPath = null;
            bool accepted = false;
            try
            {
                using (input)
                {
                    // 2) Take the message over, the rewritten version going into the file.
                    tempPath = _host.Delivery.Store.NewTempPath(id);
                    string sender;
                    List<string> recipients;
                    MimeHeaders headers;
                    string error;
                    if (!TryParse(input, tempPath, id, out sender, out recipients, out headers, out error))
                    {
                        input.Dispose();
                        MoveToBadmail(work, path, error);
                        TryDelete(tempPath); tempPath = null;
                        return;
                    }

                    QueuedMessage message = new QueuedMessage
                    {
                        Id = id,
                        ServerId = _host.Config.Id,
                        Sender = sender,
                        ReceivedUtc = DateTime.UtcNow,
                        Source = "Pickup",
                        Recipients = recipients.Select(r => new QueuedRecipient { Address = r }).ToList(),
                        Size = new FileInfo(tempPath).Length,
                        Subject = headers.DecodedSubject(200),
                        MessageId = headers["Message-ID"],
                        EightBit = true
                    };
                    SubmissionResult verdict = SubmissionPipeline.ProcessAsync(_host.Config, message, tempPath, null).GetAwaiter().GetResult();
                    if (verdict.Action == PluginAction.Reject)
                    {
                        input.Dispose();
                        MoveToBadmail(work, path, "Rejected by plugin " + verdict.Plugin + ": " + verdict.Text);
                        TryDelete(tempPath); tempPath = null;
                        return;
                    }
                    if (verdict.Action == PluginAction.Defer)
                    {
                        // Not "rejected", but deferred - the watcher picks it up again as soon as
                        // DeferRetry has passed
                        input.Dispose();
                        TryDelete(tempPath); tempPath = null;
                        // The deferral is recorded under the path the file was actually restored
                        // to, which can be a -retry- name, because the scan looks up exactly that
                        // path.
                        string restored = TryRestore(work, path);
                        if (restored != null)
                            lock (_deferredUntil) _deferredUntil[restored] = DateTime.UtcNow + DeferRetry;
                        ServiceLog.Warn("Pickup " + Path.GetFileName(path) + " deferred" + (verdict.Plugin != null ? " by " + verdict.Plugin : "")
                            + " (" + verdict.Text + "); retried in " + ((int)DeferRetry.TotalMinutes).ToString() + " minutes.", null);
                        return;
                    }
                    // All recipients stripped off - there is nothing left to forward
                    if (message.Recipients == null || message.Recipients.Count == 0)
                    {
                        input.Dispose();
                        MoveToBadmail(work, path, "No recipients left after rewriting.");
                        TryDelete(tempPath); tempPath = null;
                        return;
                    }

                    // 3) Hand over to the queue; the work file is removed afterwards.
                    _host.Delivery.Accept(message, tempPath);
                    // Once the queue owns the temp file it must not be deleted here any more;
                    // clearing tempPath keeps the catch block from removing it.
                    tempPath = null;
                    // From here on a failure must never restore the work file, since that would
                    // queue the message a second time.
                    accepted = true;
                    input.Dispose();
                    // The input stream is disposed first because the work file cannot be deleted
                    // or renamed while this process still holds it open exclusively.
                    RemoveAccepted(work);

                    _host.CountReceived(message.Size);
                    _host.Tracking.Write(new TrackingEvent
                    {
                        Event = "Pickup", QueueId = id, MessageId = message.MessageId, ServerId = _host.Config.Id,
                        Sender = message.Sender, Recipients = message.Recipients.Select(r => r.Address).ToList(),
                        Size = message.Size, Subject = message.Subject, Client = "Pickup " + Path.GetFileName(path)
                    });
                }
            }
            catch (Exception ex)
            {
                if (tempPath != null) TryDelete(tempPath);
                // The order of the checks matters: a message that was already accepted is only
                // logged, while one that was not accepted is put back under its own name, or a
                // -retry- name, and picked up again.
                if (accepted)
                {
                    // Queued, but post-processing failed: nothing may be moved back.
                    ServiceLog.Warn("Pickup of " + path + ": post-processing after queuing failed", ex);
                }
                else if (_host.Delivery.Store.IsClosed)
                {
                    // The handover was cut off while the host shut down - the message was not
                    // queued. Quietly back until the next start.
                    TryRestore(work, path);
                }
                else
                {
                    ServiceLog.Error("Pickup of " + path + " failed; it is retried", ex);
                    TryRestore(work, path);
                }
            }
        }

        /// <summary>The handover is queued - the work file goes. If that fails, it is renamed to
        /// the done extension, which keeps it out of the next scan.</summary>
        private static void RemoveAccepted(string work)
        {
            try { File.Delete(work); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // The .mrdone name keeps the file out of the scan; the recovery deletes it at the
                // next start.
                try { File.Move(work, Path.ChangeExtension(work, DoneExtension)); }
                catch (Exception) { ServiceLog.Warn("Pickup: accepted file " + work + " cannot be deleted; it is removed at the next start.", null); }
            }
        }

        /// <returns>the path the file was restored to, or null</returns>
        private static string TryRestore(string work, string original)
        {
            try
            {
                if (!File.Exists(work)) return null;                       // already gone
                // The original path is never overwritten: an 8-character random part gives, for
                // example, "a-retry-1f2e3d4c.eml".
                if (File.Exists(original)) original = Path.Combine(Path.GetDirectoryName(original),
                    Path.GetFileNameWithoutExtension(original) + "-retry-" + Guid.NewGuid().ToString("N").Substring(0, 8) + Path.GetExtension(original));
                File.Move(work, original);
                return original;
            }
            catch (Exception ex) { ServiceLog.Warn("Pickup: cannot restore " + work + "; it is recovered at the next start", ex); return null; }
        }

        /// <returns>whether the deferred time for this file has passed (expired entries are deleted)</returns>
        private bool DueNow(string file)
        {
            lock (_deferredUntil)
            {
                if (!_deferredUntil.TryGetValue(file, out DateTime until)) return true;
                // An entry that has expired is removed here, so each deferral delays the file
                // exactly once.
                if (until > DateTime.UtcNow) return false;                 // false until the retry time has passed
                _deferredUntil.Remove(file);
                return true;
            }
        }

        /// <summary>Files that have gone leave the list of delays again.</summary>
        private void ForgetMissingDeferred()
        {
            lock (_deferredUntil)
            {
                foreach (string key in _deferredUntil.Keys.Where(k => !File.Exists(k)).ToList()) _deferredUntil.Remove(key);
            }
        }

        /// <summary>Reads the file, takes x-sender/x-receiver lines as the envelope and writes the message
        /// with a Received header and without Bcc into the temp file.</summary>
        private bool TryParse(Stream input, string tempPath, string id, out string sender, out List<string> recipients, out MimeHeaders headers, out string error)
        {
            sender = null;
            recipients = new List<string>();
            error = null;
            // Code page 28591 (Latin-1) maps every byte to exactly one char and back again, so
            // 8-bit bodies pass through into the temp file unchanged.
            Encoding enc = Encoding.GetEncoding(28591);
            // leaveOpen is true because the caller owns the stream, disposes it itself and still
            // needs the file handle.
            using (StreamReader reader = new StreamReader(input, enc, false, 65536, true))
            {
                List<string> headerLines = new List<string>();
                string explicitSender = null;
                List<string> explicitRecipients = new List<string>();
                bool inEnvelopeHeaders = true;

                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (inEnvelopeHeaders)
                    {
                        // Envelope lines are read only at the very top of the file; the first line
                        // that is neither x-sender nor x-receiver ends them, and later x-sender
                        // lines stay ordinary headers.
                        if (line.StartsWith("x-sender:", StringComparison.OrdinalIgnoreCase)) { explicitSender = Clean(line.Substring(9)); continue; }
                        if (line.StartsWith("x-receiver:", StringComparison.OrdinalIgnoreCase)) { explicitRecipients.Add(Clean(line.Substring(11))); continue; }
                        inEnvelopeHeaders = false;
                    }
                    // The first empty line ends the headers; the reader is left at the start of
                    // the body, which is copied below.
                    if (line.Length == 0) break;
                    headerLines.Add(line);                                 // folded lines stay folded as they are
                }
                headers = MimeHeaders.Parse(string.Join("\r\n", headerLines) + "\r\n\r\n");

                // Without x-sender the Sender header wins over From; if neither gives an address
                // the sender is empty.
                sender = explicitSender ?? Address.ExtractFromHeader(headers["Sender"] ?? headers["From"]).FirstOrDefault() ?? "";
                if (explicitRecipients.Count > 0)
                    recipients = explicitRecipients.Where(Address.IsValid).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                else
                    recipients = headers.GetAll("To").Concat(headers.GetAll("Cc")).Concat(headers.GetAll("Bcc"))
                        .SelectMany(Address.ExtractFromHeader).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // A message with no recipients is bad mail; the headers are checked only after the
                // recipients.
                if (recipients.Count == 0) { error = "No recipients (neither x-receiver lines nor To/Cc/Bcc headers)."; return false; }
                if (headerLines.Count == 0) { error = "No message headers."; return false; }

                using (FileStream fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                using (StreamWriter writer = new StreamWriter(fs, enc, 65536))
                {
                    writer.Write("Received: from mail pickup service by " + _host.Fqdn + " (NorneTec MailRelay) id " + id + ";\r\n\t" + MimeHeaders.FormatDate(DateTime.Now) + "\r\n");
                    bool inBcc = false;
                    foreach (string hl in headerLines)
                    {
                        // Continuation lines of a removed header go with it
                        if (hl.Length > 0 && (hl[0] == ' ' || hl[0] == '\t'))
                        {
                            // Continuation lines of a Bcc header are dropped together with the
                            // header itself.
                            if (inBcc) continue;
                            writer.Write(hl + "\r\n");
                            continue;
                        }
                        // Bcc only serves to find the recipients; it must not show up in the forwarded copy
                        inBcc = hl.StartsWith("Bcc:", StringComparison.OrdinalIgnoreCase);
                        if (!inBcc) writer.Write(hl + "\r\n");
                    }
                    writer.Write("\r\n");
                    while ((line = reader.ReadLine()) != null) writer.Write(line + "\r\n");
                    writer.Flush();
                    // Flush(true) writes through to disk before the queue takes the file, so a
                    // crash cannot leave a queued but truncated message behind.
                    fs.Flush(true);
                }
            }
            return true;
        }

        private static string Clean(string s)
        {
            s = s.Trim();
            if (s.StartsWith("<") && s.EndsWith(">")) s = s.Substring(1, s.Length - 2).Trim();
            return s;
        }

        private void MoveToBadmail(string work, string path, string reason)
        {
            try
            {
                string badmail = ConfigStore.Expand(_host.Config.Folders.Badmail);
                Directory.CreateDirectory(badmail);
                // The time stamp is accurate to the second only, so two files with the same base
                // name moved within the same second would collide; the Move then fails and only
                // the error is logged.
                string basePath = Path.Combine(badmail, "pickup-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Path.GetFileNameWithoutExtension(path));
                File.Move(work, basePath + ".bad");
                File.WriteAllText(basePath + ".bdr", "Reason: " + reason + "\r\nOriginal file: " + path + "\r\n", Encoding.UTF8);
                ServiceLog.Warn("Pickup file moved to badmail: " + path + " - " + reason, null);
                _host.Tracking.Write(new TrackingEvent { Event = "Badmail", ServerId = _host.Config.Id, Client = "Pickup " + Path.GetFileName(path), Detail = reason });
            }
            catch (Exception ex) { ServiceLog.Error("Cannot move pickup file to badmail: " + path, ex); }
        }

        private static void TryDelete(string path)
        {
            try { if (path != null && File.Exists(path)) File.Delete(path); }
            catch (Exception) { }
        }
    }
}
