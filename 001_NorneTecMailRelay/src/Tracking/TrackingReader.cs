/*
 * Loads events back from the daily tracking files, using TrackingEvent.FileNameFor to find a day's
 * file and FromJson to parse each line. ReadDay opens files with sharing that tolerates a
 * concurrent writer or deletion, and AvailableDays lists the days that have files, newest first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace NorneTec.MailRelay.Tracking
{
    /// <summary>Reads the tracking files (parse errors are skipped).</summary>
    public static class TrackingReader
    {
        public static List<TrackingEvent> ReadDay(string directory, DateTime dayUtc, int maxEvents = 200000)
        {
            var result = new List<TrackingEvent>();
            string path = Path.Combine(directory, TrackingEvent.FileNameFor(dayUtc));
            // A missing file yields an empty list rather than an error.
            if (!File.Exists(path)) return result;
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs, Encoding.UTF8))
            {
                string line;
                // The cap is tested before each line is read, so at most maxEvents events are
                // returned.
                while ((line = reader.ReadLine()) != null && result.Count < maxEvents)
                {
                    // Lines shorter than two characters cannot hold a JSON object; a line that
                    // fails to parse is dropped without counting toward the cap.
                    if (line.Length < 2) continue;
                    try { result.Add(TrackingEvent.FromJson(line)); } catch (Exception) { /* corrupt line */ }
                }
            }
            return result;
        }

        public static List<DateTime> AvailableDays(string directory)
        {
            var days = new List<DateTime>();
            if (!Directory.Exists(directory)) return days;
            foreach (string file in Directory.GetFiles(directory, "track-*.jsonl"))
            {
                // Substring(6) drops the "track-" prefix; a name whose remainder is not an
                // eight-digit date fails TryParseExact and is ignored.
                string stamp = Path.GetFileNameWithoutExtension(file).Substring(6);
                DateTime d;
                if (DateTime.TryParseExact(stamp, "yyyyMMdd", null, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out d))
                    days.Add(d.Date);
            }
            // Comparing b to a sorts newest first.
            days.Sort((a, b) => b.CompareTo(a));
            return days;
        }
    }
}
