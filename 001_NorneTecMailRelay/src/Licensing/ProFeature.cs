namespace NorneTec.MailRelay.Licensing
{
    /// <summary>Features that need the Professional edition.</summary>
    public enum ProFeature
    {
        Acme,
        Dkim,
        HeaderRewrite,
        MtaSts,
        OAuth2,
        Plugins,
        Protection,
        SmartHostFailover
    }
}
