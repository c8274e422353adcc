/*
 * Plain data classes for the log views: one names a virtual server's log folder, the other
 * describes one log file by path, time and size.
 */
using System;
using System.IO;
using NorneTec.MailRelay.Manager.Services;

namespace NorneTec.MailRelay.Manager.ViewModels
{
    /// <summary>One log folder, labelled by the virtual server that configured it.</summary>
    internal sealed class LogServerOption
    {
        public string Name { get; set; }
        public string Directory { get; set; }
        public bool Enabled { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>One log file.</summary>
    internal sealed class LogFileItem
    {
        public string Path { get; set; }
        public string Name => System.IO.Path.GetFileName(Path);
        public DateTime Modified { get; set; }
        public long Size { get; set; }
        /// <summary>
        /// One-line summary of the modified time and the size as formatted by SizeConverter.Format,
        /// placed between separators.
        /// </summary>
        public string Info => Modified.ToString("yyyy-MM-dd HH:mm") + "  ·  " + SizeConverter.Format(Size);
    }
}
