/*
 * Code-behind for the service chip that only loads its markup.
 */
using System.Windows.Controls;

namespace NorneTec.MailRelay.Manager.Views {
    partial class ServiceChip : UserControl {
        public ServiceChip() { InitializeComponent(); }
    }
}
