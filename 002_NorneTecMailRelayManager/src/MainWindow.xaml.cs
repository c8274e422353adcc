/*
 * Hosts the manager: the window creates MainViewModel with itself as the dialog service and makes
 * it the DataContext, hands the view model a callback that flushes unfinished edits, and turns
 * Ctrl+S into a configuration save from any page. Closing is cancelled when the view model's
 * unsaved-changes check returns false. The dialog methods wrap DialogWindow and map the chosen
 * button index to a result.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NorneTec.MailRelay.Manager.ViewModels;

namespace NorneTec.MailRelay.Manager
{
    internal partial class MainWindow : Window, IDialogs
    {
        private readonly MainViewModel _vm;

        public MainWindow(string initialPage)
        {
            InitializeComponent();
            _vm = new MainViewModel(this, initialPage);
            // Lets view-model code flush edits still held by controls before it reads values.
            _vm.CommitPendingEdits = CommitPendingEdits;
            DataContext = _vm;
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Ctrl+S = save the whole configuration from any page (that is where the editors live).
            if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control)
            {
                // Marked handled first so the focused control does not also process the key; only
                // Ctrl alone matches, so Ctrl+Shift+S passes through.
                e.Handled = true;
                _vm.Config.CommitPendingEdits();
                // Saves only when the command's CanExecute allows it.
                if (_vm.Config.SaveCommand.CanExecute(null)) _vm.Config.SaveCommand.Execute(null);
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        /// <summary>Commits open cell editors/row edits and pending text edits so saving sees the latest values.</summary>
        private void CommitPendingEdits()
        {
            // Pending text box (LostFocus update) - commit the source of the currently focused element.
            var tb = Keyboard.FocusedElement as TextBox;
            // A text box that updates on LostFocus keeps typed text in its binding until then; a
            // dirty expression is pushed to its source now.
            if (tb != null)
            {
                var exp = tb.GetBindingExpression(TextBox.TextProperty);
                if (exp != null && exp.IsDirty) exp.UpdateSource();
            }
            // Commits the cell first, then the row, for every DataGrid in the visual tree; an
            // InvalidOperationException from one grid is ignored so the rest still commit.
            foreach (var grid in FindChildren<DataGrid>(this))
            {
                try
                {
                    grid.CommitEdit(DataGridEditingUnit.Cell, true);
                    grid.CommitEdit(DataGridEditingUnit.Row, true);
                }
                catch (InvalidOperationException) { }
            }
        }

        /// <summary>
        /// Depth-first walk of the visual tree that yields matches and still descends into them, so
        /// nested grids are found; only visual children are visited.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> FindChildren<T>(DependencyObject root) where T : DependencyObject
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                var typed = child as T;
                if (typed != null) yield return typed;
                foreach (var d in FindChildren<T>(child)) yield return d;
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            if (!_vm.CanClose()) e.Cancel = true;
            base.OnClosing(e);
        }

        // ---------- IDialogs ----------
        Window IDialogs.Owner { get { return this; } }

        public bool Confirm(string title, string message, string okText, bool danger)
        {
            // Danger selects the warning kind and is passed on; returns true only when button 0,
            // the OK text, was chosen.
            return DialogWindow.Show(this, danger ? DialogKind.Warning : DialogKind.Question,
                title, message, new[] { okText, "Cancel" }, 0, danger) == 0;
        }

        public bool ConfirmWithOption(string title, string message, string okText, bool danger, string optionText, ref bool option)
        {
            return DialogWindow.ShowWithOption(this, danger ? DialogKind.Warning : DialogKind.Question,
                title, message, new[] { okText, "Cancel" }, 0, danger, optionText, ref option) == 0;
        }

        public void Error(string title, string message)
        {
            DialogWindow.Show(this, DialogKind.Error, title, message, new[] { "OK" }, 0, false);
        }

        public void Info(string title, string message)
        {
            DialogWindow.Show(this, DialogKind.Info, title, message, new[] { "OK" }, 0, false);
        }

        /// <summary>
        /// Index 0 is Save, 1 Discard, and any other index maps to Cancel.
        /// </summary>
        public SaveChoice AskSaveChanges()
        {
            switch (DialogWindow.Show(this, DialogKind.Question,
                "Unsaved changes", "Save the configuration changes before you continue?",
                new[] { "Save", "Discard", "Cancel" }, 0, false))
            {
                case 0: return SaveChoice.Save;
                case 1: return SaveChoice.Discard;
                default: return SaveChoice.Cancel;
            }
        }

        public int Choose(DialogKind kind, string title, string message, string[] buttons, int primary)
        {
            return DialogWindow.Show(this, kind, title, message, buttons, primary, false);
        }

        public void ShowText(string title, string message, string text)
        {
            DialogWindow.ShowText(this, title, message, text);
        }

        public string Prompt(string title, string message, string value, string okText)
        {
            return DialogWindow.Prompt(this, title, message, value, okText);
        }
    }
}
