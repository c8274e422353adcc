using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NorneTec.MailRelay.Configuration
{
    [XmlRoot("RelayConfig")]
    public sealed class RelayConfig
    {
        public GlobalSettings Global { get; set; } = new GlobalSettings();
        [XmlArray("VirtualServers"), XmlArrayItem("VirtualServer")]
        public List<VirtualServerConfig> VirtualServers { get; set; } = new List<VirtualServerConfig>();

        /// <summary>The configuration written at first start: global defaults and one virtual server.</summary>
        public static RelayConfig CreateDefault()
        {
            var cfg = new RelayConfig();
            cfg.VirtualServers.Add(VirtualServerConfig.CreateDefault(1, "Default SMTP Virtual Server"));
            return cfg;
        }
    }

    public sealed class GlobalSettings
    {
        public string DataDirectory { get; set; } = ConfigStore.DefaultDataDirectory;
        /// <summary>Empty means the Tracking folder under the data directory.</summary>
        public string TrackingLogDirectory { get; set; } = "";
        public int TrackingLogRetentionDays { get; set; } = 30;
        public bool TrackSubject { get; set; } = true;
        /// <summary>Empty means the MtaSts folder under the data directory.</summary>
        public string MtaStsCacheDirectory { get; set; } = "";
        public TlsProtocolOption TlsProtocols { get; set; }
        public bool PerformanceCounters { get; set; } = true;
        /// <summary>Account names or SIDs that may use the admin pipe.</summary>
        [XmlArray("AdminPipeAccounts"), XmlArrayItem("Account")]
        public List<string> AdminPipeAccounts { get; set; } = new List<string>();
        public PluginsConfig Plugins { get; set; } = new PluginsConfig();
        public AcmeConfig Acme { get; set; } = new AcmeConfig();
    }

    public sealed class VirtualServerConfig
    {
        [XmlAttribute] public int Id { get; set; }
        [XmlAttribute] public string Name { get; set; } = "";
        [XmlAttribute] public bool Enabled { get; set; } = true;
        /// <summary>Empty means the computer's FQDN.</summary>
        public string Fqdn { get; set; } = "";
        /// <summary>0 = unlimited.</summary>
        public int ConnectionLimit { get; set; }
        public int ConnectionTimeoutSeconds { get; set; } = 600;
        [XmlArray("Bindings"), XmlArrayItem("Binding")]
        public List<BindingConfig> Bindings { get; set; } = new List<BindingConfig>();
        public AccessConfig Access { get; set; } = new AccessConfig();
        public MessageLimits Messages { get; set; } = new MessageLimits();
        public DeliveryConfig Delivery { get; set; } = new DeliveryConfig();
        [XmlArray("Domains"), XmlArrayItem("Domain")]
        public List<DomainConfig> Domains { get; set; } = new List<DomainConfig>();
        public FolderConfig Folders { get; set; } = new FolderConfig();
        public ProtocolLogConfig Logging { get; set; } = new ProtocolLogConfig();
        public ProtectionConfig Protection { get; set; } = new ProtectionConfig();
        public RewriteConfig Rewrite { get; set; } = new RewriteConfig();
        public DkimConfig Dkim { get; set; } = new DkimConfig();
        public LdapRoutingConfig Ldap { get; set; } = new LdapRoutingConfig();

        /// <summary>
        /// A server with one binding (all addresses, port 25) and its own queue and protocol log
        /// folders. Off Windows the IIS mail folders under C:\inetpub do not exist, so pickup, drop
        /// and badmail go under the data directory as well.
        /// </summary>
        public static VirtualServerConfig CreateDefault(int id, string name)
        {
            string root = ConfigStore.DefaultDataDirectory;
            var vs = new VirtualServerConfig { Id = id, Name = name ?? "" };
            vs.Bindings.Add(new BindingConfig());
            vs.Folders.Queue = Path.Combine(root, "mailroot", id.ToString(), "Queue");
            vs.Logging.Directory = Path.Combine(root, "Logs", "MailRelay" + id);
            if (!OperatingSystem.IsWindows())
            {
                vs.Folders.Pickup = Path.Combine(root, "mailroot", "Pickup");
                vs.Folders.Drop = Path.Combine(root, "mailroot", "Drop");
                vs.Folders.Badmail = Path.Combine(root, "mailroot", "Badmail");
            }
            return vs;
        }
    }
}
