using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;

namespace NorneTec.MailRelay.Manager.Services;

/// <summary>Associated-application opening and save-as dialogs.</summary>
internal static class FileHelpers
{
    /// <summary>Opens <c>explorer.exe</c> from its known system location instead of resolving it
    /// through the search path.</summary>
    private static string ExplorerPath
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
    /// <summary>Where OpenCopy puts its copies.</summary>
    private static string TempCopyDirectory
        => Path.Combine(Path.GetTempPath(), "NorneTec.MailRelay.Manager");

    /// <summary>Opens a file with its associated application (message/html/text).</summary>
    public static void OpenWithDefaultApp(string path)
    {
        // Passes the path as a quoted argument to explorer, which opens it with the associated
        // application without shell-executing the path itself.
        var psi = new ProcessStartInfo(ExplorerPath, $"\"{path}\"") { UseShellExecute = false };
        Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Copies a file into the temporary folder and opens the copy with its associated application.
    /// The copy carries <paramref name="extension"/> — default: the original file's extension.
    /// </summary>
    public static void OpenCopy(string path, string? extension = null)
    {
        var dir = TempCopyDirectory;
        Directory.CreateDirectory(dir);
        // The source name is sanitised; the extension is taken unchanged from the argument or the
        // source.
        var name = SafeFileName(Path.GetFileNameWithoutExtension(path));
        var ext = extension ?? Path.GetExtension(path);
        // Example: "msg.eml" in use gives "msg-1.eml", then "msg-2.eml", up to "msg-20.eml".
        for (int unique = 0; ; unique++)
        {
            var dest = Path.Combine(dir, name + (unique == 0 ? "" : "-" + unique) + ext);
            try
            {
                // FileShare.ReadWrite|Delete on the source: other processes may keep writing to it.
                using (var src = new FileStream(path, FileMode.Open, FileAccess.Read,
                           FileShare.ReadWrite | FileShare.Delete))
                using (var dst = new FileStream(dest, FileMode.Create, FileAccess.Write, FileShare.None))
                    src.CopyTo(dst);
                OpenWithDefaultApp(dest);
                break;
            }
            // The destination still open in its viewer: try the next name.
            catch (IOException ex) when (ex is not FileNotFoundException && ex is not DirectoryNotFoundException
                                         && unique < 20 && File.Exists(dest)) { }
        }
    }

    /// <summary>Removes all OpenCopy copies whose last write is at least
    /// <paramref name="minAge"/> old. Best-effort: entries still in use or unreachable are
    /// skipped.</summary>
    public static void CleanupTempCopies(TimeSpan minAge)
    {
        try
        {
            var dir = new DirectoryInfo(TempCopyDirectory);
            if (!dir.Exists) return;
            // Files written within minAge of now are kept, so copies a viewer may still be opening
            // are not deleted.
            var cutoff = DateTime.UtcNow - minAge;
            foreach (var file in dir.GetFiles())
            {
                // Errors are caught per file, so one locked copy does not stop cleanup of the
                // rest.
                try { if (file.LastWriteTimeUtc <= cutoff) file.Delete(); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }
        catch (Exception) { } // best-effort
    }

    /// <summary>Opens a folder in Explorer; a missing folder is a silent no-op.</summary>
    public static void OpenFolder(string path)
    {
        if (!Directory.Exists(path)) return;
        var psi = new ProcessStartInfo(ExplorerPath, $"\"{path}\"") { UseShellExecute = false };
        Process.Start(psi)?.Dispose();
    }

    /// <summary>Opens an http(s) URL in the user's browser; anything else is ignored.</summary>
    public static void OpenUrl(string url)
    {
        // Only absolute http and https URLs are handed to explorer. Relative paths, file: and
        // other schemes are dropped.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            OpenWithDefaultApp(uri.AbsoluteUri);
    }

    /// <summary>Save dialog that copies the source file; returns the chosen path.</summary>
    public static string? SaveCopyAs(Window? owner, string sourcePath, string suggestedName,
        string filter = "E-mail message (*.eml)|*.eml|All files (*.*)|*.*")
    {
        var dlg = new SaveFileDialog { FileName = SafeFileName(suggestedName), Filter = filter,
                                       OverwritePrompt = true };
        if (dlg.ShowDialog(owner) != true) return null;
        // The dialog already asked about overwriting, so an existing target is replaced.
        File.Copy(sourcePath, dlg.FileName, overwrite: true);
        return dlg.FileName;
    }

    /// <summary>Save dialog that writes bytes; returns the chosen path.</summary>
    public static string? SaveBytesAs(Window? owner, byte[] data, string suggestedName)
    {
        var dlg = new SaveFileDialog { FileName = SafeFileName(suggestedName),
                                       Filter = "All files (*.*)|*.*", OverwritePrompt = true };
        if (dlg.ShowDialog(owner) != true) return null;
        File.WriteAllBytes(dlg.FileName, data);
        return dlg.FileName;
    }

    public static string SafeFileName(string name)
    {
        // Null or blank names become "message".
        if (string.IsNullOrWhiteSpace(name)) return "message";
        // Each invalid character is replaced by an underscore, so a name is never rejected.
        // Trimming follows, so the 120-character cap counts trimmed text.
        foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        name = name.Trim();
        return name.Length > 120 ? name.Substring(0, 120) : name;
    }

    /// <summary>Folder picker for a path field. <c>null</c> = canceled; otherwise the chosen path.</summary>
    public static string? BrowseFolder(string? current, string description)
    {
        using var dlg = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = description,
            ShowNewFolderButton = true,
        };
        try
        {
            // Environment variables in the current value are expanded, so a field such as
            // %ProgramData%\x opens at the real folder.
            var start = Environment.ExpandEnvironmentVariables((current ?? "").Trim());
            if (Directory.Exists(start)) dlg.SelectedPath = start;
        }
        catch (ArgumentException) { } // an invalid current value just opens at the default root
        return dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK ? dlg.SelectedPath : null;
    }

    /// <summary>Whether a path can reach a Recycle Bin: an absolute local fixed drive. UNC
    /// shares have none.</summary>
    public static bool HasRecycleBin(string path)
    {
        try
        {
            // UNC paths are rejected before GetFullPath. Any exception from an odd path also
            // yields false.
            if (string.IsNullOrEmpty(path) || path.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            var root = Path.GetPathRoot(Path.GetFullPath(path));
            if (string.IsNullOrEmpty(root) || root.StartsWith(@"\\", StringComparison.Ordinal)) return false;
            return new DriveInfo(root).DriveType == DriveType.Fixed;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// Deletes a file, into the Recycle Bin where the volume is a local one. Returns whether the
    /// file went to the bin rather than being removed for good.
    /// </summary>
    public static bool DeleteToRecycleBin(string path)
    {
        // Without a Recycle Bin the file is deleted permanently; the false return tells the caller
        // so.
        if (!HasRecycleBin(path)) { File.Delete(path); return false; }
        FileSystem.DeleteFile(path, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
        return true;
    }

    /// <summary>Reads up to <paramref name="maxBytes"/> from the end of a file with FileShare.ReadWrite
    /// so other processes can still write to it. <paramref name="truncated"/>
    /// is true when the returned text is only the tail of a larger file (the first, partial line is
    /// dropped in that case so the tail starts on a line boundary).</summary>
    public static string ReadTail(string path, long maxBytes, out bool truncated)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        truncated = fs.Length > maxBytes;
        // Seeking into the middle of the file can split a UTF-8 character. The first line is
        // discarded below, so a broken start is never shown.
        if (truncated) fs.Seek(-maxBytes, SeekOrigin.End);
        using var sr = new StreamReader(fs, Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        var text = sr.ReadToEnd();
        if (truncated)
        {
            int nl = text.IndexOf('\n');
            // With no newline in the tail, the whole text is kept, even though it may start
            // mid-line.
            if (nl >= 0) text = text.Substring(nl + 1);
        }
        return text;
    }
}
