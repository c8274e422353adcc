using System;

namespace NorneTec.MailRelay.Ldap
{
    /// <summary>A recipient directory (LDAP); one lookup per address.</summary>
    public interface IRecipientDirectory : IDisposable
    {
        DirectoryLookupResult Lookup(string address);
    }

    /// <summary>Result of a recipient check; Error means the directory could not answer (fail open).</summary>
    public enum LdapCheck
    {
        Found,
        NotFound,
        Error
    }
}

namespace NorneTec.MailRelay.Configuration
{
    /// <summary>Directory schema: ActiveDirectory matches mail only; Exchange also matches proxyAddresses and reads targetAddress.</summary>
    public enum LdapSchema
    {
        ActiveDirectory = 0,
        Exchange
    }
}
