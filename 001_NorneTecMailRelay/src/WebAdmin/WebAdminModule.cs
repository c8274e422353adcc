/*
 * Serves the web administration requests that arrive over the admin pipe: reading, validating and
 * saving the relay configuration, protecting secrets, searching message tracking, browsing
 * protocol logs and spool folders, and listing machine certificates. Start registers each handler
 * by name, and each handler reads its arguments with req.Arg and returns an AdminResponse carrying
 * plain text or JSON. A save parses the XML first; if the caller is restricted, the privileged
 * sections are overwritten from the current configuration, and then the file is written and the
 * engine reloaded. The file handlers share one chain: FindServer picks the virtual server,
 * ResolveFolder or the logging directory gives the base folder, SafeChild validates the file name,
 * and then extension and existence checks run before any bounded read. Saves and deletions are
 * written to the service event log through Audit.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using NorneTec.MailRelay.Admin;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Tracking;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.WebAdmin
{
    /// <summary>
    /// Adds the web admin handlers: configuration load/save/validation, certificate
    /// listing, secret protection, tracking search and log/spool file access.
    /// </summary>
    public sealed class WebAdminModule : IRelayModule
    {
        /// <summary>
        /// Event id that Audit attaches to every audit line it writes, so these entries can be
        /// filtered out of the service log.
        /// </summary>
        public const int AuditEventId = 110;

        /// <summary>File extensions treated as mail files.</summary>
        private static readonly string[] MailFileExtensions = { ".eml", ".bad", ".bdr", ".bdp" };

        /// <summary>Hard caps, independent of the request, so a caller can neither stall the admin pipe nor exhaust memory.</summary>
        private const int MaxFolderEntries = 1000;
        /// <summary>
        /// Caps the number of listed files whose headers are opened and parsed; files past this
        /// count are still listed, but with name, size and time only.
        /// </summary>
        private const int MaxHeaderParses = 500;
        /// <summary>
        /// Caps TrackingQuery results and also the number of lines LogRead returns.
        /// </summary>
        public const int MaxTrackingEvents = 20000;
        /// <summary>
        /// Upper bound on the bytes FolderRead returns, whatever the caller asks for in max.
        /// </summary>
        public const int MaxFolderReadBytes = 4 * 1024 * 1024;

        /// <summary>
        /// Built once and reused, because creating an XmlSerializer for a type is costly and the
        /// instance can be shared for serialization.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RelayConfig));

        /// <summary>
        /// Only registration happens on start; ConfigChanged and Stop do nothing because every
        /// handler reads engine.Config afresh on each request.
        /// </summary>
        public void Start(RelayEngine engine) { Register(); }
        public void ConfigChanged(RelayEngine engine, RelayConfig config) { }
        public void Stop() { }

        /// <summary>A string writer that reports UTF-8, so the XML declaration says UTF-8.</summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public Utf8StringWriter(StringBuilder sb)
                : base(sb, CultureInfo.InvariantCulture)
            {
            }

            /// <summary>
            /// StringWriter reports UTF-16 by default, and an XmlWriter over a TextWriter takes the
            /// declared encoding from the writer, so this override makes ToXml emit
            /// encoding="utf-8" without a byte order mark.
            /// </summary>
            public override Encoding Encoding => new UTF8Encoding(false);
        }

        /// <summary>
        /// Maps each admin command name to its handler; a request whose command matches one of
        /// these names is sent to that method.
        /// </summary>
        public static void Register()
        {
            AdminHandlers.Register("config.get", ConfigGet);
            AdminHandlers.Register("config.save", ConfigSave);
            AdminHandlers.Register("config.validate", ConfigValidate);
            AdminHandlers.Register("secret.protect", SecretProtect);
            AdminHandlers.Register("tracking.query", TrackingQuery);
            AdminHandlers.Register("tracking.days", TrackingDays);
            AdminHandlers.Register("log.list", LogList);
            AdminHandlers.Register("log.read", LogRead);
            AdminHandlers.Register("folder.list", FolderList);
            AdminHandlers.Register("folder.read", FolderRead);
            AdminHandlers.Register("folder.delete", FolderDelete);
            AdminHandlers.Register("cert.list", CertList);
        }

        private static AdminResponse ConfigGet(RelayEngine engine, AdminRequest req)
        {
            // Hand back the configuration as it is on disk, comments and all. The XML is
            // only re-serialized when there is no file yet (first setup).
            string path = engine.ConfigPath;
            if (File.Exists(path))
            {
                // The share flags let the service keep writing, replacing or deleting the file
                // while the admin reads it.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                using (var r = new StreamReader(fs, Encoding.UTF8))
                    return new AdminResponse { Ok = true, Data = r.ReadToEnd() };
            }
            // Without a file, the running configuration is serialized, or a default one when the
            // engine has none loaded.
            return new AdminResponse { Ok = true, Data = ToXml(engine.Config ?? RelayConfig.CreateDefault()) };
        }

        private static AdminResponse ConfigValidate(RelayEngine engine, AdminRequest req)
        {
            var errors = new List<string>();
            // Only the error list is used here; the parsed configuration is thrown away, so
            // validating never touches disk or the engine.
            ConfigValidator.Parse(req.Arg("xml"), errors);
            return errors.Count == 0
                ? AdminResponse.Success("OK")
                : AdminResponse.Fail(string.Join("\n", errors));
        }

        private static AdminResponse ConfigSave(RelayEngine engine, AdminRequest req)
        {
            var errors = new List<string>();
            // Parse returns null when the XML cannot become a configuration, and its reasons are
            // then joined one per line into the failure message.
            RelayConfig cfg = ConfigValidator.Parse(req.Arg("xml"), errors);
            if (cfg == null)
                return AdminResponse.Fail(string.Join("\n", errors));
            // Restriction is judged against the running configuration, while the privileged values
            // to keep come from the file on disk, through CurrentFileConfig.
            bool restricted = IsRestrictedClient(req, engine.Config);
            if (restricted)
            {
                // A restricted caller may not grant new plugins or extend the admin pipe ACL.
                if (!ProtectPrivilegedSettings(cfg, CurrentFileConfig(engine), out string protectionError))
                    return AdminResponse.Fail(protectionError);
            }
            // The file is written before the reload, so a configuration the engine later rejects
            // still stays on disk; the failure reply below says so.
            ConfigStore.Save(cfg, engine.ConfigPath);
            Audit(req, "Configuration saved (" + cfg.VirtualServers.Count + " virtual servers"
                + (restricted ? "; plugins and admin pipe accounts kept" : "") + ").");
            engine.Reload();
            // After Reload, ConfigError holds the load error, or null when the new configuration
            // took effect.
            return engine.ConfigError == null
                ? AdminResponse.Success("Configuration saved and reloaded.")
                : AdminResponse.Fail("The configuration was saved, but the service could not load it: " + engine.ConfigError);
        }

        private static RelayConfig CurrentFileConfig(RelayEngine engine)
        {
            // Any read or parse failure is only logged at debug level, and the code falls through
            // to the in-memory configuration.
            try { if (File.Exists(engine.ConfigPath)) return ConfigStore.Load(engine.ConfigPath); } catch (Exception e) { ServiceLog.Debug("config.save: current configuration not readable: " + e.Message); }
            return engine.Config ?? RelayConfig.CreateDefault();
        }

        /// <summary>
        /// Decides whether the caller may change privileged configuration sections.
        /// </summary>
        internal static bool IsRestrictedClient(AdminRequest req, RelayConfig active)
        {
            // _pipeClient holds the OS account of the pipe caller; when it is absent the request
            // has no pipe identity and is treated as unrestricted.
            string client = (req.Arg("_pipeClient") ?? "").Trim();
            if (client.Length == 0) return false; // no pipe client recorded
            if (!RelayEngine.IsPrivilegedRequest(req)) return true;
            string user = (req.Arg("user") ?? "").Trim();
            // A web login name that differs from the pipe account means a front end is acting for
            // someone else, so the caller counts as restricted.
            if (user.Length > 0 && !string.Equals(user, client, StringComparison.OrdinalIgnoreCase)) return true; // impersonation
            // IIS application pool identities, which run a hosted web front end, are always
            // restricted.
            if (client.StartsWith(@"IIS APPPOOL\", StringComparison.OrdinalIgnoreCase)) return true;
            SecurityIdentifier sid = null;
            // Names that cannot be translated to a SID leave sid null, so the LocalSystem
            // exemption and the SID comparison at the end both fail for them.
            try { sid = (SecurityIdentifier)new NTAccount(client).Translate(typeof(SecurityIdentifier)); } catch (Exception) { }
            if (sid != null && sid.IsWellKnown(WellKnownSidType.LocalSystemSid)) return false; // S-1-5-18
            List<string> privileged = (active?.Global?.AdminPipeAccounts ?? new List<string>()).Concat(RelayEngine.ExtraAdminPipeAccounts())
                .Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
            if (privileged.Any(n => string.Equals(n, client, StringComparison.OrdinalIgnoreCase))) return true;
            return sid != null && RelayEngine.ResolveAdminPipeAccounts(privileged, null).Contains(sid);
        }

        /// <summary>
        /// Keeps plugins and the admin pipe ACL from the current configuration and rejects
        /// PowerShell script DNS providers that are new or whose script path changed:
        /// those are installed from the server only.
        /// </summary>
        internal static bool ProtectPrivilegedSettings(RelayConfig incoming, RelayConfig current, out string error)
        {
            error = null;
            // Without a current configuration, the defaults supply the values to keep, so a
            // restricted save then resets plugins and the pipe ACL to defaults.
            current = current ?? RelayConfig.CreateDefault();
            // Plugins and the admin pipe ACL are never writable here.
            incoming.Global.Plugins = current.Global.Plugins ?? new PluginsConfig();
            // Copied with ToList so that the incoming configuration does not share its account
            // list object with the current one.
            incoming.Global.AdminPipeAccounts = current.Global.AdminPipeAccounts?.ToList() ?? new List<string>();
            // A DNS provider that runs a program as the MailRelay service cannot be granted here.
            var currentProviders = current.Global.Acme?.DnsProviders ?? new List<DnsProviderConfig>();
            // Only providers present in the incoming configuration are checked, and non-script
            // types are skipped, so editing other providers is allowed.
            foreach (DnsProviderConfig p in incoming.Global.Acme?.DnsProviders ?? new List<DnsProviderConfig>())
            {
                if (p.Type != DnsProviderType.Script) continue;
                // Providers are paired by their Id, trimmed and compared case-insensitively; a
                // script provider whose Id is not found among the current script providers counts
                // as new.
                DnsProviderConfig existing = currentProviders.FirstOrDefault(x => x.Type == DnsProviderType.Script
                    && string.Equals((x.Id ?? "").Trim(), (p.Id ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
                // The check stops at the first offending provider, and the error names only that
                // one.
                if (existing == null || !string.Equals(ScriptPath(existing), ScriptPath(p), StringComparison.OrdinalIgnoreCase))
                {
                    error = "PowerShell script DNS providers run programs in the MailRelay service and can only be added or changed with the MailRelay Manager or PowerShell on the server (DNS provider '" + p.Id + "').";
                    return false;
                }
            }
            return true;
        }

        private static string ScriptPath(DnsProviderConfig p)
        {
            // The first Settings entry named Path, compared trimmed and case-insensitively,
            // supplies the script path.
            NameValue nv = (p.Settings ?? new List<NameValue>()).FirstOrDefault(x => string.Equals((x.Name ?? "").Trim(), "Path", StringComparison.OrdinalIgnoreCase));
            // A missing Path entry or a null value gives "", so two providers that both lack a
            // path compare as unchanged.
            return nv == null ? "" : (nv.Value ?? "").Trim();
        }

        private static AdminResponse SecretProtect(RelayEngine engine, AdminRequest req)
        {
            // The plain value is turned into its protected form by ConfigStore.ProtectSecret and
            // returned, so the front end can put it into the configuration XML.
            string v = req.Arg("value");
            // Empty in -> empty out.
            return new AdminResponse
            {
                Ok = true,
                Data = string.IsNullOrEmpty(v) ? "" : ConfigStore.ProtectSecret(v)
            };
        }

        public static string ToXml(RelayConfig cfg)
        {
            var sb = new StringBuilder();
            using (var writer = new Utf8StringWriter(sb))
            {
                // Indented output for readability; the Encoding setting has no effect on a
                // TextWriter target, which is why the Utf8StringWriter override is needed.
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using (XmlWriter xml = XmlWriter.Create(writer, settings))
                    Serializer.Serialize(xml, cfg);
            }
            return sb.ToString();
        }

        private static AdminResponse TrackingQuery(RelayEngine engine, AdminRequest req)
        {
            // The day arrives as yyyyMMdd and is read as UTC; an empty value means today in UTC,
            // and any other format fails the request.
            string dayArg = req.Arg("day");
            DateTime day;
            if (string.IsNullOrWhiteSpace(dayArg))
                day = DateTime.UtcNow.Date;
            else if (!DateTime.TryParseExact(dayArg.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture,
                                             DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out day))
                return AdminResponse.Fail("Invalid day (expected yyyyMMdd).");

            int limit;
            // A missing, non-numeric or non-positive max falls back to 2000, and the cap below
            // then limits it to MaxTrackingEvents.
            if (!int.TryParse(req.Arg("max"), out limit) || limit <= 0) limit = 2000;
            limit = Math.Min(limit, MaxTrackingEvents);

            int server;
            // The server filter applies only when the argument parses as an integer; a value that
            // does not parse means every server.
            bool hasServer = int.TryParse(req.Arg("server"), out server);
            string text = (req.Arg("text") ?? "").Trim();

            string dir = ConfigStore.TrackingDirectory(engine.Config);
            // Loads the whole day, up to 200000 events, before filtering, so a filter never sees
            // events beyond that count.
            List<TrackingEvent> all = TrackingReader.ReadDay(dir, day.Date, 200000);
            // Newest first, filtered, bounded.
            var result = new List<TrackingEvent>();
            // Walks backwards and stops once limit matches are collected; for example, with limit
            // 2 and matches at indexes 4, 2 and 1 of five events, the result holds events 4 and 2.
            for (int i = all.Count - 1; i >= 0 && result.Count < limit; i--)
            {
                TrackingEvent e = all[i];
                if (hasServer && e.ServerId != server) continue;
                if (text.Length > 0 && !Matches(e, text)) continue;
                result.Add(e);
            }
            // Builds the JSON array by joining each event's own ToJson text with commas; no
            // results give "[]".
            var sb = new StringBuilder("[");
            for (int i = 0; i < result.Count; i++)
            {
                if (i > 0) sb.Append(',');
                sb.Append(result[i].ToJson());
            }
            sb.Append(']');
            return new AdminResponse { Ok = true, Data = sb.ToString() };
        }

        private static bool Matches(TrackingEvent e, string text)
        {
            // Case-insensitive substring test; null fields never match, so events missing a field
            // are not rejected for that reason alone.
            Func<string, bool> contains = v => v != null && v.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            // An event matches when any single field, or any one recipient, contains the text.
            return contains(e.Event) || contains(e.QueueId) || contains(e.MessageId) || contains(e.Sender) || contains(e.Subject)
                || contains(e.Client) || contains(e.Remote) || contains(e.User) || contains(e.Response) || contains(e.Detail) || contains(e.Tls)
                || (e.Recipients != null && e.Recipients.Any(contains));
        }

        private static AdminResponse TrackingDays(RelayEngine engine, AdminRequest req)
        {
            // Formatted as yyyyMMdd, the same format TrackingQuery accepts for its day argument.
            List<string> days = TrackingReader.AvailableDays(ConfigStore.TrackingDirectory(engine.Config))
                .Select(d => d.ToString("yyyyMMdd", CultureInfo.InvariantCulture))
                .ToList();
            return new AdminResponse { Ok = true, Data = Json(days) };
        }

        private static AdminResponse LogList(RelayEngine engine, AdminRequest req)
        {
            VirtualServerConfig s = FindServer(engine, req.Arg("server"));
            if (s == null) return AdminResponse.Fail("Virtual server not found.");
            // The configured directory may contain variables, which ConfigStore.Expand resolves
            // before use.
            string dir = ConfigStore.Expand(s.Logging.Directory);
            var files = new List<LogFileInfo>();
            // A blank or missing log directory yields an empty list rather than an error.
            if (!string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
            {
                // Only top-level *.log files, newest write time first.
                foreach (FileInfo f in new DirectoryInfo(dir).GetFiles("*.log").OrderByDescending(f => f.LastWriteTimeUtc))
                    files.Add(new LogFileInfo { Name = f.Name, SizeBytes = f.Length, LastWriteUtc = f.LastWriteTimeUtc });
            }
            return new AdminResponse { Ok = true, Data = Json(files) };
        }

        private static AdminResponse LogRead(RelayEngine engine, AdminRequest req)
        {
            VirtualServerConfig s = FindServer(engine, req.Arg("server"));
            if (s == null) return AdminResponse.Fail("Virtual server not found.");
            string error;
            // SafeChild rejects any name that is not a bare file name inside the log directory,
            // before the extension and existence checks.
            string path = SafeChild(ConfigStore.Expand(s.Logging.Directory), req.Arg("file"), out error);
            if (path == null) return AdminResponse.Fail(error);
            if (!path.EndsWith(".log", StringComparison.OrdinalIgnoreCase))
                return AdminResponse.Fail("Only protocol log files (*.log) can be read.");
            if (!File.Exists(path)) return AdminResponse.Fail("The log file does not exist.");
            int tail;
            if (!int.TryParse(req.Arg("tail"), out tail) || tail <= 0) tail = 500; // default; hard cap follows
            tail = Math.Min(tail, MaxTrackingEvents);
            // Returns at most the requested number of lines, reading no more than about 8 MiB from
            // the end of the file.
            return new AdminResponse { Ok = true, Data = Tail(path, tail, 8 * 1024 * 1024) };
        }

        /// <summary>
        /// The last <paramref name="lines"/> lines of the file, reading backwards in blocks
        /// and at most about <paramref name="maxBytes"/> bytes.
        /// </summary>
        internal static string Tail(string path, int lines, int maxBytes)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Reads backwards in 64 KiB blocks, never more than remains before the current
                // position.
                long length = fs.Length;
                const int Block = 64 * 1024;
                long position = length;
                int newlines = 0;
                var chunks = new List<byte[]>();
                long gathered = 0;
                // Keeps reading until it has seen more newlines than the requested line count, so
                // the oldest line kept is complete; it also stops at the start of the file or once
                // maxBytes is gathered.
                while (position > 0 && newlines <= lines && gathered < maxBytes)
                {
                    int read = (int)Math.Min(Block, position);
                    position -= read;
                    fs.Position = position;
                    byte[] buf = new byte[read];
                    int n = 0;
                    // A single Read may return fewer bytes than asked, so this loop fills the
                    // block; if the file shrank, it stops early and leaves the block's end
                    // zero-filled.
                    while (n < read)
                    {
                        int r = fs.Read(buf, n, read - n);
                        if (r <= 0) break;
                        n += r;
                    }
                    // Blocks are put in front of the list so that joining them restores file
                    // order.
                    chunks.Insert(0, buf);
                    gathered += read;
                    foreach (byte b in buf) if (b == 0x0A) newlines++;
                }
                // Joining the bytes before decoding keeps multi-byte UTF-8 characters intact
                // across block boundaries; only the first block's start can be cut, and that line
                // is dropped below.
                byte[] all = chunks.SelectMany(b => b).ToArray();
                string text = Encoding.UTF8.GetString(all);
                string[] parts = text.Replace("\r\n", "\n").Split('\n');
                // Exclude a trailing empty line.
                int end = parts.Length;
                if (end > 0 && parts[end - 1].Length == 0) end--;
                int first = Math.Max(0, end - lines);
                // When reading stopped before the start of the file, the first part may begin
                // mid-line, so it is skipped if it would otherwise be returned.
                if (position > 0 && first == 0 && end > 0) first = 1; // drop the partial leading line
                return string.Join("\r\n", parts, first, end - first);
            }
        }

        /// <summary>
        /// Resolves a spool/log folder token to a local path, carefully constrained: only
        /// the server's own configured internal folders and review folders are reachable,
        /// never an arbitrary path supplied by the caller. <paramref name="canDelete"/>
        /// reflects whether deleting files there is allowed (badmail, drop and review -
        /// never pickup or <c>queue</c>).
        /// </summary>
        internal static string ResolveFolder(VirtualServerConfig s, string folder, out bool canDelete, out string error)
        {
            canDelete = false;
            error = null;
            string token = (folder ?? "").Trim();
            string configured = null;
            // The token is matched case-insensitively; pickup and queue can be viewed but leave
            // canDelete false.
            switch (token.ToLowerInvariant())
            {
                case "pickup": configured = s.Folders.Pickup; break;
                case "queue": configured = s.Folders.Queue; break;
                case "drop": configured = s.Folders.Drop; canDelete = true; break;
                case "badmail": configured = s.Folders.Badmail; canDelete = true; break;
                default:
                    if (token.StartsWith("review:", StringComparison.OrdinalIgnoreCase))
                    {
                        // Everything after the seven characters of "review:" is the domain name.
                        string domain = token.Substring(7).Trim();
                        // A domain qualifies only when it has a folder and is either not remote or
                        // remote but routed to a folder.
                        DomainConfig d = s.Domains.FirstOrDefault(x => string.Equals((x.Name ?? "").Trim(), domain, StringComparison.OrdinalIgnoreCase)
                            && !string.IsNullOrWhiteSpace(x.Folder) && (x.Type != DomainType.Remote || x.Route == RouteType.Folder));
                        if (d == null) { error = "No review or drop folder is configured for the domain '" + domain + "'."; return null; }
                        configured = d.Folder; canDelete = true;
                    }
                    else { error = "Unknown folder '" + token + "' (use pickup, drop, badmail, queue or review:<domain>)."; return null; }
                    break;
            }
            if (string.IsNullOrWhiteSpace(configured)) { error = "The folder is not configured."; return null; }
            // Even a configured folder is refused when ConfigValidator lists it as forbidden, and
            // the reason is passed back to the caller.
            if (ConfigValidator.IsForbiddenFolder(configured, false, out string why))
            {
                error = "The folder cannot be opened here (" + why + ").";
                return null;
            }
            // Returns the expanded path; whether it exists is left for the caller to check.
            return ConfigStore.Expand(configured);
        }

        private static AdminResponse FolderList(RelayEngine engine, AdminRequest req)
        {
            VirtualServerConfig s = FindServer(engine, req.Arg("server"));
            if (s == null) return AdminResponse.Fail("Virtual server not found.");
            string dir = ResolveFolder(s, req.Arg("folder"), out bool canDelete, out string error);
            if (dir == null) return AdminResponse.Fail(error);
            var files = new List<MailFileInfo>();
            // A configured folder that does not exist yet lists as empty.
            if (Directory.Exists(dir))
            {
                // Bounded enumeration: only mail-file extensions (only .eml in the queue),
                // no reparse points, and only the newest MaxFolderEntries files.
                bool isQueue = string.Equals((req.Arg("folder") ?? "").Trim(), "queue", StringComparison.OrdinalIgnoreCase);
                var candidates = new DirectoryInfo(dir).EnumerateFiles()
                    .Where(f => (f.Attributes & FileAttributes.ReparsePoint) == 0)
                    .Where(f => isQueue
                        ? f.Extension.Equals(".eml", StringComparison.OrdinalIgnoreCase)
                        : IsMailFile(f.Name));
                List<FileInfo> chosen = NewestFiles(candidates, MaxFolderEntries);
                int parsed = 0;
                foreach (FileInfo f in chosen)
                {
                    var info = new MailFileInfo { Name = f.Name, SizeBytes = f.Length, LastWriteUtc = f.LastWriteTimeUtc, CanDelete = canDelete };
                    // parsed counts listed files, so only the first MaxHeaderParses of the newest
                    // MaxFolderEntries get sender, recipients and subject.
                    if (parsed++ < MaxHeaderParses) FillHeaders(info, f.FullName);
                    files.Add(info);
                }
            }
            return new AdminResponse { Ok = true, Data = Json(files) };
        }

        /// <summary>True only for names with a mail file extension.</summary>
        internal static bool IsMailFile(string name)
            => MailFileExtensions.Any(e => string.Equals(e, Path.GetExtension(name ?? ""), StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// The newest <paramref name="count"/> files, in bounded memory: a fixed-size
        /// sorted set keyed on write time instead of <c>OrderBy</c> over the whole
        /// directory. Files whose metadata cannot be read mid-enumeration are skipped.
        /// </summary>
        internal static List<FileInfo> NewestFiles(IEnumerable<FileInfo> files, int count)
        {
            // Sorts by write time and breaks ties by name, because a SortedSet treats items that
            // compare equal as duplicates and would drop distinct files written at the same
            // instant.
            IComparer<FileInfo> oldestFirst = Comparer<FileInfo>.Create((a, b) =>
            {
                int c = a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc);
                return c != 0 ? c : StringComparer.OrdinalIgnoreCase.Compare(a.Name, b.Name);
            });
            var heap = new SortedSet<FileInfo>(oldestFirst); // holds the `count` NEWEST; Min is the oldest
            foreach (FileInfo f in files)
            {
                // Reading the time here makes a file that vanished fail now, instead of inside the
                // set's comparer.
                try { _ = f.LastWriteTimeUtc; }
                catch (Exception) { continue; } // vanished between enumeration and access
                heap.Add(f);
                // Evicting the oldest keeps at most count entries; for example, with count 2 and
                // times 1, 3, 2, the third add holds {1,2,3}, 1 is removed, and the result is
                // [3,2].
                if (heap.Count > count) heap.Remove(heap.Min);
            }
            return heap.Reverse().ToList(); // newest first
        }

        /// <summary>Reads the start of a spool file (bounded) for sender/recipients/subject.</summary>
        private static void FillHeaders(MailFileInfo info, string path)
        {
            try
            {
                MimeHeaders h;
                // Only the first 64 KiB of the file are parsed for headers.
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    h = MimeHeaders.Read(fs, 64 * 1024);
                // x-receiver headers take priority for recipients; To is used only when there are
                // none, and x-sender takes priority over From the same way.
                var recipients = h.GetAll("x-receiver").Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
                info.Sender = (h["x-sender"] ?? h["From"] ?? "").Trim();
                info.Recipients = recipients.Count > 0 ? string.Join("; ", recipients) : (h["To"] ?? "").Trim();
                info.Subject = h.DecodedSubject(200);
            }
            catch (Exception) { /* unreadable or mid-delivery: the listing still shows name and size */ }
        }

        private static AdminResponse FolderRead(RelayEngine engine, AdminRequest req)
        {
            VirtualServerConfig s = FindServer(engine, req.Arg("server"));
            if (s == null) return AdminResponse.Fail("Virtual server not found.");
            // Reading is allowed in every resolvable folder, so canDelete is ignored here.
            string dir = ResolveFolder(s, req.Arg("folder"), out _, out string error);
            if (dir == null) return AdminResponse.Fail(error);
            string path = SafeChild(dir, req.Arg("name"), out error);
            if (path == null) return AdminResponse.Fail(error);
            if (!IsMailFile(path)) return AdminResponse.Fail("Only mail files (.eml, .bad, .bdr, .bdp) can be opened or deleted here.");
            if (!File.Exists(path)) return AdminResponse.Fail("The file does not exist (already delivered or deleted?).");
            int max;
            // Defaults to 1 MiB when max is missing or not positive, capped at MaxFolderReadBytes.
            if (!int.TryParse(req.Arg("max"), out max) || max <= 0) max = 1024 * 1024; // default; hard cap follows
            max = Math.Min(max, MaxFolderReadBytes);
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                // Byte-exact read (ISO-8859-1 keeps every original byte).
                int length = (int)Math.Min(fs.Length, max);
                byte[] data = new byte[length];
                int n = 0;
                while (n < length)
                {
                    int r = fs.Read(data, n, length - n);
                    if (r <= 0) break;
                    n += r;
                }
                // Code page 28591 maps each byte to one character, so the caller can rebuild the
                // exact bytes of the message.
                string text = Encoding.GetEncoding(28591).GetString(data, 0, n);
                // Message is "truncated" when the file is longer than the bytes returned, whether
                // because of the cap or a short read.
                return new AdminResponse { Ok = true, Data = text, Message = fs.Length > n ? "truncated" : null };
            }
        }

        private static AdminResponse FolderDelete(RelayEngine engine, AdminRequest req)
        {
            VirtualServerConfig s = FindServer(engine, req.Arg("server"));
            if (s == null) return AdminResponse.Fail("Virtual server not found.");
            string dir = ResolveFolder(s, req.Arg("folder"), out bool canDelete, out string error);
            if (dir == null) return AdminResponse.Fail(error);
            // Checked before the file name is even validated, so pickup and queue refuse every
            // delete.
            if (!canDelete)
                return AdminResponse.Fail("Files can only be deleted in the drop, badmail and review folders. Delete queued messages in the queue view.");
            string path = SafeChild(dir, req.Arg("name"), out error);
            if (path == null) return AdminResponse.Fail(error);
            if (!IsMailFile(path)) return AdminResponse.Fail("Only mail files (.eml, .bad, .bdr, .bdp) can be opened or deleted here.");
            if (!File.Exists(path)) return AdminResponse.Fail("The file does not exist.");
            // Delete failures such as a locked file are not caught here and surface as an
            // exception to the caller of the handler.
            File.Delete(path);
            // The audit line records the full resolved path of the deleted file.
            Audit(req, "Mail file deleted: " + path);
            return AdminResponse.Success("File deleted.");
        }

        /// <summary>
        /// <paramref name="name"/> must be a bare file name: no path separators, no
        /// traversal, and a resolved path that stays inside the folder and is not a
        /// reparse point.
        /// </summary>
        internal static string SafeChild(string directory, string name, out string error)
        {
            // Every early return that does not set its own text reports this generic message.
            error = "Invalid file name.";
            if (string.IsNullOrWhiteSpace(directory)) { error = "The folder is not configured."; return null; }
            if (string.IsNullOrWhiteSpace(name) || name.Length > 255) return null;
            // Rejects names with surrounding spaces, dot names, invalid characters, any separator
            // or drive colon, any ".." sequence and a trailing dot; for example, "..\\x" and "a:b"
            // both fail here.
            if (name != name.Trim() || name == "." || name == ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || name.Contains("..") || name.EndsWith("."))
                return null;
            try
            {
                // The trailing separator makes the prefix test match only whole folder names, so
                // "C:\spool" cannot match "C:\spool2\x".
                string baseFull = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string combined = Path.GetFullPath(Path.Combine(baseFull, name));
                // A combined path no longer than the base means the name resolved to the folder
                // itself.
                if (!combined.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase) || combined.Length <= baseFull.Length) return null;
                // No separators were present, so anything extra is only the filename portion.
                if (combined.IndexOf(Path.DirectorySeparatorChar, baseFull.Length) >= 0) return null;
                // The reparse-point check runs only when the file exists; a name for a file that
                // does not exist passes and is left to the caller's existence check.
                if (File.Exists(combined) && (File.GetAttributes(combined) & FileAttributes.ReparsePoint) != 0) return null; // no reparse escapes
                error = null;
                return combined;
            }
            catch (Exception) { return null; }
        }

        private static AdminResponse CertList(RelayEngine engine, AdminRequest req)
        {
            var list = new List<CertificateInfo>();
            foreach (System.Security.Cryptography.X509Certificates.X509Certificate2 c in CertificateResolver.ListMachineCertificates())
            {
                // Each certificate is disposed once its fields have been copied, so the handles
                // from ListMachineCertificates are released one by one.
                using (c)
                {
                    list.Add(new CertificateInfo
                    {
                        Thumbprint = c.Thumbprint,
                        Subject = c.Subject,
                        Issuer = c.Issuer,
                        FriendlyName = c.FriendlyName,
                        NotBeforeUtc = c.NotBefore.ToUniversalTime(),
                        NotAfterUtc = c.NotAfter.ToUniversalTime(),
                        DnsNames = CertificateResolver.DnsNames(c).ToList(),
                        ClientAuth = CertificateResolver.HasClientAuthEku(c),
                        SelfSigned = string.Equals(c.Subject, c.Issuer, StringComparison.OrdinalIgnoreCase)
                    });
                }
            }
            return new AdminResponse { Ok = true, Data = Json(list) };
        }

        private static VirtualServerConfig FindServer(RelayEngine engine, string id)
        {
            RelayConfig cfg = engine.Config;
            if (cfg == null) return null;
            // An empty id picks the first virtual server, so single-server setups need no id.
            if (string.IsNullOrWhiteSpace(id)) return cfg.VirtualServers.FirstOrDefault();
            int n;
            // A non-numeric id gives null, which the handlers report as "Virtual server not
            // found."
            if (!int.TryParse(id, out n)) return null;
            return cfg.VirtualServers.FirstOrDefault(s => s.Id == n);
        }

        /// <summary>Serializes handler output with the shared admin wire serializer.</summary>
        private static string Json<T>(T value)
            => Encoding.UTF8.GetString(AdminWire.Serialize(value));

        /// <summary>
        /// Names the caller for the audit line: its OS account (<c>_pipeClient</c>), plus
        /// the web login the manager asserts (<c>user</c>) when present.
        /// </summary>
        internal static void Audit(AdminRequest req, string text)
        {
            // For example, user "admin" over pipe account HOST\svc is logged as "admin via
            // HOST\svc"; with neither argument present the text is "local caller".
            string web = req.Arg("user");
            string os = req.Arg("_pipeClient");
            string who = !string.IsNullOrWhiteSpace(web)
                ? web.Trim() + (string.IsNullOrEmpty(os) ? "" : " via " + os)
                : (string.IsNullOrEmpty(os) ? "local caller" : os);
            ServiceLog.EventInfo(text + " By: " + who + ".", AuditEventId);
        }
    }
}
