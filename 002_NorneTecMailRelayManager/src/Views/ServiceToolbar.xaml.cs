/*
 * Code-behind for the service toolbar that only loads its markup.
 */
using System.Windows.Controls;

namespace NorneTec.MailRelay.Manager.Views {
    partial class ServiceToolbar : UserControl {
        public ServiceToolbar() { InitializeComponent(); }
    }
}
