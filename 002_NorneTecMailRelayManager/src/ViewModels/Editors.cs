/*
 * Helpers that bind configuration lists and enum choices to editing views. SyncList mirrors an
 * observable collection into its backing configuration List<T> after every change and then runs a
 * callback. StringListEditor and SmartHostListEditor use that callback to refresh their
 * empty-state property and pass the edit on. Choices exposes enum values and key sizes for
 * selection lists. SecretBaselines keeps weak references to editors so that AcceptAll can notify
 * the ones still alive.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>
    /// Values the service enums are edited with.
    /// </summary>
    internal static class Choices
    {
        /// <summary>
        /// Each array is computed once, when the type is initialized, from the enum's declared
        /// values.
        /// </summary>
        public static Array RewriteTargets { get; } = Enum.GetValues(typeof(RewriteTarget));

        public static Array RewriteActions { get; } = Enum.GetValues(typeof(RewriteAction));

        public static Array DnsProviderTypes { get; } = Enum.GetValues(typeof(DnsProviderType));

        public static Array AcmeKeyTypes { get; } = Enum.GetValues(typeof(AcmeKeyType));

        public static Int32[] DkimKeySizes { get; } = new[] { 2048, 3072, 4096 };
    }

    /// <summary>
    /// An observable view over a configuration list that writes straight
    /// back into it on every change.
    /// </summary>
    internal sealed class SyncList<T> : ObservableCollection<T>
    {
        /// <summary>
        /// base(model) copies the initial items into the collection; after that, the model is
        /// written only by the change handler.
        /// </summary>
        public SyncList(List<T> model, Action changed)
            : base(model)
        {
            CollectionChanged += (s, e) =>
            {
                // The model is rebuilt rather than patched, so any add, remove, move or reset
                // leaves it in the same order as the collection.
                model.Clear();
                model.AddRange(this);
                if (changed != null)
                    changed();
            };
        }
    }

    /// <summary>
    /// One editable list of plain strings.
    /// </summary>
    internal sealed class StringListEditor : ObservableObject
    {
        private readonly Func<String, String> _check;
        private String _selected;
        private String _newEntry = "";
        private String _error = "";

        public StringListEditor(List<String> model, Action changed, String placeholder, String emptyText,
                                Func<String, String> check = null)
        {
            _check = check;
            Placeholder = placeholder;
            EmptyTextValue = emptyText;
            // Every change to Entries refreshes EmptyText before the outer changed callback runs.
            Entries = new SyncList<String>(model, () =>
            {
                OnPropertyChanged("EmptyText");
                if (changed != null)
                    changed();
            });
            // Add is enabled only when the typed text has at least one non-blank character.
            AddCommand = new RelayCommand(Add, () => !String.IsNullOrWhiteSpace(NewEntry));
            RemoveCommand = new RelayCommand(() => Entries.Remove(Selected), () => Selected != null);
        }

        public SyncList<String> Entries { get; }

        public ICommand AddCommand { get; }

        public ICommand RemoveCommand { get; }

        public String Placeholder { get; }

        private String EmptyTextValue { get; }

        public String EmptyText { get { return Entries.Count == 0 ? EmptyTextValue : ""; } }

        public String NewEntry
        {
            get { return _newEntry; }
            set
            {
                // A previous error is cleared only when the text actually changes.
                if (Set(ref _newEntry, value))
                    Error = "";
            }
        }

        public String Error
        {
            get { return _error; }
            set { Set(ref _error, value); }
        }

        public String Selected
        {
            get { return _selected; }
            set { Set(ref _selected, value); }
        }

        private void Add()
        {
            // Runs of spaces and tabs collapse to single spaces and the ends are trimmed, e.g. "
            // a \t b " becomes "a b". The check then sees this normalized text and returns null to
            // accept it or a message to show.
            var entry = String.Join(" ", (NewEntry ?? "").Split(new[] { ' ', '\t' },
                                                                StringSplitOptions.RemoveEmptyEntries));
            var problem = _check != null ? _check(entry) : null;
            if (problem != null)
            {
                Error = problem;
                return;
            }
            // Duplicates are compared ignoring case, so an existing "A" rejects "a".
            if (Entries.Any(e => String.Equals(e, entry, StringComparison.OrdinalIgnoreCase)))
            {
                Error = "\"" + entry + "\" is already in the list.";
                return;
            }
            Entries.Add(entry);
            // Clearing the input after a successful add also clears Error through the NewEntry
            // setter.
            NewEntry = "";
        }
    }

    /// <summary>
    /// The smart host profiles editor: add and remove cover the list;
    /// the fields of one profile are bound on its own items.
    /// </summary>
    internal sealed class SmartHostListEditor : ObservableObject
    {
        public SmartHostListEditor(List<SmartHostEntry> model, Action changed)
        {
            Items = new SyncList<SmartHostEntry>(model, () =>
            {
                OnPropertyChanged("IsEmpty");
                if (changed != null)
                    changed();
            });
            // A new profile gets priority 20 in an empty list and otherwise 10 above the highest,
            // e.g. 20 and 35 give 45; its host starts empty.
            AddCommand = new RelayCommand(() => Items.Add(new SmartHostEntry
            {
                Host = "",
                Priority = Items.Count == 0 ? 20 : Items.Max(i => i.Priority) + 10
            }));
            // Removes the profile passed as the command parameter; any other parameter type
            // disables the command.
            RemoveCommand = new RelayCommand(p =>
            {
                var item = p as SmartHostEntry;
                if (item != null)
                    Items.Remove(item);
            }, p => p is SmartHostEntry);
        }

        public SyncList<SmartHostEntry> Items { get; }

        public Boolean IsEmpty { get { return Items.Count == 0; } }

        public ICommand AddCommand { get; }

        public ICommand RemoveCommand { get; }
    }

    /// <summary>
    /// Weakly held editors that are told when the saved secrets are accepted.
    /// </summary>
    internal static class SecretBaselines
    {
        /// <summary>
        /// Weak references let editors be collected without unregistering; dead entries are pruned
        /// on each Register.
        /// </summary>
        private static readonly List<WeakReference<ISecretBaseline>> Items =
            new List<WeakReference<ISecretBaseline>>();

        public static void Register(ISecretBaseline editor)
        {
            Items.RemoveAll(w => { ISecretBaseline x; return !w.TryGetTarget(out x); });
            Items.Add(new WeakReference<ISecretBaseline>(editor));
        }

        public static void AcceptAll()
        {
            // Iterates over a copy, so an editor that registers another editor from AcceptSaved
            // does not change the list being enumerated.
            foreach (var w in Items.ToList())
            {
                ISecretBaseline editor;
                if (w.TryGetTarget(out editor))
                    editor.AcceptSaved();
            }
        }
    }
}
