/*
 * Shows the protocol log files of one virtual server at a time. The server list is built from the
 * saved configuration, and choosing a server lists its newest *.log files in the background.
 * Choosing a file reads its tail into Text through a line filter. Each background step captures
 * the server or file it started for and drops its result if the selection has changed since. With
 * Tail on, a 3-second timer rereads the selected file, and a request counter plus a busy flag keep
 * stale or overlapping reads from overwriting newer ones.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Input;
using System.Windows.Threading;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    internal sealed class ProtocolLogViewModel : ObservableObject
    {
        /// <summary>
        /// Byte limit passed to ReadTail; 4 * 1024 * 1024 is 4 MB, which is the figure the
        /// truncation notice prints.
        /// </summary>
        private const long MaxBytes = 4 * 1024 * 1024;
        /// <summary>
        /// Cap on the lines put into Text, counted back from the end of the file after filtering.
        /// </summary>
        private const int MaxLines = 20000;

        private readonly MainViewModel _shell;
        private readonly DispatcherTimer _tailTimer;

        public ObservableCollection<LogServerOption> Servers { get; } = new ObservableCollection<LogServerOption>();
        public ObservableCollection<LogFileItem> Files { get; } = new ObservableCollection<LogFileItem>();

        private LogServerOption _server;
        private LogFileItem _file;
        private string _filter = "";
        private string _text = "";
        private string _info = "";
        private string _raw = "";
        private bool _tail;
        /// <summary>
        /// Incremented by every LoadFile call; a result whose number is no longer current belongs
        /// to an older read and is discarded.
        /// </summary>
        private int _loadRequest;

        public ProtocolLogViewModel(MainViewModel shell)
        {
            _shell = shell;
            RefreshCommand = new RelayCommand(Refresh);
            // Runs only with a selected server whose folder exists on disk.
            OpenFolderCommand = new RelayCommand(() => FileHelpers.OpenFolder(_server?.Directory),
                () => _server != null && Directory.Exists(_server.Directory));
            OpenFileCommand = new RelayCommand(OpenFile, () => _file != null);
            _tailTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            _tailTimer.Tick += delegate
            {
                // Ticks keep arriving while Tail is on, but a reread happens only when the shell's
                // IsTracking and Tracking.ShowProtocol are also true.
                if (_tail && _shell.IsTracking && _shell.Tracking.ShowProtocol)
                    LoadFile(true);
            };
            OnConfigChanged();
        }

        public ICommand RefreshCommand { get; }
        public ICommand OpenFolderCommand { get; }
        public ICommand OpenFileCommand { get; }

        private void OpenFile()
        {
            try
            {
                FileHelpers.OpenCopy(_file.Path);
            }
            catch (Exception ex)
            {
                _shell.Dialogs.Error("The log file could not be opened", ex.Message);
            }
        }

        public LogServerOption SelectedServer
        {
            get { return _server; }
            set
            {
                // A changed server announces ServerHint and relists files; setting the same server
                // again does nothing.
                if (Set(ref _server, value))
                {
                    OnPropertyChanged("ServerHint");
                    ListFiles();
                }
            }
        }

        public string ServerHint
        {
            get
            {
                if (_server == null)
                    return "";
                // An enabled server shows its folder as the hint; a disabled one explains that
                // logging is off while older files are still listed.
                return _server.Enabled
                    ? _server.Directory
                    : "Protocol logging is disabled for this virtual server (Virtual servers > General). Older files are still listed.";
            }
        }

        public LogFileItem SelectedFile
        {
            get { return _file; }
            set
            {
                // Any new file selection, including null, starts a non-tail read; LoadFile returns
                // at once on null.
                if (Set(ref _file, value))
                    LoadFile(false);
            }
        }

        // Plain substring match, case-insensitive. Not a regular expression, to keep a typed filter
        // from being able to throw or to behave surprisingly.
        public string Filter
        {
            get { return _filter; }
            set
            {
                if (Set(ref _filter, value ?? ""))
                    ApplyFilter();
            }
        }

        public bool Tail
        {
            get { return _tail; }
            set
            {
                if (!Set(ref _tail, value))
                    return;
                // Turning tail on starts the timer and also reads at once, instead of waiting 3
                // seconds for the first tick.
                if (value)
                {
                    _tailTimer.Start();
                    LoadFile(true);
                }
                else
                {
                    _tailTimer.Stop();
                }
            }
        }

        public string Text
        {
            get { return _text; }
            private set { Set(ref _text, value); }
        }

        public string Info
        {
            get { return _info; }
            private set { Set(ref _info, value); }
        }

        public bool HasFiles
        {
            get { return Files.Count > 0; }
        }

        public void OnConfigChanged()
        {
            // The server is remembered by name because the options are rebuilt as new objects; if
            // no name matches, the first server is chosen, or none when the list is empty.
            string keep = _server == null ? null : _server.Name;
            Servers.Clear();
            foreach (VirtualServerConfig s in _shell.Config.SavedConfig.VirtualServers)
            {
                Servers.Add(new LogServerOption
                {
                    Name = s.Name,
                    Directory = ConfigStore.Expand(s.Logging.Directory) ?? "",
                    Enabled = s.Logging.Enabled
                });
            }
            // Clearing the field first makes the setter see the chosen option as a change, so its
            // files get listed.
            _server = null;
            SelectedServer = Servers.FirstOrDefault(s => s.Name == keep) ?? Servers.FirstOrDefault();
        }

        public void Activate()
        {
            // Lists files only while nothing has been listed yet, for example on the first visit.
            if (Files.Count == 0)
                Refresh();
        }

        public void Refresh()
        {
            ListFiles();
        }

        private void ListFiles()
        {
            LogServerOption server = _server;
            // The selected file's path is kept so the same file can be selected again after the
            // new listing.
            string keep = _file == null ? null : _file.Path;
            if (server == null)
            {
                Files.Clear();
                OnPropertyChanged("HasFiles");
                return;
            }
            _shell.RunAsync(
                "Listing log files",
                delegate
                {
                    if (!Directory.Exists(server.Directory))
                        return new List<LogFileItem>();
                    // Newest first by last write time, at most 1000 files; a missing folder yields
                    // an empty list rather than an error.
                    return new DirectoryInfo(server.Directory)
                        .GetFiles("*.log")
                        .OrderByDescending(f => f.LastWriteTimeUtc)
                        .Take(1000)
                        .Select(f => new LogFileItem { Path = f.FullName, Modified = f.LastWriteTime, Size = f.Length })
                        .ToList();
                },
                delegate(List<LogFileItem> list)
                {
                    // A listing for a server that is no longer selected is ignored.
                    if (!object.ReferenceEquals(server, _server))
                        return;
                    Files.Clear();
                    foreach (LogFileItem f in list)
                        Files.Add(f);
                    OnPropertyChanged("HasFiles");
                    // Clearing the field before reselecting makes SelectedFile load the file even
                    // when the same path is picked again.
                    _file = null;
                    SelectedFile = Files.FirstOrDefault(f => f.Path == keep) ?? Files.FirstOrDefault();
                    // With no file to show, the old text is cleared and Info tells an empty folder
                    // apart from a missing one.
                    if (SelectedFile == null)
                    {
                        _raw = "";
                        Text = "";
                        Info = Directory.Exists(server.Directory)
                            ? "No protocol log files in this folder yet."
                            : "The folder does not exist yet: " + server.Directory;
                    }
                },
                delegate(Exception ex)
                {
                    Info = "The log folder could not be read: " + ex.Message;
                });
        }

        private void LoadFile(bool tail)
        {
            LogFileItem file = _file;
            if (file == null)
                return;
            // Skip an automatic tail refresh if the previous one has not finished; never pile them up.
            if (tail && _tailLoading)
                return;
            int reqAtStart = ++_loadRequest;
            if (tail)
                _tailLoading = true;
            // Tail refreshes pass no label, and the flag given as the last argument is true only
            // for them.
            _shell.RunAsync(
                tail ? null : "Reading the log file",
                delegate
                {
                    bool truncated;
                    string raw = FileHelpers.ReadTail(file.Path, MaxBytes, out truncated);
                    // The file's length is read separately, so Info reports the size of the whole
                    // file even when only its tail was read.
                    long size = new FileInfo(file.Path).Length;
                    return Tuple.Create(raw, truncated, size);
                },
                delegate(Tuple<string, bool, long> r)
                {
                    if (tail)
                        _tailLoading = false;
                    // Drops the result if another read started since this one or a different file
                    // is now selected; _tailLoading is cleared before this check, so the next tick
                    // is not blocked.
                    if (reqAtStart != _loadRequest || !object.ReferenceEquals(file, _file))
                        return;
                    bool changed = r.Item1 != _raw;
                    _raw = r.Item1;
                    // Example: a 10 MB file read with the truncated flag set gives "Showing the
                    // last 4 MB of " and the formatted 10 MB, plus the live note while Tail is on.
                    Info = (r.Item2
                                ? string.Format("Showing the last {0} MB of {1}.", MaxBytes / (1024 * 1024), SizeConverter.Format(r.Item3))
                                : SizeConverter.Format(r.Item3) + ".")
                           + (_tail ? " Live: refreshed every 3 seconds." : "");
                    // A tail read with unchanged text skips refiltering, so Text is not replaced
                    // every 3 seconds; an explicit load always refilters.
                    if (changed || !tail)
                        ApplyFilter();
                },
                delegate(Exception ex)
                {
                    if (tail)
                        _tailLoading = false;
                    // Errors from a superseded read are not shown.
                    if (reqAtStart != _loadRequest)
                        return;
                    Info = "The file could not be read: " + ex.Message;
                },
                tail);
        }

        /// <summary>
        /// True while a tail read is in flight; set in LoadFile and cleared in both of its
        /// callbacks.
        /// </summary>
        private bool _tailLoading;

        private void ApplyFilter()
        {
            // Splitting on '\n' and trimming '\r' below handles both LF and CRLF line ends.
            string[] all = _raw.Split('\n');
            var lines = new List<string>(Math.Min(all.Length, MaxLines));
            // The filter is trimmed, so a filter of only spaces shows every line.
            string filter = _filter.Trim();
            // Newest lines are at the end; show them first by walking backwards and stopping at the
            // line cap, so a huge log never produces a huge text control.
            for (int i = all.Length - 1; i >= 0 && lines.Count < MaxLines; i--)
            {
                string line = all[i].TrimEnd('\r');
                if (line.Length == 0)
                    continue;
                // Lines starting with "#" are kept whatever the filter, and empty lines are always
                // dropped.
                if (filter.Length > 0 && !line.StartsWith("#", StringComparison.Ordinal)
                    && line.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
                    continue;
                lines.Add(line);
            }
            // The backward walk collected the newest lines first; reversing restores file order,
            // so Text ends with the newest line.
            lines.Reverse();
            var sb = new StringBuilder();
            foreach (string line in lines)
                sb.Append(line).Append("\r\n");
            Text = sb.ToString();
        }
    }
}
