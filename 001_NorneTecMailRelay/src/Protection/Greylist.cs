using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Protection
{
    /// <summary>
    /// Greylisting of (client address, sender, recipient) triplets: the first attempt is deferred and
    /// a retry after the configured minutes passes; passed triplets stay known. One instance per file,
    /// shared by all servers that use it; the file is read on first use and written by <see cref="Save"/>.
    /// </summary>
    public sealed class Greylist
    {
        private static readonly TimeSpan RetryWindow = TimeSpan.FromHours(24);
        private static readonly TimeSpan PassedLifetime = TimeSpan.FromDays(36);
        private const int MaxEntries = 200000;
        private static readonly Dictionary<string, Greylist> Instances = new Dictionary<string, Greylist>(StringComparer.Ordinal);
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(List<Entry>));

        [DataContract]
        internal sealed class Entry
        {
            [DataMember] public string Key;
            [DataMember] public DateTime FirstSeenUtc;
            [DataMember] public DateTime LastSeenUtc;
            [DataMember] public bool Passed;
        }

        private readonly string _path;
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>(StringComparer.Ordinal);
        // Servers sharing this instance save it together on stop and reload; they write the one .tmp file one at a time.
        private readonly object _saveLock = new object();

        private Greylist(string path)
        {
            _path = path;
            if (path == null || !File.Exists(path)) return;
            try
            {
                using (var fs = File.OpenRead(path))
                    foreach (var e in (List<Entry>)Serializer.ReadObject(fs))
                        if (e?.Key != null) _entries[e.Key] = e;
                Prune(DateTime.UtcNow);
            }
            catch (Exception ex) { ServiceLog.Warn("Greylist " + path + " could not be read; starting empty.", ex); }
        }

        /// <summary>The shared greylist stored at <paramref name="path"/>; null = kept in memory only.</summary>
        public static Greylist ForPath(string path)
        {
            string full = path == null ? "" : Path.GetFullPath(path);
            lock (Instances)
            {
                if (!Instances.TryGetValue(full, out var list))
                    Instances[full] = list = new Greylist(path == null ? null : full);
                return list;
            }
        }

        /// <summary>Known triplets, and how many of them have passed (protection.stats).</summary>
        public int Count { get { lock (_entries) return _entries.Count; } }
        public int Passed { get { lock (_entries) return _entries.Values.Count(e => e.Passed); } }

        /// <summary>True when the triplet may pass; false defers it. A minutes value of 0 or less turns greylisting off.</summary>
        public bool Check(IPAddress ip, string sender, string recipient, int minutes, DateTime nowUtc)
        {
            if (minutes <= 0) return true;
            string key = WindowsProtectionDns.Normalize(ip) + "|" + (sender ?? "").ToLowerInvariant() + "|" + (recipient ?? "").ToLowerInvariant();
            lock (_entries)
            {
                if (_entries.TryGetValue(key, out var e) && (e.Passed || nowUtc - e.FirstSeenUtc <= RetryWindow))
                {
                    e.LastSeenUtc = nowUtc;
                    if (!e.Passed && nowUtc - e.FirstSeenUtc < TimeSpan.FromMinutes(minutes)) return false;
                    e.Passed = true;
                    return true;
                }
                if (_entries.Count >= MaxEntries) Prune(nowUtc);
                // A full table fails open rather than growing without bound.
                if (_entries.Count >= MaxEntries) return true;
                _entries[key] = new Entry { Key = key, FirstSeenUtc = nowUtc, LastSeenUtc = nowUtc };
                return false;
            }
        }

        private void Prune(DateTime nowUtc)
        {
            foreach (var e in _entries.Values.Where(e => e.Passed ? nowUtc - e.LastSeenUtc > PassedLifetime : nowUtc - e.FirstSeenUtc > RetryWindow).ToList())
                _entries.Remove(e.Key);
        }

        public void Save()
        {
            if (_path == null) return;
            try
            {
                List<Entry> snapshot;
                lock (_entries)
                {
                    Prune(DateTime.UtcNow);
                    snapshot = _entries.Values.ToList();
                }
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                string tmp = _path + ".tmp";
                lock (_saveLock)
                {
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        Serializer.WriteObject(fs, snapshot);
                        fs.Flush(true);
                    }
                    File.Move(tmp, _path, true);
                }
            }
            catch (Exception ex) { ServiceLog.Warn("Greylist " + _path + " could not be saved.", ex); }
        }
    }
}
