using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace NorneTec.MailRelay.Configuration
{
    /// <summary>
    /// Reads and writes the configuration file. The service and the Manager both use it, so both see
    /// the same file, folders and secrets.
    /// </summary>
    public static class ConfigStore
    {
        /// <summary>Where %ProgramData% points off Windows when the variable is not set.</summary>
        private const string UnixProgramData = "/var/lib";

        /// <summary>The data directory as written into new configurations (expanded when used).</summary>
        internal static readonly string DefaultDataDirectory = Path.Combine("%ProgramData%", "NorneTec", "MailRelay");

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RelayConfig));

        /// <summary>The machine-wide configuration file, %ProgramData%\NorneTec\MailRelay\Config\MailRelay.config: in a
        /// folder of its own, because ConfigValidator refuses mail and log folders inside the configuration folder.</summary>
        public static string ConfigPath { get; set; } = Path.Combine(Expand(DefaultDataDirectory), "Config", "MailRelay.config");

        /// <summary>Reads the file (a missing file gives the defaults). XML errors carry the cause in InnerException.</summary>
        public static RelayConfig Load(string path = null)
        {
            path = path ?? ConfigPath;
            if (!File.Exists(path))
            {
                RelayConfig cfg = RelayConfig.CreateDefault();
                Normalize(cfg);
                return cfg;
            }
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(fs, Encoding.UTF8))
                return Read(reader);
        }

        /// <summary>Writes a temp file and swaps it in; the previous file is kept as .bak.</summary>
        public static void Save(RelayConfig cfg, string path = null)
        {
            path = Path.GetFullPath(path ?? ConfigPath);
            string dir = Path.GetDirectoryName(path);
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
                TryRestrictDirectory(dir, null);
            }
            string tmp = path + ".tmp";
            File.WriteAllBytes(tmp, Serialize(cfg));
            if (File.Exists(path))
                File.Replace(tmp, path, path + ".bak");
            else
                File.Move(tmp, path);
        }

        public static string ToXml(RelayConfig cfg) => Encoding.UTF8.GetString(Serialize(cfg));

        public static RelayConfig FromXml(string xml)
        {
            using (var reader = new StringReader(xml ?? ""))
                return Read(reader);
        }

        /// <summary>UTF-8 without BOM, indented, the same form as WebAdminModule.ToXml.</summary>
        private static byte[] Serialize(RelayConfig cfg)
        {
            using (var ms = new MemoryStream())
            {
                var settings = new XmlWriterSettings { Indent = true, Encoding = new UTF8Encoding(false) };
                using (XmlWriter xml = XmlWriter.Create(ms, settings))
                    Serializer.Serialize(xml, cfg);
                return ms.ToArray();
            }
        }

        private static RelayConfig Read(TextReader text)
        {
            // No DTD and no resolver: nothing outside the file is fetched while reading.
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            RelayConfig cfg;
            using (XmlReader reader = XmlReader.Create(text, settings))
                cfg = (RelayConfig)Serializer.Deserialize(reader);
            if (cfg == null)
                throw new InvalidDataException("The configuration has no content.");
            Normalize(cfg);
            return cfg;
        }

        /// <summary>
        /// Fills in missing sections and lists, so callers need no null checks. Running it again changes
        /// nothing. A domain's OutboundSecurity stays null: null means the domain uses the server's.
        /// </summary>
        public static void Normalize(RelayConfig cfg)
        {
            GlobalSettings g = cfg.Global ?? (cfg.Global = new GlobalSettings());
            g.AdminPipeAccounts ??= new List<string>();
            g.Plugins ??= new PluginsConfig();
            g.Plugins.Items ??= new List<PluginConfig>();
            foreach (PluginConfig p in g.Plugins.Items) p.Settings ??= new List<NameValue>();
            g.Acme ??= new AcmeConfig();
            g.Acme.DnsProviders ??= new List<DnsProviderConfig>();
            g.Acme.Certificates ??= new List<AcmeCertificateConfig>();
            foreach (DnsProviderConfig p in g.Acme.DnsProviders) p.Settings ??= new List<NameValue>();
            foreach (AcmeCertificateConfig c in g.Acme.Certificates) c.Names ??= new List<string>();

            cfg.VirtualServers ??= new List<VirtualServerConfig>();
            foreach (VirtualServerConfig vs in cfg.VirtualServers)
            {
                vs.Bindings ??= new List<BindingConfig>();
                AccessConfig a = vs.Access ?? (vs.Access = new AccessConfig());
                a.ServerCertificate ??= new CertificateRef();
                a.ConnectionControl ??= new AccessListConfig { Mode = AccessListMode.AllExceptListed };
                a.ConnectionControl.Entries ??= new List<string>();
                a.Relay ??= new AccessListConfig { Mode = AccessListMode.OnlyListed };
                a.Relay.Entries ??= new List<string>();
                vs.Messages ??= new MessageLimits();
                DeliveryConfig d = vs.Delivery ?? (vs.Delivery = new DeliveryConfig());
                d.SmartHosts ??= new List<SmartHostEntry>();
                d.OutboundSecurity = NormalizeSecurity(d.OutboundSecurity ?? new OutboundSecurityConfig());
                vs.Domains ??= new List<DomainConfig>();
                foreach (DomainConfig dom in vs.Domains)
                {
                    dom.SmartHosts ??= new List<SmartHostEntry>();
                    dom.TurnAccounts ??= new List<string>();
                    if (dom.OutboundSecurity != null) NormalizeSecurity(dom.OutboundSecurity);
                }
                vs.Folders ??= new FolderConfig();
                vs.Logging ??= new ProtocolLogConfig();
                ProtectionConfig p = vs.Protection ?? (vs.Protection = new ProtectionConfig());
                p.Exempt ??= new List<string>();
                p.DnsBlockLists ??= new List<string>();
                RewriteConfig r = vs.Rewrite ?? (vs.Rewrite = new RewriteConfig());
                r.Rules ??= new List<RewriteRule>();
                r.RedirectExceptions ??= new List<string>();
                vs.Dkim ??= new DkimConfig();
                vs.Dkim.Keys ??= new List<DkimKeyConfig>();
                vs.Ldap ??= new LdapRoutingConfig();
            }
        }

        private static OutboundSecurityConfig NormalizeSecurity(OutboundSecurityConfig s)
        {
            s.ClientCertificate ??= new CertificateRef();
            s.OAuth2 ??= new OAuth2Config();
            s.OAuth2.ClientCertificate ??= new CertificateRef();
            return s;
        }

        /// <summary>
        /// Expands environment variables. Off Windows, %ProgramData% falls back to /var/lib when the
        /// variable is not set, and backslashes become path separators.
        /// </summary>
        public static string Expand(string path)
        {
            if (path == null) return null;
            if (OperatingSystem.IsWindows()) return Environment.ExpandEnvironmentVariables(path);
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ProgramData")))
                path = path.Replace("%ProgramData%", UnixProgramData, StringComparison.OrdinalIgnoreCase);
            return Environment.ExpandEnvironmentVariables(path).Replace('\\', '/');
        }

        public static string DataDirectory(RelayConfig cfg)
        {
            string dir = cfg?.Global?.DataDirectory;
            return Expand(string.IsNullOrWhiteSpace(dir) ? DefaultDataDirectory : dir.Trim());
        }

        public static string TrackingDirectory(RelayConfig cfg)
        {
            string dir = cfg?.Global?.TrackingLogDirectory;
            return string.IsNullOrWhiteSpace(dir) ? Path.Combine(DataDirectory(cfg), "Tracking") : Expand(dir.Trim());
        }

        public static string ServiceLogDirectory(RelayConfig cfg) => Path.Combine(DataDirectory(cfg), "Logs");

        public static string LicensePath(RelayConfig cfg) => Path.Combine(DataDirectory(cfg), "License.dat");

        /// <summary>
        /// Protects a secret for this machine: DPAPI with the LocalMachine scope on Windows (the Manager
        /// protects, the service unprotects), elsewhere the SecretProtector stand-in with its key file
        /// in the default data directory. Empty stays empty.
        /// </summary>
        public static string ProtectSecret(string plain)
        {
            if (string.IsNullOrEmpty(plain)) return "";
            if (!OperatingSystem.IsWindows()) return SecretProtector.Protect(plain, KeyDirectory);
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), null, DataProtectionScope.LocalMachine);
            return Convert.ToBase64String(data);
        }

        /// <summary>A damaged value throws CryptographicException or FormatException.</summary>
        public static string UnprotectSecret(string protectedValue)
        {
            if (string.IsNullOrEmpty(protectedValue)) return "";
            if (!OperatingSystem.IsWindows()) return SecretProtector.Unprotect(protectedValue, KeyDirectory);
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), null, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(data);
        }

        private static string KeyDirectory => DataDirectory(null);

        /// <summary>
        /// Gives access to SYSTEM, Administrators and the optional extra account only (off Windows:
        /// mode 0700 for the owner). Returns false when the folder cannot be restricted.
        /// </summary>
        public static bool TryRestrictDirectory(string dir, string extraAccount)
        {
            try
            {
                if (!OperatingSystem.IsWindows())
                {
                    File.SetUnixFileMode(dir, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
                    return true;
                }
                var security = new DirectorySecurity();
                security.SetAccessRuleProtection(true, false);
                var accounts = new List<IdentityReference>
                {
                    new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                    new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
                };
                if (!string.IsNullOrWhiteSpace(extraAccount)) accounts.Add(new NTAccount(extraAccount.Trim()));
                foreach (IdentityReference account in accounts)
                    security.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.FullControl,
                        InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                new DirectoryInfo(dir).SetAccessControl(security);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
