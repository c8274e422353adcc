/*
 * Writes one protocol log entry per call for a virtual server, either as a text line in W3C, NCSA
 * or IIS form or as a row inserted over ODBC. Write takes the lock and picks the path by format. A
 * text entry is built by Line, with every value cleaned by V. WriteLine then asks FileName for the
 * current file and reopens through Open when the name changes; Open also writes the W3C header and
 * removes expired files. A failure is caught, resets the writer and connection, and starts a
 * 30-second retry window for ODBC. After Close, every later Write returns without writing.
 */
using System;
using System.Data.Odbc;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Logging
{
    /// <summary>
    /// IIS-style protocol log of one virtual server: W3C extended, NCSA or IIS log files, or rows in an
    /// ODBC table (schema of the IIS logtemp.sql). Called from many session threads; never throws.
    /// </summary>
    public sealed class ProtocolLog
    {
        /// <summary>
        /// Used when W3CFields is blank; the order here is the column order of each W3C line and of
        /// the #Fields header.
        /// </summary>
        private const string DefaultFields = "date time c-ip cs-username s-sitename s-computername s-ip s-port cs-method cs-uri-query sc-status sc-bytes cs-bytes time-taken";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        /// <summary>
        /// Guards every mutable field below; Write and Close both hold it.
        /// </summary>
        private readonly object _sync = new object();
        private readonly ProtocolLogConfig _cfg;
        private readonly string _format;
        private readonly string _directory;
        private readonly string[] _fields;
        private readonly string _site;
        /// <summary>
        /// _writer and _name describe the open file; WriteLine compares _name with the freshly
        /// computed name to detect a rollover.
        /// </summary>
        private StreamWriter _writer;
        private string _name;
        /// <summary>
        /// Zero means the existing size-rollover files have not been scanned yet.
        /// </summary>
        private int _sizeIndex;
        private OdbcConnection _odbc;
        /// <summary>
        /// Only consulted for ODBC while no connection is open; its default lets the first attempt
        /// through.
        /// </summary>
        private DateTime _retryUtc;
        private bool _failing, _closed;

        public ProtocolLog(ProtocolLogConfig cfg, int serverId)
        {
            _cfg = cfg;
            // Format matching ignores case and surrounding spaces, so " ncsa" selects NCSA.
            string format = (cfg.Format ?? "").Trim().ToUpperInvariant();
            // Unknown formats are logged as W3C, as the Manager shows them.
            _format = format == "NCSA" || format == "IIS" || format == "ODBC" ? format : "W3C";
            _directory = ConfigStore.Expand(cfg.Directory);
            // Spaces, commas, semicolons and tabs all separate names, so "date,time c-ip" gives
            // three fields.
            _fields = (string.IsNullOrWhiteSpace(cfg.W3CFields) ? DefaultFields : cfg.W3CFields)
                .Split(new[] { ' ', ',', ';', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // For example, server 3 logs as SMTPSVC3 in the site name fields and in the ODBC
            // service column.
            _site = "SMTPSVC" + serverId;
        }

        public void Write(string clientIp, string userName, string serverIp, int serverPort, string method, string uriQuery,
            int status, long bytesSent, long bytesReceived, long timeTakenMs)
        {
            // One timestamp is taken per entry so the file name, the line and the row all agree.
            if (!_cfg.Enabled) return;
            DateTime utc = DateTime.UtcNow;
            lock (_sync)
            {
                if (_closed) return;
                try
                {
                    if (_format == "ODBC")
                    {
                        // A dead data source is tried again only every 30 seconds, so sessions are not slowed down.
                        if (_odbc == null && utc < _retryUtc) return;
                        WriteRow(utc, clientIp, userName, serverIp, method, uriQuery, status, bytesSent, bytesReceived, timeTakenMs);
                    }
                    else
                    {
                        WriteLine(utc, Line(utc, clientIp, userName, serverIp, serverPort, method, uriQuery, status, bytesSent, bytesReceived, timeTakenMs));
                    }
                    // Success clears the flag, so the next failure after a recovery is reported
                    // again.
                    _failing = false;
                }
                catch (Exception ex)
                {
                    // Logging must never break a session; a run of failures is reported once.
                    if (!_failing) ServiceLog.Warn("Protocol log (" + _site + ", " + _format + "): writing failed.", ex);
                    _failing = true;
                    // Reset closes the file too, so the next text entry reopens it and writes a
                    // fresh W3C header.
                    _retryUtc = utc.AddSeconds(30);
                    Reset();
                }
            }
        }

        public void Close()
        {
            lock (_sync)
            {
                _closed = true;
                // Reset runs under the lock so no Write is using the writer or the connection
                // while they are disposed.
                Reset();
            }
        }

        /// <summary>
        /// Dispose errors are ignored; clearing _name makes the next WriteLine call Open even if
        /// the name is unchanged.
        /// </summary>
        private void Reset()
        {
            try { _writer?.Dispose(); } catch (Exception) { }
            try { _odbc?.Dispose(); } catch (Exception) { }
            _writer = null;
            _name = null;
            _odbc = null;
        }

        private string Line(DateTime utc, string clientIp, string userName, string serverIp, int serverPort, string method,
            string uriQuery, int status, long bytesSent, long bytesReceived, long timeTakenMs)
        {
            // NCSA and IIS lines use local time; W3C lines use UTC.
            DateTime local = utc.ToLocalTime();
            if (_format == "NCSA")
            {
                // The TimeSpan format prints no sign, so it is added by hand: an offset of minus
                // five hours gives "-0500".
                TimeSpan offset = TimeZoneInfo.Local.GetUtcOffset(utc);
                return V(clientIp, ' ') + " - " + V(userName, ' ') + " [" + local.ToString("dd/MMM/yyyy:HH:mm:ss ", Inv)
                    + (offset < TimeSpan.Zero ? "-" : "+") + offset.ToString("hhmm", Inv) + "] \""
                    + V(method, '"') + " " + V(uriQuery, '"') + " SMTP\" " + status.ToString(Inv) + " " + bytesSent.ToString(Inv);
            }
            if (_format == "IIS")
            {
                // Fifteen comma-separated values with a trailing comma; the win32 status is always
                // 0 and the target is "-".
                return string.Join(", ", V(clientIp, ','), V(userName, ','), local.ToString("M/d/yyyy", Inv), local.ToString("H:mm:ss", Inv),
                    _site, Environment.MachineName, V(serverIp, ','), timeTakenMs.ToString(Inv), bytesReceived.ToString(Inv),
                    bytesSent.ToString(Inv), status.ToString(Inv), "0", V(method, ','), "-", V(uriQuery, ',')) + ",";
            }
            // W3C: times are UTC, as IIS writes them.
            return string.Join(" ", _fields.Select(f => V(Field(f), ' ')));

            string Field(string name)
            {
                // Field names match without regard to case.
                switch (name.ToLowerInvariant())
                {
                    case "date": return utc.ToString("yyyy-MM-dd", Inv);
                    case "time": return utc.ToString("HH:mm:ss", Inv);
                    case "c-ip": return clientIp;
                    case "cs-username": return userName;
                    case "s-sitename": return _site;
                    case "s-computername": return Environment.MachineName;
                    case "s-ip": return serverIp;
                    case "s-port": return serverPort.ToString(Inv);
                    case "cs-method": return method;
                    case "cs-uri-query": return uriQuery;
                    case "sc-status": return status.ToString(Inv);
                    case "sc-win32-status": return "0";
                    case "sc-bytes": return bytesSent.ToString(Inv);
                    case "cs-bytes": return bytesReceived.ToString(Inv);
                    case "time-taken": return timeTakenMs.ToString(Inv);
                    case "cs-version": return "SMTP";
                    // cs-uri-stem, cs-host and the HTTP header fields have no SMTP value.
                    default: return null;
                }
            }
        }

        /// <summary>A field value: "-" when empty; control characters and the format's separator become '+'.</summary>
        private static string V(string value, char separator)
        {
            // For example V(null, ' ') gives "-", and V("a b", ' ') gives "a+b".
            if (string.IsNullOrEmpty(value)) return "-";
            var sb = new StringBuilder(value.Length);
            foreach (char c in value) sb.Append(c < 0x20 || c == 0x7f || c == separator ? '+' : c);
            return sb.ToString();
        }

        private void WriteLine(DateTime utc, string line)
        {
            // The +2 counts the CRLF line end; the byte count matters only for size rollover.
            string name = FileName(utc, Encoding.UTF8.GetByteCount(line) + 2);
            if (_writer == null || name != _name) Open(name, utc);
            _writer.WriteLine(line);
        }

        /// <summary>IIS file names: ex/nc/in plus the period, or extend#/ncsa#/inetsv# for size and unlimited rollover.</summary>
        private string FileName(DateTime utc, int bytes)
        {
            // UseLocalTime affects file names only, not the times inside W3C lines.
            DateTime t = _cfg.UseLocalTime ? utc.ToLocalTime() : utc;
            string prefix = _format == "NCSA" ? "nc" : _format == "IIS" ? "in" : "ex";
            switch (_cfg.Rollover)
            {
                case LogRollover.Hourly: return prefix + t.ToString("yyMMddHH", Inv) + ".log";
                case LogRollover.Daily: return prefix + t.ToString("yyMMdd", Inv) + ".log";
                case LogRollover.Weekly:
                    // Week of the month: day 10 of a month that starts on a Wednesday (3) gives
                    // (10+3-1)/7+1 = 2, written "02".
                    int week = (t.Day + (int)new DateTime(t.Year, t.Month, 1).DayOfWeek - 1) / 7 + 1;
                    return prefix + t.ToString("yyMM", Inv) + week.ToString("00", Inv) + ".log";
                case LogRollover.Monthly: return prefix + t.ToString("yyMM", Inv) + ".log";
            }
            string stem = _format == "NCSA" ? "ncsa" : _format == "IIS" ? "inetsv" : "extend";
            // Unlimited rollover, and any value not handled above, keeps writing to the file
            // numbered 1.
            if (_cfg.Rollover != LogRollover.Size) return stem + "1.log";
            if (_sizeIndex == 0)
            {
                // Continue with the highest existing number after a restart.
                _sizeIndex = 1;
                if (Directory.Exists(_directory))
                {
                    foreach (string f in Directory.GetFiles(_directory, stem + "*.log"))
                    {
                        int n;
                        // NumberStyles.None admits digits only, so "extend12.log" yields 12 and
                        // names with other suffixes are skipped.
                        if (int.TryParse(Path.GetFileNameWithoutExtension(f).Substring(stem.Length), NumberStyles.None, Inv, out n))
                            _sizeIndex = Math.Max(_sizeIndex, n);
                    }
                }
            }
            // A MaxSizeMB below 1 counts as 1 MB.
            long max = Math.Max(1, _cfg.MaxSizeMB) * 1024L * 1024L;
            string current = Path.Combine(_directory, stem + _sizeIndex.ToString(Inv) + ".log");
            // The open writer's stream length is used when available; otherwise the size of the
            // file on disk, or 0 if it does not exist.
            long length = _writer != null ? _writer.BaseStream.Length : (File.Exists(current) ? new FileInfo(current).Length : 0);
            // Advances only when the file already has data, so an oversized line still goes into
            // an empty file; for a 1 MB limit, 1,048,000 bytes plus a 600-byte line moves to the
            // next number.
            if (length > 0 && length + bytes > max) _sizeIndex++;
            return stem + _sizeIndex.ToString(Inv) + ".log";
        }

        private void Open(string name, DateTime utc)
        {
            Reset();
            Directory.CreateDirectory(_directory);
            // Append continues an existing file after a restart; the sharing flags let other
            // processes read or delete it while it is open.
            var fs = new FileStream(Path.Combine(_directory, name), FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            // AutoFlush puts each line on disk at once, and lines end in CRLF.
            _writer = new StreamWriter(fs, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\r\n" };
            _name = name;
            if (_format == "W3C")
            {
                // The header starts every new file and every restart of the log, so a field change is visible.
                _writer.WriteLine("#Software: NorneTec MailRelay " + RelayEngine.Version);
                _writer.WriteLine("#Version: 1.0");
                _writer.WriteLine("#Date: " + utc.ToString("yyyy-MM-dd HH:mm:ss", Inv));
                _writer.WriteLine("#Fields: " + string.Join(" ", _fields));
            }
            // Expired files are removed only when a file is opened, not on every entry.
            DeleteOld(utc);
        }

        private void DeleteOld(DateTime utc)
        {
            // Zero or negative retention keeps every file.
            if (_cfg.RetentionDays <= 0) return;
            string prefix = _format == "NCSA" ? "nc" : _format == "IIS" ? "in" : "ex";
            // The pattern also matches the size and unlimited names, because extend, ncsa and
            // inetsv begin with ex, nc and in.
            foreach (FileInfo f in new DirectoryInfo(_directory).GetFiles(prefix + "*.log"))
            {
                // The current file is never deleted, whatever its age.
                if (f.Name == _name || f.LastWriteTimeUtc >= utc.AddDays(-_cfg.RetentionDays)) continue;
                try { f.Delete(); }
                catch (Exception ex) { ServiceLog.Debug("Protocol log: cannot delete " + f.FullName + ": " + ex.Message); }
            }
        }

        private void WriteRow(DateTime utc, string clientIp, string userName, string serverIp, string method, string uriQuery,
            int status, long bytesSent, long bytesReceived, long timeTakenMs)
        {
            // The connection opens lazily; if opening fails it is disposed and the exception
            // reaches Write, which starts the 30-second wait.
            if (_odbc == null)
            {
                var csb = new OdbcConnectionStringBuilder(_cfg.OdbcConnectionString ?? "");
                // A stored protected password replaces any PWD given in the connection string.
                if (!string.IsNullOrEmpty(_cfg.ProtectedOdbcPassword)) csb["PWD"] = ConfigStore.UnprotectSecret(_cfg.ProtectedOdbcPassword);
                var conn = new OdbcConnection(csb.ConnectionString) { ConnectionTimeout = 5 };
                try { conn.Open(); }
                catch (Exception) { conn.Dispose(); throw; }
                _odbc = conn;
            }
            // The table name cannot be a parameter; it must be a plain (optionally qualified or quoted) identifier.
            string table = (_cfg.OdbcTable ?? "").Trim();
            // Checked on every row: "dbo.InternetLog" passes, while a name containing spaces or
            // semicolons throws and is handled like any other write failure.
            if (!Regex.IsMatch(table, @"^[\w.\[\]""`]+$")) throw new InvalidOperationException("Invalid ODBC table name: " + table);
            using (OdbcCommand cmd = _odbc.CreateCommand())
            {
                // Parameters are positional, so the value array below must keep exactly this
                // column order.
                cmd.CommandText = "INSERT INTO " + table + " (ClientHost, username, LogTime, service, machine, serverip, processingtime,"
                    + " bytesrecvd, bytessent, servicestatus, win32status, operation, target, parameters) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?, ?)";
                cmd.CommandTimeout = 5;
                object[] values =
                {
                    S(clientIp), S(userName), utc.ToLocalTime(), _site, Environment.MachineName, S(serverIp), I(timeTakenMs),
                    I(bytesReceived), I(bytesSent), status, 0, S(method), "-", S(uriQuery)
                };
                foreach (object v in values) cmd.Parameters.Add(new OdbcParameter { Value = v });
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>The varchar(255) columns of the IIS schema.</summary>
        private static string S(string value) => string.IsNullOrEmpty(value) ? "-" : value.Length > 255 ? value.Substring(0, 255) : value;

        /// <summary>
        /// Clamps to the int range: negative values become 0 and anything above int.MaxValue
        /// becomes int.MaxValue.
        /// </summary>
        private static int I(long value) => (int)Math.Min(Math.Max(value, 0), int.MaxValue);
    }
}
