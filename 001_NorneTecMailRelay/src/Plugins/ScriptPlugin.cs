using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Rewrite;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Plugins
{
    /// <summary>
    /// An external scripting plugin: a .ps1 file run by Windows PowerShell. The message and
    /// the event go as one ASCII JSON object on stdin; the result is whatever JSON object the
    /// script writes to stdout. A script that prints nothing leaves the default behaviour.
    /// </summary>
    internal sealed class ScriptPlugin
    {
        /// <summary>Hard cap on captured stdout per script run, so a runaway script cannot grow memory.</summary>
        private const int MaxOutput = 1024 * 1024;

        public string Path { get; }

        public ScriptPlugin(string path)
        {
            Path = path;
        }

        /// <summary>Which execution policy a .ps1 plugin runs under.</summary>
        internal static string ExecutionPolicy = "AllSigned";

        /// <summary>How long one plugin run may take before the host kills it and moves on with the
        /// default behaviour.</summary>
        internal static TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public async Task<PluginResult> RunAsync(PluginMessage msg, HeaderBlock headers)
        {
            // Code page 28591 is Latin-1. Header values hold one char per raw byte, so this
            // encoding maps them back to the exact bytes and back again.
            var latin1 = Encoding.GetEncoding(28591);
            var input = new ScriptInput
            {
                ServerId = msg.ServerId,
                Source = msg.Source,
                QueueId = msg.QueueId,
                Sender = msg.Sender,
                Recipients = msg.Recipients.ToList(),
                ClientIp = msg.Session?.RemoteAddress?.ToString(),
                Helo = msg.Session?.HeloName,
                User = msg.Session?.User,
                Tls = msg.Session?.IsTls ?? false,
                MessagePath = msg.MessagePath,
                Size = msg.Size,
                Headers = headers?.Fields.Where(f => f.Name != null).Take(1000).Select(f => new ScriptHeader { Name = f.Name, Value = DecodeHeader(latin1, f.Value) }).ToList() ?? new List<ScriptHeader>(),
            };
            var inputJson = ToAsciiJson(input);

            // Make sure a UTF-8 console input encoding does not put a BOM in front of the JSON.
            EnsureNoStdinPreamble();

            // Run the script under Windows PowerShell.
            var psi = new ProcessStartInfo
            {
                FileName = System.IO.Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                Arguments = "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy " + ExecutionPolicy + " -File \"" + Path + "\"",
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8,
                WorkingDirectory = System.IO.Path.GetDirectoryName(Path) ?? Environment.SystemDirectory,
            };
            using (var p = new Process { StartInfo = psi })
            {
                p.Start();
                // Both readers start before stdin is written. A script that fills its stdout or
                // stderr pipe while the host is still writing could otherwise block both sides.
                var stdoutTask = ReadBoundedAsync(p.StandardOutput, MaxOutput);
                var stderrTask = ReadBoundedAsync(p.StandardError, 64 * 1024);
                try
                {
                    var bytes = Encoding.ASCII.GetBytes(inputJson);
                    await p.StandardInput.BaseStream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
                    await p.StandardInput.BaseStream.FlushAsync().ConfigureAwait(false);
                    // Closing stdin gives the script end-of-file, so a script that reads all of
                    // its input can go on.
                    p.StandardInput.BaseStream.Close();
                }
                catch (IOException) { /* child uninterested in input */ }
                // The blocking wait runs on a pool thread so the caller's async flow is not held
                // for up to Timeout.
                var done = await Task.Run(() => p.WaitForExit((int)Timeout.TotalMilliseconds)).ConfigureAwait(false);
                if (!done)
                {
                    try { p.Kill(); } catch (Exception) { }
                    // After the kill, nothing from stdout is used and the message is accepted.
                    ServiceLog.Warn("Script plugin " + Path + " timed out after " + Timeout.TotalSeconds + " s; the message is accepted.");
                    return PluginResult.Continue;
                }
                string stdout = await stdoutTask.ConfigureAwait(false);
                string stderr = await stderrTask.ConfigureAwait(false);
                // A nonzero exit code ignores stdout entirely, even valid JSON, and accepts the
                // message.
                if (p.ExitCode != 0)
                {
                    ServiceLog.Warn("Script plugin " + Path + " failed (exit code " + p.ExitCode + "): " + Shorten(stderr) + " - the message is accepted.");
                    return PluginResult.Continue;
                }

                ScriptOutput output;
                try { output = ParseOutput(stdout); }
                catch (Exception ex)
                {
                    ServiceLog.Warn("Script plugin " + Path + ": invalid JSON output (" + ex.Message + "); the message is accepted.");
                    return PluginResult.Continue;
                }
                if (output == null) // no JSON result: default behaviour
                {
                    ServiceLog.Warn("Script plugin " + Path + " wrote no JSON result (" + Shorten(stdout) + " " + Shorten(stderr) + "); the message is accepted.");
                    return PluginResult.Continue;
                }
                return Apply(output, headers, Path);
            }
        }

        internal static string ToAsciiJson<T>(T value)
        {
            string json;
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(T)).WriteObject(ms, value);
                json = Encoding.UTF8.GetString(ms.ToArray());
            }
            var sb = new StringBuilder(json.Length);
            foreach (char c in json)
            {
                if (c > '~') sb.Append("\\u").Append(((int)c).ToString("x4")); else sb.Append(c);
            }
            return sb.ToString();
        }

        [DataContract]
        internal sealed class ScriptInput
        {
            /// <summary>
            /// Order fixes the field order in the JSON the script receives, from serverId through
            /// headers.
            /// </summary>
            [DataMember(Name = "serverId", Order = 1)] public int ServerId { get; set; }
            [DataMember(Name = "source", Order = 2)] public string Source { get; set; }
            [DataMember(Name = "queueId", Order = 3)] public string QueueId { get; set; }
            [DataMember(Name = "sender", Order = 4)] public string Sender { get; set; }
            [DataMember(Name = "recipients", Order = 5)] public List<string> Recipients { get; set; }
            [DataMember(Name = "clientIp", Order = 6)] public string ClientIp { get; set; }
            [DataMember(Name = "helo", Order = 7)] public string Helo { get; set; }
            [DataMember(Name = "user", Order = 8)] public string User { get; set; }
            [DataMember(Name = "tls", Order = 9)] public bool Tls { get; set; }
            [DataMember(Name = "messagePath", Order = 10)] public string MessagePath { get; set; }
            [DataMember(Name = "size", Order = 11)] public long Size { get; set; }
            [DataMember(Name = "headers", Order = 12)] public List<ScriptHeader> Headers { get; set; }
        }

        [DataContract]
        internal sealed class ScriptHeader
        {
            [DataMember(Name = "name", Order = 1)] public string Name { get; set; }
            [DataMember(Name = "value", Order = 2)] public string Value { get; set; }
        }

        [DataContract]
        internal sealed class ScriptOutput
        {
            /// <summary>
            /// No Order is set here, so the fields may appear in any order and a missing one stays
            /// null.
            /// </summary>
            [DataMember(Name = "action")] public string Action { get; set; }
            [DataMember(Name = "message")] public string Message { get; set; }
            [DataMember(Name = "setHeaders")] public List<ScriptHeader> SetHeaders { get; set; }
            [DataMember(Name = "addHeaders")] public List<ScriptHeader> AddHeaders { get; set; }
            [DataMember(Name = "removeHeaders")] public List<string> RemoveHeaders { get; set; }
        }

        internal static ScriptOutput ParseOutput(string stdout)
        {
            // The script writes nothing but the result JSON; anything else before it is tolerated
            // (noise earlier on stdout) as long as the last JSON line is the result.
            var text = (stdout ?? "").Trim();
            // Output that starts with '{' after trimming is parsed whole, so the result may span
            // several lines. When noise comes first, only a single line that starts with '{' is
            // taken, the last one.
            if (!text.StartsWith("{"))
            {
                var line = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                               .Select(l => l.Trim()).LastOrDefault(l => l.StartsWith("{"));
                // No line starts with '{', so the result is null and the message gets the default
                // behaviour.
                if (line == null) return null;
                text = line;
            }
            using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(text)))
                return (ScriptOutput)new DataContractJsonSerializer(typeof(ScriptOutput)).ReadObject(ms);
        }

        // Header values are handed to the script as UTF-8 when their raw bytes are valid UTF-8,
        // otherwise as they stand.
        private static string DecodeHeader(Encoding latin1, string value)
        {
            // Latin-1 recovers the raw bytes. For example, the stored value "Ã©" gives bytes C3
            // A9, which decode to "é".
            var bytes = latin1.GetBytes(value);
            // throwOnInvalidBytes is true, so bytes that are not valid UTF-8 raise an exception
            // and keep the raw value. Without it they would turn into U+FFFD.
            try { return new UTF8Encoding(false, true).GetString(bytes); }
            catch (DecoderFallbackException) { return value; }
        }

        internal static PluginResult Apply(ScriptOutput o, HeaderBlock headers, string name)
        {
            if (o == null) return PluginResult.Continue;
            if (headers != null)
            {
                try
                {
                    // Removals run first, then sets, then adds. This lets a script remove a name
                    // and add it fresh in one result. Names that fail IsValidName are skipped
                    // silently.
                    foreach (var r in o.RemoveHeaders ?? new List<string>())
                        if (HeaderBlock.IsValidName(r)) headers.Remove(r, null);
                    foreach (var h in o.SetHeaders ?? new List<ScriptHeader>())
                        if (h != null && HeaderBlock.IsValidName(h.Name)) headers.Set(h.Name, ToLatin1(h.Value));
                    foreach (var h in o.AddHeaders ?? new List<ScriptHeader>())
                        if (h != null && HeaderBlock.IsValidName(h.Name)) headers.Add(h.Name, ToLatin1(h.Value));
                }
                catch (ArgumentException ex)
                {
                    ServiceLog.Warn("Script plugin " + name + ": header change ignored: " + ex.Message);
                }
            }
            // A missing, empty or unknown action accepts the message. Case and surrounding spaces
            // are ignored, so " Reject " counts as reject.
            switch ((o.Action ?? "accept").Trim().ToLowerInvariant())
            {
                case "reject": return PluginResult.Reject(o.Message);
                case "defer": return PluginResult.Defer(o.Message);
                default: return PluginResult.Continue;
            }
        }

        private static string ToLatin1(string s)
        {
            // This is the inverse of DecodeHeader. The script's text is cleaned, encoded as UTF-8,
            // and each byte is stored as one Latin-1 char, which matches how header values are
            // held. For example, "é" becomes "Ã©".
            return Encoding.GetEncoding(28591).GetString(Encoding.UTF8.GetBytes(HeaderBlock.CleanValue(s)));
        }

        // Stdin gets ASCII JSON. A UTF-8 console input encoding with a preamble would put a BOM
        // in front of it, so such an encoding is replaced by a BOM-free one before each run.
        private static readonly object ConsoleSync = new object();
        private static void EnsureNoStdinPreamble()
        {
            try
            {
                // The lock keeps concurrent runs from reading and setting the process-wide console
                // encoding at the same time.
                lock (ConsoleSync)
                {
                    var current = Console.InputEncoding;
                    // Code page 65001 is UTF-8. Only a UTF-8 encoding that has a preamble is
                    // replaced; any other input encoding is left as it is.
                    if (current.CodePage == 65001 && current.GetPreamble().Length > 0)
                    {
                        Console.InputEncoding = new UTF8Encoding(false);
                    }
                }
            }
            catch (Exception) { /* a host with no console at all: there is no preamble to clear */ }
        }

        private static string Shorten(string s)
        {
            s = (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
            // This caps text for the log at 300 chars. A 1000-char stderr logs its first 300 chars
            // followed by "...".
            return s.Length <= 300 ? s : s.Substring(0, 300) + "...";
        }

        /// <summary>Reads the stream to the end, keeping at most <paramref name="max"/> characters (the rest is
        /// drained and dropped, so a chatty script cannot block on a full pipe or grow memory).</summary>
        private static async Task<string> ReadBoundedAsync(StreamReader reader, int max)
        {
            var sb = new StringBuilder();
            var buf = new char[4096];
            int n;
            while ((n = await reader.ReadAsync(buf, 0, buf.Length).ConfigureAwait(false)) > 0)
            {
                // Once max chars are kept, later reads are still consumed and discarded, so the
                // child never stalls on a full pipe.
                if (sb.Length < max) sb.Append(buf, 0, Math.Min(n, max - sb.Length));
            }
            return sb.ToString();
        }
    }
}
