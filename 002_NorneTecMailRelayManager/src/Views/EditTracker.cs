using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;
using NorneTec.MailRelay.Manager.Services;
using NorneTec.MailRelay.Manager.ViewModels;

namespace NorneTec.MailRelay.Manager.Views
{
    /// <summary>
    /// Connects one view page with <see cref="ConfigViewModel"/>: detects edited fields
    /// and provides a blocking validation before the configuration is saved.
    /// </summary>
    internal sealed class EditTracker : IBindingErrorProbe
    {
        private readonly FrameworkElement _root;
        private readonly Func<ConfigViewModel> _config;
        private readonly Page _page;
        /// <summary>
        /// Collapses a burst of edit events into a single queued evaluation.
        /// </summary>
        private bool _checkPending;

        public EditTracker(FrameworkElement root, Func<ConfigViewModel> config, Page page)
        {
            _root = root;
            _config = config;
            _page = page;
            // Handlers on the root see the routed events of every control on the page.
            root.AddHandler(TextBoxBase.TextChangedEvent, new RoutedEventHandler(OnEdited));
            root.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnEdited));
            root.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(OnEdited));
            root.AddHandler(Selector.SelectionChangedEvent, new RoutedEventHandler(OnEdited));
            // Focus loss also re-evaluates the pending edit.
            root.AddHandler(UIElement.LostKeyboardFocusEvent, new RoutedEventHandler(OnEdited));
            // PasswordBox raises PasswordChangedEvent, TextChanged does not apply to it.
            root.AddHandler(PasswordBox.PasswordChangedEvent, new RoutedEventHandler(OnEdited));
        }

        private void OnEdited(object sender, RoutedEventArgs e)
        {
            // An evaluation is already queued and will see this edit as well.
            if (_checkPending)
                return;
            _checkPending = true;
            // Background priority lets the bindings update before the state is compared.
            _root.Dispatcher.BeginInvoke(new Action(EvaluatePendingEdit), DispatcherPriority.Background);
        }

        /// <summary>The TextBox in the view that currently holds keyboard focus.</summary>
        private TextBox FocusedTextBox()
        {
            var tb = Keyboard.FocusedElement as TextBox;
            // Only a TextBox inside this page counts, so focus on another page does not mark this
            // one as edited.
            return tb != null && (ReferenceEquals(tb, _root) || _root.IsAncestorOf(tb)) ? tb : null;
        }

        /// <summary>Button "...": chooses a folder and writes it into the TextBox named in the Tag.</summary>
        public static void BrowseFolder(object sender)
        {
            var tb = (sender as FrameworkElement)?.Tag as TextBox;
            if (tb == null)
                return;
            var path = FileHelpers.BrowseFolder(tb.Text, "Select the folder");
            if (path == null)
                return;
            tb.Text = path;
            // Setting Text from code does not write to the source under a LostFocus binding, so
            // the push is explicit.
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        /// <summary>Button "..": chooses a file and writes it into the TextBox named in the Tag.</summary>
        public static void BrowseFile(object sender, string filter)
        {
            var tb = (sender as FrameworkElement)?.Tag as TextBox;
            if (tb == null)
                return;
            var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = false };
            try
            {
                // The text may hold environment variables; an invalid path only means no starting
                // folder.
                if (!string.IsNullOrWhiteSpace(tb.Text))
                    dialog.InitialDirectory = System.IO.Path.GetDirectoryName(
                        Environment.ExpandEnvironmentVariables(tb.Text));
            }
            catch (ArgumentException)
            { }
            var owner = Window.GetWindow(tb);
            if (dialog.ShowDialog(owner) != true)
                return;
            tb.Text = dialog.FileName;
            tb.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
        }

        public string FirstBindingError()
        {
            // Push the field the user is typing in into its binding source, so the validation
            // rules see the current input.
            FocusedTextBox()?.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            var field = FindError(_root);
            if (field == null)
                return null;

            var errors = Validation.GetErrors(field);
            // An element can have HasError set with no errors listed, so there is a generic
            // fallback message.
            var message = errors.Count > 0 ? errors[0].ErrorContent?.ToString() : "Invalid value.";
            var config = _config();
            string detail = "";
            // A hidden page is first navigated to, so the field can be focused and the message
            // names the page.
            if (!_root.IsVisible && config != null)
            {
                detail = " on the page \"" + config.Shell.NavItems[(int)_page].Title + "\"";
                config.Shell.Navigate(_page);
            }
            if (field is TextBox tb)
            {
                if (detail.Length == 0 && !tb.IsVisible)
                    detail = " on another tab";
                // Loaded priority waits until the page just navigated to has been laid out before
                // focusing.
                _root.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tb.BringIntoView();
                    tb.Focus();
                }), DispatcherPriority.Loaded);
                return "\"" + tb.Text + "\" is not a valid value (highlighted field" + detail + "). " + message;
            }
            return detail.Length > 0 ? message + " (" + detail.Trim() + ")" : message;
        }

        /// <summary>The first element with a validation error in the view, depth-first.</summary>
        private static DependencyObject FindError(DependencyObject root)
        {
            // Returns the first error in visual tree order; controls not yet created in the tree
            // are not found.
            if (Validation.GetHasError(root))
                return root;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var found = FindError(VisualTreeHelper.GetChild(root, i));
                if (found != null)
                    return found;
            }
            return null;
        }

        private void EvaluatePendingEdit()
        {
            // Cleared first so edits made during this evaluation queue a new check.
            _checkPending = false;
            var config = _config();
            if (config == null)
                return;
            // A TextBox the user is typing in is compared against its string, not against the
            // bound property: a partially invalid number (field empty) re-created through the
            // setter via the FallbackValue = 0 would otherwise appear as pending edit continuously.
            var focused = FocusedTextBox();
            // Only the focused box's dirty state counts; other fields have already written to
            // their sources.
            config.HasPendingEdit = focused?.GetBindingExpression(TextBox.TextProperty)?.IsDirty == true;
            config.MarkChanged();
        }
    }
}
