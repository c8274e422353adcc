/*
 * An XML-serializable configuration model for the relay. Properties marked `[XmlAttribute]` become
 * attributes, other properties become child elements, and `XmlArray`/`XmlArrayItem` name a list's
 * wrapper and item elements. `XmlSerializer` builds each object through its parameterless
 * constructor, so every initializer value here is the effective default for any element missing
 * from the file. Settings nest into a tree: `AccessConfig` holds a `CertificateRef` and two
 * `AccessListConfig` lists, `DeliveryConfig` holds an `OutboundSecurityConfig` with its own
 * `CertificateRef` and `OAuth2Config`, and the ACME, plugin and DNS provider settings reuse
 * `NameValue` lists. Path strings are stored verbatim, and environment variables such as
 * `%ProgramData%` are not expanded here.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace NorneTec.MailRelay.Configuration
{
    public sealed class BindingConfig
    {
        [XmlAttribute] public string Address { get; set; } = "0.0.0.0";
        [XmlAttribute] public int Port { get; set; } = 25;
        [XmlAttribute] public ListenerTlsMode Tls { get; set; }
        public override string ToString()
            => (Address == "0.0.0.0" || Address == "*" ? "All unassigned" : Address) + ":" + Port
             + (Tls == ListenerTlsMode.Implicit ? " (implicit TLS)" : Tls == ListenerTlsMode.None ? " (no TLS)" : "");
    }

    public sealed class AccessConfig
    {
        public bool AllowAnonymous { get; set; } = true;
        public bool AllowBasic { get; set; }
        public bool AllowIntegrated { get; set; }
        public bool RequireTls { get; set; }
        public bool RequireTlsForBasic { get; set; } = true;
        public string DefaultDomain { get; set; } = "";
        public bool EnableVrfy { get; set; }
        public bool EnableExpn { get; set; }
        public BareLineFeedHandling BareLineFeeds { get; set; }
        public bool AllowTurn { get; set; }
        public CertificateRef ServerCertificate { get; set; } = new CertificateRef();
        /// <summary>
        /// The two lists start in opposite modes, so an empty `Entries` list has opposite effects
        /// on connection control and on relay.
        /// </summary>
        public AccessListConfig ConnectionControl { get; set; } = new AccessListConfig { Mode = AccessListMode.AllExceptListed };
        public AccessListConfig Relay { get; set; } = new AccessListConfig { Mode = AccessListMode.OnlyListed };
        public bool AllowAuthenticatedRelay { get; set; } = true;
        /// <summary>
        /// A separate counter from `AuthLockoutFailures`; the defaults are 3 and 10.
        /// </summary>
        public int MaxAuthFailures { get; set; } = 3;
        public bool AllowEtrn { get; set; } = true;
        public bool AuthLockout { get; set; } = true;
        public int AuthLockoutFailures { get; set; } = 10;
        public int AuthLockoutMinutes { get; set; } = 15;
    }

    public sealed class AccessListConfig
    {
        [XmlAttribute] public AccessListMode Mode { get; set; }
        [XmlArray("Entries"), XmlArrayItem("Entry")] public List<string> Entries { get; set; } = new List<string>();
    }

    public sealed class CertificateRef
    {
        [XmlAttribute] public string Thumbprint { get; set; } = "";
        [XmlAttribute] public string Subject { get; set; } = "";
        /// <summary>
        /// Marked `XmlIgnore`, so it is computed on read and never written. It is true only when
        /// both `Thumbprint` and `Subject` are null, empty or whitespace.
        /// </summary>
        [XmlIgnore] public bool IsEmpty => string.IsNullOrWhiteSpace(Thumbprint) && string.IsNullOrWhiteSpace(Subject);
        /// <summary>
        /// Prefers the thumbprint and falls back to the subject, and a null subject becomes "". A
        /// whitespace-only thumbprint also counts as absent.
        /// </summary>
        public override string ToString() => string.IsNullOrWhiteSpace(Thumbprint) ? (Subject ?? "") : Thumbprint;
    }

    public sealed class MessageLimits
    {
        /// <summary>
        /// Sizes are in kilobytes: 2048 KB is 2 MB per message and 10240 KB is 10 MB per session.
        /// </summary>
        public long MaxMessageSizeKB { get; set; } = 2048;
        public long MaxSessionSizeKB { get; set; } = 10240;
        public int MaxMessagesPerConnection { get; set; } = 20;
        public int MaxRecipientsPerMessage { get; set; } = 100;
        public string NdrCopyTo { get; set; } = "";
    }

    public sealed class DeliveryConfig
    {
        // Retry intervals, Exchange-style: 15 / 30 / 60 min, then every 4 hours.
        public int FirstRetryMinutes { get; set; } = 15;
        public int SecondRetryMinutes { get; set; } = 30;
        public int ThirdRetryMinutes { get; set; } = 60;
        public int SubsequentRetryMinutes { get; set; } = 240;
        /// <summary>
        /// Values are in minutes: 720 is 12 hours before a delay notice and 2880 is 48 hours before
        /// expiry, for local and remote delivery alike.
        /// </summary>
        public int LocalDelayNotificationMinutes { get; set; } = 720;
        public int LocalExpirationMinutes { get; set; } = 2880;
        public int RemoteDelayNotificationMinutes { get; set; } = 720;
        public int RemoteExpirationMinutes { get; set; } = 2880;
        public OutboundSecurityConfig OutboundSecurity { get; set; } = new OutboundSecurityConfig();
        public int OutboundConnectionLimit { get; set; } = 1000;
        public int OutboundTimeoutSeconds { get; set; } = 600;
        public int OutboundConnectionsPerDomain { get; set; } = 100;
        public int OutboundPort { get; set; } = 25;
        public int MaxHopCount { get; set; } = 15;
        public string MasqueradeDomain { get; set; } = "";
        /// <summary>
        /// Both a single `SmartHost` string and a `SmartHosts` list are serialized, so a file can
        /// set either or both.
        /// </summary>
        public string SmartHost { get; set; } = "";
        [XmlArray("SmartHosts"), XmlArrayItem("SmartHost")]
        public List<SmartHostEntry> SmartHosts { get; set; } = new List<SmartHostEntry>();
        public bool AttemptDirectBeforeSmartHost { get; set; }
        public string SourceAddress { get; set; } = "";
        /// <summary>
        /// The explicit false equals the type default and changes nothing.
        /// </summary>
        public bool ReverseDnsLookup { get; set; } = false;
        public MtaStsMode MtaSts { get; set; }
    }

    public sealed class OutboundSecurityConfig
    {
        public OutboundAuth Auth { get; set; }
        public string UserName { get; set; } = "";
        public string ProtectedPassword { get; set; } = "";
        public TlsPolicy Tls { get; set; } = TlsPolicy.Opportunistic;
        public bool ImplicitTls { get; set; }
        public CertificateRef ClientCertificate { get; set; } = new CertificateRef();
        public string PinnedThumbprints { get; set; } = "";
        public CredentialCertificateCheck CredentialCertificateCheck { get; set; }
        public OAuth2Config OAuth2 { get; set; } = new OAuth2Config();
    }

    public sealed class DomainConfig
    {
        [XmlAttribute] public string Name { get; set; } = "";
        [XmlAttribute] public DomainType Type { get; set; } = DomainType.Remote;
        public string Folder { get; set; } = "";
        public bool AllowRelay { get; set; }
        public bool UseHelo { get; set; }
        public RouteType Route { get; set; }
        public string SmartHost { get; set; } = "";
        [XmlArray("SmartHosts"), XmlArrayItem("SmartHost")]
        public List<SmartHostEntry> SmartHosts { get; set; } = new List<SmartHostEntry>();
        [XmlArray("TurnAccounts"), XmlArrayItem("Account")]
        public List<string> TurnAccounts { get; set; } = new List<string>();
        /// <summary>
        /// Unlike `DeliveryConfig.OutboundSecurity`, this has no initializer, so it is null for any
        /// domain whose XML omits it, and readers must handle null.
        /// </summary>
        public OutboundSecurityConfig OutboundSecurity { get; set; }
        public bool QueueForEtrn { get; set; }

        public override string ToString() => Name;
    }

    public sealed class FolderConfig
    {
        public string Pickup { get; set; } = @"C:\inetpub\mailroot\Pickup";
        /// <summary>
        /// The `%ProgramData%` token is stored literally and has to be expanded by whatever code
        /// resolves the path.
        /// </summary>
        public string Queue { get; set; } = @"%ProgramData%\NorneTec\MailRelay\mailroot\1\Queue";
        public string Drop { get; set; } = @"C:\inetpub\mailroot\Drop";
        public string Badmail { get; set; } = @"C:\inetpub\mailroot\Badmail";
        public bool EnablePickup { get; set; } = true;
        /// <summary>
        /// Defaults to 0, the same as the `RetentionDays` setting for protocol logs.
        /// </summary>
        public int BadmailRetentionDays { get; set; }
    }

    public sealed class ProtocolLogConfig
    {
        public bool Enabled { get; set; } = true;
        public string Format { get; set; } = "W3C";   // W3C | ODBC
        /// <summary>
        /// Like the queue folder, this contains an unexpanded `%ProgramData%` token.
        /// </summary>
        public string Directory { get; set; } = @"%ProgramData%\NorneTec\MailRelay\Logs\MailRelay1";
        public LogRollover Rollover { get; set; } = LogRollover.Daily;
        /// <summary>
        /// Used together with `Rollover`; the default is 100 MB.
        /// </summary>
        public int MaxSizeMB { get; set; } = 100;
        public bool UseLocalTime { get; set; }
        public int RetentionDays { get; set; }
        public string W3CFields { get; set; } = "";
        public string OdbcConnectionString { get; set; } = "";
        public string ProtectedOdbcPassword { get; set; } = "";
        public string OdbcTable { get; set; } = "InternetLog";
    }

    public sealed class NameValue
    {
        [XmlAttribute] public string Name { get; set; } = "";
        [XmlAttribute] public string Value { get; set; } = "";
        [XmlAttribute] public bool Protected { get; set; }

        /// <summary>
        /// Masks the value when `Protected` is set, so a setting named Key with value abc prints as
        /// "Key=***". It prints "Key=abc" otherwise.
        /// </summary>
        public override string ToString() => Name + "=" + (Protected ? "***" : Value);
    }

    /// <summary>Automatic Let's Encrypt operation.</summary>
    public sealed class AcmeConfig
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Stored as a plain string, so pointing it at another ACME directory URL needs only a
        /// configuration change.
        /// </summary>
        public string DirectoryUrl { get; set; } = "https://acme-v02.api.letsencrypt.org/directory";
        public string AccountEmail { get; set; } = "";
        public bool TermsAccepted { get; set; }
        /// <summary>
        /// A certificate is due for renewal once its expiry is within this many days, 30 by
        /// default.
        /// </summary>
        public int RenewDaysBefore { get; set; } = 30;
        /// <summary>Local hour of the daily renewal check (0-23).</summary>
        public int CheckHour { get; set; } = 3;
        [XmlArray("DnsProviders"), XmlArrayItem("DnsProvider")]
        public List<DnsProviderConfig> DnsProviders { get; set; } = new List<DnsProviderConfig>();
        [XmlArray("Certificates"), XmlArrayItem("Certificate")]
        public List<AcmeCertificateConfig> Certificates { get; set; } = new List<AcmeCertificateConfig>();
    }

    public sealed class DnsProviderConfig
    {
        [XmlAttribute] public string Id { get; set; } = "";
        [XmlAttribute] public string Name { get; set; } = "";
        [XmlAttribute] public DnsProviderType Type { get; set; }
        [XmlArray("Settings"), XmlArrayItem("Setting")]
        public List<NameValue> Settings { get; set; } = new List<NameValue>();
        /// <summary>
        /// A per-provider delay in seconds, with a default of 60.
        /// </summary>
        public int PropagationSeconds { get; set; } = 60;

        /// <summary>
        /// Falls back to `Id` only when `Name` is null or empty; a whitespace-only name is returned
        /// as is.
        /// </summary>
        public override string ToString() => string.IsNullOrEmpty(Name) ? Id : Name;
    }

    public sealed class AcmeCertificateConfig
    {
        [XmlAttribute] public string Id { get; set; } = "";
        [XmlAttribute] public bool Enabled { get; set; } = true;
        [XmlArray("Names"), XmlArrayItem("Name")]
        public List<string> Names { get; set; } = new List<string>();
        public AcmeKeyType KeyType { get; set; }
        /// <summary>
        /// Refers to a `DnsProviderConfig` by its `Id` string, not by object reference.
        /// </summary>
        public string DnsProviderId { get; set; } = "";
        public bool RemoveOld { get; set; } = true;

        /// <summary>
        /// Joins the names with ", " when at least one exists, so ["a.example", "b.example"] prints
        /// "a.example, b.example", and it falls back to `Id` when the list is empty.
        /// </summary>
        public override string ToString() => Names.Count > 0 ? string.Join(", ", Names) : Id;
    }

    public sealed class PluginsConfig
    {
        public string Directory { get; set; } = "";
        public bool AllowUnsigned { get; set; }
        [XmlArray("Plugins"), XmlArrayItem("Plugin")]
        public List<PluginConfig> Items { get; set; } = new List<PluginConfig>();
    }

    public sealed class PluginConfig
    {
        [XmlAttribute] public bool Enabled { get; set; } = true;
        [XmlAttribute] public string Type { get; set; } = "";
        /// <summary>
        /// A single string attribute, not a list, whatever format it holds.
        /// </summary>
        [XmlAttribute] public string Servers { get; set; } = "";
        [XmlArray("Settings"), XmlArrayItem("Setting")]
        public List<NameValue> Settings { get; set; } = new List<NameValue>();
    }

    /// <summary>One smart host: "host" optionally with ":port".</summary>
    public sealed class SmartHostEntry
    {
        [XmlAttribute] public string Host { get; set; } = "";
        /// <summary>
        /// Each entry has a default priority of 10, and `ToString` shows host "relay:2525" as
        /// "relay:2525 (10)".
        /// </summary>
        [XmlAttribute] public int Priority { get; set; } = 10;

        public override string ToString() => Host + " (" + Priority + ")";
    }

    public sealed class OAuth2Config
    {
        public string TenantId { get; set; } = "";
        public string ClientId { get; set; } = "";
        public string ProtectedClientSecret { get; set; } = "";
        public CertificateRef ClientCertificate { get; set; } = new CertificateRef();
        /// <summary>
        /// Defaults to the Office 365 `.default` scope.
        /// </summary>
        public string Scope { get; set; } = "https://outlook.office365.com/.default";
        public string TokenEndpoint { get; set; } = "";
        public string Mailbox { get; set; } = "";
    }

    public sealed class ProtectionConfig
    {
        public bool Enabled { get; set; }
        [XmlArray("Exempt"), XmlArrayItem("Entry")]
        public List<string> Exempt { get; set; } = new List<string>();
        public int MaxMessagesPerHour { get; set; }
        [XmlArray("DnsBlockLists"), XmlArrayItem("Zone")]
        public List<string> DnsBlockLists { get; set; } = new List<string>();
        public ProtectionAction DnsBlockListAction { get; set; } = ProtectionAction.Reject;
        public ProtectionAction ReverseDnsCheck { get; set; }
        /// <summary>
        /// Per-IP connection limits with defaults of 10 concurrent connections and 30 connections
        /// per minute.
        /// </summary>
        public int MaxConnectionsPerIp { get; set; } = 10;
        public int MaxConnectionsPerMinute { get; set; } = 30;
        public int GreylistingMinutes { get; set; }
        public bool RejectEarlyTalkers { get; set; } = true;
        /// <summary>
        /// Greeting delay and tarpit are in seconds, with defaults of 3 and 2.
        /// </summary>
        public int GreetingDelaySeconds { get; set; } = 3;
        public int TarpitSeconds { get; set; } = 2;
        public ProtectionAction SpfCheck { get; set; } = ProtectionAction.Tag;
    }

    public sealed class RewriteConfig
    {
        [XmlArray("Rules"), XmlArrayItem("Rule")]
        public List<RewriteRule> Rules { get; set; } = new List<RewriteRule>();
        public bool RedirectEnabled { get; set; }
        public string RedirectTo { get; set; } = "";
        /// <summary>
        /// Defaults to "[TEST]".
        /// </summary>
        public string RedirectSubjectPrefix { get; set; } = "[TEST]";
        [XmlArray("RedirectExceptions"), XmlArrayItem("Entry")]
        public List<string> RedirectExceptions { get; set; } = new List<string>();
    }

    public sealed class RewriteRule
    {
        [XmlAttribute] public bool Enabled { get; set; } = true;
        [XmlAttribute] public RewriteTarget Target { get; set; }
        [XmlAttribute] public string Header { get; set; } = "";
        public string Match { get; set; } = "";
        [XmlAttribute] public RewriteAction Action { get; set; }
        public string Value { get; set; } = "";
        public string SenderFilter { get; set; } = "";
    }

    public sealed class DkimConfig
    {
        [XmlArray("Keys"), XmlArrayItem("Key")]
        public List<DkimKeyConfig> Keys { get; set; } = new List<DkimKeyConfig>();
        public bool Enabled { get; set; }
        /// <summary>
        /// A single colon-separated string of header names, not a list element.
        /// </summary>
        public string Headers { get; set; } = "From:Reply-To:Subject:Date:To:Cc:Message-ID:MIME-Version:Content-Type:Content-Transfer-Encoding:In-Reply-To:References";
    }

    public sealed class DkimKeyConfig
    {
        [XmlAttribute] public bool Enabled { get; set; } = true;
        [XmlAttribute] public string Domain { get; set; } = "";
        /// <summary>
        /// Every new key gets the same default selector, "mailrelay".
        /// </summary>
        [XmlAttribute] public string Selector { get; set; } = "mailrelay";
        public string ProtectedPrivateKey { get; set; } = "";
        public string PublicKey { get; set; } = "";
        public int KeySize { get; set; } = 2048;
    }

    public sealed class LdapRoutingConfig
    {
        public bool Enabled { get; set; }
        public string Server { get; set; } = "";
        /// <summary>
        /// The default port 389 does not change when `UseSsl` is set, so both values have to be
        /// edited together.
        /// </summary>
        public int Port { get; set; } = 389;
        public bool UseSsl { get; set; }
        public string BaseDn { get; set; } = "";
        public LdapSchema Schema { get; set; }
        public string BindUser { get; set; } = "";
        public string ProtectedBindPassword { get; set; } = "";
        public bool UseTargetAddress { get; set; } = true;
        /// <summary>
        /// In minutes, with a default of 10.
        /// </summary>
        public int CacheMinutes { get; set; } = 10;
        public bool RejectUnknownRecipients { get; set; }
    }
}
