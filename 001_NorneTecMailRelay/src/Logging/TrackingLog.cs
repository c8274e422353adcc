using System;
using System.IO;
using System.Text;
using NorneTec.MailRelay.Tracking;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Logging
{
    /// <summary>
    /// Appends tracking events as JSON lines to track-yyyyMMdd.jsonl (UTC day). No handle stays open
    /// between writes, so a replaced instance needs no disposing and readers can always open the file.
    /// </summary>
    public sealed class TrackingLog
    {
        /// <summary>Shared by all instances: an old and a new instance may write the same file during a reload.</summary>
        private static readonly object Sync = new object();
        private readonly string _directory;
        private readonly int _retentionDays;
        private readonly bool _trackSubject;
        private DateTime _cleanedDay;
        private bool _failing;

        public TrackingLog(string directory, int retentionDays, bool trackSubject)
        {
            _directory = directory;
            _retentionDays = retentionDays;
            _trackSubject = trackSubject;
        }

        public void Write(TrackingEvent e)
        {
            e.TimeUtc = DateTime.UtcNow;
            if (!_trackSubject) e.Subject = null;
            lock (Sync)
            {
                try
                {
                    byte[] line = Encoding.UTF8.GetBytes(e.ToJson() + "\n");
                    Directory.CreateDirectory(_directory);
                    string path = Path.Combine(_directory, TrackingEvent.FileNameFor(e.TimeUtc));
                    using (var fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                        fs.Write(line, 0, line.Length);
                    _failing = false;
                    // Old days are removed once per UTC day (and on the first write).
                    if (_cleanedDay != e.TimeUtc.Date)
                    {
                        _cleanedDay = e.TimeUtc.Date;
                        DeleteOld();
                    }
                }
                catch (Exception ex)
                {
                    // Tracking must never break mail flow; a run of failures is logged once.
                    if (!_failing) ServiceLog.Warn("Tracking log: cannot write to " + _directory + ".", ex);
                    _failing = true;
                }
            }
        }

        private void DeleteOld()
        {
            // 0 keeps every day.
            if (_retentionDays <= 0) return;
            DateTime cutoff = _cleanedDay.AddDays(-_retentionDays);
            foreach (DateTime day in TrackingReader.AvailableDays(_directory))
            {
                if (day >= cutoff) continue;
                try { File.Delete(Path.Combine(_directory, TrackingEvent.FileNameFor(day))); }
                catch (Exception ex) { ServiceLog.Debug("Tracking log: cannot delete " + TrackingEvent.FileNameFor(day) + ": " + ex.Message); }
            }
        }
    }
}
