/*
 * Plain settable holder for a lookup outcome: a found flag and two strings.
 */
namespace NorneTec.MailRelay.Ldap
{
    public sealed class DirectoryLookupResult
    {
        public bool Found { get; set; }
        public string TargetAddress { get; set; }
        public string DistinguishedName { get; set; }
    }
}
