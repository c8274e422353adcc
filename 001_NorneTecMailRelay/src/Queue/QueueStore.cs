using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Queue
{
    /// <summary>
    /// The persistent queue of one virtual server: each message is &lt;id&gt;.eml (content) plus
    /// &lt;id&gt;.env (JSON envelope and delivery state) in the queue folder. Thread-safe; Snapshot and
    /// Get return the live objects.
    /// </summary>
    public sealed class QueueStore
    {
        private const string BodyExtension = ".eml";
        private const string EnvelopeExtension = ".env";
        private static readonly DataContractJsonSerializer Serializer = new DataContractJsonSerializer(typeof(QueuedMessage));

        private readonly string _folder;
        private readonly object _sync = new object();
        private readonly Dictionary<string, QueuedMessage> _messages = new Dictionary<string, QueuedMessage>(StringComparer.OrdinalIgnoreCase);
        private volatile bool _closed;

        public QueueStore(string folder)
        {
            _folder = folder;
            Directory.CreateDirectory(folder);
        }

        public bool IsClosed => _closed;

        /// <summary>Reads the persisted messages (after a restart); returns how many were loaded.</summary>
        public int LoadExisting()
        {
            // Nothing else writes to the folder yet: spool and rewrite files left over are stale.
            foreach (string stale in Directory.GetFiles(_folder, "*.tmp").Concat(Directory.GetFiles(_folder, "*.rw")))
                try { File.Delete(stale); } catch (Exception) { }
            int loaded = 0;
            foreach (string env in Directory.GetFiles(_folder, "*" + EnvelopeExtension))
            {
                string id = Path.GetFileNameWithoutExtension(env);
                string body = BodyPath(id);
                try
                {
                    if (!File.Exists(body))
                    {
                        // The message was removed (or never completely committed).
                        File.Delete(env);
                        continue;
                    }
                    QueuedMessage msg;
                    using (var fs = File.OpenRead(env)) msg = (QueuedMessage)Serializer.ReadObject(fs);
                    msg.Id = id;
                    msg.MessagePath = body;
                    if (msg.Recipients == null) msg.Recipients = new List<QueuedRecipient>();
                    lock (_sync)
                    {
                        if (_messages.ContainsKey(id)) continue;
                        _messages[id] = msg;
                    }
                    loaded++;
                }
                catch (Exception ex) { ServiceLog.Warn("Queue: envelope " + env + " cannot be read; message skipped", ex); }
            }
            return loaded;
        }

        /// <summary>Spool file for a message being received: &lt;id&gt;.eml.tmp in the queue folder (same volume as the queue).</summary>
        public string NewTempPath(string id)
        {
            return Path.Combine(_folder, id + BodyExtension + ".tmp");
        }

        /// <summary>Takes over the spool file as the message content and persists the envelope. Throws InvalidOperationException once closed.</summary>
        public void Commit(QueuedMessage msg, string tempBodyPath)
        {
            if (_closed) throw new InvalidOperationException("The queue is closed.");
            // The envelope is written first: the message counts as committed once its .eml exists too.
            WriteEnvelope(msg);
            string body = BodyPath(msg.Id);
            File.Move(tempBodyPath, body, true);
            msg.MessagePath = body;
            lock (_sync) _messages[msg.Id] = msg;
        }

        public void SaveEnvelope(QueuedMessage msg)
        {
            WriteEnvelope(msg);
        }

        public void Remove(QueuedMessage msg)
        {
            lock (_sync) _messages.Remove(msg.Id);
            // Content first: an envelope left without content is dropped by the next LoadExisting.
            File.Delete(BodyPath(msg.Id));
            File.Delete(EnvelopePath(msg.Id));
        }

        public QueuedMessage Get(string id)
        {
            if (id == null) return null;
            lock (_sync) return _messages.TryGetValue(id, out QueuedMessage msg) ? msg : null;
        }

        public List<QueuedMessage> Snapshot()
        {
            lock (_sync) return _messages.Values.ToList();
        }

        /// <summary>Whether the message is in the queue; reads the folder, so it also answers before LoadExisting.</summary>
        public bool IsCommitted(string id)
        {
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            lock (_sync) if (_messages.ContainsKey(id)) return true;
            return File.Exists(BodyPath(id)) && File.Exists(EnvelopePath(id));
        }

        /// <summary>Refuses further commits; the files stay for the next start.</summary>
        public void Close()
        {
            _closed = true;
        }

        private string BodyPath(string id) => Path.Combine(_folder, id + BodyExtension);

        private string EnvelopePath(string id) => Path.Combine(_folder, id + EnvelopeExtension);

        /// <summary>Writes the envelope to a temp file and renames it over the old one.</summary>
        private void WriteEnvelope(QueuedMessage msg)
        {
            string path = EnvelopePath(msg.Id);
            string tmp = path + ".tmp";
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                Serializer.WriteObject(fs, msg);
                fs.Flush(true);
            }
            File.Move(tmp, path, true);
        }
    }
}
