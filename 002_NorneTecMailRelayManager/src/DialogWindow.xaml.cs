/*
 * A modal message box for the Manager. Each static entry point builds the window through the
 * private constructor and sets up whichever optional part it needs: the option checkbox, the
 * read-only detail text or the input box. It then blocks in ShowDialog and afterwards reads
 * _result, which a button's click handler sets to that button's index just before closing. Escape
 * or the title bar close leave it at -1.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NorneTec.MailRelay.Manager
{
    /// <summary>
    /// The Manager's message box: a message, optionally a read-only text, an input or an option,
    /// and a row of buttons. The result is the index of the clicked button, -1 when closed otherwise.
    /// </summary>
    public partial class DialogWindow : Window
    {
        /// <summary>
        /// Only a button click changes this, so any other way of closing reports -1 to the callers.
        /// </summary>
        private int _result = -1;

        private DialogWindow(Window owner, DialogKind kind, string title, string message, string[] buttons, int primary, bool danger)
        {
            InitializeComponent();
            // A window that was never shown cannot be an owner.
            if (owner != null && owner.IsVisible) Owner = owner;
            // This tests the Owner property, not the parameter, so an owner that was passed but
            // not visible still centres the dialog on the screen.
            WindowStartupLocation = Owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen;
            Title = title;
            KindIcon.Text = kind == DialogKind.Error ? "\uEA39" : kind == DialogKind.Warning ? "\uE7BA" : kind == DialogKind.Question ? "\uE9CE" : "\uE946";
            MessageText.Text = message;
            for (int i = 0; i < buttons.Length; i++)
            {
                // A per-iteration copy for the click handler; capturing i itself would give every
                // button the value buttons.Length.
                int index = i;
                var button = new Button { Content = buttons[i], MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) };
                button.Click += (s, e) => { _result = index; Close(); };
                if (i == primary)
                {
                    // A dangerous action is never taken by pressing Enter.
                    button.IsDefault = !danger;
                    if (danger) button.Foreground = Brushes.Firebrick;
                }
                ButtonPanel.Children.Add(button);
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Handled in the preview (tunnelling) pass, so the focused control never sees the
                // key; _result keeps -1.
                e.Handled = true;
                Close();
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        public static int Show(Window owner, DialogKind kind, string title, string message, string[] buttons, int primary, bool danger)
        {
            var dialog = new DialogWindow(owner, kind, title, message, buttons, primary, danger);
            dialog.ShowDialog();
            return dialog._result;
        }

        public static int ShowWithOption(Window owner, DialogKind kind, string title, string message, string[] buttons, int primary, bool danger,
            string optionText, ref bool option)
        {
            var dialog = new DialogWindow(owner, kind, title, message, buttons, primary, danger);
            dialog.OptionBox.Content = optionText;
            dialog.OptionBox.IsChecked = option;
            dialog.OptionBox.Visibility = Visibility.Visible;
            dialog.ShowDialog();
            // IsChecked is a nullable bool, so an indeterminate state counts as false; the option
            // is written back even when the dialog was cancelled.
            option = dialog.OptionBox.IsChecked == true;
            return dialog._result;
        }

        /// <summary>Shows a text to read and copy (a DNS record, a log).</summary>
        public static void ShowText(Window owner, string title, string message, string text)
        {
            var dialog = new DialogWindow(owner, DialogKind.Info, title, message, new[] { "Close" }, 0, false);
            dialog.DetailText.Text = text;
            dialog.DetailText.Visibility = Visibility.Visible;
            dialog.ShowDialog();
        }

        /// <summary>Asks for one value; null when cancelled.</summary>
        public static string Prompt(Window owner, string title, string message, string value, string okText)
        {
            var dialog = new DialogWindow(owner, DialogKind.Question, title, message, new[] { okText, "Cancel" }, 0, false);
            dialog.InputBox.Text = value ?? "";
            dialog.InputBox.Visibility = Visibility.Visible;
            // Focus is set once the window is loaded, and the text is selected so typing replaces
            // the preset value.
            dialog.Loaded += (s, e) => { dialog.InputBox.Focus(); dialog.InputBox.SelectAll(); };
            dialog.ShowDialog();
            // Only index 0 (okText) returns the text; Cancel (1) or closing (-1) return null.
            return dialog._result == 0 ? dialog.InputBox.Text : null;
        }
    }
}
