/*
 * Hosts the mail folders page; it has no logic beyond loading its markup.
 */
using System.Windows.Controls;

namespace NorneTec.MailRelay.Manager.Views
{
    internal partial class MailFoldersView : UserControl
    {
        public MailFoldersView() => InitializeComponent();
    }
}
