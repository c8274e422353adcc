/*
 * Loads the configured message plugins and runs them at SMTP session stages and on queued
 * messages. A plugin is either a .NET type implementing IMessagePlugin or a .ps1 script. Load
 * filters the enabled entries and builds each through LoadOne; assembly files are read by
 * LoadVerified and shared by content hash, and a process-wide AssemblyResolve handler finds their
 * dependencies in registered folders. The static state behind this is guarded by LoadSync and
 * shared by every PluginHost. At run time the applicable plugins are called in configuration
 * order, each assembly callback isolated by GuardEx, and the first non-Continue result ends the
 * chain and is returned with that plugin's name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Rewrite;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Plugins
{
    /// <summary>A queued message offered to the <i>OnMessage</i> stage; header mutations made through <see cref="Headers"/> are applied
    /// back to the message headers when the callback completes in time.</summary>
    public sealed class PluginMessage
    {
        public string QueueId { get; internal set; }

        public int ServerId { get; internal set; }

        public string Source { get; internal set; }

        public PluginSession Session { get; internal set; }

        public string Sender { get; internal set; }

        public IReadOnlyList<string> Recipients { get; internal set; }

        public string MessagePath { get; internal set; }

        public long Size { get; internal set; }

        /// <summary>
        /// In OnMessageAsync each assembly plugin gets its own PluginHeaders view over the shared
        /// HeaderBlock, built from a copy of the template message.
        /// </summary>
        public IPluginHeaders Headers { get; internal set; }
    }

    /// <summary>Loads and runs the configured plugins inside the service host process.</summary>
    public sealed class PluginHost : IDisposable
    {
        /// <summary>
        /// Volatile, so threads reading Current without a lock see the most recently assigned host.
        /// </summary>
        private static volatile PluginHost _current;

        public static PluginHost Current
        {
            get { return _current; }
            internal set { _current = value; }
        }

        /// <summary>Per-plugin cap on a single callback. Soft: the call runs on a worker thread and is abandoned on timeout, while the
        /// message pipeline waits no longer.</summary>
        internal static readonly TimeSpan CallTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Guards LoadedByHash, DependencyFolders and _resolverInstalled; being static, it is
        /// shared by every PluginHost in the process.
        /// </summary>
        private static readonly object LoadSync = new object();

        /// <summary>
        /// LoadOne sets exactly one of Instance or Script. Script entries are skipped by the
        /// session stages, which filter on Instance != null.
        /// </summary>
        internal sealed class LoadedPlugin
        {
            public string Name;

            public IMessagePlugin Instance;

            public ScriptPlugin Script;

            /// <summary>Empty set ⇒ the plugin applies to every SMTP server.</summary>
            public HashSet<int> Servers = new HashSet<int>();

            /// <summary>
            /// Starts at MinValue so the first error is always logged; read and written only under
            /// lock(p) in LogError.
            /// </summary>
            public DateTime LastErrorLogUtc = DateTime.MinValue;

            public bool AppliesTo(int serverId)
            {
                // With Servers {1, 3}, AppliesTo(3) is true and AppliesTo(2) is false; an empty
                // set matches every id.
                return Servers.Count == 0 || Servers.Contains(serverId);
            }
        }

        /// <summary>
        /// Filled in configuration order by Load, which is the order in which every chain runs its
        /// plugins.
        /// </summary>
        private readonly List<LoadedPlugin> _plugins = new List<LoadedPlugin>();

        public int Count
        {
            get { return _plugins.Count; }
        }

        /// <summary>Build/load messages of plugins that failed to load (logged at startup as well).</summary>
        public List<string> LoadErrors { get; } = new List<string>();

        /// <summary>Default plugin directory: <i>Plugins\</i> next to the service binaries.</summary>
        public static string DefaultDirectory
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins"); }
        }

        /// <summary>Whether any plugin is configured — the gate that lets the ordinary SMTP/queue path skip plugin work.</summary>
        public static bool IsConfigured(PluginsConfig cfg)
        {
            // Returns false when the Plugins license feature is missing, cfg or Items is null, or
            // no entry is both enabled and has a non-blank Type. Load uses the same entry filter.
            return LicenseState.Has(ProFeature.Plugins) && cfg?.Items != null
                && cfg.Items.Any(p => p != null && p.Enabled && !string.IsNullOrWhiteSpace(p.Type));
        }

        /// <summary>Loads every enabled plugin; a plugin that fails to load is logged and skipped (mail flow must not die of it).</summary>
        public static PluginHost Load(PluginsConfig cfg)
        {
            var host = new PluginHost();
            // A blank Directory falls back to DefaultDirectory; otherwise the trimmed value goes
            // through ConfigStore.Expand.
            string dir = string.IsNullOrWhiteSpace(cfg.Directory) ? DefaultDirectory : ConfigStore.Expand(cfg.Directory.Trim());

            foreach (PluginConfig entry in cfg.Items.Where(p => p != null && p.Enabled && !string.IsNullOrWhiteSpace(p.Type)))
            {
                try
                {
                    // An exception from any step of LoadOne, including the plugin's Initialize,
                    // lands in the catch, so the remaining entries still load.
                    LoadedPlugin lp = LoadOne(entry, dir, cfg.AllowUnsigned);
                    host._plugins.Add(lp);
                    ServiceLog.Info("Plugin loaded: " + lp.Name);
                }
                catch (Exception ex)
                {
                    // Activator.CreateInstance wraps constructor exceptions in
                    // TargetInvocationException, so the inner message is reported instead, when
                    // there is one.
                    string msg = "Plugin '" + entry.Type + "' not loaded: " + (ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException.Message : ex.Message);
                    host.LoadErrors.Add(msg);
                    ServiceLog.Warn(msg, null);
                }
            }
            return host;
        }

        private static LoadedPlugin LoadOne(PluginConfig entry, string dir, bool allowUnsigned)
        {
            string typeSpec = entry.Type.Trim();
            var lp = new LoadedPlugin { Name = typeSpec };
            // Accepts commas, semicolons and spaces as separators and silently skips non-numeric
            // tokens. "1, 2;x" yields {1, 2}, while "x" alone leaves the set empty, so the plugin
            // matches every server.
            foreach (string tok in (entry.Servers ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (int.TryParse(tok, out int sid)) lp.Servers.Add(sid);
            }

            if (typeSpec.StartsWith("script:", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(7) removes the seven-character "script:" prefix. `script: "tag.ps1"`
                // becomes tag.ps1, which is then combined with the plugin directory.
                string script = typeSpec.Substring(7).Trim().Trim('"');
                if (!Path.IsPathRooted(script)) script = Path.Combine(dir, script);
                // Normalizing first means the extension and existence checks apply to the resolved
                // path.
                script = Path.GetFullPath(script);
                if (!script.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Script plugins must be .ps1 files.");
                if (!File.Exists(script)) throw new FileNotFoundException("Script not found: " + script);
                lp.Script = new ScriptPlugin(script);
                return lp;
            }

            int comma = typeSpec.IndexOf(',');
            // comma <= 0 rejects both a missing comma and one in first position, which would leave
            // an empty type name.
            if (comma <= 0) throw new InvalidOperationException("Use an assembly-qualified type name: \"Namespace.Type, AssemblyName\".");
            string typeName = typeSpec.Substring(0, comma).Trim();
            string asmName = typeSpec.Substring(comma + 1).Split(',')[0].Trim();   // strip any ", Version=…, PublicKeyToken=…" tail too
            // Rejecting invalid file-name characters and ".." keeps the name pointing at a file
            // directly inside the plugin directory.
            if (asmName.Length == 0 || asmName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || asmName.Contains("..")) throw new InvalidOperationException("Invalid assembly name '" + asmName + "'.");

            string dll = Path.Combine(dir, asmName + ".dll");
            Assembly asm;
            // A DLL in the plugin directory takes precedence over an already loaded assembly with
            // the same simple name.
            if (File.Exists(dll))
            {
                asm = LoadVerified(dll, allowUnsigned);
                // The folder is registered only when a plugin DLL was loaded from it;
                // host-provided assemblies register nothing.
                RegisterDependencyResolver(dir, allowUnsigned);   // the plugin's own dependencies are next to it
            }
            else
            {
                // Already loaded (host-provided) assembly.
                asm = AppDomain.CurrentDomain.GetAssemblies()
                    .Where(a => string.Equals(a.GetName().Name, asmName, StringComparison.OrdinalIgnoreCase))
                    .OrderBy(a => a.IsDynamic || string.IsNullOrEmpty(a.Location) ? 1 : 0)   // non-dynamic copy with a location first
                    .FirstOrDefault();
                if (asm == null) throw new FileNotFoundException("Plugin assembly not found: " + dll);
                // When unsigned plugins are disallowed, the host-provided assembly needs an
                // on-disk file that passes Authenticode. Dynamic assemblies, or those without a
                // Location, are refused because there is no file to check.
                if (!allowUnsigned && (asm.IsDynamic || string.IsNullOrEmpty(asm.Location) || !AuthenticodeVerifier.IsSigned(asm.Location)))
                    throw new InvalidOperationException("The assembly " + asmName + " has no valid Authenticode signature.");
            }

            // throwOnError makes a missing type throw here, which Load catches and records.
            Type type = asm.GetType(typeName, throwOnError: true);
            // The type must be concrete, assignable to IMessagePlugin and have a public
            // parameterless constructor, which is what Activator.CreateInstance below needs.
            if (!typeof(IMessagePlugin).IsAssignableFrom(type) || type.IsAbstract || type.GetConstructor(Type.EmptyTypes) == null) throw new InvalidOperationException(typeName + " does not implement IMessagePlugin with a public parameterless constructor.");

            var instance = (IMessagePlugin)Activator.CreateInstance(type);
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Keys are case-insensitive and later duplicates overwrite earlier ones. Entries with
            // an empty name are skipped, and Protected values are passed through
            // ConfigStore.UnprotectSecret before the plugin sees them.
            foreach (NameValue nv in entry.Settings ?? new List<NameValue>())
            {
                if (!string.IsNullOrEmpty(nv?.Name)) settings[nv.Name] = nv.Protected ? ConfigStore.UnprotectSecret(nv.Value) : nv.Value;
            }
            // The type's full name replaces the raw type spec as the plugin's name and is captured
            // by both log delegates.
            string name = type.FullName;
            var ctx = new PluginContext
            {
                Settings = settings,
                ServerIds = lp.Servers.ToList(),
                PluginDirectory = dir,
                LogInfo = m => ServiceLog.Info("Plugin " + name + ": " + m),
                LogWarning = m => ServiceLog.Warn("Plugin " + name + ": " + m, null),
            };
            // Called directly rather than through GuardEx, so an exception here reaches Load and
            // the plugin is not added.
            instance.Initialize(ctx);
            lp.Instance = instance;
            lp.Name = name;
            return lp;
        }

        internal static Assembly LoadVerified(string file, bool allowUnsigned)
        {
            byte[] raw;
            using (var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The 256 MiB cap is checked before any bytes are buffered.
                if (fs.Length > 256L * 1024 * 1024) throw new InvalidOperationException("The assembly " + file + " is too large.");
                if (!allowUnsigned && !AuthenticodeVerifier.IsSigned(fs)) throw new InvalidOperationException("The assembly " + file + " has no valid Authenticode signature (set Plugins.AllowUnsigned to load unsigned plugins).");
                // Rewinds so the read starts at byte 0, whatever position the signature check
                // left.
                fs.Seek(0, SeekOrigin.Begin);
                raw = new byte[fs.Length];
                int got = 0;
                // Read may return fewer bytes than asked, hence the loop. A zero return means the
                // file is shorter than the Length reported at open.
                while (got < raw.Length)
                {
                    int c = fs.Read(raw, got, raw.Length - got);
                    if (c <= 0) throw new IOException("Unexpected end of file: " + file);
                    got += c;
                }
            }
            string hash;
            // The uppercase hex SHA-256 of the bytes is the LoadedByHash key, so identical files
            // at different paths map to one Assembly.
            using (var sha = System.Security.Cryptography.SHA256.Create()) hash = BitConverter.ToString(sha.ComputeHash(raw)).Replace("-", "");
            lock (LoadSync)
            {
                // One instance per assembly content, so the same dependency loaded twice does not yield two distinct assembly identities.
                if (LoadedByHash.TryGetValue(hash, out Assembly existing)) return existing;
                // Loading from a byte array leaves the file unlocked on disk.
                Assembly asm = Assembly.Load(raw);
                LoadedByHash[hash] = asm;
                return asm;
            }
        }

        private static readonly Dictionary<string, Assembly> LoadedByHash = new Dictionary<string, Assembly>(StringComparer.Ordinal);

        /// <summary>
        /// Maps each full folder path to whether unsigned dependency files in it may be loaded.
        /// </summary>
        private static readonly Dictionary<string, bool> DependencyFolders = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        private static bool _resolverInstalled;

        /// <summary>
        /// Per thread, so the handler can recognise a resolve request raised while it is itself
        /// loading a file on the same thread.
        /// </summary>
        [ThreadStatic] private static bool _resolving;

        private static void RegisterDependencyResolver(string dir, bool allowUnsigned)
        {
            lock (LoadSync)
            {
                // With allowUnsigned false the entry becomes false. With true it keeps a previous
                // value, or becomes true if there was none. A folder once registered as false
                // therefore stays false.
                DependencyFolders[Path.GetFullPath(dir)] = allowUnsigned && DependencyFolders.TryGetValue(Path.GetFullPath(dir), out bool prev) ? prev && allowUnsigned : allowUnsigned;
                if (_resolverInstalled) return;
                // Hooked at most once per process; the flag is read and set under LoadSync.
                AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
                _resolverInstalled = true;
            }
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // A nested request on this thread gets null, so resolution cannot recurse.
            if (_resolving) return null;
            string simpleName;
            try { simpleName = new AssemblyName(args.Name).Name; }
            catch (Exception) { return null; }
            // Applies the same file-name rules as LoadOne, because the simple name becomes part of
            // a path below.
            if (string.IsNullOrEmpty(simpleName) || simpleName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || simpleName.Contains("..")) return null;

            // Already loaded with exactly this identity?
            Assembly inDomain = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic && a.FullName == args.Name);
            if (inDomain != null) return inDomain;

            List<KeyValuePair<string, bool>> folders;
            // Snapshot taken under the lock, so the file checks and loads below run without
            // holding it.
            lock (LoadSync) folders = DependencyFolders.ToList();

            _resolving = true;
            try
            {
                // The first folder in the snapshot that contains the file decides. If its load
                // fails, the handler returns null without trying other folders.
                foreach (var folder in folders)
                {
                    string file = Path.Combine(folder.Key, simpleName + ".dll");
                    if (!File.Exists(file)) continue;
                    try { return LoadVerified(file, allowUnsigned: folder.Value); }
                    catch (Exception ex) { ServiceLog.Warn("Plugin dependency " + file + " not loaded: " + ex.Message, null); return null; }
                }
                return null;
            }
            finally { _resolving = false; }
        }

        // ---------- invocation ----------------------------------------------------------------------------------------

        internal bool HasPlugins(int serverId)
        {
            // Counts script plugins too, unlike HasSessionPlugins, which only sees assembly
            // instances.
            return _plugins.Any(p => p.AppliesTo(serverId));
        }

        internal bool HasSessionPlugins(int serverId)
        {
            return _plugins.Any(p => p.Instance != null && p.AppliesTo(serverId));
        }

        /// <summary>Runs a callback with timeout and exception isolation: a slow/broken plugin is bypassed (and logged, rate-limited)
        /// instead of stalling the pipeline.</summary>
        private static async Task<PluginResult> Guard(LoadedPlugin p, string what, Func<PluginResult> call)
        {
            // Callers that do not need to know whether the call finished in time get just the
            // result.
            return (await GuardEx(p, what, call).ConfigureAwait(false)).Item1;
        }

        /// <summary>Also reports whether the callback completed in time (so <i>OnMessage</i> header write-back can be skipped when it did not).</summary>
        private static async Task<(PluginResult, bool)> GuardEx(LoadedPlugin p, string what, Func<PluginResult> call)
        {
            try
            {
                // The callback runs on the thread pool. If the delay wins, the task is left
                // running and its result is ignored.
                Task<PluginResult> task = Task.Run(call);
                if (await Task.WhenAny(task, Task.Delay(CallTimeout)).ConfigureAwait(false) != task)
                {
                    LogError(p, what + " timed out after " + CallTimeout.TotalSeconds + " s", null);
                    return (PluginResult.Continue, false);
                }
                // A null result from the plugin counts as Continue.
                return (await task.ConfigureAwait(false) ?? PluginResult.Continue, true);
            }
            catch (Exception ex)
            {
                // Failures, including exceptions thrown by the callback and observed at the await,
                // yield Continue and are reported as not completed.
                LogError(p, what + " failed", ex);
                return (PluginResult.Continue, false);
            }
        }

        private static void LogError(LoadedPlugin p, string message, Exception ex)
        {
            lock (p)
            {
                // At most one warning per plugin per 60 s; errors in between are dropped. The
                // LoadedPlugin itself serves as the lock.
                if ((DateTime.UtcNow - p.LastErrorLogUtc).TotalSeconds < 60) return;
                p.LastErrorLogUtc = DateTime.UtcNow;
            }
            ServiceLog.Warn("Plugin " + p.Name + ": " + message + " (mail processing continues)", ex);
        }

        public Task<(PluginResult, string)> OnConnectAsync(PluginSession s)
        {
            return RunSession(s.ServerId, "OnConnect", p => p.OnConnect(s));
        }

        public Task<(PluginResult, string)> OnMailFromAsync(PluginSession s, string sender)
        {
            // A null sender is passed to plugins as an empty string.
            return RunSession(s.ServerId, "OnMailFrom", p => p.OnMailFrom(s, sender ?? ""));
        }

        public Task<(PluginResult, string)> OnRcptToAsync(PluginSession s, string sender, string rcpt)
        {
            return RunSession(s.ServerId, "OnRcptTo", p => p.OnRcptTo(s, sender ?? "", rcpt));
        }

        private async Task<(PluginResult, string)> RunSession(int serverId, string what, Func<IMessagePlugin, PluginResult> call)
        {
            // Plugins run one after another. Each stage awaits the previous one, and a Continue
            // from a timed-out or failed plugin moves on to the next.
            foreach (LoadedPlugin p in _plugins.Where(x => x.Instance != null && x.AppliesTo(serverId)))
            {
                PluginResult r = await Guard(p, what, () => call(p.Instance)).ConfigureAwait(false);
                // Returns the stopping plugin's name with its result; with no stop the result is
                // (Continue, null).
                if (r.Action != PluginAction.Continue) return (r, p.Name);
            }
            return (PluginResult.Continue, null);
        }

        /// <summary>The <i>OnMessage</i> chain; header mutations through the <see cref="PluginMessage"/> are applied back to <paramref name="headers"/>
        /// when the plugin's callback completes in time, and discarded otherwise.</summary>
        internal async Task<(PluginResult, string)> OnMessageAsync(PluginMessage template, HeaderBlock headers)
        {
            foreach (LoadedPlugin p in _plugins.Where(x => x.AppliesTo(template.ServerId)))
            {
                PluginResult r;
                if (p.Script != null)
                {
                    // Script plugins receive the template and the shared headers directly. Only
                    // exceptions are caught here, and they are logged through the same rate limit.
                    try { r = await p.Script.RunAsync(template, headers).ConfigureAwait(false); }
                    catch (Exception ex) { LogError(p, "script failed", ex); r = PluginResult.Continue; }
                }
                else
                {
                    // A fresh view per plugin, so each plugin sees the headers as left by the
                    // changes applied from earlier ones.
                    var view = new PluginHeaders(headers);
                    var msg = new PluginMessage
                    {
                        QueueId = template.QueueId, ServerId = template.ServerId, Source = template.Source, Session = template.Session,
                        Sender = template.Sender, Recipients = template.Recipients, MessagePath = template.MessagePath, Size = template.Size,
                        Headers = view,
                    };
                    (PluginResult, bool) g = await GuardEx(p, "OnMessage", () => p.Instance.OnMessage(msg)).ConfigureAwait(false);
                    r = g.Item1;
                    // Changes are applied only when the callback finished in time; after a timeout
                    // or an exception the view's pending changes are dropped by Discard.
                    if (g.Item2) view.Apply(headers, p.Name);
                    else view.Discard();
                }
                if (r.Action != PluginAction.Continue) return (r, p.Name);
            }
            return (PluginResult.Continue, null);
        }

        /// <summary>Plain, short reply text for SMTP (no control characters or non-ASCII to the wire).</summary>
        internal static string ReplyText(string message, string fallback)
        {
            // Keeps only characters 32–126, takes the first 200, then trims. "550 Denied\r\n"
            // becomes "550 Denied"; null, or text with no printable ASCII, gives the fallback.
            string clean = new string((message ?? "").Where(c => c >= 32 && c < 127).Take(200).ToArray()).Trim();
            return clean.Length == 0 ? fallback : clean;
        }

        public void Dispose()
        {
            // Only assembly instances implementing IDisposable are disposed. A failing Dispose is
            // logged and the loop goes on, and the cleared list leaves Count at 0.
            foreach (LoadedPlugin p in _plugins)
            {
                if (p.Instance is IDisposable d)
                {
                    try { d.Dispose(); }
                    catch (Exception ex) { ServiceLog.Warn("Plugin " + p.Name + ": Dispose failed", ex); }
                }
            }
            _plugins.Clear();
        }
    }
}
