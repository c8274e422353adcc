/*
 * Gives plugins an editable copy of a message's header fields and records each change so it can be
 * replayed later on the real header block. Reads and edits work on the copy under a single lock,
 * and names match case-insensitively. Apply takes the recorded operations once and replays them in
 * order on the block, unless Discard was called first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NorneTec.MailRelay.Rewrite;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Plugins
{
    /// <summary>
    /// Overlay on the header block for plugins. Handlers change only the overlay;
    /// <see cref="Apply"/> then applies the recorded changes to the block.
    /// </summary>
    internal sealed class PluginHeaders : IPluginHeaders
    {
        /// <summary>
        /// Copy of the fields taken at construction. Fields without a name are dropped, and a null
        /// block gives an empty list. Edits change only this copy.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> _fields;
        /// <summary>
        /// Operations in call order. Apply replays them and then empties the list, so a second
        /// Apply with no new edits does nothing.
        /// </summary>
        private readonly List<(string Type, string Name, string Value)> _ops = new();
        private readonly object _sync = new();
        private bool _discarded;

        public PluginHeaders(HeaderBlock? block)
        {
            _fields = block?.Fields.Where(f => f.Name != null)
                         .Select(f => new KeyValuePair<string, string>(f.Name!, f.Value))
                         .ToList() ?? new List<KeyValuePair<string, string>>();
        }

        public IReadOnlyList<KeyValuePair<string, string>> All
        {
            // Returns a copy, so callers can iterate while other threads edit the fields.
            get { lock (_sync) return _fields.ToList(); }
        }

        public string? Get(string name)
        {
            // Returns the first field whose name matches, or null when none does.
            lock (_sync) return _fields.Where(f => Eq(f.Key, name)).Select(f => f.Value).FirstOrDefault();
        }

        public IReadOnlyList<string> GetAll(string name)
        {
            lock (_sync) return _fields.Where(f => Eq(f.Key, name)).Select(f => f.Value).ToList();
        }

        private static bool Eq(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        private static void Check(string name)
        {
            if (!HeaderBlock.IsValidName(name))
                throw new ArgumentException($"Invalid header name '{name}'.");
        }

        public void Set(string name, string? value)
        {
            // An invalid name throws here, before anything is changed or recorded.
            Check(name);
            value = HeaderBlock.CleanValue(value);
            lock (_sync)
            {
                // Example: with fields A, X:1, B, X:2, Set("x","3") finds index 1, drops both X
                // fields and inserts x:3 at 1, giving A, x:3, B. The stored name keeps the
                // caller's casing.
                var index = _fields.FindIndex(f => Eq(f.Key, name));
                _fields.RemoveAll(f => Eq(f.Key, name));
                var field = new KeyValuePair<string, string>(name, value);
                if (index < 0) _fields.Add(field); else _fields.Insert(index, field);
                _ops.Add(("set", name, value));
            }
        }

        public void Add(string name, string? value)
        {
            Check(name);
            value = HeaderBlock.CleanValue(value);
            lock (_sync)
            {
                _fields.Add(new KeyValuePair<string, string>(name, value));
                _ops.Add(("add", name, value));
            }
        }

        public void Remove(string name)
        {
            Check(name);
            lock (_sync)
            {
                _fields.RemoveAll(f => Eq(f.Key, name));
                _ops.Add(("remove", name, null));
            }
        }

        public void Discard()
        {
            lock (_sync)
            {
                _ops.Clear();
                // After this, Apply returns at once, even if edits are recorded later.
                _discarded = true;
            }
        }

        /// <summary>Applies the recorded changes to the block.</summary>
        public void Apply(HeaderBlock? block, string plugin)
        {
            lock (_sync) { if (_discarded) return; }
            List<(string Type, string Name, string? Value)> ops;
            // The operations are copied and cleared together under the lock, so each recorded
            // change is handed out at most once.
            lock (_sync) { ops = _ops.ToList(); _ops.Clear(); }
            if (ops.Count == 0) return;
            if (block == null)
            {
                // The operations were already cleared above, so with no block they are lost and
                // not retried.
                ServiceLog.Warn($"Plugin {plugin}: header changes ignored (header section too large).", null);
                return;
            }
            // Replaying in the original order makes the block end up the same as the copy, for
            // example when a remove follows an add.
            foreach (var (type, name, value) in ops)
                switch (type)
                {
                    case "set": block.Set(name, value); break;
                    case "add": block.Add(name, value); break;
                    case "remove": block.Remove(name, null); break;
                }
        }
    }
}
