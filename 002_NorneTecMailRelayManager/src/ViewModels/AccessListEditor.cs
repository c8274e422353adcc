/*
 * Edits an access list for a bound view. The list's entries are mirrored into an observable
 * collection, and every change to that collection is copied back wholesale into the model,
 * refreshes the empty-list hint and calls the changed callback. The two mode flags work as a radio
 * pair, and both go through one mode setter. New entries have their blanks collapsed, are checked
 * by the input rules and are refused when an equal entry already exists, ignoring case. Any
 * rejection is shown through Error rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    internal sealed class AccessListEditor : ObservableObject
    {
        private readonly Action _changed;
        private string _selected;
        private string _newEntry = "";
        private string _error = "";

        public AccessListEditor(AccessListConfig model, Action changed)
        {
            Model = model;
            _changed = changed;
            Entries = new ObservableCollection<string>(model.Entries);
            // After each add or remove, the model list is rebuilt from the whole collection rather
            // than patched, so the model keeps the same content and order as the collection.
            Entries.CollectionChanged += (s, e) =>
            {
                Model.Entries.Clear();
                Model.Entries.AddRange(Entries);
                OnPropertyChanged(nameof(EmptyText));
                _changed();
            };
            // Add is enabled only while the input holds a non-blank character, and Remove only
            // while an item is selected.
            AddCommand = new RelayCommand(Add, () => !string.IsNullOrWhiteSpace(NewEntry));
            RemoveCommand = new RelayCommand(() => Entries.Remove(Selected), () => Selected != null);
        }

        public AccessListConfig Model { get; }
        public ObservableCollection<string> Entries { get; }
        public ICommand AddCommand { get; }
        public ICommand RemoveCommand { get; }

        public bool IsOnlyListed
        {
            get => Model.Mode == AccessListMode.OnlyListed;
            // A false assignment is ignored. In a radio pair the option that becomes true performs
            // the switch, so the one turning false must not touch the mode.
            set { if (value) SetMode(AccessListMode.OnlyListed); }
        }

        public bool IsAllExceptListed
        {
            get => Model.Mode == AccessListMode.AllExceptListed;
            set { if (value) SetMode(AccessListMode.AllExceptListed); }
        }

        private void SetMode(AccessListMode mode)
        {
            // Returning early when the mode is unchanged avoids extra notifications and a spurious
            // changed callback when the radio pair re-asserts the current mode.
            if (Model.Mode == mode) return;
            Model.Mode = mode;
            OnPropertyChanged(nameof(IsOnlyListed));
            OnPropertyChanged(nameof(IsAllExceptListed));
            OnPropertyChanged(nameof(EmptyText));
            _changed();
        }

        public string EmptyText
        {
            get
            {
                // The hint appears only for an empty list, and its meaning flips with the mode: an
                // empty OnlyListed list grants nobody, while an empty AllExceptListed list grants
                // everyone.
                if (Entries.Count > 0) return "";
                return Model.Mode == AccessListMode.OnlyListed
                    ? "The list is empty: no computer is granted."
                    : "The list is empty: all computers are granted.";
            }
        }

        public string NewEntry
        {
            get => _newEntry;
            // A stale error is cleared as soon as the input really changes, as reported by Set's
            // return value.
            set { if (Set(ref _newEntry, value)) Error = ""; }
        }

        public string Error
        {
            get => _error;
            set => Set(ref _error, value);
        }

        public string Selected
        {
            get => _selected;
            set => Set(ref _selected, value);
        }

        private void Add()
        {
            var entry = Normalize(NewEntry);
            // A non-null message from the input rules rejects the entry. The text stays in the
            // input so the user can correct it.
            var problem = InputRules.CheckAccessEntry(entry);
            if (problem != null) { Error = problem; return; }
            // Duplicates are compared ignoring case, so "Host" is refused when "host" is already
            // listed.
            if (Entries.Any(e => string.Equals(e, entry, StringComparison.OrdinalIgnoreCase)))
            { Error = "\"" + entry + "\" is already in the list."; return; }

            Entries.Add(entry);
            // Resetting the input through the property also clears Error.
            NewEntry = "";
        }

        /// <summary>
        /// Leading and trailing blanks are dropped as well, and null yields an empty string. For
        /// example, "  a \t b " becomes "a b".
        /// </summary>
        private static string Normalize(string entry)
        {
            // collapse runs of spaces and tabs into single spaces
            return string.Join(" ", (entry ?? "").Split(new[] { ' ', '\t' },
                StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
