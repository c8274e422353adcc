/*
 * Code-behind of the About page; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace NorneTec.MailRelay.Manager.Views
{
    internal partial class AboutView : UserControl
    {
        public AboutView()
        {
            InitializeComponent();
        }
    }
}
