/*
 * Runs the relay service. It loads the configuration, licence and tracking log, starts one host
 * for each enabled virtual server, and reloads everything when the configuration file changes,
 * using a short debounce. It also serves a local named pipe: each client is identified from its
 * Windows token, checked against the pipe's access list, and its request is passed to Execute with
 * the authenticated identity written into the arguments. The server list is guarded by _sync and
 * always replaced whole. Config, licence and tracking log are replaced on each load, and the
 * resolved pipe accounts are cached under their own lock. Start must run before Stop, because Stop
 * cancels and disposes what Start created.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.IO.Pipes;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Logging;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Tracking;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Server
{
    /// <summary>
    /// The MailRelay service engine: configuration, licence, virtual servers, tracking log, modules and the
    /// local administration pipe. Can be hosted in-process via <see cref="Start"/>/<see cref="Stop"/>.
    /// </summary>
    public sealed class RelayEngine
    {
        /// <summary>
        /// Fixed at construction; a null argument falls back to ConfigStore.ConfigPath.
        /// </summary>
        private readonly string _configPath;
        /// <summary>
        /// Guards the swap of _servers and serializes Reload, so Servers and Find block while a
        /// reload is running.
        /// </summary>
        private readonly object _sync = new object();

        /// <summary>
        /// Replaced as a whole list by LoadAndStartServers and never changed in place, so a copy
        /// taken under the lock stays consistent.
        /// </summary>
        private List<VirtualServerHost> _servers = new List<VirtualServerHost>();
        private RelayConfig _config;
        /// <summary>
        /// Holds a Lite licence until the first LoadAndStartServers replaces it.
        /// </summary>
        private LicenseInfo _license = LicenseInfo.Lite("");
        private TrackingLog _tracking;
        private List<IRelayModule> _modules = new List<IRelayModule>();

        private FileSystemWatcher _configWatcher;
        /// <summary>
        /// One-shot timer used as a debounce: every watcher event pushes its due time 1500 ms
        /// forward.
        /// </summary>
        private Timer _reloadTimer;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Stamp of the file version last read by LoadAndStartServers; the reload timer skips the
        /// reload when the current stamp matches it.
        /// </summary>
        private string _loadedStamp = "";
        /// <summary>
        /// Null after a successful load, otherwise a message that status and config.reload report
        /// back.
        /// </summary>
        private string _configError;
        private readonly bool _enableAdminPipe;

        public RelayEngine(string configPath = null, bool enableAdminPipe = true)
        {
            _configPath = configPath ?? ConfigStore.ConfigPath;
            _enableAdminPipe = enableAdminPipe;
        }

        public DateTime StartedUtc { get; private set; }

        public static string Version => typeof(RelayEngine).Assembly.GetName().Version.ToString(3);

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while a reload swaps
        /// the list.
        /// </summary>
        public IReadOnlyList<VirtualServerHost> Servers { get { lock (_sync) return _servers.ToList(); } }

        public RelayConfig Config => _config;

        public string ConfigPath => _configPath;

        public LicenseInfo License => _license;

        public TrackingLog TrackingWriter => _tracking;

        public string ConfigError => _configError;

        /// <summary>
        /// Servers are loaded before the modules start, so modules see a loaded _config; the
        /// watcher and the admin pipe come last.
        /// </summary>
        public void Start()
        {
            StartedUtc = DateTime.UtcNow;
            _cts = new CancellationTokenSource();

            // A default file is written only when none exists; if writing fails, start goes on and
            // the load below falls back to an in-memory default.
            if (!File.Exists(_configPath))
            {
                // First start: write a default configuration so the service is usable immediately.
                try
                {
                    ConfigStore.Save(RelayConfig.CreateDefault(), _configPath);
                    ServiceLog.Info("Default configuration written: " + _configPath);
                }
                catch (Exception ex)
                {
                    ServiceLog.Error("Cannot write the default configuration", ex);
                }
            }

            LoadAndStartServers();

            // Modules are created after the servers run; ConfigChanged is sent right after Start
            // so each module begins with the current configuration, and Reload repeats the same
            // call.
            _modules = RelayModules.Create();
            RelayModules.Each(_modules, "start", m => m.Start(this));
            RelayModules.Each(_modules, "configuration", m => m.ConfigChanged(this, _config));

            // Configuration file watcher: editing the file reloads the virtual servers.
            try
            {
                string dir = Path.GetDirectoryName(_configPath);
                // Watches only this file name in its directory; a missing directory makes this
                // throw, which only disables automatic reload.
                _configWatcher = new FileSystemWatcher(dir, Path.GetFileName(_configPath))
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite
                };
                // Editors often raise several events for one save; resetting the timer each time
                // collapses them into one reload 1.5 s after the last event.
                FileSystemEventHandler kick = (s, e) => _reloadTimer.Change(1500, Timeout.Infinite);
                _configWatcher.Changed += kick;
                _configWatcher.Created += kick;
                _configWatcher.Renamed += (s, e) => _reloadTimer.Change(1500, Timeout.Infinite);
                // Created disarmed (due time Infinite); only the watcher's kicks arm it.
                _reloadTimer = new Timer(_ =>
                {
                    try
                    {
                        string stamp = FileStamp(_configPath);
                        // Equal last-write ticks and length mean this version was already loaded.
                        if (stamp == _loadedStamp) return; // our own save, or a touch without change
                        Reload();
                    }
                    catch (Exception ex)
                    {
                        ServiceLog.Error("Reload failed", ex);
                    }
                }, null, Timeout.Infinite, Timeout.Infinite);
                // Events are enabled only after _reloadTimer is assigned, so the handlers never
                // see a null timer.
                _configWatcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                ServiceLog.Warn("Configuration file watcher not available; use the Manager to reload.", ex);
            }

            // Runs in the background until Stop cancels _cts.
            if (_enableAdminPipe)
                Task.Run(() => AdminLoopAsync(_cts.Token));

            // Event ids 100, 101 and 102 mark start, stop and reload.
            ServiceLog.EventInfo("NorneTec MailRelay " + Version + " started (" + _license.EditionText + ").", 100);
        }

        /// <summary>Set by the service wrapper; when set, the process account is not granted pipe access
        /// as the console user.</summary>
        public static bool IsService { get; set; }

        /// <summary>
        /// The watcher and timer are shut down before modules and servers stop, so no reload can
        /// start servers during shutdown. Each step is best-effort.
        /// </summary>
        public void Stop()
        {
            // Cancelling ends the admin loop's pending wait for a connection.
            try { _cts?.Cancel(); } catch { }
            try { _configWatcher?.Dispose(); } catch { }
            try { _reloadTimer?.Dispose(); } catch { }
            RelayModules.Each(_modules, "stop", m => m.Stop());
            // Uses the current list; all hosts stop in parallel.
            StopServers(_servers);
            ServiceLog.EventInfo("NorneTec MailRelay stopped.", 101);
        }

        // ------------------------------------------------------------------ configuration / reload

        private void LoadAndStartServers()
        {
            RelayConfig cfg;
            try
            {
                // Stamp is taken before parsing, so a broken version is also marked as seen and
                // the timer does not retry it until the file changes again.
                _loadedStamp = FileStamp(_configPath);
                cfg = ConfigStore.Load(_configPath);
                _configError = null;
            }
            catch (Exception ex)
            {
                // The inner exception usually carries the parser's precise message, so it is
                // preferred.
                _configError = "The configuration file is invalid: " + (ex.InnerException?.Message ?? ex.Message);
                ServiceLog.Error(_configError);
                // On reload nothing is swapped: config, licence, log and servers stay as they
                // were.
                if (_config != null) return; // reload failed: keep the running configuration
                // Only the first load reaches here; the default is kept in memory and not written
                // to the file.
                cfg = RelayConfig.CreateDefault(); // service start with a broken file: stay running, let the admin fix it
            }

            _config = cfg;

            // The licence path comes from the newly loaded config; LicenseState.Current mirrors it
            // for code that has no engine reference.
            _license = Licensing.LicenseManager.Load(ConfigStore.LicensePath(cfg));
            LicenseState.Current = _license;
            if (!string.IsNullOrEmpty(_license.Problem))
                ServiceLog.Warn("License: " + _license.Problem + " Running as Lite.");

            // Log directory may change with the config; the current console setting is kept.
            ServiceLog.Initialize(ConfigStore.ServiceLogDirectory(cfg), ServiceLog.ConsoleEnabled);
            // A new tracking writer per load, shared by all hosts created below.
            _tracking = new TrackingLog(ConfigStore.TrackingDirectory(cfg), cfg.Global.TrackingLogRetentionDays, cfg.Global.TrackSubject);

            var hosts = new List<VirtualServerHost>();
            // Disabled servers get no host; BuildStatus lists them separately as Stopped.
            foreach (VirtualServerConfig vs in cfg.VirtualServers.Where(v => v.Enabled))
            {
                // A host that fails to start is logged and left out, so one bad server does not
                // stop the others.
                try
                {
                    var host = new VirtualServerHost(vs, cfg.Global, _tracking);
                    host.Start();
                    hosts.Add(host);
                }
                catch (Exception ex)
                {
                    ServiceLog.Error("Virtual server " + vs.Id + " (" + vs.Name + ") could not be started", ex);
                }
            }

            // Swapped under the lock so readers see either the old or the new complete list.
            lock (_sync) _servers = hosts;
        }

        /// <summary>Re-reads the configuration and restarts the virtual servers (called from the file watcher
        /// and the "config.reload" administration command).</summary>
        public void Reload()
        {
            // The whole reload holds _sync, so a watcher reload and a config.reload command run
            // one after the other.
            lock (_sync)
            {
                ServiceLog.Info("Reloading configuration...");
                // Validate first: a broken file must never take the running service down.
                try { ConfigStore.Load(_configPath); }
                catch (Exception ex)
                {
                    // Returns before StopServers, so the running hosts are untouched.
                    _configError = "The configuration file is invalid: " + (ex.InnerException?.Message ?? ex.Message) + " The previous configuration stays active.";
                    ServiceLog.Error(_configError);
                    return;
                }

                // Old hosts stop before new ones are created, so the two sets never run side by
                // side.
                StopServers(_servers);
                LoadAndStartServers();
                // Modules are told after the new _config is in place.
                RelayModules.Each(_modules, "configuration", m => m.ConfigChanged(this, _config));
                ServiceLog.EventInfo("Configuration reloaded.", 102);
            }
        }

        /// <summary>
        /// Each host gets up to 20 s; in parallel, the total wait is roughly that of the slowest
        /// host, not the sum.
        /// </summary>
        private static void StopServers(List<VirtualServerHost> servers)
        {
            Parallel.ForEach(servers, s =>
            {
                try { s.Stop(TimeSpan.FromSeconds(20)); }
                catch (Exception ex) { ServiceLog.Warn("Stopping virtual server " + s.Config.Id + " failed", ex); }
            });
        }

        /// <summary>
        /// An empty id picks the first running host, a number matches Config.Id, and anything else
        /// yields null; e.g. "2" finds the host with Id 2, "abc" finds none.
        /// </summary>
        private VirtualServerHost Find(string id)
        {
            lock (_sync)
            {
                if (string.IsNullOrEmpty(id)) return _servers.FirstOrDefault();
                return int.TryParse(id, out int n) ? _servers.FirstOrDefault(s => s.Config.Id == n) : null;
            }
        }

        // ------------------------------------------------------------------ administration pipe

        private async Task AdminLoopAsync(CancellationToken ct)
        {
            // The first instance is created with FILE_FLAG_FIRST_PIPE_INSTANCE, so creation fails
            // if another process already owns the pipe name.
            bool first = true;
            while (!ct.IsCancellationRequested)
            {
                NamedPipeServerStream pipe = null;
                try
                {
                    pipe = CreateAdminPipe(first);
                    // Cleared only after a successful creation; a failed first attempt is retried
                    // with the flag still set.
                    first = false;
                    // A connected instance is handed to its own task below and the loop creates a
                    // fresh instance, allowing up to eight at once.
                    await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Stop was requested: release the unconnected instance and end the loop.
                    pipe?.Dispose();
                    return;
                }
                catch (Exception ex)
                {
                    pipe?.Dispose();
                    ServiceLog.Warn("Admin pipe error: " + ex.Message);
                    // Waits 2 s before retrying so a persistent error does not spin; a cancel
                    // during the wait ends the loop.
                    try { await Task.Delay(2000, ct).ConfigureAwait(false); } catch { return; }
                    continue;
                }

                var connected = pipe;
                // The token only prevents a task from starting after cancellation; a running
                // HandleAdmin finishes its request.
                _ = Task.Run(() => HandleAdmin(connected), ct);
            }
        }

        /// <summary>Creates one instance of the local administration pipe with the current access list.</summary>
        private NamedPipeServerStream CreateAdminPipe(bool first)
        {
            // The access list is rebuilt for every instance, so changed pipe accounts apply from
            // the next connection. The process user is added only when not running as a service.
            PipeSecurity ps = BuildAdminPipeSecurity(
                AdminPipeSids(),
                IsService ? null : WindowsIdentity.GetCurrent().User);
            // Local pipe name with at most eight concurrent instances.
            return CreatePipeInstance(
                @"\\.\pipe\NorneTec.MailRelay.Admin",
                ps,
                first,
                8);
        }

        /// <summary>
        /// Win32 flag values passed to CreateNamedPipeW below.
        /// </summary>
        private const uint PIPE_ACCESS_DUPLEX = 0x00000003;
        private const uint FILE_FLAG_OVERLAPPED = 0x40000000;
        private const uint FILE_FLAG_FIRST_PIPE_INSTANCE = 0x00080000;
        /// <summary>
        /// Passed as the pipe mode with all other bits zero, which gives a byte-type, byte-read,
        /// blocking pipe that refuses remote clients.
        /// </summary>
        private const uint PIPE_REJECT_REMOTE_CLIENTS = 0x00000008;

        /// <summary>
        /// The native call lets the security descriptor and the first-instance and remote-rejection
        /// flags be given directly at creation.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipeW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafePipeHandle CreateNamedPipe(
            string name,
            uint openMode,
            uint pipeMode,
            uint maxInstances,
            uint outBufferSize,
            uint inBufferSize,
            uint defaultTimeout,
            ref SecurityAttributes attributes);

        internal static NamedPipeServerStream CreatePipeInstance(
            string fullName,
            PipeSecurity security,
            bool first,
            int maxInstances)
        {
            // The binary descriptor is copied into unmanaged memory for the call and freed in
            // finally, whether creation succeeds or throws.
            byte[] descriptor = security.GetSecurityDescriptorBinaryForm();
            IntPtr unmanaged = Marshal.AllocHGlobal(descriptor.Length);
            try
            {
                Marshal.Copy(descriptor, 0, unmanaged, descriptor.Length);
                // nLength must be the marshalled struct size; bInheritHandle 0 keeps the handle
                // out of child processes.
                var attributes = new SecurityAttributes
                {
                    nLength = Marshal.SizeOf(typeof(SecurityAttributes)),
                    lpSecurityDescriptor = unmanaged,
                    bInheritHandle = 0
                };
                SafePipeHandle handle = CreateNamedPipe(
                    fullName,
                    PIPE_ACCESS_DUPLEX | FILE_FLAG_OVERLAPPED
                        | (first ? FILE_FLAG_FIRST_PIPE_INSTANCE : 0),
                    PIPE_REJECT_REMOTE_CLIENTS,
                    (uint)maxInstances,
                    65536,
                    65536,
                    0,
                    ref attributes);
                // The error code is read straight after the call, before Dispose can overwrite it;
                // SetLastError = true makes it available.
                if (handle.IsInvalid)
                {
                    int error = Marshal.GetLastWin32Error();
                    handle.Dispose();
                    throw new IOException(
                        "Cannot create the pipe instance " + fullName + ": "
                        + new Win32Exception(error).Message + " (" + error + ")");
                }
                // isAsync true matches FILE_FLAG_OVERLAPPED, so WaitForConnectionAsync waits
                // asynchronously; isConnected false because no client is connected yet.
                return new NamedPipeServerStream(PipeDirection.InOut, true, false, handle);
            }
            finally
            {
                Marshal.FreeHGlobal(unmanaged);
            }
        }

        /// <summary>
        /// Reads only the length prefix before authorizing. Windows lets the server impersonate a
        /// pipe client only after data has been read, and the body of a denied client is never
        /// deserialized.
        /// </summary>
        private void HandleAdmin(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    int len = AdminWire.ReadLength(pipe);
                    if (!AuthorizePipeClient(pipe, out string client, out bool privileged))
                    {
                        ServiceLog.Warn("Admin pipe: request of " + (client ?? "an unknown client")
                            + " denied.");
                        // A denied client still gets a response; WaitForPipeDrain keeps the pipe
                        // open until the client has read it.
                        AdminWire.Write(pipe, AdminResponse.Fail("Access denied."));
                        pipe.WaitForPipeDrain();
                        return;
                    }
                    AdminRequest req = AdminWire.ReadBody<AdminRequest>(pipe, len);
                    // Missing arguments become an empty dictionary so the markers below can always
                    // be set.
                    if (req.Args == null) req.Args = new Dictionary<string, string>();
                    // Always the authenticated identity, never a caller-supplied value.
                    req.Args.Remove(PipeClientArg);
                    req.Args.Remove(PipeClientPrivilegedArg);
                    req.Args[PipeClientArg] = client;
                    req.Args[PipeClientPrivilegedArg] = privileged ? "true" : "false";
                    AdminResponse resp;
                    // Any failure in a command becomes a Fail response carrying the exception
                    // message instead of a dropped connection.
                    try { resp = Execute(req); }
                    catch (Exception ex) { resp = AdminResponse.Fail(ex.Message); }
                    AdminWire.Write(pipe, resp);
                    pipe.WaitForPipeDrain();
                }
                catch (Exception ex)
                {
                    // Read, write or format errors end only this connection; the using block
                    // disposes the pipe.
                    ServiceLog.Debug("Admin request failed: " + ex.Message);
                }
            }
        }

        // ------------------------------------------------------------------ helpers

        /// <summary>Request argument carrying the account name of the authenticated pipe client.
        /// The pipe never accepts this value from a client; the service always replaces it.</summary>
        public const string PipeClientArg = "_pipeClient";

        /// <summary>Internal-only privileged marker paired with <see cref="PipeClientArg"/>. It is
        /// overwritten on every pipe request and cannot be supplied by a client.</summary>
        public const string PipeClientPrivilegedArg = "_pipeClientPrivileged";

        /// <summary>True for requests of SYSTEM/Administrators over the pipe and for in-process requests
        /// that carry no privileged marker.</summary>
        public static bool IsPrivilegedRequest(AdminRequest req)
        {
            // No marker means the request did not come through the pipe, and it counts as
            // privileged; a marker counts only when it is "true" in any case.
            string value = req?.Arg(PipeClientPrivilegedArg);
            return value == null || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
        }

        // Last write time plus length identifies a version of the configuration file.
        private static string FileStamp(string path)
        {
            // E.g. ticks 638000000000000000 and 2048 bytes give "638000000000000000|2048"; a
            // missing or unreadable file gives an empty stamp.
            try
            {
                var fi = new FileInfo(path);
                return fi.Exists ? fi.LastWriteTimeUtc.Ticks + "|" + fi.Length : "";
            }
            catch { return ""; }
        }

        /// <summary>Access list of the administration pipe: full control for SYSTEM, read/write for the local
        /// Administrators group and the extra accounts, network logons denied. <paramref name="currentUser"/>
        /// (null inside a service) gets full control so the console user can manage the engine.</summary>
        public static PipeSecurity BuildAdminPipeSecurity(
            IEnumerable<SecurityIdentifier> extraAccounts,
            SecurityIdentifier currentUser)
        {
            // PipeSecurity orders deny rules before allow rules, so the Network deny takes effect
            // even for members of Administrators.
            var ps = new PipeSecurity();
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.NetworkSid, null),
                PipeAccessRights.FullControl, AccessControlType.Deny));
            // A null list adds nothing; each extra account gets read/write only, not full control.
            foreach (SecurityIdentifier extra in extraAccounts ?? Enumerable.Empty<SecurityIdentifier>())
                ps.AddAccessRule(new PipeAccessRule(extra, PipeAccessRights.ReadWrite, AccessControlType.Allow));
            if (currentUser != null)
                ps.AddAccessRule(new PipeAccessRule(currentUser, PipeAccessRights.FullControl,
                    AccessControlType.Allow));
            return ps;
        }

        /// <summary>Turns the configured AdminPipeAccounts(SIDs or account names) into SIDs.
        /// Well-known broad groups (Everyone, Users, Authenticated Users, ...) are rejected — they would
        /// make the protection meaningless; accounts that cannot be resolved yet are reported back so the
        /// service can retry.</summary>
        public static List<SecurityIdentifier> ResolveAdminPipeAccounts(
            IEnumerable<string> accounts, List<string> unresolved)
        {
            // Blank entries are skipped, and every failure or rejection is added to unresolved
            // with its reason when that list is given.
            var result = new List<SecurityIdentifier>();
            foreach (string item in accounts ?? Enumerable.Empty<string>())
            {
                string name = (item ?? "").Trim();
                if (name.Length == 0) continue;
                SecurityIdentifier sid;
                try
                {
                    // S-1-... names can never be resolved as an account, so they are parsed first.
                    sid = name.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
                        ? new SecurityIdentifier(name)
                        : (SecurityIdentifier)new NTAccount(name).Translate(typeof(SecurityIdentifier));
                }
                catch (Exception ex) { unresolved?.Add(name + " (" + ex.Message + ")"); continue; }
                // Rejects Everyone, Users, Authenticated Users, Network, Anonymous, Guests and
                // Interactive, since each would admit almost any local logon.
                if (sid.IsWellKnown(WellKnownSidType.WorldSid) || sid.IsWellKnown(WellKnownSidType.BuiltinUsersSid)
                    || sid.IsWellKnown(WellKnownSidType.AuthenticatedUserSid)
                    || sid.IsWellKnown(WellKnownSidType.NetworkSid)
                    || sid.IsWellKnown(WellKnownSidType.AnonymousSid)
                    || sid.IsWellKnown(WellKnownSidType.BuiltinGuestsSid)
                    || sid.IsWellKnown(WellKnownSidType.InteractiveSid))
                {
                    unresolved?.Add(name + " (broad groups are not allowed on the admin pipe)");
                    continue;
                }
                // An account given once by name and once by SID is added only once.
                if (!result.Contains(sid)) result.Add(sid);
            }
            return result;
        }

        /// <summary>Additional admin pipe accounts: from ConfigStore.ExtraAdminPipeAccounts when that method
        /// exists, otherwise from the HKLM registry value AdminPipeAccounts.</summary>
        internal static IEnumerable<string> ExtraAdminPipeAccounts()
        {
            // Looked up by reflection as a public static parameterless method with an assignable
            // return type; when found, its result is used even if empty and the registry is not
            // read.
            try
            {
                System.Reflection.MethodInfo configReader = typeof(ConfigStore).GetMethod(
                    "ExtraAdminPipeAccounts",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);
                if (configReader != null
                    && typeof(IEnumerable<string>).IsAssignableFrom(configReader.ReturnType))
                    return ((IEnumerable<string>)configReader.Invoke(null, null) ?? Enumerable.Empty<string>())
                        .ToList();

                using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                    @"SOFTWARE\NorneTec\MailRelay"))
                {
                    object value = k?.GetValue("AdminPipeAccounts");
                    // A multi-string value is returned as is.
                    if (value is string[] many) return many;
                    // A single string is split on ';' without empty parts, so "A;;B" gives A and
                    // B; any other value type gives nothing.
                    if (value is string one) return one.Split(new char[] { ';' },
                        StringSplitOptions.RemoveEmptyEntries);
                }
            }
            catch (Exception ex) { ServiceLog.Debug("Admin pipe accounts from the registry not readable: " + ex.Message); }
            return Enumerable.Empty<string>();
        }

        /// <summary>
        /// Cache of the last resolution: SIDs, the joined name list they came from, when they were
        /// resolved, and whether any name failed.
        /// </summary>
        private List<SecurityIdentifier> _pipeSids = new List<SecurityIdentifier>();
        private string _pipeSidKey;
        private readonly object _pipeSidSync = new object();
        private DateTime _pipeSidResolvedUtc;
        private bool _pipeSidIncomplete;
        /// <summary>
        /// Messages already logged, compared ignoring case, so each distinct warning appears once
        /// per process.
        /// </summary>
        private readonly HashSet<string> _pipeSidWarned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The SIDs allowed on the pipe, resolved from the current options and refreshed whenever
        /// they change, or after a minute while some could not be resolved (empty when there are none —
        /// then only SYSTEM/Administrators are allowed).</summary>
        private List<SecurityIdentifier> AdminPipeSids()
        {
            // Names from the config and the extra source are trimmed and de-duplicated ignoring
            // case; their order forms the cache key.
            List<string> names = (_config?.Global?.AdminPipeAccounts ?? new List<string>())
                .Concat(ExtraAdminPipeAccounts())
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            string key = string.Join("\n", names);
            lock (_pipeSidSync)
            {
                // Cache hit when the names are unchanged and either all resolved or the last try
                // is under a minute old; e.g. a failure at 10:00:00 is retried on the first call
                // after 10:01:00.
                if (key == _pipeSidKey
                    && (!_pipeSidIncomplete || DateTime.UtcNow - _pipeSidResolvedUtc < TimeSpan.FromMinutes(1)))
                    return _pipeSids;

                var unresolved = new List<string>();
                _pipeSids = ResolveAdminPipeAccounts(names, unresolved);
                _pipeSidKey = key;
                _pipeSidResolvedUtc = DateTime.UtcNow;
                _pipeSidIncomplete = unresolved.Count > 0;
                // HashSet.Add as the filter passes only messages not warned before; the text
                // includes the exception message, so a new error for the same name warns again.
                foreach (string item in unresolved.Where(_pipeSidWarned.Add))
                    ServiceLog.Warn("Admin pipe account cannot be used: " + item + ". An IIS APPPOOL account exists only while its application pool exists; the service retries every minute.");
                if (_pipeSids.Count > 0)
                    ServiceLog.Info("Admin pipe additionally allows: " + string.Join(", ",
                        names.Where(n => !unresolved.Any(u => u.StartsWith(n + " ", StringComparison.OrdinalIgnoreCase)))));
                return _pipeSids;
            }
        }

        /// <summary>Authenticates the pipe client: allowed when it is SYSTEM/Administrators, the account
        /// the process runs as outside a service (interactive console use) or a member of an account
        /// configured in <c>AdminPipeAccounts</c>; network logons are refused.</summary>
        private bool AuthorizePipeClient(NamedPipeServerStream pipe, out string client, out bool privileged)
        {
            client = null;
            privileged = false;
            WindowsIdentity id = null;
            // RunAsClient runs the delegate while impersonating the client, so GetCurrent returns
            // the client's identity rather than the service's.
            try { pipe.RunAsClient(new PipeStreamImpersonationWorker(() => id = WindowsIdentity.GetCurrent())); }
            catch (Exception ex)
            {
                ServiceLog.Debug("Admin pipe client could not be identified: " + ex.Message);
                return false;
            }
            // No identity could be read, so the client is denied.
            if (id == null) return false;
            using (id)
            {
                // The name is set before the check so a denied request can still be logged with
                // it.
                client = id.Name;
                privileged = IsPrivilegedPipeClient(id);
                // Uses the same cached SIDs and console-user rule as the pipe's access list, so
                // the check in code matches the ACL.
                return IsAllowedPipeClient(id, AdminPipeSids(),
                    IsService ? null : WindowsIdentity.GetCurrent().User);
            }
        }

        /// <summary>
        /// Network logons are never privileged; otherwise SYSTEM or Administrators membership is,
        /// and any error gives false.
        /// </summary>
        internal static bool IsPrivilegedPipeClient(WindowsIdentity id)
        {
            try
            {
                var principal = new WindowsPrincipal(id);
                var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
                if (principal.IsInRole(network)) return false;
                var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
                return id.IsSystem || principal.IsInRole(administrators);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Checks in order: network logon denied, SYSTEM allowed, Administrators allowed, console
        /// user allowed, and otherwise an empty list denies; after that comes a direct user match,
        /// then membership in any listed group.
        /// </summary>
        internal static bool IsAllowedPipeClient(
            WindowsIdentity id,
            ICollection<SecurityIdentifier> allowed,
            SecurityIdentifier consoleUser)
        {
            var principal = new WindowsPrincipal(id);
            var network = new SecurityIdentifier(WellKnownSidType.NetworkSid, null);
            if (principal.IsInRole(network)) return false;
            if (id.IsSystem) return true;
            var administrators = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            if (principal.IsInRole(administrators)) return true;
            if (consoleUser != null && consoleUser.Equals(id.User)) return true;
            if (allowed == null || allowed.Count == 0) return false;
            if (id.User != null && allowed.Contains(id.User)) return true;
            foreach (SecurityIdentifier sid in allowed)
                if (principal.IsInRole(sid)) return true;
            return false;
        }

        /// <summary>
        /// Dispatches on the command string; every use of Servers takes a fresh copy of the running
        /// hosts.
        /// </summary>
        public AdminResponse Execute(AdminRequest req)
        {
            switch (req.Command)
            {
                case "queue.list":
                    {
                        var items = new List<QueueItemInfo>();
                        foreach (VirtualServerHost s in Servers)
                        {
                            // The optional server filter compares its text with the id, so "2"
                            // matches server 2 but "02" matches none.
                            if (!string.IsNullOrEmpty(req.Arg("server")) && req.Arg("server") != s.Config.Id.ToString())
                                continue;
                            items.AddRange(s.Delivery.Store.Snapshot().Select(ToInfo));
                        }
                        // Messages from all servers are merged and ordered by receive time.
                        return new AdminResponse { Ok = true, Queue = items.OrderBy(q => q.ReceivedUtc).ToList() };
                    }
                case "queue.get":
                    {
                        foreach (VirtualServerHost s in Servers)
                        {
                            // The first server whose store knows the id answers; others are not
                            // searched.
                            QueuedMessage m = s.Delivery.Store.Get(req.Arg("id"));
                            if (m == null) continue;
                            var detail = new QueueItemDetail { Info = ToInfo(m), MessagePath = m.MessagePath };
                            detail.Recipients.AddRange(m.Recipients.Select(r => new RecipientInfo
                            {
                                Address = r.Address,
                                State = r.State.ToString(),
                                Attempts = r.Attempts,
                                LastError = r.LastError ?? r.Response,
                                Route = (r.LastRoute ?? s.Router.Resolve(r.Address).ToString())
                            }));
                            // A header read error is shown in place of the headers instead of
                            // failing the request.
                            try { detail.Headers = MimeHeaders.ReadFromFile(m.MessagePath).RawText; }
                            catch (Exception ex) { detail.Headers = ex.Message; }
                            return new AdminResponse { Ok = true, Detail = detail };
                        }
                        return AdminResponse.Fail("Message not found (already delivered?).");
                    }
                case "queue.retry":
                    {
                        // Without an id, "*" retries everything; the id is sent to every server,
                        // since a message lives on only one.
                        string id = req.Arg("id") ?? "*";
                        foreach (VirtualServerHost s in Servers) s.Delivery.RetryNow(id);
                        return AdminResponse.Success(id == "*" ? "All queued messages are retried now." : "The message is retried now.");
                    }
                case "queue.delete":
                    {
                        bool ndr = string.Equals(req.Arg("ndr"), "true", StringComparison.OrdinalIgnoreCase);
                        foreach (VirtualServerHost s in Servers)
                            if (s.Delivery.Delete(req.Arg("id"), ndr)) return AdminResponse.Success("Message deleted.");
                        return AdminResponse.Fail("Message not found (already delivered?).");
                    }
                case "session.kill":
                    // Any stops at the first host that ends the session.
                    return Servers.Any(s => s.KillSession(req.Arg("id")))
                        ? AdminResponse.Success("Session disconnected.") : AdminResponse.Fail("Session not found.");
                case "sessions":
                    return new AdminResponse
                    {
                        Ok = true,
                        Sessions = Servers.SelectMany(s => s.Sessions.Select(x => new SessionInfo
                        {
                            Id = x.Id,
                            ServerId = s.Config.Id,
                            Remote = x.Remote.ToString(),
                            Local = x.Local.ToString(),
                            StartedUtc = x.StartedUtc,
                            User = x.User,
                            Tls = x.TlsInfo,
                            HeloName = x.HeloName,
                            Messages = x.MessageCount
                        })).ToList()
                    };
                case "config.reload":
                    // Reload clears _configError on success and sets it on failure, so the reply
                    // reflects this reload.
                    Reload();
                    return _configError != null ? AdminResponse.Fail(_configError) : AdminResponse.Success("Configuration reloaded.");
                case "server.pause":
                case "server.resume":
                    {
                        // Without a server argument the first running host is paused or resumed.
                        VirtualServerHost s = Find(req.Arg("server"));
                        if (s == null) return AdminResponse.Fail("Virtual server not found or not running.");
                        s.Paused = req.Command == "server.pause";
                        return AdminResponse.Success(s.Paused ? "Virtual server paused: new connections are refused and the queue is held." : "Virtual server resumed.");
                    }
                case "testmail":
                    {
                        VirtualServerHost s = Find(req.Arg("server"));
                        if (s == null) return AdminResponse.Fail("Virtual server not found or not running.");
                        string from = req.Arg("from"), to = req.Arg("to");
                        // Both addresses are checked before anything is built or queued.
                        if (!Address.IsValid(from) || !Address.IsValid(to)) return AdminResponse.Fail("Enter valid sender and recipient addresses.");
                        string subject = string.IsNullOrWhiteSpace(req.Arg("subject")) ? "MailRelay test message" : req.Arg("subject");
                        // Builds a minimal plain-text message with CRLF line ends, a local-time
                        // Date and a random Message-ID under the host's FQDN.
                        string raw = "From: " + from + "\r\nTo: " + to + "\r\nSubject: " + subject +
                                     "\r\nDate: " + MimeHeaders.FormatDate(DateTime.Now) +
                                     "\r\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@" + s.Fqdn + ">" +
                                     "\r\nMIME-Version: 1.0\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n" +
                                     "This is a test message sent with the NorneTec MailRelay Manager from " + Environment.MachineName + " (" + s.Config.Name + ").\r\n";
                        // Injected straight into the queue, so the received counter and the
                        // tracking Receive event are written here by hand.
                        QueuedMessage qm = s.Delivery.Inject(from, new[] { to }, raw, false, "Manager test");
                        s.CountReceived();
                        s.Tracking.Write(new TrackingEvent { Event = "Receive", QueueId = qm.Id, ServerId = s.Config.Id, Sender = from, Recipients = new List<string> { to }, Size = qm.Size, Subject = subject, Client = "Manager test message" });
                        return AdminResponse.Success("Test message queued (id " + qm.Id + "). Follow it in Message tracking.");
                    }
                case "status":
                    return new AdminResponse { Ok = true, Status = BuildStatus() };
                default:
                    {
                        Func<RelayEngine, AdminRequest, AdminResponse> handler;
                        // Unknown commands fall through to handlers registered in AdminHandlers
                        // before being refused.
                        if (AdminHandlers.TryGet(req.Command, out handler)) return handler(this, req);
                        return AdminResponse.Fail("Unknown command: " + req.Command);
                    }
            }
        }

        private ServiceStatusInfo BuildStatus()
        {
            // Uses the shared licence state, which LoadAndStartServers sets together with
            // _license.
            LicenseInfo lic = LicenseState.Current;
            var st = new ServiceStatusInfo
            {
                Version = Version,
                Edition = lic.EditionText,
                Licensee = lic.Licensee,
                StartedUtc = StartedUtc,
                MachineName = Environment.MachineName,
                Tls13Available = TlsSupport.IsTls13Available,
                ConfigError = _configError
            };
            if (_configError != null) st.Warnings.Add(_configError);
            if (!string.IsNullOrEmpty(lic.Problem)) st.Warnings.Add("License: " + lic.Problem);

            // Read once so a reload in between cannot switch the configuration during this method.
            RelayConfig cfg = _config;
            foreach (VirtualServerHost s in Servers)
            {
                // Each running host adds its status, and its last error and certificate problems
                // become warnings.
                ServerStatusInfo ss = s.GetStatus();
                st.Servers.Add(ss);
                if (ss.LastError != null) st.Warnings.Add(s.Config.Name + ": " + ss.LastError);
                CheckCertificate(st, s.Config.Name + " server certificate", s.Config.Access.ServerCertificate);
                CheckCertificate(st, s.Config.Name + " client certificate", s.Config.Delivery.OutboundSecurity.ClientCertificate);
            }
            if (cfg != null)
            {
                // Disabled servers have no host, so they are added as Stopped to list every
                // configured server.
                foreach (VirtualServerConfig disabled in cfg.VirtualServers.Where(v => !v.Enabled))
                    st.Servers.Add(new ServerStatusInfo { Id = disabled.Id, Name = disabled.Name, State = ServerState.Stopped });
            }
            return st;
        }

        private static void CheckCertificate(ServiceStatusInfo st, string label, CertificateRef reference)
        {
            // Skips servers with no certificate configured; resolve errors are treated as not
            // found.
            if (reference == null || reference.IsEmpty) return;
            X509Certificate2 cert = null;
            try { cert = CertificateResolver.Resolve(reference, true); }
            catch (Exception) { }
            if (cert == null)
            {
                st.Warnings.Add(label + " '" + reference + "' was not found.");
                return;
            }
            // Days left from local time; e.g. NotAfter 10.5 days ahead gives "(10 days)", and an
            // expired certificate shows 0.
            double days = (cert.NotAfter - DateTime.Now).TotalDays;
            if (days < 30)
                st.Warnings.Add(label + " expires on " + cert.NotAfter.ToString("yyyy-MM-dd") + " (" + Math.Max(0, (int)days) + " days).");
        }

        /// <summary>
        /// Maps a queued message to its list row: Active while in progress, Retry once any attempt
        /// was made, else Waiting; the client IP is appended to the source after a space.
        /// </summary>
        private static QueueItemInfo ToInfo(QueuedMessage m)
        {
            return new QueueItemInfo
            {
                Id = m.Id,
                ServerId = m.ServerId,
                Sender = m.Sender,
                Recipients = string.Join("; ", m.Recipients.Select(r => r.Address)),
                RecipientCount = m.Recipients.Count,
                PendingCount = m.Pending.Count(),
                SizeBytes = m.Size,
                Subject = m.Subject,
                ReceivedUtc = m.ReceivedUtc,
                NextAttemptUtc = m.NextAttemptUtc,
                Attempts = m.Attempts,
                LastError = m.LastError,
                State = m.InProgress ? QueueItemState.Active : (m.Attempts > 0 ? QueueItemState.Retry : QueueItemState.Waiting),
                Source = m.Source + (m.ClientIp != null ? " " + m.ClientIp : "")
            };
        }

        /// <summary>
        /// Mirrors the Win32 SECURITY_ATTRIBUTES layout; struct fields marshal sequentially, so
        /// their order must not change.
        /// </summary>
        private struct SecurityAttributes
        {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }
    }
}
