namespace NorneTec.MailRelay.MtaSts
{
    /// <summary>Fetches the policy file of a domain; returns its text and throws on any failure.</summary>
    public interface IMtaStsFetcher
    {
        string Fetch(string domain);
    }

    /// <summary>The "mode" key of an MTA-STS policy (RFC 8461 s3.2).</summary>
    public enum MtaStsPolicyMode
    {
        None,
        Testing,
        Enforce
    }
}
