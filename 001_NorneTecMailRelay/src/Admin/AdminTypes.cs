using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace NorneTec.MailRelay.Admin
{
    public enum ServerState
    {
        Stopped,
        Running,
        Paused,
        Degraded,
        /// <summary>The Manager's name for Degraded (every listener failed).</summary>
        Faulted = Degraded
    }

    public enum QueueItemState
    {
        Waiting,
        Active,
        Retry,
        /// <summary>The Manager's names for Active and Retry.</summary>
        Processing = Active,
        NextAttempt = Retry
    }

    [DataContract]
    public sealed class LicenseStatusInfo
    {
        /// <summary>The "unlimited" date; a whole-millisecond UTC value so it survives the wire unchanged.</summary>
        public static readonly DateTime LifetimeUtc = new DateTime(9999, 12, 31, 0, 0, 0, DateTimeKind.Utc);

        [DataMember] public string ProductId { get; set; }
        [DataMember] public bool PhoneAvailable { get; set; }
        [DataMember] public DateTime UpdatedUtc { get; set; }
        /// <summary>-1 when no license state is available.</summary>
        [DataMember] public int State { get; set; }
        [DataMember] public string StateText { get; set; }
        [DataMember] public string Message { get; set; }
        [DataMember] public int MaxServers { get; set; }
        [DataMember] public string MaskedKey { get; set; }
        [DataMember] public DateTime? ValidUntilUtc { get; set; }
        [DataMember] public DateTime? GraceUntilUtc { get; set; }
        [DataMember] public string SupportInfo { get; set; }
        [DataMember] public bool Licensed { get; set; }
        [DataMember] public string Edition { get; set; }
        [DataMember] public string RequestCode { get; set; }
    }

    [DataContract]
    public sealed class BlockedClientInfo
    {
        [DataMember] public DateTime TimeUtc { get; set; }
        [DataMember] public string Client { get; set; }
        [DataMember] public string Check { get; set; }
        [DataMember] public string Detail { get; set; }
        [DataMember] public string Action { get; set; }
    }

    [DataContract]
    public sealed class ProtectionServerStats
    {
        [DataMember] public int ServerId { get; set; }
        [DataMember] public string Name { get; set; }
        [DataMember] public bool Enabled { get; set; }
        [DataMember] public bool Active { get; set; }
        [DataMember] public long DnsBlockListHits { get; set; }
        [DataMember] public long RateLimitRejects { get; set; }
        [DataMember] public long EarlyTalkerRejects { get; set; }
        [DataMember] public long ReverseDnsFailures { get; set; }
        [DataMember] public long SpfFailures { get; set; }
        [DataMember] public long GreylistDeferrals { get; set; }
        [DataMember] public long Rejected { get; set; }
        [DataMember] public long Tagged { get; set; }
        [DataMember] public int TrackedClients { get; set; }
        [DataMember] public int CurrentConnections { get; set; }
        [DataMember] public List<BlockedClientInfo> RecentBlocks { get; set; } = new List<BlockedClientInfo>();
    }

    [DataContract]
    public sealed class ProtectionStats
    {
        [DataMember] public List<ProtectionServerStats> Servers { get; set; } = new List<ProtectionServerStats>();
        [DataMember] public long GreylistEntries { get; set; }
        [DataMember] public long GreylistPassed { get; set; }
        [DataMember] public bool Licensed { get; set; }
    }

    [DataContract]
    public sealed class CertificateInfo
    {
        [DataMember] public string Thumbprint { get; set; }
        [DataMember] public string Subject { get; set; }
        [DataMember] public string Issuer { get; set; }
        [DataMember] public string FriendlyName { get; set; }
        [DataMember] public DateTime NotBeforeUtc { get; set; }
        [DataMember] public DateTime NotAfterUtc { get; set; }
        [DataMember] public List<string> DnsNames { get; set; } = new List<string>();
        [DataMember] public bool ClientAuth { get; set; }
        [DataMember] public bool SelfSigned { get; set; }
    }

    [DataContract]
    public sealed class LogFileInfo
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public long SizeBytes { get; set; }
        [DataMember] public DateTime LastWriteUtc { get; set; }
    }

    [DataContract]
    public sealed class MailFileInfo
    {
        [DataMember] public string Name { get; set; }
        [DataMember] public string Sender { get; set; }
        [DataMember] public string Recipients { get; set; }
        [DataMember] public string Subject { get; set; }
        [DataMember] public long SizeBytes { get; set; }
        [DataMember] public DateTime LastWriteUtc { get; set; }
        [DataMember] public bool CanDelete { get; set; }
    }
}
