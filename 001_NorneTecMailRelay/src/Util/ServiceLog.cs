/*
 * Writes service log lines to as many as three sinks. The console, with a colour per level, and a
 * per-day text file in the configured directory are written under one lock; warnings and errors
 * also go to the Windows event log when not in console mode. Initialize sets the directory and
 * console flag, and until it runs only the event-log path can fire. Messages pass through
 * Sanitize, so control characters are escaped and the length is capped before output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace NorneTec.MailRelay.Util
{
    public static class ServiceLog
    {
        private static readonly object Sync = new object();
        private static string _directory;
        private static bool _console;
        public static LogLevel MinLevel { get; set; } = LogLevel.Info;
        public static string EventSource { get; set; } = "NorneTec.MailRelay";
        public static bool ConsoleEnabled { get { return _console; } }

        /// <summary>Maximum length of a log line (text+detail).</summary>
        public const int MaxMessageLength = 8000;

        public static void Initialize(string directory, bool console)
        {
            _directory = directory;
            _console = console;
            // The directory is kept even if it cannot be created; each later append then fails and
            // that failure is swallowed in Write.
            try { Directory.CreateDirectory(directory); } catch (Exception) { /* logging is disabled */ }
        }

        public static void Debug(string message) { Write(LogLevel.Debug, message, null); }
        public static void Info(string message) { Write(LogLevel.Info, message, null); }
        public static void Warn(string message, Exception ex = null) { Write(LogLevel.Warning, message, ex); }
        public static void Error(string message, Exception ex = null) { Write(LogLevel.Error, message, ex); }

        public static void Write(LogLevel level, string message, Exception ex)
        {
            // Messages below MinLevel are dropped before any formatting is done.
            if (level < MinLevel) return;
            DateTime now = DateTime.Now;
            string text = Sanitize(message + (ex != null ? " | " + ex.GetType().Name + ": " + ex.Message : ""));
            // Local time is used both here and in the file name, and level names are padded to
            // seven characters so the text column lines up.
            string line = now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level.ToString().ToUpperInvariant().PadRight(7) + "] " + text;
            // The lock keeps console colour changes and file appends from concurrent threads from
            // interleaving.
            lock (Sync)
            {
                if (_console)
                {
                    var prev = Console.ForegroundColor;
                    if (level == LogLevel.Error) Console.ForegroundColor = ConsoleColor.Red;
                    else if (level == LogLevel.Warning) Console.ForegroundColor = ConsoleColor.Yellow;
                    else if (level == LogLevel.Debug) Console.ForegroundColor = ConsoleColor.DarkGray;
                    Console.WriteLine(line);
                    Console.ForegroundColor = prev;
                }
                if (_directory != null)
                {
                    try
                    {
                        string path = Path.Combine(_directory, "service-" + now.ToString("yyyyMMdd") + ".log");
                        // Only errors get the full exception text, stack trace included, on the
                        // following lines; file errors are swallowed so they do not reach the
                        // caller.
                        File.AppendAllText(path, line + (ex != null && level == LogLevel.Error ? Environment.NewLine + ex : "") + Environment.NewLine, Encoding.UTF8);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            // Runs outside the lock and is skipped in console mode; the source is never created
            // here, so entries appear only if it already exists. Errors use ID 2000 and warnings
            // 1000.
            if (level >= LogLevel.Warning && !_console)
            {
                try
                {
                    if (EventLog.SourceExists(EventSource))
                        EventLog.WriteEntry(EventSource, text,
                            level == LogLevel.Error ? EventLogEntryType.Error : EventLogEntryType.Warning,
                            level == LogLevel.Error ? 2000 : 1000);
                }
                catch (Exception) { }
            }
        }

        /// <summary>Escapes control characters as \x.. and limits the text to MaxMessageLength.</summary>
        public static string Sanitize(string message)
        {
            if (string.IsNullOrEmpty(message)) return message ?? "";
            StringBuilder sb = null;
            for (int i = 0; i < message.Length; i++)
            {
                char c = message[i];
                // Matches C0 controls, DEL, C1 controls and the Unicode line and paragraph
                // separators.
                bool bad = c < 0x20 || (c >= 0x7f && c <= 0x9f) || c == '\u2028' || c == '\u2029';
                // The builder is created lazily with the clean prefix copied in, so text with no
                // such characters comes back as the same string.
                if (bad && sb == null) sb = new StringBuilder(message, 0, i, message.Length + 16);
                // A tab becomes \x09 and U+2028 becomes \x2028.
                if (bad) sb.Append("\\x").Append(((int)c).ToString(c > 255 ? "X4" : "X2"));
                else if (sb != null) sb.Append(c);
                // The loop stops once the output passes the cap; the last step cuts it to
                // MaxMessageLength and adds "...".
                if ((sb != null ? sb.Length : i) > MaxMessageLength) break;
            }
            string escaped = sb != null ? sb.ToString() : message;
            return escaped.Length <= MaxMessageLength ? escaped : escaped.Substring(0, MaxMessageLength) + "...";
        }

        /// <summary>
        /// Logs through Info, which MinLevel may filter, yet still writes an information entry with
        /// the given ID to the event log whenever not in console mode.
        /// </summary>
        public static void EventInfo(string message, int id = 100)
        {
            message = Sanitize(message);
            Info(message);
            if (_console) return;
            try
            {
                if (EventLog.SourceExists(EventSource)) EventLog.WriteEntry(EventSource, message, EventLogEntryType.Information, id);
            }
            catch (Exception) { }
        }
    }
}
