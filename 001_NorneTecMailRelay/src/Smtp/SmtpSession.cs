/*
 * Handles one inbound SMTP connection from accept to close. RunAsync resolves the client name,
 * applies connection control, relay and protection checks and plugin verdicts, optionally starts
 * implicit TLS, then greets and hands over to CommandLoopAsync, which sends each command line to
 * its handler. MAIL, RCPT and DATA or BDAT build transaction state in instance fields, and
 * FinishMessageAsync turns that state into a QueuedMessage, runs it through the submission
 * pipeline and hands it to delivery before ResetTransaction clears it. STARTTLS and AUTH change
 * _ssl, _helo and _authUser, which later commands read for relay rights, advertised extensions and
 * header text. Every reply goes through ReplyAsync or ReplyMultiAsync, which log it using the
 * verb, argument, stopwatch and byte counters the command loop records before dispatch.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Licensing;
using NorneTec.MailRelay.Logging;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Plugins;
using NorneTec.MailRelay.Protection;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Rewrite;
using NorneTec.MailRelay.Server;
using NorneTec.MailRelay.Tracking;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Smtp
{
    /// <summary>One inbound SMTP conversation (RFC 5321). Runs as its own task in the listener; errors are
    /// contained and logged without affecting the rest of the server.</summary>
    public sealed class SmtpSession
    {
        /// <summary>
        /// Longest command line read by the command loop and by the PLAIN/LOGIN prompts; a longer
        /// line makes ReadLineAsync throw InvalidDataException, which the loop answers with 500
        /// before reading on.
        /// </summary>
        private const int MaxCommandLine = 4096;
        /// <summary>Longest accepted line (base64) during SMTP AUTH, NTLM Type 1/3 messages need several kilobytes.</summary>
        private const int MaxAuthLine = 96 * 1024;
        /// <summary>Maximum number of NTLM/GSSAPI token exchange rounds in one SMTP AUTH before it is answered with 501.</summary>
        private const int MaxSaslRounds = 10;
        /// <summary>Maximum number of successfully started ETRN/TURN batches per TCP session (RFC 1985 queue bombing),
        /// prevents re-releasing the same queued messages thousands of times.</summary>
        private const int MaxEtrnPerSession = 10;
        /// <summary>Name of the protection header, client-supplied copies of it are never trusted.</summary>
        private const string ProtectionHeader = "X-MailRelay-Protection";
        /// <summary>
        /// Hostname syntax used only by ETRN: dot-separated labels of 1 to 63 letters, digits or
        /// hyphens, none starting or ending with a hyphen; the pattern sets no total length, which
        /// ETRN caps at 255 separately.
        /// </summary>
        private static readonly Regex DomainSyntax =
            new Regex(@"^[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?(\.[A-Za-z0-9]([A-Za-z0-9-]{0,61}[A-Za-z0-9])?)*$",
                RegexOptions.CultureInvariant);

        /// <summary>
        /// Set once in the constructor: the owning virtual server (config, routing, protection,
        /// logs, delivery), the accepted socket, the listener binding that selects implicit TLS or
        /// STARTTLS, and the listener's cancellation token.
        /// </summary>
        private readonly VirtualServerHost _host;
        private readonly TcpClient _client;
        private readonly BindingConfig _binding;
        private readonly CancellationToken _ct;

        /// <summary>
        /// _io wraps the socket stream and is switched to the SslStream after a successful
        /// handshake; _ssl is set when a handshake starts, and a failed handshake ends the session,
        /// so later code treats a non-null _ssl as TLS being active.
        /// </summary>
        private SmtpStream _io;
        private SslStream _ssl;
        /// <summary>
        /// Remote address with IPv4-mapped IPv6 folded to plain IPv4, so protection, rate and
        /// lockout tables key an IPv4 client the same way whichever address family the listener
        /// uses.
        /// </summary>
        private IPAddress _ip;
        /// <summary>
        /// _helo is null until a valid HELO/EHLO and again after STARTTLS, and MAIL, AUTH and ETRN
        /// answer 503 while it is null; _esmtp records that EHLO rather than HELO was used, which
        /// AUTH requires.
        /// </summary>
        private string _helo;
        private bool _esmtp;
        /// <summary>
        /// Null until AUTH succeeds; once set it lifts the anonymous-sender restriction, skips the
        /// per-hour rate, SPF and greylisting checks, and can grant relay when authenticated relay
        /// is allowed.
        /// </summary>
        private string _authUser;
        /// <summary>
        /// Counts failed AUTH attempts on this connection only, for the growing delay and
        /// MaxAuthFailures; the per-address lockout is kept separately by AuthFailureTracker.
        /// </summary>
        private int _authFailures;
        /// <summary>
        /// _messages counts messages queued on this connection against MaxMessagesPerConnection;
        /// _sessionBytes sums DATA and BDAT sizes against MaxSessionSizeKB.
        /// </summary>
        private int _messages;
        private long _sessionBytes;
        /// <summary>
        /// Verified reverse-DNS name, or null when no lookup was needed or none verified; used by
        /// connection control, relay list, protection exemption and the Received header.
        /// </summary>
        private string _clientHost;
        /// <summary>
        /// Taken from the relay list once at connect time and never recomputed; it is one of the
        /// three ways RcptAsync grants relay.
        /// </summary>
        private bool _relayGranted;
        /// <summary>True while protection is active for this client, exempted clients are never delayed.</summary>
        private bool _protActive;
        /// <summary>
        /// Set only after TryRegisterConnection accepted the connection, so the finally block in
        /// RunAsync unregisters exactly the connections that were registered.
        /// </summary>
        private bool _protRegistered;
        /// <summary>Number of ETRN/TURN triggered deliveries performed during this session.</summary>
        private int _etrnCount;

        /// <summary>
        /// _inTransaction is set by a successful MAIL and cleared by ResetTransaction; _sender is
        /// empty for the null reverse-path; _mailParams keeps the MAIL parameters, which are read
        /// again for RET, ENVID and BODY when the message is queued.
        /// </summary>
        private bool _inTransaction;
        private string _sender;
        private Dictionary<string, string> _mailParams;
        /// <summary>
        /// One entry per accepted RCPT; FinishMessageAsync copies the entries into the queued
        /// message, so clearing this list afterwards leaves the queued recipients intact.
        /// </summary>
        private readonly List<QueuedRecipient> _recipients = new List<QueuedRecipient>();
        /// <summary>
        /// BDAT state spans several BDAT commands: the temp path and open stream exist from the
        /// first chunk until LAST or an abort, _bdatSize sums the declared chunk sizes, and
        /// _bdatFailed marks a size overrun so later chunks are read off the wire and discarded.
        /// </summary>
        private string _bdatTemp;
        private FileStream _bdatStream;
        private long _bdatSize;
        private bool _bdatFailed;

        /// <summary>Tags found by the connect checks, written as an X-MailRelay-Protection header.</summary>
        private readonly List<string> _sessionTags = new List<string>();
        /// <summary>Tags of the current message transaction (SPF), written as an X-MailRelay-Protection header.</summary>
        private readonly List<string> _txTags = new List<string>();
        /// <summary>
        /// Records whether MessagePrefix wrote our own protection header into the spool file, so
        /// FinishMessageAsync allows one copy and StripForeignProtectionHeaders keeps it.
        /// </summary>
        private bool _wroteProtectionHeader;
        /// <summary>
        /// Linked with the listener token in RunAsync, so either Kill for this session or a
        /// server-wide shutdown cancels pending reads and writes.
        /// </summary>
        private readonly CancellationTokenSource _kill = new CancellationTokenSource();

        /// <summary>
        /// Short session id: the first 10 hex digits of a GUID in N format, used in the error log
        /// and passed to plugins.
        /// </summary>
        public string Id { get; } = Guid.NewGuid().ToString("N").Substring(0, 10);
        public DateTime StartedUtc { get; } = DateTime.UtcNow;
        public IPEndPoint Remote { get; }
        public IPEndPoint Local { get; }
        public string HeloName => _helo;
        public string User => _authUser;
        public int MessageCount => _messages;
        /// <summary>
        /// Null without TLS; otherwise the protocol text, then cipher algorithm and strength joined
        /// by a slash, written to tracking events and the STARTTLS log entry.
        /// </summary>
        public string TlsInfo => _ssl == null ? null
            : TlsSupport.Describe(_ssl.SslProtocol) + " " + _ssl.CipherAlgorithm + "/" + _ssl.CipherStrength;

        /// <summary>
        /// These read through _host on every access rather than keeping a copy in the session.
        /// </summary>
        private VirtualServerConfig Cfg => _host.Config;
        private string Fqdn => _host.Fqdn;
        private ProtectionService Prot => _host.Protection;

        public SmtpSession(VirtualServerHost host, TcpClient client, BindingConfig binding, CancellationToken ct)
        {
            _host = host;
            _client = client;
            _binding = binding;
            _ct = ct;
            // Both endpoints are read once here and reused by every log, tracking and plugin entry
            // for this session.
            Remote = (IPEndPoint)client.Client.RemoteEndPoint;
            Local = (IPEndPoint)client.Client.LocalEndPoint;
        }

        /// <summary>Tells the session to stop reading and abort as soon as possible (service shutdown).</summary>
        public void Kill() => _kill.Cancel();

        // ------------------------------------------------------------------ connection

        public async Task RunAsync()
        {
            // The linked token fires for either the listener token or Kill; the linked source is
            // disposed when RunAsync ends.
            using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(_ct, _kill.Token))
            {
                CancellationToken ct = linked.Token;
                try
                {
                    _client.NoDelay = true;
                    Stream raw = _client.GetStream();
                    // Read and write timeout is the configured connection timeout with a 30 second
                    // floor: 10 configured gives 30000 ms, 120 gives 120000 ms.
                    _io = new SmtpStream(raw) { TimeoutMs = Math.Max(30, Cfg.ConnectionTimeoutSeconds) * 1000 };
                    _ip = Remote.Address.IsIPv4MappedToIPv6 ? Remote.Address.MapToIPv4() : Remote.Address;

                    // Reverse DNS: only a verified PTR name (forward lookup must contain the same IP) is used.
                    bool protActive = _host.Protection.Active;
                    // The reverse lookup runs only when some consumer needs a name; otherwise
                    // _clientHost stays null and name-based rules see no name.
                    if (Cfg.Delivery.ReverseDnsLookup || _host.ConnectionControl.NeedsReverseDns || _host.RelayList.NeedsReverseDns
                        || (protActive && _host.Protection.NeedsReverseDns))
                    {
                        _clientHost = await ClientNameResolver.VerifiedNameAsync(_ip).ConfigureAwait(false);
                    }

                    // Connection control runs before anything is sent, so a denied client gets
                    // only the 554 line; the "-" method logs this reply as +Response rather than
                    // under a command verb.
                    if (!_host.ConnectionControl.IsGranted(_ip, _clientHost))
                    {
                        await ReplyAsync(554, "5.7.1 Access denied", "-", ct).ConfigureAwait(false);
                        Track("Reject", null, "Connection refused by connection control");
                        return;
                    }

                    // Relay rights are computed before the exemption check because IsExempt takes
                    // them as input; both stay fixed for the rest of the session.
                    _relayGranted = _host.RelayList.IsGranted(_ip, _clientHost);
                    _protActive = protActive && !_host.Protection.IsExempt(_ip, _clientHost, _relayGranted);

                    // Protection runs before the plugin hook and before the greeting; a false
                    // result means ProtectConnectionAsync has already sent the refusal.
                    if (_protActive)
                    {
                        if (!await ProtectConnectionAsync(ct).ConfigureAwait(false))
                            return;
                    }

                    // A plugin Reject maps to 554 5.7.1 and any other non-Allow action to 421
                    // 4.7.0, so the client can tell a permanent refusal from one worth retrying.
                    if (PluginsActive)
                    {
                        (PluginResult verdict, string plugin) = await PluginHost.Current.OnConnectAsync(PluginInfo()).ConfigureAwait(false);
                        if (verdict.Action != PluginAction.Allow)
                        {
                            string text = PluginHost.ReplyText(verdict.Message, "Connection refused by policy");
                            await ReplyAsync(verdict.Action == PluginAction.Reject ? 554 : 421,
                                (verdict.Action == PluginAction.Reject ? "5.7.1 " : "4.7.0 ") + text, "-", ct).ConfigureAwait(false);
                            Track("Reject", null, "Connection refused by plugin " + plugin + ": " + text);
                            return;
                        }
                    }

                    // On an implicit TLS listener the handshake comes before the 220 greeting, so
                    // the greeting and everything after it go over TLS; with no certificate the
                    // connection is closed without any reply.
                    if (_binding.Tls == ListenerTlsMode.Implicit)
                    {
                        X509Certificate2 cert = _host.GetServerCertificate();
                        if (cert == null) { ServiceLog.Warn("Implicit TLS listener " + _binding + ": no server certificate configured; connection closed."); return; }
                        if (!await StartTlsAsync(cert, ct).ConfigureAwait(false)) return;
                    }

                    // A paused server still runs all connect checks but answers 421 where the
                    // greeting would be.
                    if (_host.Paused)
                    {
                        await ReplyAsync(421, "4.3.2 " + Fqdn + " Service not available, try again later", "-", ct).ConfigureAwait(false);
                        return;
                    }
                    await ReplyAsync(220, Fqdn + " ESMTP MailRelay ready at " + MimeHeaders.FormatDate(DateTime.Now), "-", ct).ConfigureAwait(false);
                    // CommandLoopAsync returns on QUIT, on disconnect, or when a handler reports
                    // that the session must end; exceptions thrown from it reach the handlers
                    // below.
                    await CommandLoopAsync(ct).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    // The 421 is sent without a token because the session token may already be
                    // cancelled; any failure writing it is ignored, as the connection is closing
                    // anyway.
                    try { await ReplyAsync(421, "4.4.2 " + Fqdn + " Connection timed out", "-", CancellationToken.None).ConfigureAwait(false); } catch (Exception) { }
                }
                catch (OperationCanceledException)
                {
                    try { await ReplyAsync(421, "4.3.2 " + Fqdn + " Service shutting down", "-", CancellationToken.None).ConfigureAwait(false); } catch (Exception) { }
                }
                catch (IOException) { /* client disconnected */ }
                catch (ObjectDisposedException) { /* stopping */ }
                catch (Exception ex)
                {
                    // Any other failure is logged with the session id and remote endpoint; the
                    // finally block still cleans up.
                    ServiceLog.Error("SMTP session " + Id + " from " + Remote + " failed", ex);
                }
                finally
                {
                    // Cleanup order: drop an open transaction and its BDAT spool file, release the
                    // protection slot taken in ProtectConnectionAsync, then dispose TLS and close
                    // the socket, each close in its own try so one failure does not skip the next.
                    AbortTransaction();
                    if (_protRegistered)
                        _host.Protection.UnregisterConnection(_ip);
                    try { _ssl?.Dispose(); } catch (Exception) { }
                    try { _client.Close(); } catch (Exception) { }
                }
            }
        }

        private async Task CommandLoopAsync(CancellationToken ct)
        {
            while (!ct.IsCancellationRequested)
            {
                string line;
                // An over-long line is answered with 500 and the loop reads the next one; a null
                // line means the client closed the connection.
                try { line = await _io.ReadLineAsync(MaxCommandLine, ct).ConfigureAwait(false); }
                catch (InvalidDataException) { await ReplyAsync(500, "5.5.2 Line too long", "-", ct).ConfigureAwait(false); continue; }
                if (line == null) return;
                // Lines with control characters are refused before verb extraction; setting the
                // verb to "-" and clearing the argument makes the 501 log as a +Response entry
                // without the raw line.
                if (HasControlCharacters(line))
                {
                    _lastVerb = "-"; _lastArg = null;
                    await ReplyAsync(501, "5.5.2 Syntax error, control characters are not allowed in commands", ct).ConfigureAwait(false);
                    continue;
                }

                // The stopwatch started here is read by LogCommand when the reply is written, so
                // the logged duration covers the whole handler, including DNS, plugin and tarpit
                // delays.
                Stopwatch watch = Stopwatch.StartNew();
                // Verb is the text before the first space, uppercased; the argument is the rest,
                // trimmed. For "mail FROM:<x> SIZE=10" the verb is MAIL and the argument "FROM:<x>
                // SIZE=10".
                int sp = line.IndexOf(' ');
                string verb = (sp < 0 ? line : line.Substring(0, sp)).ToUpperInvariant();
                string arg = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                // The logged verb is cut to 16 characters, and for AUTH only the mechanism is kept
                // as the argument, so an initial response carrying credentials never reaches the
                // protocol log.
                _lastVerb = verb.Length > 16 ? verb.Substring(0, 16) : verb;
                _lastArg = verb == "AUTH" ? arg.Split(' ')[0] : arg;
                _lastWatch = watch;

                switch (verb)
                {
                    // Handlers that return false (BDAT, STARTTLS, AUTH) end the session; the
                    // others always come back to the loop.
                    case "EHLO": await EhloAsync(arg, true, ct).ConfigureAwait(false); break;
                    case "HELO": await EhloAsync(arg, false, ct).ConfigureAwait(false); break;
                    case "MAIL": await MailAsync(arg, ct).ConfigureAwait(false); break;
                    case "RCPT": await RcptAsync(arg, ct).ConfigureAwait(false); break;
                    case "DATA": await DataAsync(ct).ConfigureAwait(false); break;
                    case "BDAT": if (!await BdatAsync(arg, ct).ConfigureAwait(false)) return; break;
                    // RSET also discards a BDAT spool file in progress, because AbortTransaction
                    // closes and deletes it.
                    case "RSET": AbortTransaction(); await ReplyAsync(250, "2.0.0 Resetting", ct).ConfigureAwait(false); break;
                    case "NOOP": await ReplyAsync(250, "2.0.0 OK", ct).ConfigureAwait(false); break;
                    case "QUIT": await ReplyAsync(221, "2.0.0 " + Fqdn + " Service closing transmission channel", ct).ConfigureAwait(false); return;
                    case "STARTTLS": if (!await StartTlsCommandAsync(ct).ConfigureAwait(false)) return; break;
                    case "AUTH": if (!await AuthAsync(arg, ct).ConfigureAwait(false)) return; break;
                    // VRFY answers 252 without looking at the address; EnableVrfy only decides
                    // whether EHLO and HELP advertise it.
                    case "VRFY":
                        await ReplyAsync(252, "2.1.5 Cannot VRFY user, but will accept message for delivery", ct).ConfigureAwait(false);
                        break;
                    // EXPN gets 252 only when enabled and after HELO/EHLO, otherwise 502.
                    case "EXPN":
                        // Anti-harvesting: mailing list membership is never disclosed.
                        if (Cfg.Access.EnableExpn && _helo != null)
                            await ReplyAsync(252, "2.1.5 Cannot EXPN list, but will accept message for delivery", ct).ConfigureAwait(false);
                        else
                            await ReplyAsync(502, "5.3.3 Command not implemented", ct).ConfigureAwait(false);
                        break;
                    case "HELP":
                        // Optional commands are listed only when enabled in configuration, in line
                        // with the EHLO extension list.
                        await ReplyAsync(214, "2.0.0 Commands: HELO EHLO STARTTLS AUTH MAIL RCPT DATA BDAT RSET NOOP QUIT HELP"
                            + (Cfg.Access.AllowEtrn ? " ETRN" : "") + (Cfg.Access.EnableVrfy ? " VRFY" : "") + (Cfg.Access.EnableExpn ? " EXPN" : ""), ct).ConfigureAwait(false);
                        break;
                    case "ETRN": await EtrnAsync(arg, ct).ConfigureAwait(false); break;
                    case "TURN": await TurnAsync(ct).ConfigureAwait(false); break;
                    // ATRN is recognized but always refused with 502.
                    case "ATRN":
                        await ReplyAsync(502, "5.3.3 Command not implemented", ct).ConfigureAwait(false);
                        break;
                    default:
                        // Malformed clients and scanners can be slowed down
                        await TarpitAsync(ct).ConfigureAwait(false);
                        await ReplyAsync(500, "5.3.3 Unrecognized command", ct).ConfigureAwait(false);
                        break;
                }
            }
        }

        // ------------------------------------------------------------------ antispam/antivirus/reputation at connect

        /// <summary>Runs the per-connection protection checks. Returns false if the connection was refused
        /// (the refusal reply has already been sent), tagged connections continue.</summary>
        private async Task<bool> ProtectConnectionAsync(CancellationToken ct)
        {
            // Order: take a rate slot, start the client checks, wait out the greeting delay, then
            // act on the findings; the checks run during the wait, so their lookup time is hidden
            // inside the delay.
            ProtectionConfig p = Prot.Config;

            // Null means the connection fits the limits; otherwise the text names the limit that
            // was hit and becomes part of the 421 reply.
            string limit = Prot.TryRegisterConnection(_ip);
            if (limit != null)
            {
                Prot.Record(_ip, "rate", limit, "Reject");
                LogProtection("rate", limit);
                await ReplyAsync(421, "4.7.0 " + limit + ", try again later", "-", ct).ConfigureAwait(false);
                Track("Reject", null, "Protection: " + limit);
                return false;
            }
            // Set only on success, so a connection refused here is not unregistered in the finally
            // block of RunAsync.
            _protRegistered = true;

            // Lookups run in the background during the greeting delay
            Task<List<ProtectionFinding>> checks = Prot.CheckClientAsync(_ip);

            // Early-talker (pre-greeting) check: well-behaved servers wait for the 220 greeting before sending
            if (_binding.Tls != ListenerTlsMode.Implicit && p.GreetingDelaySeconds > 0)
            {
                // Waits the configured greeting delay, capped at 60 seconds: 90 configured waits
                // 60000 ms. Skipped on implicit TLS, where the client speaks first with its TLS
                // handshake.
                bool early = await WaitForEarlyTalkAsync(Math.Min(p.GreetingDelaySeconds, 60) * 1000, ct).ConfigureAwait(false);
                // An early talker is refused only when RejectEarlyTalkers is set; otherwise it is
                // neither refused nor tagged and the session goes on.
                if (early && p.RejectEarlyTalkers)
                {
                    Prot.Record(_ip, "early-talker", "data sent before the greeting", "Reject");
                    LogProtection("early-talker", "data sent before the greeting");
                    await ReplyAsync(554, "5.5.0 SMTP protocol violation: data sent before the greeting", "-", ct).ConfigureAwait(false);
                    Track("Reject", null, "Protection: early talker");
                    return false;
                }
            }

            // Findings are handled in list order: each is recorded and logged, the first Reject
            // ends the connection, and Tag findings add their detail to the session tags for the
            // protection header.
            List<ProtectionFinding> related = await checks.ConfigureAwait(false);
            foreach (ProtectionFinding f in related)
            {
                Prot.Record(_ip, f.Check, f.Detail, f.Action.ToString());
                LogProtection(f.Check, f.Detail + " action=" + f.Action);
                if (f.Action == ProtectionAction.Reject)
                {
                    // The finding's reply is "code text": for "554 5.7.1 Listed" the code is 554
                    // and the text "5.7.1 Listed".
                    int space = f.Reply.IndexOf(' ');
                    await ReplyAsync(int.Parse(f.Reply.Substring(0, space)), f.Reply.Substring(space + 1), "-", ct).ConfigureAwait(false);
                    Track("Reject", null, "Protection: " + f.Detail);
                    return false;
                }
                if (f.Action == ProtectionAction.Tag)
                    _sessionTags.Add(f.Detail);
            }
            return true;
        }

        private async Task<bool> WaitForEarlyTalkAsync(int milliseconds, CancellationToken ct)
        {
            // Checks every 100 ms until the delay is over: true as soon as bytes are waiting, an
            // IOException when the client hung up, and one last look at Available when the time
            // runs out.
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < milliseconds)
            {
                ct.ThrowIfCancellationRequested();
                if (_client.Available > 0) return true;
                if (_client.Client.Poll(0, SelectMode.SelectRead))
                {
                    // Poll reports readable (data or disconnect), Available separates the two
                    if (_client.Available > 0) return true;
                    // RunAsync catches this IOException quietly, as it does any client disconnect.
                    throw new IOException("Client disconnected before the greeting.");
                }
                await Task.Delay(100, ct).ConfigureAwait(false);
            }
            return _client.Available > 0;
        }

        /// <summary>
        /// The tarpit only applies to clients under protection: the configured seconds capped at
        /// 30, so 45 waits 30 seconds, and 0 or less returns at once.
        /// </summary>
        private Task TarpitAsync(CancellationToken ct)
        {
            if (!_protActive) return Task.CompletedTask;
            int seconds = Prot.Config.TarpitSeconds;
            return seconds <= 0 ? Task.CompletedTask : Task.Delay(Math.Min(seconds, 30) * 1000, ct);
        }

        /// <summary>
        /// Protection events go to the protocol log as "+Protection" with check name and detail,
        /// naming the client by authenticated user or else HELO name.
        /// </summary>
        private void LogProtection(string check, string detail)
            => _host.ProtocolLog.Write(RemoteIpText, _authUser ?? _helo, Local.Address.ToString(), Local.Port,
                "+Protection", check + " " + detail, 0, 0, 0, 0);

        /// <summary>X-MailRelay-Protection header value: "host; tag; tag; ...".</summary>
        private string ProtectionHeaderText()
        {
            // Empty when protection is off for this client or there are no tags, so MessagePrefix
            // writes no header; otherwise the value is our host name followed by session tags then
            // transaction tags, such as "host; tagA; spf=fail (d)", folded by HeaderBlock.
            if (!_protActive || (_sessionTags.Count == 0 && _txTags.Count == 0)) return "";
            string value = Fqdn + "; " + string.Join("; ", _sessionTags.Concat(_txTags));
            return HeaderBlock.Fold(ProtectionHeader, value);
        }

        /// <summary>Removes client-supplied copies of the protection header from the temp file,
        /// our own protection header is preserved.</summary>
        private void StripForeignProtectionHeaders(string temp)
        {
            // Reads the header block with the default size cap; null means no header block was
            // read, and the file is left untouched.
            HeaderBlock headers = HeaderBlock.ReadFromFile(temp, HeaderBlock.DefaultMaxHeaderBytes);
            if (headers == null)
                return;
            // Our header, when written, is the second field because MessagePrefix puts the
            // Received header first; only that field is kept and every other field with the same
            // name is removed.
            HeaderField keep = _wroteProtectionHeader && headers.Fields.Count > 1
                && string.Equals(headers.Fields[1].Name, ProtectionHeader, StringComparison.OrdinalIgnoreCase)
                ? headers.Fields[1] : null;
            List<HeaderField> foreign = headers.Fields
                .Where(f => f != keep && string.Equals(f.Name, ProtectionHeader, StringComparison.OrdinalIgnoreCase)).ToList();
            if (foreign.Count == 0) return;
            foreach (HeaderField f in foreign)
                headers.Fields.Remove(f);
            // The rewritten message goes to a side file that then replaces the temp file in one
            // step rather than rewriting it in place.
            string sideFile = temp + ".rw";
            headers.WriteTo(temp, sideFile);
            File.Replace(sideFile, temp, null);
        }

        /// <summary>
        /// Plugin hooks run only with the plugin license and a plugin host that has session plugins
        /// for this server; a missing host counts as inactive.
        /// </summary>
        private bool PluginsActive => LicenseState.Has(ProFeature.Plugins) && PluginHost.Current?.HasSessionPlugins(Cfg.Id) == true;

        /// <summary>
        /// Built fresh for each hook call, so plugins see the TLS, HELO and AUTH state at that
        /// moment.
        /// </summary>
        private PluginSession PluginInfo() => new PluginSession
        {
            SessionId = Id,
            ServerId = Cfg.Id,
            RemoteAddress = _ip,
            RemotePort = Remote.Port,
            LocalAddress = Local.Address,
            LocalPort = Local.Port,
            HeloName = _helo,
            User = _authUser,
            IsTls = _ssl != null,
            IsRelayPermitted = _relayGranted,
        };

        // ------------------------------------------------------------------ commands

        private async Task EhloAsync(string arg, bool esmtp, CancellationToken ct)
        {
            // The domain is the first word of the argument and must be 1 to 255 printable ASCII
            // characters without spaces; on 501 the previous HELO name and transaction stay as
            // they were.
            if (arg.Length == 0) { await ReplyAsync(501, "5.5.4 Invalid Address", ct).ConfigureAwait(false); return; }
            string domain = arg.Split(' ')[0];
            if (domain.Length == 0 || domain.Length > 255 || domain.Any(c => c <= 32 || c >= 127)) { await ReplyAsync(501, "5.5.4 Invalid domain name", ct).ConfigureAwait(false); return; }
            AbortTransaction();      // RFC 2821 4.1.4: HELO/EHLO aborts any mail transaction
            // HELO/EHLO may be repeated; each valid one replaces the name and the ESMTP flag.
            _helo = domain;
            _esmtp = esmtp;

            string greet = Fqdn + " Hello [" + RemoteIpText + "]";
            // HELO gets a single-line greeting with no extension list.
            if (!esmtp)
            {
                await ReplyAsync(250, greet, ct).ConfigureAwait(false);
                return;
            }
            List<string> ext = new List<string> { greet };
            // SIZE advertises the limit in bytes: 10240 KB gives "SIZE 10485760"; with 0 (no
            // limit) SIZE is sent without a value.
            long kb = Cfg.Messages.MaxMessageSizeKB;
            ext.Add(kb > 0 ? "SIZE " + (kb * 1024) : "SIZE");
            ext.Add("PIPELINING");
            ext.Add("DSN");
            ext.Add("ENHANCEDSTATUSCODES");
            ext.Add("8BITMIME");
            ext.Add("CHUNKING");
            // STARTTLS and the AUTH mechanisms depend on the current TLS state, so an EHLO after
            // STARTTLS can list mechanisms that were withheld before.
            if (CanStartTls) ext.Add("STARTTLS");
            List<string> mechs = new List<string>();
            if (CanAuthIntegrated) { mechs.Add("GSSAPI"); mechs.Add("NTLM"); }
            if (CanAuthBasic) { mechs.Add("LOGIN"); mechs.Add("PLAIN"); }
            if (mechs.Count > 0) ext.Add("AUTH " + string.Join(" ", mechs));
            if (Cfg.Access.AllowEtrn) ext.Add("ETRN");
            if (Cfg.Access.EnableVrfy) ext.Add("VRFY");
            if (Cfg.Access.EnableExpn) ext.Add("EXPN");
            // The final "OK" line means every extension can use the continuation form, since
            // ReplyMultiAsync writes "250 " only before the last line.
            ext.Add("OK");
            await ReplyMultiAsync(250, ext, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// STARTTLS is offered only on a STARTTLS listener, before TLS is active, and when a server
        /// certificate is configured.
        /// </summary>
        private bool CanStartTls => _ssl == null && _binding.Tls == ListenerTlsMode.StartTls && _host.GetServerCertificate() != null;
        /// <summary>
        /// LOGIN/PLAIN need AllowBasic and either TLS or neither RequireTlsForBasic nor RequireTls;
        /// NTLM/GSSAPI need AllowIntegrated and either TLS or no RequireTls.
        /// </summary>
        private bool CanAuthBasic => Cfg.Access.AllowBasic && (_ssl != null || (!Cfg.Access.RequireTlsForBasic && !Cfg.Access.RequireTls));
        private bool CanAuthIntegrated => Cfg.Access.AllowIntegrated && (_ssl != null || !Cfg.Access.RequireTls);
        /// <summary>
        /// Same IPv4 folding as _ip, computed from Remote on each call as text for logs, headers
        /// and tracking.
        /// </summary>
        private string RemoteIpText => (Remote.Address.IsIPv4MappedToIPv6 ? Remote.Address.MapToIPv4() : Remote.Address).ToString();

        private async Task MailAsync(string arg, CancellationToken ct)
        {
            // Checks run in a fixed order, each answering and returning without opening a
            // transaction: greeting, no open transaction, TLS, authentication, then limits,
            // syntax, BODY and SIZE.
            if (_helo == null) { await ReplyAsync(503, "5.5.2 Send hello first", ct).ConfigureAwait(false); return; }
            if (_inTransaction) { await ReplyAsync(503, "5.5.2 Sender already specified", ct).ConfigureAwait(false); return; }
            if (Cfg.Access.RequireTls && _ssl == null) { await ReplyAsync(530, "5.7.0 Must issue a STARTTLS command first", ct).ConfigureAwait(false); return; }
            if (!Cfg.Access.AllowAnonymous && _authUser == null) { await ReplyAsync(530, "5.7.1 Client was not authenticated", ct).ConfigureAwait(false); return; }
            // Hitting the per-connection limit sends 421 and throws an IOException that RunAsync
            // catches quietly, closing the connection; with a limit of 5 the sixth MAIL is
            // refused.
            if (Cfg.Messages.MaxMessagesPerConnection > 0 && _messages >= Cfg.Messages.MaxMessagesPerConnection)
            { await ReplyAsync(421, "4.7.0 Too many messages for this session", ct).ConfigureAwait(false); throw new IOException("message limit"); }
            // The argument must start with FROM: in any letter case; the rest is parsed into the
            // path and its ESMTP parameters.
            if (!arg.StartsWith("FROM:", StringComparison.OrdinalIgnoreCase)) { await ReplyAsync(501, "5.5.4 Syntax: MAIL FROM:<address>", ct).ConfigureAwait(false); return; }

            if (!Address.TryParsePath(arg.Substring(5), out string sender, out Dictionary<string, string> prm))
            { await ReplyAsync(501, "5.1.7 Invalid address", ct).ConfigureAwait(false); return; }

            // BODY=BINARYMIME is refused with 555 because EHLO does not advertise BINARYMIME.
            if (prm.TryGetValue("BODY", out string body) && string.Equals((body ?? "").Trim(), "BINARYMIME", StringComparison.OrdinalIgnoreCase)) { await ReplyAsync(555, "5.5.4 BODY=BINARYMIME is not supported", ct).ConfigureAwait(false); return; }
            // A declared SIZE over the limit is refused before any data is sent: with 10240 KB,
            // SIZE=10485761 gets 552. A SIZE that does not parse is ignored.
            if (prm.TryGetValue("SIZE", out string sz) && long.TryParse(sz, out long declared) && Cfg.Messages.MaxMessageSizeKB > 0 && declared > Cfg.Messages.MaxMessageSizeKB * 1024)
            { await ReplyAsync(552, "5.3.4 Message size exceeds fixed maximum message size", ct).ConfigureAwait(false); Track("Reject", null, "Declared size " + declared + " exceeds the limit", sender); return; }
            // The session byte budget is checked at MAIL, so the message that crosses it is still
            // accepted and the next MAIL gets 421 and the connection is closed.
            if (Cfg.Messages.MaxSessionSizeKB > 0 && _sessionBytes >= Cfg.Messages.MaxSessionSizeKB * 1024)
            { await ReplyAsync(421, "4.7.0 Session size limit exceeded", ct).ConfigureAwait(false); throw new IOException("session size limit"); }

            // Cleared on each MAIL so an SPF tag from an earlier refused MAIL is not carried into
            // this transaction.
            _txTags.Clear();
            // The per-hour message rate and SPF apply only to unauthenticated clients under
            // protection.
            if (_protActive && _authUser == null)
            {
                if (!Prot.MessageAllowed(_ip))
                {
                    string why = "Too many messages per hour from [" + _ip + "]";
                    Prot.Record(_ip, "rate", why, "Defer");
                    LogProtection("rate", why);
                    await ReplyAsync(450, "4.7.1 " + why + ", try again later", ct).ConfigureAwait(false);
                    Track("Reject", null, "Protection: " + why, sender);
                    return;
                }
                if (!await CheckSpfAsync(sender, ct).ConfigureAwait(false))
                    return;
            }

            if (PluginsActive)
            {
                (PluginResult verdict, string plugin) = await PluginHost.Current.OnMailFromAsync(PluginInfo(), sender).ConfigureAwait(false);
                if (verdict.Action != PluginAction.Allow)
                {
                    // Drops any SPF tag added above, because this sender was refused.
                    _txTags.Clear();
                    string text = PluginHost.ReplyText(verdict.Message, "Sender rejected by policy");
                    await ReplyAsync(verdict.Action == PluginAction.Reject ? 550 : 451,
                        (verdict.Action == PluginAction.Reject ? "5.7.1 " : "4.7.1 ") + text, ct).ConfigureAwait(false);
                    Track("Reject", null, "Sender rejected by plugin " + plugin + ": " + text, sender);
                    return;
                }
            }
            // The transaction opens only after every check has passed; the reply shows "<>" for
            // the null sender.
            _sender = sender;
            _mailParams = prm;
            _inTransaction = true;
            await ReplyAsync(250, "2.1.0 " + (sender.Length == 0 ? "<>" : sender) + "....Sender OK", ct).ConfigureAwait(false);
        }

        /// <summary>SPF check of the MAIL FROM identity (RFC 7208). Returns false when the sender was refused.</summary>
        private async Task<bool> CheckSpfAsync(string sender, CancellationToken ct)
        {
            // The configured SPF action decides the outcome: Reject refuses Fail with 550 and
            // TempError with 451, Tag adds the result to the protection header, and any other
            // action only records and logs.
            ProtectionAction action = Prot.Config.SpfCheck;
            (SpfResult result, string text) = await Prot.CheckSpfAsync(_ip, sender, _helo).ConfigureAwait(false);
            // The domain named in logs and replies is the sender's domain, or the HELO name for
            // the null sender.
            string domain = sender.Length > 0 ? Address.Domain(sender) : _helo;
            string detail = "spf=" + result.ToString().ToLowerInvariant() + " (" + ProtectionService.Sanitize(domain) + ")";
            LogProtection("spf", detail + " " + ProtectionService.Sanitize(text));
            // Fail, SoftFail, PermError and TempError are recorded with the protection service;
            // any other result only reaches the protocol log.
            bool problem = result == SpfResult.Fail || result == SpfResult.SoftFail
                || result == SpfResult.PermError || result == SpfResult.TempError;
            if (action == ProtectionAction.Reject && result == SpfResult.Fail)
            {
                Prot.Record(_ip, "spf", detail, "Reject");
                // A hard SPF failure is tarpitted before the 550, while a temporary SPF error gets
                // its 451 without delay.
                await TarpitAsync(ct).ConfigureAwait(false);
                await ReplyAsync(550, "5.7.23 SPF validation failed for " + ProtectionService.Sanitize(domain), ct).ConfigureAwait(false);
                Track("Reject", null, "Protection: " + detail, sender);
                return false;
            }
            if (action == ProtectionAction.Reject && result == SpfResult.TempError)
            {
                Prot.Record(_ip, "spf", detail, "Defer");
                await ReplyAsync(451, "4.7.24 Temporary SPF validation error for " + ProtectionService.Sanitize(domain) + ", try again later", ct).ConfigureAwait(false);
                Track("Reject", null, "Protection: " + detail, sender);
                return false;
            }
            // With Tag, every result is added to the transaction tags, including a pass.
            if (action == ProtectionAction.Tag)
                _txTags.Add(detail);
            if (problem)
                Prot.Record(_ip, "spf", detail, action == ProtectionAction.Tag ? "Tag" : "Log");
            return true;
        }

        private async Task RcptAsync(string arg, CancellationToken ct)
        {
            // Checks in order: open transaction, syntax, non-empty address, recipient limit, relay
            // right, local mailbox, greylisting, then plugins; each failure answers and leaves the
            // recipients already accepted in place.
            if (!_inTransaction) { await ReplyAsync(503, "5.5.2 Need mail command", ct).ConfigureAwait(false); return; }
            if (!arg.StartsWith("TO:", StringComparison.OrdinalIgnoreCase)) { await ReplyAsync(501, "5.5.4 Syntax: RCPT TO:<address>", ct).ConfigureAwait(false); return; }
            if (!Address.TryParsePath(arg.Substring(3), out string rcpt, out Dictionary<string, string> prm) || rcpt.Length == 0)
            { await ReplyAsync(501, "5.1.3 Invalid address", ct).ConfigureAwait(false); return; }
            // With a limit of 100 the 101st RCPT gets 452, a temporary code so the client can send
            // the rest in another transaction.
            if (Cfg.Messages.MaxRecipientsPerMessage > 0 && _recipients.Count >= Cfg.Messages.MaxRecipientsPerMessage)
            { await ReplyAsync(452, "4.5.3 Too many recipients", ct).ConfigureAwait(false); return; }

            string domain = Address.Domain(rcpt);
            // Relay is granted when the router accepts the domain without relay rights, the client
            // is on the relay list, or it has authenticated and authenticated relay is allowed.
            bool granted = _host.Router.AcceptsWithoutRelayRight(domain) || _relayGranted
                || (_authUser != null && Cfg.Access.AllowAuthenticatedRelay);
            if (!granted)
            {
                _host.Counters.RelayDenied();
                await TarpitAsync(ct).ConfigureAwait(false);
                await ReplyAsync(550, "5.7.1 Unable to relay for " + rcpt, ct).ConfigureAwait(false);
                Track("Reject", null, "Relay denied", _sender, new List<string> { rcpt });
                return;
            }
            if (_host.Router.IsLocalDomain(domain))
            {
                string reason = null;
                // Recipient validation runs on a pool thread; reason may carry a full SMTP reply
                // for the refusal.
                if (!await Task.Run(() => _host.Router.ValidateLocalRecipient(rcpt, out reason)).ConfigureAwait(false))
                {
                    await TarpitAsync(ct).ConfigureAwait(false);
                    // A reason such as "450 4.2.1 Try later" is sent with its own code 450; a
                    // reason without a leading 4xx/5xx code is sent as 550 5.1.1 followed by its
                    // text; no reason gives 550 5.1.1 Recipient unknown.
                    string text = string.IsNullOrEmpty(reason) ? "550 5.1.1 Recipient unknown" : reason.Trim();
                    if (text.IndexOf(' ') == 3 && int.TryParse(text.Substring(0, 3), out int code) && code >= 400 && code < 600)
                        await ReplyAsync(code, text.Substring(4), ct).ConfigureAwait(false);
                    else
                        await ReplyAsync(550, "5.1.1 " + text, ct).ConfigureAwait(false);
                    Track("Reject", null, "Unknown recipient", _sender, new List<string> { rcpt });
                    return;
                }
            }
            // Greylisting works on client address, sender and recipient; an unauthenticated
            // protected client gets 451 for this recipient while GreylistPasses returns false.
            if (_protActive && _authUser == null && Prot.Config.GreylistingMinutes > 0 && !Prot.GreylistPasses(_ip, _sender, rcpt))
            {
                Prot.Record(_ip, "greylist", "greylisted", "Defer");
                LogProtection("greylist", "deferred");
                await ReplyAsync(451, "4.7.1 Greylisted, please try again later", ct).ConfigureAwait(false);
                Track("Reject", null, "Protection: greylisted", _sender, new List<string> { rcpt });
                return;
            }

            if (PluginsActive)
            {
                (PluginResult verdict, string plugin) = await PluginHost.Current.OnRcptToAsync(PluginInfo(), _sender, rcpt).ConfigureAwait(false);
                if (verdict.Action != PluginAction.Allow)
                {
                    string text = PluginHost.ReplyText(verdict.Message, "Recipient rejected by policy");
                    await ReplyAsync(verdict.Action == PluginAction.Reject ? 550 : 451,
                        (verdict.Action == PluginAction.Reject ? "5.7.1 " : "4.7.1 ") + text, ct).ConfigureAwait(false);
                    Track("Reject", null, "Recipient rejected by plugin " + plugin + ": " + text, _sender, new List<string> { rcpt });
                    return;
                }
            }

            // NOTIFY and ORCPT are stored per recipient for DSN; a missing parameter leaves its
            // value null.
            prm.TryGetValue("NOTIFY", out string notify);
            prm.TryGetValue("ORCPT", out string orcpt);
            _recipients.Add(new QueuedRecipient { Address = rcpt, Notify = notify, OriginalRecipient = orcpt });
            await ReplyAsync(250, "2.1.5 " + rcpt, ct).ConfigureAwait(false);
        }

        /// <summary>Received header (+ optional X-MailRelay-Protection header), bytes are written with one byte per character.</summary>
        private byte[] MessagePrefix(string id)
        {
            // Sets _wroteProtectionHeader as a side effect, so it must run once per message before
            // FinishMessageAsync counts protection headers.
            string protection = ProtectionHeaderText();
            _wroteProtectionHeader = protection.Length > 0;
            return Encoding.ASCII.GetBytes(BuildReceivedHeader(id)).Concat(Encoding.GetEncoding(28591).GetBytes(protection)).ToArray();
        }

        private async Task DataAsync(CancellationToken ct)
        {
            // DATA is refused without MAIL, without any RCPT, or once BDAT has started for this
            // transaction.
            if (!_inTransaction) { await ReplyAsync(503, "5.5.2 Need mail command", ct).ConfigureAwait(false); return; }
            if (_recipients.Count == 0) { await ReplyAsync(503, "5.5.2 Need rcpt command", ct).ConfigureAwait(false); return; }
            if (_bdatStream != null) { await ReplyAsync(503, "5.5.1 DATA not allowed after BDAT", ct).ConfigureAwait(false); return; }

            // The queue id names the spool file and appears in the Received header, the 250 reply
            // and tracking.
            string id = QueuedMessage.NewId();
            string temp = _host.Delivery.Store.NewTempPath(id);
            // The 354 is sent before the spool file is created; if creating or writing it fails,
            // the catch below deletes the file and the session ends.
            await ReplyAsync(354, "Start mail input; end with <CRLF>.<CRLF>", ct).ConfigureAwait(false);
            DataReadResult result; long size;
            try
            {
                using (FileStream fs = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true))
                {
                    // The prefix is written first, so the stored message starts with our Received
                    // header and any protection header ahead of the client's headers.
                    byte[] prefix = MessagePrefix(id);
                    await fs.WriteAsync(prefix, 0, prefix.Length, ct).ConfigureAwait(false);
                    // A limit of 0 KB gives maxBytes 0; the outcome of the read comes back as
                    // result and is handled in FinishMessageAsync.
                    long maxBytes = Cfg.Messages.MaxMessageSizeKB * 1024;
                    (result, size) = await _io.ReadDataAsync(fs, maxBytes, Cfg.Access.BareLineFeeds == BareLineFeedHandling.Normalize, ct).ConfigureAwait(false);
                    // Flush(true) also flushes to disk, so the file is on disk before it is handed
                    // to the queue.
                    await fs.FlushAsync(ct).ConfigureAwait(false); fs.Flush(true);
                }
            }
            catch (Exception)
            {
                // A timeout, a dropped connection or a shutdown ends the session here; the partial
                // spool file goes with it.
                TryDelete(temp);
                throw;
            }
            // Session bytes grow even when the message is later refused for size, hop count or
            // policy.
            _sessionBytes += size;
            await FinishMessageAsync(id, temp, result, size, ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Each BDAT is followed by exactly chunk octets of data, which must be consumed even when
        /// the command is refused, or they would be read as commands.
        /// </summary>
        private async Task<bool> BdatAsync(string arg, CancellationToken ct)
        {
            string[] parts = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // A bad size ends the session, because the number of octets that follow cannot be
            // known.
            if (parts.Length == 0 || !long.TryParse(parts[0], out long chunk) || chunk < 0) { await ReplyAsync(501, "5.5.4 Syntax: BDAT size [LAST]", ct).ConfigureAwait(false); return false; }
            bool last = parts.Length > 1 && parts[1].Equals("LAST", StringComparison.OrdinalIgnoreCase);

            if (!_inTransaction || _recipients.Count == 0)
            {
                // Without MAIL and RCPT the chunk is read to a null target, then 503, and the
                // session continues.
                await _io.ReadExactAsync(null, chunk, ct).ConfigureAwait(false);
                await ReplyAsync(503, "5.5.1 Need mail and rcpt command", ct).ConfigureAwait(false);
                return true;
            }

            // The first chunk opens the spool file and writes the prefix; the id is the temp file
            // name with two extensions stripped, so file, Received header and queue use the same
            // id.
            if (_bdatStream == null)
            {
                _bdatTemp = _host.Delivery.Store.NewTempPath(QueuedMessage.NewId());
                _bdatStream = new FileStream(_bdatTemp, FileMode.Create, FileAccess.Write, FileShare.None, 65536, useAsync: true);
                byte[] prefix = MessagePrefix(Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(_bdatTemp)));
                await _bdatStream.WriteAsync(prefix, 0, prefix.Length, ct).ConfigureAwait(false);
                _bdatSize = 0; _bdatFailed = false;
            }

            long maxBytes = Cfg.Messages.MaxMessageSizeKB * 1024;
            // Size is summed from declared chunk sizes: with a 10 MB limit, chunks of 6 MB and 5
            // MB reach 11 MB on the second, so it and any later chunks are discarded and LAST ends
            // in 552.
            _bdatSize += chunk;
            if (maxBytes > 0 && _bdatSize > maxBytes) _bdatFailed = true;
            // After an overrun, chunks still have to be read off the wire, so they go to a null
            // target.
            bool ok = await _io.ReadExactAsync(_bdatFailed ? null : _bdatStream, chunk, ct).ConfigureAwait(false);
            if (!ok) return false;     // client gone, partial spool discarded later
            if (!last)
            {
                await ReplyAsync(250, "2.0.0 " + chunk + " octets received", ct).ConfigureAwait(false);
                return true;
            }

            // On LAST the spool is flushed to disk and the path passes to FinishMessageAsync; the
            // BDAT fields are cleared first so AbortTransaction cannot delete a file already
            // handed over.
            _bdatStream.Flush(true);
            _bdatStream.Dispose();
            _bdatStream = null;
            string temp = _bdatTemp;
            _bdatTemp = null;
            string id = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(temp));
            _sessionBytes += _bdatSize;
            await FinishMessageAsync(id, temp, _bdatFailed ? DataReadResult.TooLarge : DataReadResult.Ok, _bdatSize, ct).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// Takes over the spool file: every refusal and error path deletes it and only
        /// Delivery.Accept keeps it; the finally block always closes the transaction, so the client
        /// must start again with MAIL.
        /// </summary>
        private async Task FinishMessageAsync(string id, string temp, DataReadResult result, long size, CancellationToken ct)
        {
            try
            {
                // A disconnect becomes an IOException, so the catch below deletes the file and
                // RunAsync ends the session quietly.
                if (result == DataReadResult.Disconnected) throw new IOException("Client disconnected during DATA.");
                if (result == DataReadResult.TooLarge)
                {
                    TryDelete(temp);
                    await ReplyAsync(552, "5.3.4 Message size exceeds fixed maximum message size", ct).ConfigureAwait(false);
                    Track("Reject", null, "Message size " + size + " exceeds the limit", _sender, _recipients.Select(r => r.Address).ToList());
                    return;
                }
                if (result == DataReadResult.BareLineFeed)
                {
                    TryDelete(temp);
                    await ReplyAsync(550, "5.6.0 Bare CR or LF characters are not allowed in the message (SMTP smuggling protection)", ct).ConfigureAwait(false);
                    Track("Reject", null, "Bare CR/LF in DATA", _sender, _recipients.Select(r => r.Address).ToList());
                    return;
                }

                // Headers are read from the spool, so our own Received header counts as a hop:
                // with MaxHopCount 30, a message arriving with 30 Received headers counts 31 and
                // is refused.
                MimeHeaders headers = MimeHeaders.ReadFromFile(temp);
                int hops = headers.Count("Received");
                if (Cfg.Delivery.MaxHopCount > 0 && hops > Cfg.Delivery.MaxHopCount)
                {
                    TryDelete(temp);
                    await ReplyAsync(554, "5.4.6 Hop count exceeded - possible mail loop", ct).ConfigureAwait(false);
                    Track("Reject", null, "Hop count " + hops + " exceeded", _sender, _recipients.Select(r => r.Address).ToList());
                    return;
                }
                // More protection headers than we wrote means some came from the client, and those
                // are stripped; if stripping fails it is logged and the message still goes on.
                if (_protActive && headers.Count(ProtectionHeader) > (_wroteProtectionHeader ? 1 : 0))
                {
                    try { StripForeignProtectionHeaders(temp); }
                    catch (Exception ex) { ServiceLog.Warn("Cannot remove client-supplied " + ProtectionHeader + " headers", ex); }
                }
                // Recipients are copied into new objects so ResetTransaction can clear
                // _recipients; Size is the spool file length including our prefix; EightBit is
                // true for any BODY other than 7BIT and false when BODY is absent.
                QueuedMessage msg = new QueuedMessage
                {
                    Id = id, ServerId = Cfg.Id, Sender = _sender,
                    Recipients = _recipients.Select(r => new QueuedRecipient { Address = r.Address, Notify = r.Notify, OriginalRecipient = r.OriginalRecipient }).ToList(),
                    ReceivedUtc = DateTime.UtcNow, Source = "SMTP", ClientIp = RemoteIpText,
                    HeloName = _helo, AuthUser = _authUser, Size = new FileInfo(temp).Length,
                    Subject = headers.DecodedSubject(200), MessageId = headers["Message-ID"],
                    DsnRet = _mailParams != null && _mailParams.TryGetValue("RET", out string ret) ? ret : null,
                    DsnEnvId = _mailParams != null && _mailParams.TryGetValue("ENVID", out string env) ? env : null,
                    EightBit = _mailParams != null && _mailParams.TryGetValue("BODY", out string b) && !b.Equals("7BIT", StringComparison.OrdinalIgnoreCase)
                };
                // The submission pipeline can refuse or defer the whole message: Reject answers
                // 550, any other non-Allow action 451, and the spool file is deleted.
                SubmissionResult verdict = await SubmissionPipeline.ProcessAsync(Cfg, msg, temp, PluginInfo()).ConfigureAwait(false);
                if (verdict.Action != PluginAction.Allow)
                {
                    TryDelete(temp);
                    bool reject = verdict.Action == PluginAction.Reject;
                    await ReplyAsync(reject ? 550 : 451, (reject ? "5.7.1 " : "4.7.1 ") + verdict.Text, ct).ConfigureAwait(false);
                    Track("Reject", null, "Message " + (reject ? "rejected" : "deferred") + " by plugin " + verdict.Plugin + ": " + verdict.Text,
                        _sender, _recipients.Select(r => r.Address).ToList());
                    return;
                }
                // Once Accept returns the queue owns the file; counters and the per-hour
                // protection count are updated only for queued messages.
                _host.Delivery.Accept(msg, temp);
                _messages++;
                _host.CountReceived(msg.Size);
                if (_protActive) Prot.CountMessage(_ip);
                // The 250 is written without the session token so that a shutdown arriving now
                // still confirms a message that is already queued.
                await ReplyAsync(250, "2.6.0 <" + id + "@" + Fqdn + "> Queued mail for delivery", CancellationToken.None).ConfigureAwait(false);
                _host.Tracking.Write(new TrackingEvent { Event = "Receive", QueueId = id, MessageId = msg.MessageId,
                    ServerId = Cfg.Id, Sender = msg.Sender, Recipients = msg.Recipients.Select(r => r.Address).ToList(),
                    Size = msg.Size, Subject = msg.Subject, Client = RemoteIpText + (_helo != null ? " (" + _helo + ")" : ""),
                    Tls = TlsInfo, User = _authUser });
            }
            catch (IOException) { TryDelete(temp); throw; }
            catch (InvalidOperationException) when (_host.Delivery.Store.IsClosed)
            {
                TryDelete(temp);
                await ReplyAsync(451, "4.3.2 Service shutting down, message not queued, try again later", CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                TryDelete(temp);
                ServiceLog.Error("Cannot queue message from " + Remote, ex);
                await ReplyAsync(451, "4.3.0 Error in processing, message not queued", ct).ConfigureAwait(false);
            }
            finally { ResetTransaction(); }
        }

        /// <summary>
        /// A 503 when TLS is already on or 454 when it is not offered keeps the session; pipelined
        /// data after STARTTLS ends it, because bytes read before the handshake would otherwise be
        /// treated as if they came over TLS.
        /// </summary>
        private async Task<bool> StartTlsCommandAsync(CancellationToken ct)
        {
            if (!CanStartTls) { await ReplyAsync(_ssl != null ? 503 : 454, _ssl != null ? "5.5.1 TLS already active" : "4.7.0 TLS not available", ct).ConfigureAwait(false); return true; }
            if (_io.HasBufferedData) { await ReplyAsync(503, "5.5.1 Commands after STARTTLS are not allowed in the same packet", ct).ConfigureAwait(false); return false; }
            await ReplyAsync(220, "2.0.0 SMTP server ready", ct).ConfigureAwait(false);
            if (!await StartTlsAsync(_host.GetServerCertificate(), ct).ConfigureAwait(false)) return false;
            _helo = null;            // RFC 3207: the client must send EHLO again after the handshake
            // Authentication and any transaction begun before TLS are discarded as well.
            _authUser = null;
            AbortTransaction();
            return true;
        }

        private async Task<bool> StartTlsAsync(X509Certificate2 cert, CancellationToken ct)
        {
            // The SslStream wraps the inner stream and owns it; _io switches to it only after the
            // handshake succeeds.
            _ssl = new SslStream(_io.Inner, leaveInnerStreamOpen: false);
            try
            {
                Task auth = _ssl.AuthenticateAsServerAsync(cert, clientCertificateRequired: false, enabledSslProtocols: _host.Protocols, checkCertificateRevocation: false);
                // If the handshake is not done within 30 seconds, or ct fires first, a
                // TimeoutException is thrown and handled below as a failed handshake.
                if (await Task.WhenAny(auth, Task.Delay(30000, ct)).ConfigureAwait(false) != auth) throw new TimeoutException("TLS handshake timeout.");
                await auth.ConfigureAwait(false);
                _io.Replace(_ssl);
                _host.ProtocolLog.Write(RemoteIpText, _helo, Local.Address.ToString(), Local.Port, "STARTTLS", TlsInfo, 220, 0, 0, 0);
                return true;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                ServiceLog.Info("TLS handshake with " + Remote + " failed: " + ex.Message + (ex.InnerException != null ? " (" + ex.InnerException.Message + ")" : ""));
                _host.ProtocolLog.Write(RemoteIpText, _helo, Local.Address.ToString(), Local.Port, "TLS-FAILED", ex.Message, 0, 0, 0, 0);
                return false;
            }
        }

        // ------------------------------------------------------------------ AUTH

        private async Task<bool> AuthAsync(string arg, CancellationToken ct)
        {
            // AUTH needs EHLO (HELO is not enough), no earlier success and no open transaction;
            // these refusals keep the session.
            if (_helo == null || !_esmtp) { await ReplyAsync(503, "5.5.2 Send EHLO first", ct).ConfigureAwait(false); return true; }
            if (_authUser != null) { await ReplyAsync(503, "5.5.2 Already authenticated", ct).ConfigureAwait(false); return true; }
            if (_inTransaction) { await ReplyAsync(503, "5.5.2 AUTH not allowed during a mail transaction", ct).ConfigureAwait(false); return true; }

            // Locked-out addresses are refused before any credentials are checked.
            if (Cfg.Access.AuthLockout && AuthFailureTracker.IsLockedOut(_ip))
            {
                _host.Counters.AuthFailure();
                await ReplyAsync(454, "4.7.0 Too many failed authentication attempts from your address, try again later", ct).ConfigureAwait(false);
                return true;
            }

            // The mechanism is the first word; an optional second word is the initial response.
            string[] p = arg.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            string mech = p.Length > 0 ? p[0].ToUpperInvariant() : "";
            if (mech == "NTLM" || mech == "GSSAPI")
            {
                // A disabled mechanism answers 504; an enabled one that needs TLS first answers
                // 538.
                if (!Cfg.Access.AllowIntegrated) { await ReplyAsync(504, "5.7.4 Unrecognized authentication type", ct).ConfigureAwait(false); return true; }
                if (!CanAuthIntegrated) { await ReplyAsync(538, "5.7.11 Encryption required for requested authentication mechanism", ct).ConfigureAwait(false); return true; }
                return await IntegratedAuthAsync(mech, p.Length > 1 ? p[1] : null, ct).ConfigureAwait(false);
            }
            if (mech != "PLAIN" && mech != "LOGIN")
            { await ReplyAsync(504, "5.7.4 Unrecognized authentication type", ct).ConfigureAwait(false); return true; }
            if (!Cfg.Access.AllowBasic) { await ReplyAsync(504, "5.7.4 Unrecognized authentication type", ct).ConfigureAwait(false); return true; }
            if (!CanAuthBasic) { await ReplyAsync(538, "5.7.11 Encryption required for requested authentication mechanism", ct).ConfigureAwait(false); return true; }

            string user;
            string password;
            if (mech == "PLAIN")
            {
                // PLAIN: the initial response comes with the command or after an empty 334 prompt;
                // the decoded text must split on NUL into exactly three parts, authorization id,
                // user and password, and the authorization id is not used.
                string initial = p.Length > 1 ? p[1] : null;
                if (initial == null)
                {
                    await ReplyAsync(334, "", ct).ConfigureAwait(false);
                    initial = await _io.ReadLineAsync(MaxCommandLine, ct).ConfigureAwait(false);
                    // A null line means the client closed the connection, so returning false ends
                    // the session.
                    if (initial == null) return false;
                }
                if (initial == "*") { await ReplyAsync(501, "5.0.0 Authentication cancelled", ct).ConfigureAwait(false); return true; }
                string[] parts = DecodeBase64(initial)?.Split('\0');
                if (parts == null || parts.Length != 3) { await ReplyAsync(501, "5.5.2 Invalid AUTH PLAIN data", ct).ConfigureAwait(false); return true; }
                user = parts[1]; password = parts[2];
            }
            else
            {
                // LOGIN: the user name may come with the command, after which only the password is
                // prompted; "*" cancels at either step.
                string u64;
                if (p.Length > 1)
                {
                    u64 = p[1];
                }
                else
                {
                    await ReplyAsync(334, "VXNlcm5hbWU6", ct).ConfigureAwait(false);   // "Username:"
                    u64 = await _io.ReadLineAsync(MaxCommandLine, ct).ConfigureAwait(false);
                    if (u64 == null) return false;
                }
                if (u64 == "*") { await ReplyAsync(501, "5.0.0 Authentication cancelled", ct).ConfigureAwait(false); return true; }
                await ReplyAsync(334, "UGFzc3dvcmQ6", ct).ConfigureAwait(false);       // "Password:"
                string p64 = await _io.ReadLineAsync(MaxCommandLine, ct).ConfigureAwait(false);
                if (p64 == null) return false;
                if (p64 == "*") { await ReplyAsync(501, "5.0.0 Authentication cancelled", ct).ConfigureAwait(false); return true; }
                // Bad base64 decodes to null, and a null user or password counts as a failed login
                // without calling the validator.
                user = DecodeBase64(u64);
                password = DecodeBase64(p64);
            }

            // Credentials are checked against Windows accounts on a pool thread; the returned
            // account name, null on failure, becomes the session user.
            string authenticated = user != null && password != null
                ? await Task.Run(() => WindowsAuth.Validate(user, password, Cfg.Access.DefaultDomain)).ConfigureAwait(false)
                : null;
            if (authenticated == null)
                return await AuthFailedAsync(mech, user, ct).ConfigureAwait(false);
            _authUser = authenticated;
            _lastArg = mech + " " + authenticated;          // track the authenticated identity, never the password
            await ReplyAsync(235, "2.7.0 Authentication successful", ct).ConfigureAwait(false);
            return true;
        }

        /// <summary>Counts a failed authentication, sends the SMTP reply (with artificial back-off delay) and
        /// reports persistent guessing to the service log (rate-limited per client address).
        /// Returns false when the connection must be closed.</summary>
        private async Task<bool> AuthFailedAsync(string mech, string user, CancellationToken ct)
        {
            // Each failure is counted for this session and in the server counters, and per address
            // when lockout is enabled.
            _authFailures++;
            _host.Counters.AuthFailure();
            // Configured limits are clamped: failures to 2..1000 and lockout minutes to 1..1440,
            // so 0 minutes becomes 1 and 5000 failures becomes 1000.
            int lockoutFailures = Math.Max(2, Math.Min(1000, Cfg.Access.AuthLockoutFailures));
            TimeSpan lockoutTime = TimeSpan.FromMinutes(Math.Max(1, Math.Min(1440, Cfg.Access.AuthLockoutMinutes)));
            int sourceDelay = 0;
            bool lockedOut = false;
            if (Cfg.Access.AuthLockout)
                (sourceDelay, lockedOut) = AuthFailureTracker.RecordFailure(_ip, lockoutFailures, lockoutTime);
            // The session delay grows by BaseDelayMs per failure up to five times that: the third
            // failure waits 3 x BaseDelayMs, the seventh 5 x; the per-address delay from the
            // tracker wins when it is larger.
            int delay = Math.Min(5 * AuthFailureTracker.BaseDelayMs, AuthFailureTracker.BaseDelayMs * _authFailures);
            int artificialDelay = Math.Max(sourceDelay, delay);
            if (artificialDelay > 0)
                await Task.Delay(artificialDelay, ct).ConfigureAwait(false);
            // The user name is sanitized and cut to 64 characters before it is logged; an empty
            // result is shown as "?".
            string shownUser = ProtectionService.Sanitize(user);
            if (shownUser.Length > 64) shownUser = shownUser.Substring(0, 64);
            _lastArg = mech + " " + (shownUser.Length > 0 ? shownUser : "?");   // track the attempted user name for the protocol log
            await ReplyAsync(535, "5.7.3 Authentication unsuccessful", ct).ConfigureAwait(false);
            // When this failure triggers the lockout, the 535 is followed by 421 and the session
            // ends; the warning is rate-limited per address and reports how many were suppressed.
            if (lockedOut)
            {
                int suppressed;
                if (AuthFailureTracker.ShouldLog(_ip, out suppressed))
                    ServiceLog.Warn("AUTH from " + AuthFailureTracker.Key(_ip) + " locked out for "
                        + (int)(lockoutTime.TotalMinutes) + " minutes after " + lockoutFailures + " failed attempts (last user: "
                        + (shownUser.Length > 0 ? shownUser : "?") + ")"
                        + (suppressed > 0 ? "; " + suppressed + " similar event(s) not logged" : "") + ".");
                await ReplyAsync(421, "4.7.0 Too many failed authentication attempts", ct).ConfigureAwait(false);
                return false;
            }
            // Without a lockout, the session still ends after MaxAuthFailures failures on it, for
            // example on the third with a limit of 3; 0 turns this off.
            if (Cfg.Access.MaxAuthFailures > 0 && _authFailures >= Cfg.Access.MaxAuthFailures)
            {
                await ReplyAsync(421, "4.7.0 Too many failed authentication attempts", ct).ConfigureAwait(false);
                int suppressed;
                if (AuthFailureTracker.ShouldLog(_ip, out suppressed))
                    ServiceLog.Warn("Too many failed AUTH attempts from " + Remote + " (last user: "
                        + (shownUser.Length > 0 ? shownUser : "?") + ")"
                        + (suppressed > 0 ? "; " + suppressed + " similar event(s) not logged" : "") + ".");
                return false;
            }
            return true;
        }

        /// <summary>Reads one SASL exchange line of up to MaxAuthLine characters, an over-long line is
        /// returned as invalid data.</summary>
        private async Task<string> ReadSaslLineAsync(CancellationToken ct)
        {
            try { return await _io.ReadLineAsync(MaxAuthLine, ct).ConfigureAwait(false); }
            catch (InvalidDataException) { return "\0"; }   // -> "invalid authentication data"
        }

        /// <summary>Windows integrated authentication (SMTP AUTH NTLM / GSSAPI, RFC 4752): the SASL
        /// exchange is passed through to SSPI (Negotiate for GSSAPI, NTLM otherwise).</summary>
        private async Task<bool> IntegratedAuthAsync(string mech, string initial, CancellationToken ct)
        {
            // GSSAPI uses the Negotiate package and NTLM the NTLM package; when SSPI cannot create
            // a context the client gets 454 and the session continues.
            SspiContext ctx;
            bool gssapi = mech == "GSSAPI";
            try { ctx = SspiContext.CreateServer(gssapi ? "Negotiate" : "NTLM"); }
            catch (Exception ex) { ServiceLog.Warn("AUTH " + mech + ": SSPI not available", ex); await ReplyAsync(454, "4.7.0 Temporary authentication failure", ct).ConfigureAwait(false); return true; }

            using (ctx)
            {
                string line = initial;
                // Without an initial response a 334 prompt is sent, empty for GSSAPI and a text
                // hint for NTLM.
                if (line == null)
                {
                    await ReplyAsync(334, gssapi ? "" : "ntlm supported", ct).ConfigureAwait(false);   // prompt: empty / NTLM hint
                    line = await ReadSaslLineAsync(ct).ConfigureAwait(false);
                    if (line == null) return false;
                }
                // Each round decodes a client token, passes it to SSPI and returns the output in a
                // 334 until the context completes; after 10 continuation rounds the next token is
                // refused with 501.
                int rounds = 0;
                while (true)
                {
                    if (line == "*") { await ReplyAsync(501, "5.0.0 Authentication cancelled", ct).ConfigureAwait(false); return true; }
                    byte[] token = DecodeBase64Bytes(line);
                    if (token == null || token.Length == 0 || rounds >= MaxSaslRounds)
                    { await ReplyAsync(501, "5.5.2 Invalid authentication data", ct).ConfigureAwait(false); return true; }
                    byte[] output;
                    // An SSPI rejection (Win32Exception) counts as a failed login; a malformed
                    // token (ArgumentException) gets 501 without being counted.
                    try { output = await Task.Run(() => ctx.Step(token)).ConfigureAwait(false); }
                    catch (Win32Exception wex)
                    {
                        ServiceLog.Debug("AUTH " + mech + " from " + Remote + " failed: " + wex.Message);
                        return await AuthFailedAsync(mech, null, ct).ConfigureAwait(false);
                    }
                    catch (ArgumentException) { await ReplyAsync(501, "5.5.2 Invalid authentication data", ct).ConfigureAwait(false); return true; }
                    // On completion, NTLM or a GSSAPI context with no final output leaves the loop
                    // without another 334.
                    if (ctx.IsComplete)
                    {
                        // GSSAPI: a final server token is sent and the client's (usually empty) answer is read.
                        if (!gssapi || output.Length == 0) break;
                        await ReplyAsync(334, Convert.ToBase64String(output), ct).ConfigureAwait(false);
                        line = await ReadSaslLineAsync(ct).ConfigureAwait(false);
                        if (line == null) return false;
                        if (line == "*") { await ReplyAsync(501, "5.0.0 Authentication cancelled", ct).ConfigureAwait(false); return true; }
                        break;
                    }
                    await ReplyAsync(334, Convert.ToBase64String(output), ct).ConfigureAwait(false);
                    line = await ReadSaslLineAsync(ct).ConfigureAwait(false);
                    if (line == null) return false;
                    rounds++;
                }

                // Treat anonymous/null/guest identities as authentication failures.
                if (!ctx.IsAcceptableIdentity)
                {
                    ServiceLog.Debug("AUTH " + mech + " from " + Remote + " refused: anonymous, null session or Guest logon (" + (ctx.UserName ?? "no identity") + ")");
                    return await AuthFailedAsync(mech, ctx.UserName, ct).ConfigureAwait(false);
                }
                // The identity comes only from the completed SSPI context, never from client text.
                string user = ctx.UserName;

                // When Negotiate settled on NTLM, the security layer exchange is skipped.
                if (gssapi && !string.Equals(ctx.NegotiatedPackage, "NTLM", StringComparison.OrdinalIgnoreCase))
                {
                    // Kerberos: RFC 4752 security layer negotiation
                    if (!await GssapiSecurityLayerAsync(ctx, user, ct).ConfigureAwait(false))
                        return await AuthFailedAsync(mech, user, ct).ConfigureAwait(false);
                }
                // An empty user name after a completed context is still treated as a failed login.
                if (string.IsNullOrEmpty(user))
                    return await AuthFailedAsync(mech, null, ct).ConfigureAwait(false);
                _authUser = user;
                _lastArg = mech + " " + user;
                await ReplyAsync(235, "2.7.0 Authentication successful", ct).ConfigureAwait(false);
                return true;
            }
        }

        /// <summary>RFC 4752 security-layer negotiation for GSSAPI: the server offers "no security layer" only,
        /// the client must accept it; an authorization identity other than the authenticated user is refused.</summary>
        private async Task<bool> GssapiSecurityLayerAsync(SspiContext ctx, string user, CancellationToken ct)
        {
            // A wrap failure returns false, which the caller counts as a failed login; a
            // disconnect here is an IOException that ends the session.
            byte[] offer;
            try
            {
                offer = ctx.Wrap(new byte[] { 0x01, 0, 0, 0 });      // no security layer, max buffer size 0
                await ReplyAsync(334, Convert.ToBase64String(offer), ct).ConfigureAwait(false);
            }
            catch (Win32Exception ex) { ServiceLog.Warn("AUTH GSSAPI: wrapping the security layer offer failed", ex); return false; }
            string line = await ReadSaslLineAsync(ct).ConfigureAwait(false);
            if (line == null) throw new IOException("Client disconnected during AUTH.");
            if (line == "*") return false;
            byte[] answer = DecodeBase64Bytes(line);
            if (answer == null || answer.Length == 0) return false;
            byte[] unwrapped;
            try { unwrapped = ctx.Unwrap(answer); }
            catch (Exception ex) when (ex is Win32Exception || ex is ArgumentException)
            { ServiceLog.Debug("AUTH GSSAPI: unwrap of the client security layer answer failed: " + ex.Message); return false; }
            if (unwrapped.Length < 4 || (unwrapped[0] & 0x01) == 0) return false;   // client must accept "no security layer"
            // Bytes after the first four are the requested authorization identity; an empty one,
            // or one of only NULs and spaces, is accepted.
            if (unwrapped.Length > 4)
            {
                string authz = Encoding.UTF8.GetString(unwrapped, 4, unwrapped.Length - 4).Trim('\0', ' ');
                if (authz.Length > 0 && !SameIdentity(authz, user)) return false;   // proxying to other identities is refused
            }
            return true;
        }

        /// <summary>
        /// Compares the authorization id with the SSPI user name: exact match ignoring case, or
        /// account parts. For user DOM\name, both "name@REALM" and "OTHER\name" match, since only
        /// the part after the backslash or before the @ is compared.
        /// </summary>
        private static bool SameIdentity(string authz, string user)
        {
            if (string.IsNullOrEmpty(user)) return false;
            if (string.Equals(authz, user, StringComparison.OrdinalIgnoreCase)) return true;
            string account = user.Substring(user.IndexOf('\\') + 1);
            int at = authz.IndexOf('@');
            return string.Equals(at > 0 ? authz.Substring(0, at) : authz.Substring(authz.IndexOf('\\') + 1), account, StringComparison.OrdinalIgnoreCase);
        }

        // ------------------------------------------------------------------ ETRN / TURN

        private async Task EtrnAsync(string arg, CancellationToken ct)
        {
            // ETRN needs AllowEtrn, a prior HELO/EHLO and no open transaction.
            if (!Cfg.Access.AllowEtrn) { await ReplyAsync(502, "5.3.3 Command not implemented", ct).ConfigureAwait(false); return; }
            if (_helo == null) { await ReplyAsync(503, "5.5.2 Send hello first", ct).ConfigureAwait(false); return; }
            if (_inTransaction) { await ReplyAsync(503, "5.5.1 ETRN not allowed during a mail transaction", ct).ConfigureAwait(false); return; }

            // RFC 1985: ETRN [@]domain, "#node" requests MAY be rejected
            string node = arg.Trim();
            if (node.Length == 0) { await ReplyAsync(501, "5.5.4 Syntax error in parameters: ETRN [@]domain", ct).ConfigureAwait(false); return; }
            if (node.Length > 255 || node.IndexOf(' ') >= 0) { await ReplyAsync(501, "5.5.4 Syntax error in parameters", ct).ConfigureAwait(false); return; }
            if (node.StartsWith("#"))
            { await ReplyAsync(458, "4.5.4 Unable to queue messages for node " + node + " (queue names are not supported)", ct).ConfigureAwait(false); return; }
            // The counter rises before the domain syntax and permission checks, so refused
            // requests also use up the 10 allowed per session; the 11th ETRN gets 458.
            if (++_etrnCount > MaxEtrnPerSession)
            { await ReplyAsync(458, "4.7.0 Unable to queue messages for node " + node + " (too many ETRN commands in this session)", ct).ConfigureAwait(false); return; }

            // A leading @ asks for the domain and its subdomains; a trailing dot is dropped and
            // the name lowercased, so "@Sub.Example." becomes "sub.example" with subdomains.
            bool withSubdomains = node.StartsWith("@");
            string domain = (withSubdomains ? node.Substring(1) : node).TrimEnd('.').ToLowerInvariant();
            if (domain.Length == 0 || !DomainSyntax.IsMatch(domain))
            { await ReplyAsync(501, "5.5.4 Syntax error in parameters", ct).ConfigureAwait(false); return; }
            if (!EtrnPermitted(domain, withSubdomains))
            {
                await TarpitAsync(ct).ConfigureAwait(false);
                await ReplyAsync(459, "4.7.1 Node " + node + " not allowed: not configured for remote triggered delivery", ct).ConfigureAwait(false);
                return;
            }

            int released;
            try
            {
                // With subdomains the wildcard queue "*." + domain is released as well, and both
                // counts go into the reply.
                released = _host.Delivery.ReleaseForEtrn(domain);
                if (withSubdomains) released += _host.Delivery.ReleaseForEtrn("*." + domain);
            }
            catch (Exception ex)
            {
                ServiceLog.Warn("ETRN " + node + " failed", ex);
                await ReplyAsync(458, "4.3.0 Unable to queue messages for node " + node, ct).ConfigureAwait(false);
                return;
            }
            _host.Tracking.Write(new TrackingEvent { Event = "Retry", ServerId = Cfg.Id,
                Client = RemoteIpText + " (" + _helo + ")", Detail = "ETRN " + node + ": " + released + " message(s) released" });
            // 251 when nothing was waiting, 253 with the number of messages started.
            if (released == 0)
                await ReplyAsync(251, "2.0.0 OK, no messages waiting for node " + node, ct).ConfigureAwait(false);
            else
                await ReplyAsync(253, "2.0.0 OK, " + released + " pending messages for node " + node + " started", ct).ConfigureAwait(false);
        }

        /// <summary>ETRN is permitted for domains the router accepts for ETRN; with "@" also for remote domains
        /// queued for ETRN that equal or lie below the requested domain.</summary>
        private bool EtrnPermitted(string domain, bool withSubdomains)
        {
            // With subdomains, a remote ETRN domain matches when it equals the request or ends in
            // "." + request: a request for "ex" allows "a.ex" and "*.a.ex" but not "aex".
            if (_host.Router.IsEtrnDomain(domain))
                return true;
            if (!withSubdomains)
                return false;
            foreach (DomainConfig d in Cfg.Domains.Where(c => c.Type == DomainType.Remote && c.QueueForEtrn))
            {
                string configured = (d.Name ?? "").Trim().ToLowerInvariant();
                if (configured.StartsWith("*."))
                    configured = configured.Substring(2);
                if (configured == domain || configured.EndsWith("." + domain, StringComparison.Ordinal))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// TURN always answers 502; an authenticated account listed in TurnAccounts with TURN
        /// enabled is told to use ETRN, everyone else gets a plain not implemented.
        /// </summary>
        private async Task TurnAsync(CancellationToken ct)
        {
            // Role reversal (RFC 1985 3.4) is not supported, bidirectional delivery is done with classic ETRN
            if (Cfg.Access.AllowTurn && _authUser != null && Cfg.Domains.Any(d => d.Type == DomainType.Remote && d.TurnAccounts != null
                && d.TurnAccounts.Any(a => string.Equals((a ?? "").Trim(), _authUser, StringComparison.OrdinalIgnoreCase))))
                await ReplyAsync(502, "5.5.1 TURN role reversal is not supported, use ETRN", ct).ConfigureAwait(false);
            else
                await ReplyAsync(502, "5.3.3 Command not implemented", ct).ConfigureAwait(false);
        }

        // ------------------------------------------------------------------ helpers

        private string BuildReceivedHeader(string id)
        {
            // With-type: SMTP for HELO clients even under TLS, otherwise ESMTP plus S for TLS and
            // A for authentication, so TLS with AUTH gives ESMTPSA.
            string withType = "SMTP";
            if (_esmtp) withType = "ESMTP" + (_ssl != null ? "S" : "") + (_authUser != null ? "A" : "");
            // From clause: HELO name or "unknown", then the verified reverse name if any and the
            // address in brackets.
            string from = "from " + (_helo ?? "unknown") + " (" + (_clientHost != null ? _clientHost + " " : "") + "[" + RemoteIpText + "])";
            string with = _ssl != null
                ? "\r\n\t(using " + TlsSupport.Describe(_ssl.SslProtocol) + " with cipher " + _ssl.CipherAlgorithm + " " + _ssl.CipherStrength + " bits)"
                : "";
            // Continuation lines start with CRLF and a tab, and the header ends with CRLF so it
            // sits directly before the client's own headers.
            return "Received: " + from + "\r\n\tby " + Fqdn + " (NorneTec MailRelay) with " + withType + " id " + id + with + ";\r\n\t" + MimeHeaders.FormatDate(DateTime.Now) + "\r\n";
        }

        /// <summary>ASCII control codes are not accepted in SMTP commands (and must not reach command verb extraction).</summary>
        internal static bool HasControlCharacters(string line)
        {
            // Any character below 32, including tab, CR and LF, or DEL counts.
            foreach (char c in line)
                if (c < 32 || c == 127) return true;
            return false;
        }

        /// <summary>
        /// Invalid base64 returns null; null input decodes as an empty string, and invalid UTF-8
        /// bytes are replaced rather than rejected.
        /// </summary>
        private static string DecodeBase64(string text)
        {
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(text ?? "")); }
            catch (FormatException) { return null; }
        }

        private static byte[] DecodeBase64Bytes(string text)
        {
            // The "\0" that ReadSaslLineAsync returns for over-long lines is not valid base64, so
            // it decodes to null and the caller answers 501.
            if (text == null || text.Length > MaxAuthLine) return null;
            try { return Convert.FromBase64String(text.Trim()); }
            catch (FormatException) { return null; }
        }

        /// <summary>
        /// Clears the envelope after a message is queued or refused; the BDAT spool is left alone,
        /// as FinishMessageAsync owns it by then.
        /// </summary>
        private void ResetTransaction()
        {
            _inTransaction = false;
            _sender = null;
            _mailParams = null;
            _recipients.Clear();
            _txTags.Clear();
            _wroteProtectionHeader = false;
        }

        /// <summary>
        /// Used by RSET, HELO/EHLO, STARTTLS and session end; it also closes and deletes a BDAT
        /// spool file still being written.
        /// </summary>
        private void AbortTransaction()
        {
            ResetTransaction();
            if (_bdatStream != null)
            {
                try { _bdatStream.Dispose(); } catch (Exception) { }
                _bdatStream = null;
            }
            if (_bdatTemp != null) { TryDelete(_bdatTemp); _bdatTemp = null; }
        }

        /// <summary>
        /// Errors are swallowed so cleanup paths never throw.
        /// </summary>
        private static void TryDelete(string path)
        {
            try { if (path != null && File.Exists(path)) File.Delete(path); } catch (Exception) { }
        }

        /// <summary>
        /// The tracking event carries the client address, HELO name, TLS and user as they are at
        /// the time of the call.
        /// </summary>
        private void Track(string type, string id, string detail, string sender = null, List<string> rcpts = null)
        {
            _host.Tracking.Write(new TrackingEvent { Event = type, QueueId = id, ServerId = Cfg.Id, Sender = sender, Recipients = rcpts,
                Client = RemoteIpText + (_helo != null ? " (" + _helo + ")" : ""), Tls = TlsInfo, User = _authUser, Detail = detail });
        }

        private Task ReplyAsync(int code, string text, CancellationToken ct) => ReplyAsync(code, text, null, ct);

        /// <summary>Like other mail servers (Exchange/sendmail), the method field holds the last received command:
        /// responses to commands show the command name (e.g. MAIL, RCPT, DATA), only initial 220 and proactive
        /// (unrequested) responses show the response code.</summary>
        private async Task ReplyAsync(int code, string text, string method, CancellationToken ct)
        {
            // An empty text still gets a space after the code, so a bare prompt is written as "334
            // ".
            string line = code + (text.Length > 0 ? " " + text : " ");
            long before = _io.BytesWritten;
            await _io.WriteLineAsync(line, ct).ConfigureAwait(false);
            // The reply is logged under the explicit method or else the last command verb, with
            // the bytes written for this reply.
            LogCommand(method ?? _lastVerb, code, _io.BytesWritten - before);
        }

        private async Task ReplyMultiAsync(int code, List<string> lines, CancellationToken ct)
        {
            long before = _io.BytesWritten;
            // All lines but the last use "code-" and the last "code ": three lines give "250-a",
            // "250-b", "250 c".
            for (int i = 0; i < lines.Count; i++)
                await _io.WriteLineAsync(code + (i < lines.Count - 1 ? "-" : " ") + lines[i], ct).ConfigureAwait(false);
            LogCommand(_lastVerb, code, _io.BytesWritten - before);
        }

        private void LogCommand(string method, int code, long scBytes)
        {
            // Bytes read are counted since the previous log entry, so a command line plus any DATA
            // or BDAT payload is charged to the reply that answers it.
            long read = _io.BytesRead - _lastBytesRead;
            _lastBytesRead = _io.BytesRead;
            // initial 220 greeting and proactive responses (early talker): progress string empty
            string arg = method == "-" ? null : _lastArg;
            // Method "-" is logged as +Connect for a 220 and +Response otherwise; the duration
            // comes from the last command's stopwatch, or 0 before the first command.
            _host.ProtocolLog.Write(RemoteIpText, _authUser ?? _helo, Local.Address.ToString(), Local.Port,
                method == "-" ? (code == 220 ? "+Connect" : "+Response") : method, arg, code, scBytes, read, _lastWatch?.ElapsedMilliseconds ?? 0);
        }
        /// <summary>
        /// Set by the command loop and overwritten by AUTH, these describe the command that the
        /// next reply answers.
        /// </summary>
        private string _lastVerb;
        /// <summary>The command's argument without the command name (MAIL FROM:/RCPT TO: form), shown as progress string.</summary>
        private string _lastArg;
        private Stopwatch _lastWatch;
        /// <summary>
        /// Value of the read counter at the previous log entry.
        /// </summary>
        private long _lastBytesRead;
    }
}
