namespace NorneTec.MailRelay.Util
{
    /// <summary>Ordered by severity: ServiceLog compares levels.</summary>
    public enum LogLevel
    {
        Debug,
        Info,
        Warning,
        Error
    }
}
