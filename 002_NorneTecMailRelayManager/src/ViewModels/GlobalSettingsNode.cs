/*
 * Supplies fixed display text, a name and a subtitle, for the global settings entry.
 */
namespace NorneTec.MailRelay.Manager.ViewModels
{
    internal sealed class GlobalSettingsNode
    {
        public string Name { get { return "Global settings"; } }
        public string Subtitle { get { return "Folders, tracking, TLS, admin access, plugins"; } }
    }
}
