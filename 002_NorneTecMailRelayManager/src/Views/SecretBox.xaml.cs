/*
 * Connects the Input PasswordBox to a SecretEditor: typing calls SetPlain, and a Cleared event or
 * a new data context empties the box.
 */
using System.Windows;
using System.Windows.Controls;
using NorneTec.MailRelay.Manager.ViewModels;

namespace NorneTec.MailRelay.Manager.Views {
    partial class SecretBox : UserControl {
        private SecretEditor _editor;
        private bool _resetting;

        public SecretBox() {
            InitializeComponent();
            DataContextChanged += (s, e) => {
                if (_editor != null) _editor.Cleared -= OnCleared;
                _editor = DataContext as SecretEditor;
                if (_editor != null) _editor.Cleared += OnCleared;
                Clear();
            };
        }

        private void OnCleared(object sender, System.EventArgs e) { Clear(); }

        /// <summary>
        /// An empty box is left alone, and _resetting stops the change event from clearing while
        /// the editor's value is sent back as empty.
        /// </summary>
        private void Clear() {
            if (Input.Password.Length == 0) return;
            _resetting = true;
            Input.Clear();
            _resetting = false;
        }

        private void OnPasswordChanged(object sender, RoutedEventArgs e) {
            if (_resetting || _editor == null) return;
            _editor.SetPlain(Input.Password);
        }
    }
}
