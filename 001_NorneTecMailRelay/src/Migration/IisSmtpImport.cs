/*
 * Reads an IIS 6 SMTP metabase XML document and builds a relay configuration from it, plus a list
 * of warnings for everything that could not be carried over or needs review. ImportFile loads the
 * file text and passes it to ImportXml. ImportXml indexes every SmtpSvc node by location and
 * converts each numbered virtual server with ConvertServer. ConvertServer reads values through the
 * Props bag, which falls back from the server node to the service node, and hands domain nodes to
 * ConvertDomain. The nested Note closure prefixes each warning with the server it belongs to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Migration
{
    /// <summary>
    /// Reads the IIS 6 SMTP service (SMTPSVC) configuration out of the metabase
    /// (MetaBase.xml) and converts it into a MailRelay <see cref="RelayConfig"/>.
    ///
    /// The read is deliberately tolerant: the metabase is written to
    /// disk by the running IIS Admin service with a delay, so a just-changed
    /// configuration is missing until the next flush - the caller is told.
    /// </summary>
    public static class IisSmtpImport
    {
        // RouteAction bits.
        internal const int RouteDrop = 0x01;
        internal const int RouteSmartHost = 0x02;
        internal const int RouteTls = 0x04;
        internal const int RouteEtrn = 0x08;
        internal const int RouteAlias = 0x10;
        internal const int RouteAuthBasic = 0x40;
        internal const int RouteAuthNtlm = 0x80;
        internal const int RouteRelay = 0x400;
        internal const int RouteUseHelo = 0x1000;
        /// <summary>
        /// Union of all route bits the import understands; ConvertDomain masks it out to report
        /// leftover bits.
        /// </summary>
        private const int KnownRouteBits = RouteDrop | RouteSmartHost | RouteTls | RouteEtrn
            | RouteAlias | RouteAuthBasic | RouteAuthNtlm | RouteRelay | RouteUseHelo;

        // AuthFlags bits.
        private const int AuthAnonymous = 0x01;
        private const int AuthBasic = 0x02;
        private const int AuthIntegrated = 0x04;
        // AccessSSLFlags bit that requires TLS.
        private const int AccessSsl = 0x08;

        // SmartHostType values.
        private const int SmartHostNone = 0;
        /// <summary>
        /// Value 1 sets AttemptDirectBeforeSmartHost; value 0 with a host entered drops the host.
        /// </summary>
        private const int SmartHostTryDirectFirst = 1;
        private const int SmartHostOnly = 2;

        // LogFilePeriod values.
        private const int LogPeriodMaxSize = 0;
        /// <summary>
        /// Any LogFilePeriod value not handled in the switch, including this one, falls into the
        /// daily default branch.
        /// </summary>
        private const int LogPeriodDaily = 1;
        private const int LogPeriodWeekly = 2;
        private const int LogPeriodMonthly = 3;
        private const int LogPeriodHourly = 4;

        /// <summary>The standard metabase location.</summary>
        public static string DefaultMetabasePath
        {
            // Resolves to the inetsrv subfolder of the Windows system folder on the running
            // machine.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "inetsrv", "MetaBase.xml"); }
        }

        /// <summary>Imports from a MetaBase.xml file; the default location is used when <paramref name="path"/> is empty.</summary>
        public static IisImportResult ImportFile(string? path = null)
        {
            // Expanding variables lets callers pass paths such as %windir%\... that File.Exists
            // would not resolve itself.
            path = string.IsNullOrWhiteSpace(path) ? DefaultMetabasePath : Environment.ExpandEnvironmentVariables(path!);
            if (!File.Exists(path))
                throw new FileNotFoundException("The IIS metabase was not found (" + path + "). Is the IIS 6 SMTP Server (SMTPSVC) installed?", path);

            string xml;
            // ReadWrite and Delete sharing let the read open the file even while another process
            // holds it open for writing; the reader detects the encoding from a byte order mark.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream, true))
                xml = reader.ReadToEnd();

            var result = ImportXml(xml);
            // Added after ImportXml's own warnings, so it appears last in the list.
            result.Warnings.Add("Source: " + path + ". IIS Admin writes changes to this file with a delay; if you changed the IIS SMTP configuration just now, restart the IIS Admin service (or wait) and import again.");
            return result;
        }

        /// <summary>Converts the raw content of a MetaBase.xml file.</summary>
        public static IisImportResult ImportXml(string metabaseXml)
        {
            // Prohibiting DTDs makes a document with a DOCTYPE fail to load, and the null resolver
            // keeps the reader from fetching external resources.
            XDocument doc;
            using (var text = new StringReader(metabaseXml))
            using (var xr = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
                doc = XDocument.Load(xr);

            // All SMTP nodes (/LM/SmtpSvc and below), keyed by normalised location.
            var nodes = doc.Descendants().Select(e => new { Element = e, Location = (string?)e.Attribute("Location") })
                           .Where(x => x.Location != null && x.Location!.TrimEnd('/').StartsWith("/LM/SmtpSvc", StringComparison.OrdinalIgnoreCase))
                           .ToDictionary(x => Normalize(x.Location!), x => x.Element, StringComparer.OrdinalIgnoreCase);

            var result = new IisImportResult { Config = new RelayConfig() };
            // If there is no service-level node, service stays null and Props has no fallback
            // node.
            nodes.TryGetValue("/LM/SmtpSvc", out XElement? service);

            // Only direct children with numeric names count: "/LM/SmtpSvc/1" splits into "", "LM",
            // "SmtpSvc", "1" (four parts), while "/LM/SmtpSvc/1/Domain/x" has more parts and is
            // skipped.
            var serverIds = nodes.Keys.Select(k => k.Split('/')).Where(p => p.Length == 4 && int.TryParse(p[3], out _)).Select(p => int.Parse(p[3])).Distinct().OrderBy(i => i).ToList();
            if (serverIds.Count == 0)
            {
                // With no virtual server at all, the nodes are ignored and a default configuration
                // is returned instead of an empty one.
                result.Warnings.Add("No SMTP virtual server found in the metabase (/LM/SmtpSvc/<n>). The default configuration is returned.");
                result.Config = RelayConfig.CreateDefault();
                return result;
            }

            foreach (var id in serverIds)
            {
                // Server properties not set on the server node are read from the service node, as
                // Props falls back to its parent.
                var s = new Props(nodes["/LM/SmtpSvc/" + id], service);
                // Collects every node below this server's Domain key; names still containing a
                // slash are sub-keys and are skipped in ConvertServer.
                var domains = nodes.Where(n => n.Key.StartsWith("/LM/SmtpSvc/" + id + "/Domain/", StringComparison.OrdinalIgnoreCase))
                                   .Select(n => (name: n.Key.Substring(("/LM/SmtpSvc/" + id + "/Domain/").Length), node: n.Value))
                                   .ToList();
                result.Config.VirtualServers.Add(ConvertServer(id, s, domains, result.Warnings));
            }

            ConfigStore.Normalize(result.Config);
            // Always added, whether or not any domain used route flags.
            result.Warnings.Add("Remote domain options (RouteAction flags: smart host, TLS, ETRN queue, relay, HELO, outbound authentication) were interpreted from the metabase bit values; review every domain before saving.");
            return result;
        }

        /// <summary>
        /// Splitting with RemoveEmptyEntries also collapses doubled slashes, so "/LM//SmtpSvc/1/"
        /// becomes "/LM/SmtpSvc/1"; letter case is kept, and the dictionary compares keys
        /// case-insensitively.
        /// </summary>
        private static string Normalize(string location)
        {
            // "/LM/SmtpSvc/1/" and "/LM/SmtpSvc/1" must spell the same key.
            return "/" + string.Join("/", location.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static VirtualServerConfig ConvertServer(int id, Props s, List<(string name, XElement node)> domains, List<string> warnings)
        {
            // A blank ServerComment is replaced by "[SMTP Virtual Server #n]" both in the warning
            // prefix and in the server name.
            string prefix = "Virtual server " + id + " (" + (string.IsNullOrWhiteSpace(s.Str("ServerComment")) ? "[SMTP Virtual Server #" + id + "]" : s.Str("ServerComment")) + "): ";
            void Note(string text) { warnings.Add(prefix + text); }

            var server = VirtualServerConfig.CreateDefault(id, string.IsNullOrWhiteSpace(s.Str("ServerComment")) ? "[SMTP Virtual Server #" + id + "]" : s.Str("ServerComment"));
            // The lists are emptied so they end up holding only what the metabase supplies, plus
            // the fallbacks added below.
            server.Bindings.Clear();
            server.Domains.Clear();
            server.Access.Relay.Entries.Clear();

            // A missing ServerAutoStart defaults to 1, so only an explicit 0 imports the server
            // disabled.
            server.Enabled = s.Int("ServerAutoStart", 1) != 0;
            if (!server.Enabled) Note("the server does not start automatically in IIS; it is imported disabled.");

            // ----- network -----
            foreach (var b in s.Multi("ServerBindings"))
            {
                var bind = ParseBinding(b, ListenerTlsMode.StartTls);
                if (bind != null) server.Bindings.Add(bind);
            }
            foreach (var b in s.Multi("SecureBindings"))
            {
                var bind = ParseBinding(b, ListenerTlsMode.Implicit);
                if (bind != null) { server.Bindings.Add(bind); Note("secure binding " + b.Trim() + " imported as implicit TLS listener; check that the clients really expect TLS from the first byte."); }
            }
            // When no binding could be parsed, the server still gets one listener on all
            // addresses, port 25.
            if (server.Bindings.Count == 0)
                server.Bindings.Add(new BindingConfig { Address = "0.0.0.0", Port = 25 });

            server.Fqdn = s.Str("FullyQualifiedDomainName") ?? "";
            long maxConn = s.Long("MaxConnections", 0);
            // Zero, negative and very large values (including 4294967295, which Long returns for
            // -1) become 0 rather than a real limit.
            server.ConnectionLimit = maxConn <= 0 || maxConn >= 2000000000L ? 0 : (int)maxConn;
            server.ConnectionTimeoutSeconds = s.Int("ConnectionTimeout", 600);

            // ----- authentication / access -----
            int auth = s.Int("AuthFlags", AuthAnonymous);
            server.Access.AllowAnonymous = (auth & AuthAnonymous) != 0;
            server.Access.AllowBasic = (auth & AuthBasic) != 0;
            server.Access.AllowIntegrated = (auth & AuthIntegrated) != 0;
            // Str returns null for blank values, so a whitespace DefaultLogonDomain falls through
            // to SaslLogonDomain, then to "".
            server.Access.DefaultDomain = s.Str("DefaultLogonDomain") ?? s.Str("SaslLogonDomain") ?? "";
            if (server.Access.AllowBasic) Note("basic authentication is only accepted after STARTTLS in MailRelay (secure default). If clients authenticate without TLS, clear 'Require TLS for basic authentication'.");

            server.Access.RequireTls = (s.Int("AccessSSLFlags", 0) & AccessSsl) != 0;
            var certHash = s.Bytes("SSLCertHash");
            // Only a 20-byte hash is taken; BitConverter gives "AB-CD-..." and removing the dashes
            // leaves a 40-character hex thumbprint.
            if (certHash != null && certHash.Length == 20)
                server.Access.ServerCertificate.Thumbprint = BitConverter.ToString(certHash).Replace("-", "");
            if (server.Access.RequireTls && server.Access.ServerCertificate.IsEmpty)
                Note("TLS is required but no certificate was found; select a server certificate.");

            // Connection control defaults to allowing all except listed addresses, relay to only
            // listed ones; a decoded list can override either mode.
            ImportAccessList(s, "IPSecurity", server.Access.ConnectionControl, AccessListMode.AllExceptListed, "connection control", Note);
            ImportAccessList(s, "RelayIpList", server.Access.Relay, AccessListMode.OnlyListed, "relay restrictions", Note);
            // A missing RelayForAuth reads as -1, so authenticated relay is allowed unless the
            // metabase stores 0.
            server.Access.AllowAuthenticatedRelay = s.Int("RelayForAuth", -1) != 0;

            // ----- limits -----
            server.Messages.MaxMessageSizeKB = BytesToKB(s.Long("MaxMessageSize", 2048L * 1024));
            server.Messages.MaxSessionSizeKB = BytesToKB(s.Long("MaxSessionSize", 10240L * 1024));
            // Limit maps zero, negative and overflowing counts to 0.
            server.Messages.MaxMessagesPerConnection = Limit(s.Long("MaxBatchedMessages", 20));
            server.Messages.MaxRecipientsPerMessage = Limit(s.Long("MaxRecipients", 100));
            server.Messages.NdrCopyTo = s.Str("SendNdrTo") ?? "";
            if (!string.IsNullOrWhiteSpace(s.Str("SendBadTo"))) Note("'Send copy of non-delivery report to' for badmail (SendBadTo = " + s.Str("SendBadTo") + ") has no equivalent; badmail is written to the badmail folder.");

            // ----- delivery / queue -----
            var d = server.Delivery;
            // A value such as "15,30,60,240" yields first 15, second 30, third 60 and subsequent
            // 240 minutes; non-numeric parts become -1 and are dropped with zeros.
            var retries = (s.Str("SmtpRemoteProgressiveRetry") ?? "").Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                                                                   .Select(x => { int v; return int.TryParse(x, out v) ? v : -1; })
                                                                   .Where(v => v > 0).ToList();
            if (retries.Count > 0) d.FirstRetryMinutes = retries[0];
            if (retries.Count > 1) d.SecondRetryMinutes = retries[1];
            if (retries.Count > 2) d.ThirdRetryMinutes = retries[2];
            if (retries.Count > 3) d.SubsequentRetryMinutes = retries[3];
            int retryTime = s.Int("SmtpRemoteRetryTime", 0);
            // A positive SmtpRemoteRetryTime wins over the fourth progressive retry value.
            if (retryTime > 0) d.SubsequentRetryMinutes = retryTime;
            // These four fall back to the values already in the delivery settings, so they stay
            // unchanged when the metabase has none.
            d.LocalDelayNotificationMinutes = s.Int("SmtpLocalDelayExpireMinutes", d.LocalDelayNotificationMinutes);
            d.LocalExpirationMinutes = s.Int("SmtpLocalNDRExpireMinutes", d.LocalExpirationMinutes);
            d.RemoteDelayNotificationMinutes = s.Int("SmtpRemoteDelayExpireMinutes", d.RemoteDelayNotificationMinutes);
            d.RemoteExpirationMinutes = s.Int("SmtpRemoteNDRExpireMinutes", d.RemoteExpirationMinutes);
            d.OutboundConnectionLimit = Limit(s.Long("MaxOutConnections", 1000));
            d.OutboundConnectionsPerDomain = Limit(s.Long("MaxOutConnectionsPerDomain", 100));
            d.OutboundTimeoutSeconds = s.Int("RemoteTimeout", 600);
            d.OutboundPort = s.Int("RemoteSmtpPort", 25);
            int securePort = s.Int("RemoteSmtpSecurePort", 0);
            // Port 0, 465 and a port equal to the normal outbound port are passed over silently;
            // any other secure port is reported.
            if (securePort is not 0 and not 465 && securePort != d.OutboundPort)
                Note("outbound secure port " + securePort + " is not used; set the port of TLS routes in the domain smart host (host:port).");
            d.MaxHopCount = s.Int("HopCount", d.MaxHopCount);
            d.MasqueradeDomain = s.Str("MasqueradeDomain") ?? "";

            d.SmartHost = s.Str("SmartHost") ?? "";
            // Without SmartHostType, the type is inferred: a host entered means smart host only,
            // no host means none.
            int smartHostType = s.Int("SmartHostType", string.IsNullOrEmpty(d.SmartHost) ? SmartHostNone : SmartHostOnly);
            if (smartHostType == SmartHostNone && !string.IsNullOrEmpty(d.SmartHost))
            {
                Note("a smart host is entered but disabled in IIS (SmartHostType 0); it was not imported.");
                d.SmartHost = "";
            }
            d.AttemptDirectBeforeSmartHost = smartHostType == SmartHostTryDirectFirst;
            d.ReverseDnsLookup = s.Int("EnableReverseDnsLookup", 0) != 0;

            int route = s.Int("RouteAction", 0);
            // AlwaysUseSsl forces required TLS; when no TLS, authentication or user is set,
            // OutboundSecurity returns null and a fresh default config is used.
            d.OutboundSecurity = OutboundSecurity(route, s.Str("RouteUserName"), s.Int("AlwaysUseSsl", 0) != 0, "outbound security", Note) ?? new OutboundSecurityConfig();

            // ----- folders / files -----
            server.Folders.Pickup = s.Str("PickupDirectory") ?? "C:\\inetpub\\mailroot\\Pickup";
            server.Folders.Drop = s.Str("DropDirectory") ?? "C:\\inetpub\\mailroot\\Drop";
            server.Folders.Badmail = s.Str("BadMailDirectory") ?? "C:\\inetpub\\mailroot\\Badmail";
            string? iisQueue = s.Str("QueueDirectory");
            // This note is always written, with the IIS queue path included only when one is set.
            Note("the IIS queue folder" + (string.IsNullOrEmpty(iisQueue) ? "" : " (" + iisQueue + ")") + " is not used: MailRelay keeps its own queue (" + server.Folders.Queue + "). Let the IIS queue drain before switching over.");

            // ----- local domains -----
            string? defaultDomain = s.Str("DefaultDomain");
            // The default domain is added first, so a Domain node with the same name is matched as
            // existing and treated as the default in ConvertDomain.
            if (!string.IsNullOrWhiteSpace(defaultDomain))
                server.Domains.Add(new DomainConfig { Name = defaultDomain!.Trim(), Type = DomainType.Local });

            foreach (var dom in domains)
            {
                // Names with a slash belong to deeper keys below a domain, not to a domain itself.
                if (dom.name.IndexOf('/') >= 0) continue; // a sub-key of a domain
                // Domain properties have no parent fallback: values missing on the domain node are
                // not taken from the server.
                var dp = new Props(dom.node, null);
                var existing = server.Domains.FirstOrDefault(x => string.Equals(x.Name, dom.name, StringComparison.OrdinalIgnoreCase));
                var target = existing ?? new DomainConfig { Name = dom.name };
                // The element's local name is passed so ConvertDomain can detect alias and local
                // domains by their key type.
                ConvertDomain(target, dom.node.Name.LocalName, dp, existing != null, Note);
                if (existing == null) server.Domains.Add(target);
            }
            if (!server.Domains.Any(x => x.Type == DomainType.Local))
                Note("no local (default) domain found; mail for local domains cannot be dropped.");

            // ----- logging -----
            var log = server.Logging;
            // A missing LogType counts as enabled; only an explicit 0 turns logging off.
            log.Enabled = s.Int("LogType", 1) != 0;
            string? clsid = s.Str("LogPluginClsid");
            if (!string.IsNullOrEmpty(clsid))
            {
                // Lookup is case-insensitive after trimming; an unknown class id leaves the
                // current format as it is and adds a note.
                if (LogFormats.TryGetValue(clsid!.Trim(), out string? format)) log.Format = format;
                else Note("unknown log format " + clsid + "; W3C is used.");
            }
            if (log.Format == "ODBC")
            {
                // The metabase has no ODBC password: only the data source name is imported.
                log.OdbcConnectionString = string.IsNullOrEmpty(s.Str("LogOdbcDataSource")) ? "" : "DSN=" + s.Str("LogOdbcDataSource");
                log.OdbcTable = s.Str("LogOdbcTableName") ?? log.OdbcTable;
                if (!string.IsNullOrEmpty(s.Str("LogOdbcUserName"))) Note("ODBC logging: enter the password of " + s.Str("LogOdbcUserName") + " again.");
            }
            string? logRoot = s.Str("LogFileDirectory");
            // The path keeps %windir% unexpanded and appends "SMTPSVC" plus the server id, e.g.
            // "...\LogFiles\SMTPSVC1".
            log.Directory = Path.Combine(string.IsNullOrWhiteSpace(logRoot) ? "%windir%\\System32\\LogFiles" : logRoot!.Trim(), "SMTPSVC" + id);
            // Defaults to 20 MB when the metabase gives no truncate size.
            long truncate = s.Long("LogFileTruncateSize", 20L * 1024 * 1024);
            switch (s.Int("LogFilePeriod", LogPeriodDaily))
            {
                case LogPeriodMaxSize:
                    // Long turns "-1" into 4294967295, so that value is caught by the upper bound
                    // and gives unlimited rollover.
                    if (truncate <= 0 || truncate >= 4294967295L || truncate == -1) log.Rollover = LogRollover.Unlimited;
                    else { log.Rollover = LogRollover.Size; log.MaxSizeMB = (int)Math.Max(1, truncate / (1024 * 1024)); }
                    break;
                case LogPeriodWeekly: log.Rollover = LogRollover.Weekly; break;
                case LogPeriodMonthly: log.Rollover = LogRollover.Monthly; break;
                case LogPeriodHourly: log.Rollover = LogRollover.Hourly; break;
                default: log.Rollover = LogRollover.Daily; break;
            }
            log.UseLocalTime = s.Int("LogFileLocaltimeRollover", 0) != 0;
            // A missing LogExtFileFlags gives -1 and leaves the W3C field list untouched; 0x7
            // would give "date time c-ip".
            long fields = s.Long("LogExtFileFlags", -1L);
            if (fields >= 0) log.W3CFields = string.Join(" ", W3CFieldBits.Where(f => (fields & f.Flag) != 0).Select(f => f.Name));

            // Has counts an attribute even if its value is blank.
            if (s.Has("SmtpEventSinks") || s.Has("EventSinks"))
                Note("COM event sinks are not supported; use a MailRelay plugin instead.");

            return server;
        }

        // ----- domain routing -----

        private static void ConvertDomain(DomainConfig domain, string keyType, Props dp, bool isDefault, Action<string> warn)
        {
            // Domain nodes without RouteAction are handled as plain remote DNS domains with no
            // options.
            int route = dp.Int("RouteAction", 0);
            string routeString = dp.Str("RouteActionString") ?? "";

            // The default domain stays local whatever the flags say; only its drop folder is taken
            // from RouteActionString.
            if (isDefault)
            {
                domain.Type = DomainType.Local;
                if ((route & RouteDrop) != 0 && !string.IsNullOrWhiteSpace(routeString)) domain.Folder = routeString.Trim();
                return;
            }

            // The key type name or the route bit marks a domain; alias wins over local when both
            // apply.
            bool alias = keyType.IndexOf("Alias", StringComparison.OrdinalIgnoreCase) >= 0 || (route & RouteAlias) != 0;
            bool local = keyType.IndexOf("Local", StringComparison.OrdinalIgnoreCase) >= 0 || (route & RouteDrop) != 0;
            if (alias || local)
            {
                domain.Type = alias ? DomainType.Alias : DomainType.Local;
                if ((route & RouteDrop) != 0 && !string.IsNullOrWhiteSpace(routeString)) domain.Folder = routeString.Trim();
                return;
            }

            domain.Type = DomainType.Remote;
            domain.AllowRelay = (route & RouteRelay) != 0;
            domain.UseHelo = (route & RouteUseHelo) != 0;
            domain.QueueForEtrn = (route & RouteEtrn) != 0;
            // A smart host route needs both the bit and a non-blank RouteActionString; either
            // missing falls back to DNS routing.
            if ((route & RouteSmartHost) != 0 && !string.IsNullOrWhiteSpace(routeString))
            {
                domain.Route = RouteType.SmartHost;
                domain.SmartHost = routeString.Trim();
            }
            else domain.Route = RouteType.Dns;

            // Unlike the server-level call, AlwaysUseSsl is not applied here, so domain TLS comes
            // only from the route bit.
            domain.OutboundSecurity = OutboundSecurity(route, dp.Str("RouteUserName"), false, "domain " + domain.Name, warn);
            // ETRN and TURN accounts are merged into one list, trimmed, and added only once each.
            foreach (var account in dp.Multi("EtrnAccounts").Concat(dp.Multi("TurnAccounts")))
                if (!domain.TurnAccounts.Contains(account.Trim())) domain.TurnAccounts.Add(account.Trim());

            // For route 0x2402 the known bits 0x2 and 0x400 are removed, leaving 0x2000 to be
            // reported.
            int unknown = route & ~KnownRouteBits;
            if (unknown != 0) warn("domain " + domain.Name + ": unknown RouteAction bits 0x" + unknown.ToString("X") + " were ignored.");
        }

        /// <summary>
        /// Returns null when no TLS, no authentication bit and no user name are present, so the
        /// caller can tell "nothing set" from a configured policy.
        /// </summary>
        private static OutboundSecurityConfig? OutboundSecurity(int route, string? user, bool alwaysTls, string what, Action<string> warn)
        {
            // TLS is either forced by the caller's flag or taken from the route bit; it maps to
            // Required, never to an optional level.
            bool tls = alwaysTls || (route & RouteTls) != 0;
            // When both authentication bits are set, as in 0xC0, integrated authentication wins
            // over basic.
            bool basic = (route & RouteAuthBasic) != 0, ntlm = (route & RouteAuthNtlm) != 0;
            if (!tls && !basic && !ntlm && string.IsNullOrWhiteSpace(user)) return null;
            var security = new OutboundSecurityConfig
            {
                Tls = tls ? TlsPolicy.Required : TlsPolicy.None,
                Auth = ntlm ? OutboundAuth.Integrated : basic ? OutboundAuth.Basic : OutboundAuth.None,
                UserName = basic || ntlm ? user ?? "" : "",
            };
            // The user name is kept only when an authentication bit is set; basic authentication
            // always gets a note because its password is not imported.
            if (security.Auth == OutboundAuth.Basic) warn(what + ": the password of " + (string.IsNullOrEmpty(user) ? "the outbound account" : user) + " is encrypted in the metabase and cannot be imported; enter it again.");
            if (security.Auth == OutboundAuth.Integrated && !string.IsNullOrEmpty(user)) warn(what + ": integrated authentication as " + user + " - MailRelay authenticates as the service account; check the account.");
            return security;
        }

        /// <summary>
        /// Resets the target before reading, so a missing, malformed or undecodable property leaves
        /// an empty list in the caller's default mode.
        /// </summary>
        private static void ImportAccessList(Props s, string property, AccessListConfig target, AccessListMode defaultMode, string what, Action<string> warn)
        {
            target.Entries.Clear();
            target.Mode = defaultMode;
            // Bytes returns null for a missing value and for odd-length or non-hex text, and both
            // end here with the default list.
            byte[]? raw = s.Bytes(property);
            if (raw == null) return;
            try
            {
                var list = IisIpSecurity.Decode(raw);
                // A decoded list overrides the mode passed in; without one, the caller's default is
                // kept. Entries in the grant lists (true) mean only these are allowed, entries in
                // the deny lists (false) mean all except these.
                if (list.GrantByDefault.HasValue) target.Mode = list.GrantByDefault.Value ? AccessListMode.OnlyListed : AccessListMode.AllExceptListed;
                // Entries are taken as decoded, without checks.
                target.Entries.AddRange(list.Entries);
                // Entries starting with "*" are treated as domain name entries and trigger a note.
                if (list.Entries.Any(e => e.StartsWith("*", StringComparison.Ordinal))) warn(what + ": domain name entries need reverse DNS lookups for every connection.");
            }
            catch (Exception ex) { warn(what + " could not be decoded (" + ex.Message + "); the list is empty - configure it manually."); }
        }

        /// <summary>
        /// Expects "address:port[:host]"; a host part after the second colon is ignored.
        /// </summary>
        private static BindingConfig? ParseBinding(string? value, ListenerTlsMode tls)
        {
            string? v = value?.Trim(); if (string.IsNullOrEmpty(v)) return null;
            var p = v!.Split(':');
            // Missing, non-numeric or out-of-range ports (0, 70000) make the binding invalid and
            // return null.
            if (p.Length < 2 || !int.TryParse(p[1], out int port) || port <= 0 || port > 65535) return null;
            string ip = p[0].Trim();
            return new BindingConfig { Address = ip.Length == 0 ? "0.0.0.0" : ip, Port = port, Tls = tls };
        }

        private static long BytesToKB(long bytes)
        {
            // IIS uses -1 (or 0xFFFFFFFF) for unlimited.
            return bytes <= 0 || bytes >= 0xFFFFFFFFL ? 0 : Math.Max(1, bytes / 1024);
        }

        /// <summary>
        /// Zero, negative and values at or above int.MaxValue (such as 4294967295 from a stored -1)
        /// become 0.
        /// </summary>
        private static int Limit(long value) { return value <= 0 || value >= int.MaxValue ? 0 : (int)value; }

        /// <summary>
        /// Maps the log plugin class id from LogPluginClsid to the format name written into the log
        /// settings; keys compare case-insensitively.
        /// </summary>
        private static readonly Dictionary<string, string> LogFormats = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "{FF160663-DE82-11CF-BC0A-00AA006111E0}", "W3C" },
            { "{FF16065B-DE82-11CF-BC0A-00AA006111E0}", "NCSA" },
            { "{FF16065F-DE82-11CF-BC0A-00AA006111E0}", "IIS" },
            { "{FF16065A-DE82-11CF-BC0A-00AA006111E0}", "ODBC" },
        };
        /// <summary>
        /// Array order sets the order of names in the W3C field list built from LogExtFileFlags.
        /// </summary>
        private static readonly (int Flag, string Name)[] W3CFieldBits =
        {
            (0x1, "date"), (0x2, "time"), (0x4, "c-ip"),
            (0x8, "cs-username"), (0x10, "s-sitename"), (0x20, "s-computername"),
            (0x40, "s-ip"), (0x80, "cs-method"), (0x100, "cs-uri-stem"),
            (0x200, "cs-uri-query"), (0x400, "sc-status"), (0x800, "sc-win32-status"),
            (0x1000, "sc-bytes"), (0x2000, "cs-bytes"), (0x4000, "time-taken"),
            (0x8000, "s-port"), (0x10000, "cs(User-Agent)"), (0x20000, "cs(Cookie)"),
            (0x40000, "cs(Referer)"), (0x80000, "cs-version"), (0x100000, "cs-host"),
        };

        // ================================================================
        // Metabase property bag.
        // ================================================================
        private sealed class Props
        {
            /// <summary>
            /// The parent is the fallback node read when an attribute is missing on the node
            /// itself; either may be null.
            /// </summary>
            private readonly XElement? _node, _parent;
            public Props(XElement? node, XElement? parent) { _node = node; _parent = parent; }

            /// <summary>
            /// True for any present attribute, even one with a blank value, unlike Str.
            /// </summary>
            public bool Has(string name) { return Raw(name) != null; }

            private string? Raw(string name)
            {
                // Attribute names match case-insensitively and by local name only, so namespaces
                // are ignored; the node is searched before the parent.
                var a = _node?.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase))
                     ?? _parent?.Attributes().FirstOrDefault(x => string.Equals(x.Name.LocalName, name, StringComparison.OrdinalIgnoreCase));
                return a?.Value;
            }

            public string? Str(string name)
            {
                string? v = Raw(name);
                // Blank values become null, so every caller's ?? fallback also covers empty
                // attributes.
                return string.IsNullOrWhiteSpace(v) ? null : v!.Trim();
            }

            public long Long(string name, long fallback)
            {
                string? v = Str(name); if (v == null) return fallback;
                long hex;
                // A "0x" prefix is read as hex, so "0x400" gives 1024.
                if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && long.TryParse(v.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex)) return hex;
                long dec;
                // Negative values in int range are read as unsigned DWORDs: "-1" becomes
                // 4294967295, which the callers treat as unlimited; values below int.MinValue stay
                // as parsed.
                if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out dec)) return dec < 0 && dec >= int.MinValue ? (uint)(int)dec : dec; // IIS stores DWORDs as unsigned; -1 means unlimited.
                return fallback;
            }

            public int Int(string name, int fallback)
            {
                string? v = Str(name); if (v == null) return fallback;
                uint hex;
                // Hex goes through uint, so "0xFFFFFFFF" becomes -1 after the cast.
                if (v.StartsWith("0x", StringComparison.OrdinalIgnoreCase) && uint.TryParse(v.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out hex)) return (int)hex;
                long dec;
                // The cast to int keeps only the low 32 bits: "4294967295" also gives -1.
                if (long.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out dec)) return (int)dec;
                return fallback;
            }

            public IEnumerable<string> Multi(string name)
            {
                string v = Raw(name) ?? "";
                // Values are split on line breaks, tabs and spaces, so a single entry cannot
                // contain a space; a missing attribute gives an empty sequence.
                return v.Split(new[] { '\r', '\n', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x.Length > 0);
            }

            public byte[]? Bytes(string name)
            {
                string? raw = Raw(name);
                if (raw == null) return null;
                // Whitespace is removed first, so "0A 1B" gives the two bytes 0x0A and 0x1B.
                string hex = new string(raw.Where(c => !char.IsWhiteSpace(c)).ToArray());
                // Empty or odd-length text returns null rather than a partial array.
                if (hex.Length == 0 || hex.Length % 2 != 0) return null;
                byte[] b = new byte[hex.Length / 2];
                for (int i = 0; i < b.Length; i++)
                    if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out b[i])) return null;
                return b;
            }
        }
    }
}
