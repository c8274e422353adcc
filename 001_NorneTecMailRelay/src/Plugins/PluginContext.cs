using System;
using System.Collections.Generic;

namespace NorneTec.MailRelay.Plugins {
    /// <summary>What a plugin gets to know about its surroundings.</summary>
    public sealed class PluginContext {
        /// <summary>
        /// Defaults are empty rather than null, so plugins can read every member before the host
        /// fills them in.
        /// </summary>
        public IReadOnlyDictionary<string, string> Settings { get; internal set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>The servers this plugin runs in.</summary>
        public IReadOnlyList<int> ServerIds { get; internal set; } = new int[0];
        /// <summary>The plugin's own data folder.</summary>
        public string PluginDirectory { get; internal set; } = "";
        /// <summary>
        /// No-op loggers, so calling them is always allowed.
        /// </summary>
        public Action<string> LogInfo { get; internal set; } = delegate { };
        public Action<string> LogWarning { get; internal set; } = delegate { };
    }
}
