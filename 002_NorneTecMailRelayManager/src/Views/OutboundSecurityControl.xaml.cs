/*
 * Connects a PasswordBox to an OutboundSecurityEditor: typed text goes to SetPassword, and the box
 * is emptied when the editor raises PasswordCleared or the data context changes. _resetting blocks
 * the PasswordChanged event that clearing raises, so emptying the box does not send an empty
 * password back.
 */
using System.Windows;
using System.Windows.Controls;
using NorneTec.MailRelay.Manager.ViewModels;

namespace NorneTec.MailRelay.Manager.Views {
    partial class OutboundSecurityControl : UserControl {
        private bool _resetting;
        private OutboundSecurityEditor _editor;

        public OutboundSecurityControl() {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) {
            // Detaching from the old editor keeps a replaced editor from clearing this box later.
            if (_editor != null) _editor.PasswordCleared -= OnPasswordCleared;
            _editor = DataContext as OutboundSecurityEditor;
            if (_editor != null) _editor.PasswordCleared += OnPasswordCleared;
            ClearBox();
        }

        private void OnPasswordCleared(object sender, System.EventArgs e) { ClearBox(); }

        private void ClearBox() {
            if (PasswordInput.Password.Length == 0) return;
            _resetting = true;
            PasswordInput.Clear();
            _resetting = false;
        }

        private void PasswordChanged(object sender, RoutedEventArgs e) {
            if (_resetting || _editor == null) return;
            _editor.SetPassword(PasswordInput.Password);
        }
    }
}
