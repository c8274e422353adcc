using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Server;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorneTec.MailRelay.Tests
{
    /// <summary>A RelayEngine started in-process on a free loopback port, with its folders in a temporary
    /// directory; the configuration is the README's example: one server, one Local domain, 127.0.0.1 may relay.</summary>
    internal sealed class TestRelay : IDisposable
    {
        static TestRelay() { Encoding.RegisterProvider(CodePagesEncodingProvider.Instance); }

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "mrtest-" + Guid.NewGuid().ToString("N"));
        public readonly RelayConfig Config;
        public readonly int Port = FreePort();
        public RelayEngine Engine;

        public TestRelay(Action<RelayConfig, VirtualServerConfig> configure = null)
        {
            Directory.CreateDirectory(Dir);
            Config = RelayConfig.CreateDefault();
            Config.Global.DataDirectory = Path.Combine(Dir, "data");
            Config.Global.TrackingLogDirectory = Path.Combine(Dir, "tracking");
            VirtualServerConfig vs = Server;
            vs.Bindings[0].Address = "127.0.0.1";
            vs.Bindings[0].Port = Port;
            vs.Fqdn = "relay.test";
            vs.Folders.Pickup = Path.Combine(Dir, "pickup");
            vs.Folders.Queue = Path.Combine(Dir, "queue");
            vs.Folders.Drop = Path.Combine(Dir, "drop");
            vs.Folders.Badmail = Path.Combine(Dir, "badmail");
            vs.Logging.Directory = Path.Combine(Dir, "protocol");
            vs.Domains.Clear();
            vs.Domains.Add(new DomainConfig { Name = "relay.test", Type = DomainType.Local });
            vs.Access.Relay.Entries.Clear();
            vs.Access.Relay.Entries.Add("127.0.0.1");
            configure?.Invoke(Config, vs);
            ConfigStore.Save(Config, ConfigPath);
        }

        public VirtualServerConfig Server => Config.VirtualServers[0];
        public string ConfigPath => Path.Combine(Dir, "MailRelay.config");
        public string Folder(string name) => Path.Combine(Dir, name);

        public TestRelay Start()
        {
            Engine = new RelayEngine(ConfigPath, enableAdminPipe: false);
            Engine.Start();
            return this;
        }

        public Smtp Connect(string from = null) => new Smtp(Port, from == null ? null : IPAddress.Parse(from));

        /// <summary>Waits until a file matching the pattern is in the folder, and returns it.</summary>
        public string WaitForFile(string folder, string pattern = "*", int seconds = 15)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < end)
            {
                string path = Directory.Exists(folder) ? Directory.GetFiles(folder, pattern).FirstOrDefault() : null;
                if (path != null) return path;
                Thread.Sleep(100);
            }
            throw new TimeoutException("No " + pattern + " in " + folder + "; tracking log: " + TrackingText());
        }

        /// <summary>Puts a file into the pickup folder as a writer should: written under .tmp, then renamed
        /// (off Windows nothing keeps the watcher from taking a file that is still being written).</summary>
        public void Pickup(string name, string text)
        {
            string tmp = Path.Combine(Folder("pickup"), name + ".tmp");
            File.WriteAllText(tmp, text);
            File.Move(tmp, Path.Combine(Folder("pickup"), name));
        }

        /// <summary>The text of the (first) message in the drop folder, once it is there.</summary>
        public string DropText() => File.ReadAllText(WaitForFile(Folder("drop"), "*.eml"));

        /// <summary>Waits until the condition holds; throws naming what was awaited.</summary>
        public static void WaitFor(Func<bool> done, string what = "condition", int seconds = 20)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.UtcNow > end) throw new TimeoutException(what + " not met in " + seconds + " s");
                Thread.Sleep(50);
            }
        }

        /// <summary>Runs a test as the Professional edition (LicenseState.TestOverride), reset afterwards.</summary>
        public static void Pro(Action test)
        {
            Pro(true);
            try { test(); }
            finally { Pro(false); }
        }

        /// <summary>Switches the Professional edition on or off (LicenseState.TestOverride).</summary>
        public static void Pro(bool on) { LicenseState.TestOverride = on ? new LicenseInfo { Edition = Edition.Professional } : null; }

        public string TrackingText()
        {
            string dir = Folder("tracking");
            return Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText)) : "";
        }

        /// <summary>The service log (data/Logs) as far as it is written.</summary>
        public string ServiceLogText()
        {
            string dir = Path.Combine(Config.Global.DataDirectory, "Logs");
            return Directory.Exists(dir) ? string.Concat(Directory.GetFiles(dir).Select(File.ReadAllText)) : "";
        }

        public void Dispose()
        {
            try { Engine?.Stop(); } catch { }
            try { Directory.Delete(Dir, true); } catch { }
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }
    }

    /// <summary>A minimal SMTP client: sends a line, returns the whole (multi-line) reply.</summary>
    internal sealed class Smtp : IDisposable
    {
        public readonly TcpClient Client;
        public Stream Stream;
        private StreamReader _reader;

        public Smtp(int port, IPAddress from = null)
        {
            Client = from == null ? new TcpClient() : new TcpClient(new IPEndPoint(from, 0));
            Client.Connect(IPAddress.Loopback, port);
            Client.ReceiveTimeout = 20000;
            Stream = Client.GetStream();
            _reader = new StreamReader(Stream, Encoding.Latin1);
            Greeting = Read();
        }

        public string Greeting { get; }

        /// <summary>Replaces the stream (after STARTTLS).</summary>
        public void Wrap(Stream s)
        {
            Stream = s;
            _reader = new StreamReader(s, Encoding.Latin1);
        }

        public string Read()
        {
            var sb = new StringBuilder();
            string line;
            while ((line = _reader.ReadLine()) != null)
            {
                sb.Append(line).Append('\n');
                if (line.Length < 4 || line[3] != '-') break;
            }
            return sb.ToString();
        }

        public string Send(string line)
        {
            Raw(line + "\r\n");
            return Read();
        }

        public void Raw(string text)
        {
            byte[] b = Encoding.Latin1.GetBytes(text);
            Stream.Write(b, 0, b.Length);
            Stream.Flush();
        }

        /// <summary>EHLO, MAIL, RCPT for each recipient, DATA; returns the reply to the final dot.</summary>
        public string SendMail(string from, string[] to, string body, string subject = "Test")
        {
            Assert.StartsWith("250", Send("EHLO client.test"));
            Assert.StartsWith("250", Send("MAIL FROM:<" + from + ">"));
            foreach (string r in to) Assert.StartsWith("250", Send("RCPT TO:<" + r + ">"));
            Assert.StartsWith("354", Send("DATA"));
            return Send("From: <" + from + ">\r\nTo: <" + to[0] + ">\r\nSubject: " + subject + "\r\n\r\n" + body + "\r\n.");
        }

        public void Dispose()
        {
            try { Client.Dispose(); } catch { }
        }
    }
}
