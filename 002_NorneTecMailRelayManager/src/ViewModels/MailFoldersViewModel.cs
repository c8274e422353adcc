/*
 * Lists the mail files in the folders that the saved configuration names for each virtual server,
 * and previews one message at a time. OnConfigChanged builds the folder choices; choosing a folder
 * hands ReadFolder to the shell's RunAsync, and its result replaces Files, which View filters by
 * Search and sorts newest first. Choosing a row loads the full message the same way. Both result
 * callbacks compare the object they captured with the current one and drop stale results, so quick
 * clicking cannot show another folder's list or another row's message. Commands open, save or
 * delete the selected file, open its folder and save attachments.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Mime;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>A mail folder of one virtual server, with what it is used for.</summary>
    internal sealed class FolderOption
    {
        public string Kind { get; set; }      // "Drop", "Review", "Badmail" or "Pickup"
        public string Owner { get; set; }     // the virtual server or domain, e.g. "Default"
        public string Path { get; set; }      // expanded

        /// <summary>
        /// Shown in the folder picker, for example "Drop · Default"; ToString returns it, so
        /// controls without a template show the same text.
        /// </summary>
        public string Label => Kind + " · " + Owner;
        public override string ToString() => Label;
    }

    /// <summary>One e-mail or bad-mail file. Built from the headers only, so listing stays fast and memory-light.</summary>
    internal sealed class MailFileItem
    {
        public string Path { get; set; }
        public string FileName => System.IO.Path.GetFileName(Path);
        public DateTime Date { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Subject { get; set; }
        public long Size { get; set; }
    }

    /// <summary>Browsing the virtual servers' mail drops and their quarantine.</summary>
    internal sealed class MailFoldersViewModel : ObservableObject
    {
        private const int MaxFiles = 5000;   // a drop with tens of thousands of files is already unusable in a list

        private readonly MainViewModel _shell;
        private FolderOption _folder;
        private MailFileItem _selected;
        private MimeMessage _message;
        private bool _showAllHeaders;
        private bool _loaded;
        private string _search = "";
        private string _countText = "";
        private string _previewError = "";

        public MailFoldersViewModel(MainViewModel shell)
        {
            _shell = shell;
            // The default view of Files is what a binding to Files displays, so the filter and the
            // newest-first sort apply to the visible list.
            View = CollectionViewSource.GetDefaultView(Files);
            // The filter reads _search each time the view is refreshed; the Search setter triggers
            // that refresh.
            View.Filter = o => Matches((MailFileItem) o);
            View.SortDescriptions.Add(new SortDescription(nameof(MailFileItem.Date), ListSortDirection.Descending));

            RefreshCommand = new RelayCommand(Refresh);
            OpenCommand = new RelayCommand(Open, () => Selected != null);
            SaveAsCommand = new RelayCommand(SaveAs, () => Selected != null);
            DeleteCommand = new RelayCommand(Delete, () => Selected != null);
            // Enabled only while the folder exists on disk, checked again at each command
            // re-query.
            OpenFolderCommand = new RelayCommand(() => FileHelpers.OpenFolder(_folder?.Path), () => _folder != null && Directory.Exists(_folder.Path));
            // The command parameter must be a MimeAttachment; anything else disables it.
            SaveAttachmentCommand = new RelayCommand(p => SaveAttachment(p as MimeAttachment), p => p is MimeAttachment);
            // Called last, because setting SelectedFolder lists files and needs View and the
            // commands to exist.
            OnConfigChanged();
        }

        public MainViewModel Shell => _shell;
        public ObservableCollection<FolderOption> FolderOptions { get; } = new ObservableCollection<FolderOption>();
        public ObservableCollection<MailFileItem> Files { get; } = new ObservableCollection<MailFileItem>();
        public ICollectionView View { get; }

        public ICommand RefreshCommand { get; }
        public ICommand OpenCommand { get; }
        public ICommand SaveAsCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand SaveAttachmentCommand { get; }

        public FolderOption SelectedFolder
        {
            get { return _folder; }
            // Each folder change immediately lists the new folder.
            set { if (Set(ref _folder, value)) { OnPropertyChanged(nameof(FolderPath)); ListFiles(); } }
        }

        public string FolderPath => _folder?.Path ?? "";

        public string Search
        {
            get { return _search; }
            // Null is stored as empty; Matches relies on _search never being null.
            set { if (Set(ref _search, value ?? "")) { View.Refresh(); UpdateCount(); } }
        }

        public string CountText
        {
            get { return _countText; }
            private set { Set(ref _countText, value); }
        }

        public MailFileItem Selected
        {
            get { return _selected; }
            // Every new selection starts loading its preview.
            set { if (Set(ref _selected, value)) { OnPropertyChanged(nameof(HasSelection)); LoadPreview(); } }
        }

        public bool HasSelection => _selected != null;

        public MimeMessage Message
        {
            get { return _message; }
            // This setter does not compare values, so each assignment, even null to null, notifies
            // the property and all its derived properties.
            private set { _message = value; OnPropertyChanged(nameof(Message)); OnPropertyChanged(nameof(HasMessage)); OnPropertyChanged(nameof(DateText)); OnPropertyChanged(nameof(HasAttachments)); OnPropertyChanged(nameof(BodyNote)); }
        }

        public bool HasMessage => _message != null;
        public bool HasAttachments => _message != null && _message.Attachments.Count > 0;
        /// <summary>
        /// The header date is converted to local time; no message or no date gives an empty string.
        /// </summary>
        public string DateText => _message?.Date?.ToLocalTime().ToString("ddd, yyyy-MM-dd HH:mm:ss") ?? "";

        public string BodyNote => _message == null ? "" : _message.BodyFromHtml ? "HTML message shown as plain text (no images or external content are loaded)." : "";

        public string PreviewError
        {
            get { return _previewError; }
            private set { Set(ref _previewError, value); }
        }

        public bool ShowAllHeaders
        {
            get { return _showAllHeaders; }
            set { Set(ref _showAllHeaders, value); }
        }

        /// <summary>The folder list depends on the configuration: keep the selection.</summary>
        public void OnConfigChanged()
        {
            // The selected path is remembered by text, because the options are rebuilt as new
            // objects.
            string keep = _folder?.Path;
            FolderOptions.Clear();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Add(string kind, string owner, string path)
            {
                path = ConfigStore.Expand(path);
                // Paths are expanded first, then deduplicated case-insensitively without a
                // trailing backslash, so "C:\Mail\" and "c:\mail" appear once, under whichever
                // kind and owner was added first.
                if (string.IsNullOrWhiteSpace(path) || !seen.Add(path.TrimEnd('\\'))) return;
                FolderOptions.Add(new FolderOption { Kind = kind, Owner = owner, Path = path });
            }
            var config = _shell.Config.SavedConfig;
            // The virtual server's own drop, then every domain's that delivers to a folder;
            // remote domains routed to a folder show it as a review folder.
            foreach (var vs in config.VirtualServers)
            {
                Add("Drop", vs.Name, vs.Folders.Drop);
                foreach (var d in vs.Domains)
                {
                    // Remote domains never add a drop entry; they show only as review folders, and
                    // only when they route to a folder.
                    if (d.Type != DomainType.Remote && !string.IsNullOrWhiteSpace(d.Folder))
                        Add("Drop", d.Name + " (" + vs.Name + ")", d.Folder);
                    if (d.Type == DomainType.Remote && d.Route == RouteType.Folder)
                        Add("Review", d.Name + " (" + vs.Name + ")", d.Folder);
                }
            }
            // Separate loops put all drops first, then all badmail folders, then all pickup
            // folders; with the dedupe, a shared path keeps its drop or review label.
            foreach (var vs in config.VirtualServers)
                Add("Badmail", vs.Name, vs.Folders.Badmail);
            foreach (var vs in config.VirtualServers)
                Add("Pickup", vs.Name, vs.Folders.Pickup);

            _folder = null;
            // The previous folder is selected again when its path still exists; otherwise the
            // first option, or null when there are none.
            SelectedFolder = FolderOptions.FirstOrDefault(f => f.Path == keep) ?? FolderOptions.FirstOrDefault();
        }

        public void Activate()
        {
            // ListFiles sets _loaded, so a folder already listed through SelectedFolder is not
            // read again here.
            if (!_loaded) Refresh();
        }

        public void Refresh()
        {
            ListFiles();
        }

        // ---------------------------------------------------------------------
        // listing

        private void ListFiles()
        {
            // The folder and the selected path are captured before the work starts, so the
            // callback can detect that the user has moved on.
            var folder = _folder;
            string keep = _selected?.Path;
            if (folder == null) return;
            _loaded = true;
            _shell.RunAsync(
                "Reading the folder",
                () => ReadFolder(folder.Path),
                list =>
                {
                    // A result for a folder that is no longer selected is dropped.
                    if (!ReferenceEquals(folder, _folder)) return;
                    Files.Clear();
                    foreach (var f in list) Files.Add(f);
                    UpdateCount();
                    // The refreshed listing is a new set of objects: map the selection by path, else first row
                    Selected = Files.FirstOrDefault(f => f.Path == keep) ?? View.Cast<MailFileItem>().FirstOrDefault();
                },
                ex =>
                {
                    // UpdateCount is not called here, so the error text stays in CountText until
                    // the next listing.
                    Files.Clear();
                    CountText = "The folder could not be read: " + ex.Message;
                });
        }

        /// <summary>Reads a folder on the calling thread: at most <see cref="MaxFiles"/> newest headers.</summary>
        private static List<MailFileItem> ReadFolder(string path)
        {
            var list = new List<MailFileItem>();
            if (!Directory.Exists(path)) return list;
            // Only .eml and .bad files count. Sorting by last write time needs every entry
            // enumerated before Take keeps the newest MaxFiles.
            foreach (var fi in new DirectoryInfo(path).EnumerateFiles()
                         .Where(f => f.Extension.Equals(".eml", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".bad", StringComparison.OrdinalIgnoreCase))
                         .OrderByDescending(f => f.LastWriteTimeUtc)
                         .Take(MaxFiles))
            {
                // The date starts as the file's local write time and is replaced by the header
                // Date when one is present.
                var item = new MailFileItem { Path = fi.FullName, Size = fi.Length, Date = fi.LastWriteTime };
                try
                {
                    var m = MimeMessage.LoadHeaders(fi.FullName);   // never the body: a quarantine folder can hold thousands of files
                    item.From = m.From; item.To = m.To; item.Subject = m.Subject;
                    if (m.Date != null) item.Date = m.Date.Value.ToLocalTime();
                }
                catch (Exception)   // an unreadable file still shows by name, date and size
                {
                    item.Subject = "(unreadable)";
                }
                list.Add(item);
            }
            return list;
        }

        private bool Matches(MailFileItem f)
        {
            // An empty search matches every file.
            if (_search.Length == 0) return true;
            bool Contains(string s) => s != null && s.IndexOf(_search, StringComparison.OrdinalIgnoreCase) >= 0;
            // A case-insensitive substring test over sender, recipients, subject and file name;
            // null fields never match.
            return Contains(f.From) || Contains(f.To) || Contains(f.Subject) || Contains(f.FileName);
        }

        private void UpdateCount()
        {
            // Example: 12 files with a search that leaves 3 gives "3 of 12 message(s)"; 5000
            // unfiltered files give "5,000 message(s) (newest 5,000 shown)", using the current
            // culture's digit grouping.
            int visible = View.Cast<object>().Count();
            // The note about a missing folder only appears in the empty-list text.
            string more = _folder == null ? "" : Directory.Exists(_folder.Path) ? "" : " (the folder does not exist yet)";
            CountText = Files.Count == 0
                ? "No messages in this folder" + more + "."
                : visible == Files.Count
                    ? string.Format("{0:N0} message(s)", Files.Count) + (Files.Count >= MaxFiles ? string.Format(" (newest {0:N0} shown)", MaxFiles) : "")
                    : string.Format("{0:N0} of {1:N0} message(s)", visible, Files.Count);
        }

        // ---------------------------------------------------------------------
        // the selected message

        private void LoadPreview()
        {
            var item = _selected;
            // The old preview and error are cleared at once, so a slow load never leaves the
            // previous message on screen.
            Message = null;
            PreviewError = "";
            if (item == null) return;
            // The result or error is applied only if the same row is still selected when it
            // arrives.
            _shell.RunAsync(
                "Reading the message",
                () => MimeMessage.Load(item.Path),
                m => { if (ReferenceEquals(item, _selected)) Message = m; },
                ex => { if (ReferenceEquals(item, _selected)) PreviewError = "The message could not be read: " + ex.Message; },
                silent: true);   // selecting rows should not flash a spinner
        }

        private void Open()
        {
            // Failures are reported in an error dialog instead of being thrown.
            try { FileHelpers.OpenCopy(_selected.Path, ".eml"); }
            catch (Exception ex) { _shell.Dialogs.Error("The message could not be opened", ex.Message); }
        }

        private void SaveAs()
        {
            try
            {
                // The suggested name is the subject, or the file name without its extension when
                // the subject is null, plus ".eml"; a null result leaves the status line
                // unchanged.
                string saved = FileHelpers.SaveCopyAs(_shell.Dialogs.Owner, _selected.Path, (_selected.Subject ?? Path.GetFileNameWithoutExtension(_selected.Path)) + ".eml", "E-mail message (*.eml)|*.eml|All files (*.*)|*.*");
                if (saved != null) _shell.StatusMessage = "Saved to " + saved;
            }
            catch (Exception ex) { _shell.Dialogs.Error("The message could not be saved", ex.Message); }
        }

        private void Delete()
        {
            var item = _selected;
            // Whether the drive has a recycle bin decides the wording of the confirmation.
            bool recycle = FileHelpers.HasRecycleBin(item.Path);
            if (!_shell.Dialogs.Confirm(
                    recycle ? "Delete this message?" : "Delete this message permanently?",
                    "\"" + item.Subject + "\" from " + item.From + "\n" + item.FileName + "\n\n" + (recycle ? "The file is moved to the recycle bin." : "The folder is on a network share or a removable drive without a recycle bin: the file is deleted permanently and cannot be restored."),
                    recycle ? "Delete" : "Delete permanently",
                    danger: true))
                return;
            try
            {
                // The result only chooses the status text.
                bool moved = FileHelpers.DeleteToRecycleBin(item.Path);
                // The index in the sorted, filtered view is taken before removal so the visible row
                // that moves into that place becomes selected, or the last one when the deleted one was last.
                int i = View.Cast<MailFileItem>().ToList().IndexOf(item);
                Files.Remove(item);
                UpdateCount();
                var rows = View.Cast<MailFileItem>().ToList();
                // Example: visible rows A, B, C; deleting C (index 2) leaves A, B, and Min(2, 1)
                // selects B. If the item was filtered out, the index is -1 and is clamped to 0, so
                // the first row is selected.
                Selected = rows.Count == 0 ? null : rows[Math.Min(Math.Max(i, 0), rows.Count - 1)];
                _shell.StatusMessage = moved ? "Message moved to the recycle bin." : "Message deleted permanently.";
            }
            catch (Exception ex) { _shell.Dialogs.Error("The message could not be deleted", ex.Message); }
        }

        private void SaveAttachment(MimeAttachment attachment)
        {
            try
            {
                // The attachment's decoded bytes are saved under its own name as the suggestion; a
                // null result means nothing was saved.
                string saved = FileHelpers.SaveBytesAs(_shell.Dialogs.Owner, attachment.Part.DecodedBody(), attachment.Name);
                if (saved != null) _shell.StatusMessage = "Attachment saved to " + saved;
            }
            catch (Exception ex) { _shell.Dialogs.Error("The attachment could not be saved", ex.Message); }
        }
    }
}
