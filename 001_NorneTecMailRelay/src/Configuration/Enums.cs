namespace NorneTec.MailRelay.Configuration
{
    /// <summary>StartTls offers STARTTLS when a certificate is configured.</summary>
    public enum ListenerTlsMode
    {
        StartTls = 0,
        Implicit = 1,
        None = 2
    }

    public enum AccessListMode
    {
        OnlyListed = 0,
        AllExceptListed = 1
    }

    /// <summary>Reject refuses DATA with bare CR or LF (SMTP smuggling protection); Normalize turns them into CRLF.</summary>
    public enum BareLineFeedHandling
    {
        Reject = 0,
        Normalize
    }

    public enum DomainType
    {
        Remote = 0,
        Local = 1,
        Alias = 2
    }

    public enum RouteType
    {
        Default = 0,
        Dns = 1,
        SmartHost = 2,
        Folder = 3
    }

    /// <summary>Outbound TLS: every value other than None and Opportunistic requires STARTTLS.</summary>
    public enum TlsPolicy
    {
        Opportunistic = 0,
        None = 1,
        Required = 2,
        RequiredVerifyName = 3,
        RequiredPinned = 4
    }

    public enum OutboundAuth
    {
        None = 0,
        Basic,
        Integrated,
        OAuth2
    }

    /// <summary>Valid: a trusted chain or a pinned thumbprint.</summary>
    public enum CredentialCertificateCheck
    {
        Valid = 0,
        Pinned,
        None
    }

    public enum MtaStsMode
    {
        Off = 0,
        Testing,
        Enforce
    }

    public enum RewriteAction
    {
        Replace = 0,
        Set,
        Add,
        Remove
    }

    public enum RewriteTarget
    {
        Header = 0,
        EnvelopeSender,
        EnvelopeRecipient
    }

    public enum LogRollover
    {
        Unlimited = 0,
        Size,
        Hourly,
        Daily,
        Weekly,
        Monthly
    }

    public enum AcmeKeyType
    {
        Rsa2048 = 0,
        Rsa3072,
        EcdsaP256,
        EcdsaP384
    }

    public enum DnsProviderType
    {
        Cloudflare = 0,
        Ionos,
        NorneTecDdns,
        Script
    }

    /// <summary>Log only records the finding.</summary>
    public enum ProtectionAction
    {
        Log = 0,
        Tag,
        Reject
    }

    /// <summary>Default: TLS 1.0 to 1.2 (TlsSupport.Protocols).</summary>
    public enum TlsProtocolOption
    {
        Default = 0,
        Tls12 = 1,
        Tls12Only = Tls12,
        Tls12And13 = 2,
        RequireTls13 = 3
    }
}
