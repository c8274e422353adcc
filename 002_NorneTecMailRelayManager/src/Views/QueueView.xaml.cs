/*
 * Code-behind for the queue view that only loads its markup.
 */
using System.Windows.Controls;

namespace NorneTec.MailRelay.Manager.Views {
    partial class QueueView : UserControl {
        public QueueView() { InitializeComponent(); }
    }
}
