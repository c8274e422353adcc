/*
 * Delivers one queued message to one remote SMTP server. It resolves the host, tries up to three
 * of its addresses, and stops at the first whose transaction ends without a socket, timeout or I/O
 * exception. The transaction runs in this order: greeting, EHLO or HELO, implicit TLS or STARTTLS,
 * optional authentication (password, Windows SSPI or XOAUTH2), MAIL FROM with SIZE, 8BITMIME and
 * DSN parameters, one RCPT per recipient, then the dot-stuffed body. Each recipient's outcome is
 * recorded in a DeliveryAttempt. Several instance fields carry results between steps:
 * HandshakeAsync's certificate verdict is read by CredentialBlocker, HelloAsync's error by
 * TransactAsync, and SendAsync's envelope sender by the XOAUTH2 step, so they always describe the
 * most recent connection on this instance.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Logging;
using NorneTec.MailRelay.OAuth;
using NorneTec.MailRelay.Queue;
using NorneTec.MailRelay.Smtp;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Delivery
{
    /// <summary>Outbound SMTP client with EHLO/HELO, STARTTLS, SIZE and 8BITMIME.</summary>
    public sealed class OutboundClient
    {
        private readonly string _heloName;
        private readonly OutboundSecurityConfig _security;
        private readonly bool _useHelo;
        private readonly SslProtocols _protocols;
        private readonly int _timeoutMs;
        private readonly string _sourceAddress;
        private readonly ProtocolLog _log;
        /// <summary>
        /// Set at the start of every SendAsync call and read only by AuthenticateOAuth2Async, as
        /// the last fallback for the XOAUTH2 user name.
        /// </summary>
        private string _envelopeSender;

        /// <summary>Text written in front of the message body, e.g. a trace header.</summary>
        public string HeaderPrefix { get; set; }

        /// <summary>
        /// A null security config is replaced by a default one, so later code can read _security
        /// without null checks.
        /// </summary>
        public OutboundClient(string heloName, OutboundSecurityConfig security, bool useHelo, SslProtocols protocols,
            int timeoutSeconds, string sourceAddress, ProtocolLog log)
        {
            _heloName = heloName;
            _security = security ?? new OutboundSecurityConfig();
            _useHelo = useHelo;
            _protocols = protocols;
            // The timeout is floored at 30 seconds and kept in milliseconds. For example,
            // timeoutSeconds 10 gives Max(30, 10) * 1000 = 30000 ms, and 120 gives 120000 ms.
            _timeoutMs = Math.Max(30, timeoutSeconds) * 1000;
            _sourceAddress = sourceAddress;
            _log = log;
        }

        /// <summary>
        /// Returns a DeliveryAttempt in every non-cancellation case. Resolution and connect
        /// failures set ConnectFailed, SMTP replies are recorded by TransactAsync, and only
        /// OperationCanceledException escapes to the caller.
        /// </summary>
        public async Task<DeliveryAttempt> SendAsync(string host, int port, QueuedMessage msg, string envelopeSender,
            IList<QueuedRecipient> recipients, CancellationToken ct)
        {
            var attempt = new DeliveryAttempt { RemoteHost = host + ":" + port };
            _envelopeSender = envelopeSender;

            IPAddress[] addresses;
            // DnsResolver.Resolve is called synchronously, so it runs on the thread pool to keep
            // the caller from blocking; any exception it throws becomes a connect failure.
            try { addresses = await Task.Run(() => DnsResolver.Resolve(host)).ConfigureAwait(false); }
            catch (Exception ex) { attempt.Error = "Cannot resolve " + host + ": " + ex.Message; attempt.ConnectFailed = true; return attempt; }
            if (addresses.Length == 0) { attempt.Error = "No address for " + host; attempt.ConnectFailed = true; return attempt; }

            Exception lastEx = null;
            // At most the first three resolved addresses are tried, in the resolver's order.
            foreach (var ip in addresses.Take(3))
            {
                // current tracks whichever attempt object is live, the first or the plaintext
                // retry, so the exception handler below inspects the right Results list.
                DeliveryAttempt current = attempt;
                // The same attempt object is reused for each address, so per-connection flags are
                // cleared here. Results is not cleared, but the loop only reaches another address
                // while Results is still empty.
                attempt.Error = null;
                attempt.ErrorIsPermanent = false;
                attempt.ErrorInTransaction = false;
                attempt.StartTlsFailed = false;
                attempt.Tls = null;
                attempt.CredentialsWithheld = false;
                using (var tcp = new TcpClient(ip.AddressFamily))
                {
                    try
                    {
                        await ConnectAsync(tcp, ip, port, ct).ConfigureAwait(false);
                        // RemoteHost gains the concrete IP only once the TCP connect has
                        // succeeded.
                        attempt.RemoteHost = host + " [" + ip + "]:" + port;
                        await TransactAsync(tcp, host, ip, port, msg, envelopeSender, recipients, attempt, ct, false)
                            .ConfigureAwait(false);
                        // Opportunistic TLS whose handshake failed: retry once in plaintext.
                        if (attempt.StartTlsFailed && _security.Tls == TlsPolicy.Opportunistic && !_security.ImplicitTls)
                        {
                            // The retry passes withoutTls = true, which skips STARTTLS and makes
                            // CredentialBlocker refuse any authentication over the plaintext
                            // session. It uses a fresh TcpClient because the failed handshake
                            // disposed the stream of the first connection.
                            ServiceLog.Info("Opportunistic TLS to " + host + " failed (" + attempt.Error +
                                "); retrying without TLS.");
                            // The retry gets a new DeliveryAttempt, so the TLS error from the
                            // first try is not carried into the returned result; it survives only
                            // in the service log line above.
                            var retry = new DeliveryAttempt { RemoteHost = attempt.RemoteHost };
                            current = retry;
                            using (var tcp2 = new TcpClient(ip.AddressFamily))
                            {
                                await ConnectAsync(tcp2, ip, port, ct).ConfigureAwait(false);
                                await TransactAsync(tcp2, host, ip, port, msg, envelopeSender, recipients, retry,
                                    ct, true).ConfigureAwait(false);
                            }
                            return retry;
                        }
                        return attempt;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex) when (ex is SocketException || ex is TimeoutException || ex is IOException ||
                                               ex is InvalidDataException || ex is ObjectDisposedException)
                    {
                        // Once any RCPT result exists, the message may already be partly accepted,
                        // so the error is returned rather than retried on another address.
                        // Otherwise the loop falls through to the next address.
                        lastEx = ex; Log(ip, port, "OutboundConnectionResponse", ex.Message);
                        if (current.Results.Count > 0) { current.Error = ex.Message; return current; }
                        // try next address
                    }
                }
            }
            // Reached only when every tried address threw one of the caught connection-level
            // exceptions; the message of the last one is reported.
            attempt.Error = "Cannot connect to " + host + ":" + port + ": " + (lastEx == null ? null : lastEx.Message);
            attempt.ConnectFailed = true;
            return attempt;
        }

        /// <summary>
        /// Binds to the configured source address only when it parses and matches the target's
        /// address family; port 0 lets the OS choose the local port. Otherwise the OS picks the
        /// local address.
        /// </summary>
        private async Task ConnectAsync(TcpClient tcp, IPAddress ip, int port, CancellationToken ct)
        {
            IPAddress bind;
            if (!string.IsNullOrWhiteSpace(_sourceAddress) && IPAddress.TryParse(_sourceAddress.Trim(), out bind) &&
                bind.AddressFamily == ip.AddressFamily)
                tcp.Client.Bind(new IPEndPoint(bind, 0));
            var connect = tcp.ConnectAsync(ip, port);
            // The connect wait is capped at 60 seconds even when _timeoutMs is larger; for
            // example, a 120000 ms timeout still waits at most 60000 ms here.
            if (await Task.WhenAny(connect, Task.Delay(Math.Min(_timeoutMs, 60000), ct)).ConfigureAwait(false) != connect)
            {
                // If the delay finished because the token was cancelled, this throws
                // OperationCanceledException. Otherwise the delay simply elapsed and a
                // TimeoutException is thrown; the pending connect is left to the caller's disposal
                // of the TcpClient.
                ct.ThrowIfCancellationRequested();
                throw new TimeoutException("Connection to " + ip + ":" + port + " timed out.");
            }
            // Awaiting the finished connect task rethrows its SocketException, if any, so
            // SendAsync can move on to the next address.
            await connect.ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one SMTP session on a connected socket and writes every outcome into attempt. It
        /// returns normally on protocol-level failures and lets stream exceptions propagate to
        /// SendAsync. withoutTls is true only for the opportunistic plaintext retry.
        /// </summary>
        private async Task TransactAsync(TcpClient tcp, string host, IPAddress ip, int port, QueuedMessage msg,
            string sender, IList<QueuedRecipient> recipients, DeliveryAttempt attempt,
            CancellationToken ct, bool withoutTls)
        {
            // All later reads and writes go through this SmtpStream; after a TLS handshake it
            // carries the SslStream instead of the raw network stream.
            SmtpStream io = new SmtpStream(tcp.GetStream());
            io.TimeoutMs = _timeoutMs;
            SslStream ssl = null;
            try
            {
                var policy = _security.Tls;
                if (_security.ImplicitTls)
                {
                    // With implicit TLS the handshake comes before the server greeting, so the 220
                    // banner is read encrypted.
                    ssl = await HandshakeAsync(io, host, ct).ConfigureAwait(false);
                    if (ssl == null) { attempt.Error = _tlsError; return; }
                    attempt.Tls = Describe(ssl);
                }

                var welcome = await io.ReadReplyAsync(ct).ConfigureAwait(false);
                Log(ip, port, "OutboundConnectionResponse", welcome.ToString(), welcome.Code);
                // A 4xx greeting is flagged as a connect failure, while a 5xx greeting is recorded
                // through Fail as a permanent error.
                if (!welcome.IsPositive) { Fail(attempt, welcome); attempt.ConnectFailed = welcome.IsTransient; return; }

                var ext = await HelloAsync(io, ip, port, ct).ConfigureAwait(false);
                // HelloAsync returns null only after setting _lastError and _lastPermanent, so
                // they are read right after the call.
                if (ext == null) { attempt.Error = _lastError; attempt.ErrorIsPermanent = _lastPermanent; return; }

                // STARTTLS is only considered when no TLS is active yet, the policy asks for TLS,
                // and this is not the plaintext retry.
                if (ssl == null && policy != TlsPolicy.None && !withoutTls)
                {
                    if (ext.ContainsKey("STARTTLS"))
                    {
                        var r = await CommandAsync(io, ip, port, "STARTTLS", ct).ConfigureAwait(false);
                        if (r.Code == 220)
                        {
                            ssl = await HandshakeAsync(io, host, ct).ConfigureAwait(false);
                            if (ssl == null)
                            {
                                attempt.Error = _tlsError;
                                attempt.StartTlsFailed = true;
                                return;
                            }
                            attempt.Tls = Describe(ssl);
                            // EHLO is sent again after STARTTLS because the extension list from
                            // before TLS is discarded (RFC 3207); AUTH mechanisms in particular
                            // are often offered only after TLS.
                            ext = await HelloAsync(io, ip, port, ct).ConfigureAwait(false);
                            if (ext == null) { attempt.Error = _lastError; attempt.ErrorIsPermanent = _lastPermanent; return; }
                        }
                        else if (policy != TlsPolicy.Opportunistic)
                        {
                            // Under a Required policy a refused STARTTLS ends the session. Under
                            // Opportunistic the code falls through and continues in plaintext on
                            // this same connection.
                            attempt.Error = "TLS required but STARTTLS was refused: " + r.ToString();
                            await QuitAsync(io, ip, port, ct).ConfigureAwait(false);
                            return;
                        }
                    }
                    else if (policy != TlsPolicy.Opportunistic)
                    {
                        attempt.Error = "TLS required but the remote server does not offer STARTTLS";
                        await QuitAsync(io, ip, port, ct).ConfigureAwait(false);
                        return;
                    }
                }

                // Never hand credentials to a server we could not verify.
                if (_security.Auth != OutboundAuth.None)
                {
                    // Runs after any TLS step, so the certificate verdict recorded by
                    // HandshakeAsync is current. A non-null result ends the session as a transient
                    // error, leaving the message retryable.
                    string blocked = CredentialBlocker(ssl, policy, withoutTls, host);
                    if (blocked != null)
                    {
                        attempt.Error = blocked;
                        attempt.ErrorIsPermanent = false;
                        attempt.CredentialsWithheld = true;
                        ServiceLog.Warn("Outbound " + host + ":" + port + ": " + blocked + ".", null);
                        await QuitAsync(io, ip, port, ct).ConfigureAwait(false);
                        return;
                    }
                }

                // At most one mechanism family runs, chosen by configuration. Each helper sends
                // QUIT itself on failure and returns false.
                if (_security.Auth == OutboundAuth.Basic)
                {
                    if (!await AuthenticateAsync(io, ip, port, ext, attempt, ct).ConfigureAwait(false)) return;
                }
                else if (_security.Auth == OutboundAuth.Integrated)
                {
                    if (!await AuthenticateIntegratedAsync(io, host, ip, port, ext, attempt, ct).ConfigureAwait(false)) return;
                }
                else if (_security.Auth == OutboundAuth.OAuth2)
                {
                    if (!await AuthenticateOAuth2Async(io, ip, port, ext, attempt, ct).ConfigureAwait(false)) return;
                }

                // DSN parameters are sent only when the server advertised DSN; otherwise RET,
                // ENVID, NOTIFY and ORCPT are dropped silently.
                var dsn = ext.ContainsKey("DSN");
                string mailFromCmd = "MAIL FROM:<" + sender + ">";
                // The advertised size includes the HeaderPrefix written ahead of the body. For
                // example, a 1000-byte message with a 50-character prefix sends SIZE=1050. CRLF
                // conversion and dot-stuffing in SendBodyAsync are not counted.
                if (ext.ContainsKey("SIZE")) mailFromCmd += " SIZE=" + (msg.Size + (HeaderPrefix == null ? 0 : HeaderPrefix.Length));
                // BODY=8BITMIME is declared only for messages flagged as eight-bit, and only if
                // the server offers it; an eight-bit message is still sent unchanged when it is
                // not offered.
                if (msg.EightBit && ext.ContainsKey("8BITMIME")) mailFromCmd += " BODY=8BITMIME";
                if (dsn && !string.IsNullOrEmpty(msg.DsnRet)) mailFromCmd += " RET=" + msg.DsnRet;
                if (dsn && !string.IsNullOrEmpty(msg.DsnEnvId)) mailFromCmd += " ENVID=" + msg.DsnEnvId;
                var mf = await CommandAsync(io, ip, port, mailFromCmd, ct).ConfigureAwait(false);
                if (!mf.IsPositive)
                {
                    // A rejected MAIL FROM is marked as a transaction error, with permanence taken
                    // from the reply class.
                    Fail(attempt, mf); attempt.ErrorInTransaction = true;
                    await QuitAsync(io, ip, port, ct).ConfigureAwait(false); return;
                }

                var accepted = new List<RecipientResult>();
                foreach (QueuedRecipient rcpt in recipients)
                {
                    string line = "RCPT TO:<" + rcpt.Address + ">";
                    if (dsn && !string.IsNullOrEmpty(rcpt.Notify)) line += " NOTIFY=" + rcpt.Notify;
                    if (dsn && !string.IsNullOrEmpty(rcpt.OriginalRecipient)) line += " ORCPT=" + rcpt.OriginalRecipient;
                    var rr = await CommandAsync(io, ip, port, line, ct).ConfigureAwait(false);
                    var result = new RecipientResult { Recipient = rcpt, Response = rr.ToString() };
                    // A recipient accepted at RCPT is still marked Transient; it only becomes
                    // Delivered once the final reply after the body arrives.
                    if (rr.IsPositive) { result.Outcome = RecipientOutcome.Transient; accepted.Add(result); }
                    else result.Outcome = rr.IsPermanent ? RecipientOutcome.Permanent : RecipientOutcome.Transient;
                    attempt.Results.Add(result);
                }
                // With no accepted recipients the per-recipient results already carry the RCPT
                // replies, so no DATA is sent.
                if (accepted.Count == 0) { await QuitAsync(io, ip, port, ct).ConfigureAwait(false); return; }

                var data = await CommandAsync(io, ip, port, "DATA", ct).ConfigureAwait(false);
                if (data.Code != 354)
                {
                    // Any reply other than 354 applies to all accepted recipients, with its 4xx or
                    // 5xx class deciding between Transient and Permanent.
                    foreach (var a in accepted) { a.Outcome = data.IsPermanent ? RecipientOutcome.Permanent : RecipientOutcome.Transient; a.Response = data.ToString(); }
                    await QuitAsync(io, ip, port, ct).ConfigureAwait(false); return;
                }
                var sw = Stopwatch.StartNew();
                // Accepted recipients are pre-marked as lost so that an exception while sending
                // the body leaves a meaningful transient result. SendAsync then returns these
                // results because Results is no longer empty.
                foreach (var a in accepted) { a.Outcome = RecipientOutcome.Transient; a.Response = "Connection lost during DATA"; }
                await SendBodyAsync(io, msg.MessagePath, HeaderPrefix, ct).ConfigureAwait(false);
                // The reply after the terminating dot decides the outcome for every accepted
                // recipient alike; the stopwatch times body transfer plus this reply.
                var done = await io.ReadReplyAsync(ct).ConfigureAwait(false);
                Log(ip, port, "OutboundConnectionResponse", done.ToString(), done.Code, sw.ElapsedMilliseconds);
                foreach (var a in accepted)
                {
                    a.Outcome = done.IsPositive ? RecipientOutcome.Delivered : (done.IsPermanent ? RecipientOutcome.Permanent : RecipientOutcome.Transient);
                    a.Response = done.ToString();
                }
                await QuitAsync(io, ip, port, ct).ConfigureAwait(false);
            }
            finally { try { ssl?.Dispose(); } catch (Exception) { } }
        }

        /// <summary>Reason the client must not authenticate over this connection, or null when it may.</summary>
        private string CredentialBlocker(SslStream ssl, TlsPolicy policy, bool withoutTls, string host)
        {
            bool xoauth = _security.Auth == OutboundAuth.OAuth2;
            // Without TLS, credentials are allowed only when the policy is None, this is not the
            // plaintext retry, and the mechanism is not XOAUTH2. XOAUTH2 never goes over
            // plaintext.
            if (ssl == null)
                return policy != TlsPolicy.None || withoutTls || xoauth
                    ? (xoauth ? "XOAUTH2 tokens are only sent over TLS" : "Credentials are only sent over TLS") + ", but TLS is not available; credentials not sent"
                    : null;
            // With an active TLS session and policy None (which happens only through implicit
            // TLS), no certificate check is applied.
            if (policy == TlsPolicy.None) return null;
            switch (_security.CredentialCertificateCheck)
            {
                case CredentialCertificateCheck.Pinned:
                    // Pinned mode ignores chain errors and requires a thumbprint match recorded
                    // during the handshake.
                    return _certificatePinned ? null
                        : "Server certificate of " + host + " does not match the pinned thumbprints; credentials not sent";
                case CredentialCertificateCheck.None:
                    return null;
                default:
                    // The default mode accepts a valid chain or a pin match, since the handshake
                    // callback sets _certificateTrusted for either. The recorded SslPolicyErrors
                    // text is shown otherwise.
                    return _certificateTrusted ? null
                        : "Server certificate of " + host + " is not valid (" + (_certificateProblem ?? "unknown error") +
                          "); credentials not sent";
            }
        }

        /// <summary>EHLO then falls back to HELO. Returns the EHLO extension keywords, or null on failure.</summary>
        private async Task<Dictionary<string, string>> HelloAsync(SmtpStream io,
            IPAddress ip, int port, CancellationToken ct)
        {
            // Keys compare case-insensitively, so later lookups such as "STARTTLS" or "AUTH" match
            // any case the server used.
            var ext = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // When HELO is configured, EHLO is skipped entirely and an empty extension map is
            // returned on success, so STARTTLS, AUTH, SIZE and the other extensions are never
            // used.
            if (!_useHelo)
            {
                var ehlo = await CommandAsync(io, ip, port, "EHLO " + _heloName, ct).ConfigureAwait(false);
                if (ehlo.IsPositive)
                {
                    // The first reply line is the greeting; each later line is split at its first
                    // space into keyword and parameters. For example, "SIZE 35882577" maps SIZE to
                    // "35882577", and "STARTTLS" maps to an empty string.
                    foreach (string line in ehlo.Text.Split('\n').Skip(1))
                    {
                        string t = line.Trim(); int sp = t.IndexOf(' ');
                        ext[sp < 0 ? t : t.Substring(0, sp)] = sp < 0 ? "" : t.Substring(sp + 1);
                    }
                    return ext;
                }
                // A 4xx EHLO reply ends the session as a transient error. A 5xx reply falls
                // through to HELO, which returns an empty extension map if it succeeds.
                if (ehlo.IsTransient) { _lastError = "EHLO rejected: " + ehlo; _lastPermanent = false; return null; }
            }
            var helo = await CommandAsync(io, ip, port, "HELO " + _heloName, ct).ConfigureAwait(false);
            if (helo.IsPositive) return ext;
            _lastError = "HELO rejected: " + helo; _lastPermanent = helo.IsPermanent;
            return null;
        }

        /// <summary>
        /// Chooses the first mechanism the server advertises in the order PLAIN, LOGIN, CRAM-MD5,
        /// and returns true only on a 235 reply.
        /// </summary>
        private async Task<bool> AuthenticateAsync(SmtpStream io, IPAddress ip, int port,
            Dictionary<string, string> ext, DeliveryAttempt attempt, CancellationToken ct)
        {
            string mechs;
            ext.TryGetValue("AUTH", out mechs);
            // Padding with spaces lets Contains match whole mechanism names. For example, an AUTH
            // value "login plain" becomes " LOGIN PLAIN ", which contains " PLAIN ".
            mechs = " " + (mechs ?? "").ToUpperInvariant() + " ";
            string password;
            // The stored password is decrypted on every attempt; a decryption failure is reported
            // through the attempt and nothing is sent to the server.
            try { password = ConfigStore.UnprotectSecret(_security.ProtectedPassword); }
            catch (Exception ex) { attempt.Error = "The stored smart host password cannot be decrypted: " + ex.Message; return false; }

            SmtpReply r;
            if (mechs.Contains(" PLAIN "))
            {
                // The SASL PLAIN message is an empty authorization identity, NUL, user name, NUL,
                // password, base64-encoded (RFC 4616). The log text masks it.
                string token = Convert.ToBase64String(Encoding.UTF8.GetBytes("\0" + _security.UserName + "\0" + password));
                r = await CommandAsync(io, ip, port, "AUTH PLAIN " + token, ct, "AUTH PLAIN ***").ConfigureAwait(false);
            }
            else if (mechs.Contains(" LOGIN "))
            {
                r = await CommandAsync(io, ip, port, "AUTH LOGIN", ct).ConfigureAwait(false);
                // Each credential is sent only after a 334 prompt. Any other reply stays in r and
                // is judged by the 235 check below.
                if (r.Code == 334)
                    r = await CommandAsync(io, ip, port, Convert.ToBase64String(Encoding.UTF8.GetBytes(_security.UserName)), ct, "***").ConfigureAwait(false);
                if (r.Code == 334)
                    r = await CommandAsync(io, ip, port, Convert.ToBase64String(Encoding.UTF8.GetBytes(password)), ct, "***").ConfigureAwait(false);
            }
            else if (mechs.Contains(" CRAM-MD5 "))
            {
                r = await CommandAsync(io, ip, port, "AUTH CRAM-MD5", ct).ConfigureAwait(false);
                if (r.Code == 334)
                {
                    byte[] challenge;
                    // The challenge comes from the first line of the 334 reply. An unreadable one
                    // is cancelled with "*" as SASL allows before QUIT.
                    if (!TryBase64(r.FirstLine.Trim(), out challenge))
                    {
                        attempt.Error = "Invalid CRAM-MD5 challenge from the remote server";
                        await CommandAsync(io, ip, port, "*", ct).ConfigureAwait(false);
                        await QuitAsync(io, ip, port, ct).ConfigureAwait(false); return false;
                    }
                    string digest;
                    // The CRAM-MD5 response (RFC 2195) is HMAC-MD5 keyed with the password over
                    // the decoded challenge, as lowercase hex, then "user digest" in base64.
                    using (var hmac = new HMACMD5(Encoding.UTF8.GetBytes(password)))
                        digest = BitConverter.ToString(hmac.ComputeHash(challenge)).Replace("-", "").ToLowerInvariant();
                    r = await CommandAsync(io, ip, port, Convert.ToBase64String(
                        Encoding.UTF8.GetBytes(_security.UserName + " " + digest)), ct, "***").ConfigureAwait(false);
                }
            }
            else
            {
                attempt.Error = "The remote server offers no supported AUTH mechanism (PLAIN, LOGIN, CRAM-MD5)";
                await QuitAsync(io, ip, port, ct).ConfigureAwait(false); return false;
            }
            if (r.Code == 235) return true;
            // Authentication failures are kept transient so the message stays queued for another
            // attempt.
            attempt.Error = "Authentication failed: " + r; attempt.ErrorIsPermanent = false;
            await QuitAsync(io, ip, port, ct).ConfigureAwait(false); return false;
        }

        private static bool TryBase64(string text, out byte[] data)
        {
            data = null;
            // "=" and an empty string both stand for an empty SASL payload and decode to a
            // zero-length array. Other text must be valid base64, or false is returned.
            if (text == "=" || text.Length == 0) { data = new byte[0]; return true; }
            try { data = Convert.FromBase64String(text); return true; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Outbound SMTP authentication with the relay's own Windows identity (the service account):
        /// AUTH GSSAPI (Kerberos) when offered and the host is addressed by name (an SPN is needed),
        /// otherwise AUTH NTLM.
        /// </summary>
        private async Task<bool> AuthenticateIntegratedAsync(SmtpStream io, string host, IPAddress ip, int port,
            Dictionary<string, string> ext, DeliveryAttempt attempt, CancellationToken ct)
        {
            string mechs;
            ext.TryGetValue("AUTH", out mechs);
            mechs = " " + (mechs ?? "").ToUpperInvariant() + " ";
            // Brackets are stripped so an IPv6 literal such as "[::1]" is recognised as an
            // address; the same bare name forms the service principal "SMTP/<host>".
            string spnHost = host.Trim().Trim('[', ']');
            IPAddress literal;
            bool hostIsIp = IPAddress.TryParse(spnHost, out literal);
            var errors = new List<string>();
            bool tried = false;
            // GSSAPI is tried first. If it fails, NTLM is still attempted on the same connection
            // when offered, and both reasons end up in the error.
            if (mechs.Contains(" GSSAPI ") && !hostIsIp)
            {
                tried = true;
                var gssapi = await SaslSspiAsync(io, ip, port, true, "SMTP/" + spnHost, ct).ConfigureAwait(false);
                if (gssapi.Item1) return true;
                errors.Add("GSSAPI: " + gssapi.Item2);
            }
            if (mechs.Contains(" NTLM "))
            {
                tried = true;
                var ntlm = await SaslSspiAsync(io, ip, port, false, "SMTP/" + spnHost, ct).ConfigureAwait(false);
                if (ntlm.Item1) return true;
                errors.Add("NTLM: " + ntlm.Item2);
            }
            // tried distinguishes a server offering neither mechanism from one where every offered
            // mechanism failed.
            attempt.Error = tried
                ? "Integrated authentication failed: " + string.Join("; ", errors)
                : "The remote server offers no Integrated Windows Authentication mechanism (GSSAPI, NTLM)";
            attempt.ErrorIsPermanent = false;
            await QuitAsync(io, ip, port, ct).ConfigureAwait(false);
            return false;
        }

        /// <summary>One SASL SSPI handshake (RFC 4752 for GSSAPI, otherwise NTLM). Returns (success, reason).</summary>
        private async Task<Tuple<bool, string>> SaslSspiAsync(SmtpStream io, IPAddress ip, int port, bool gssapi,
            string spn, CancellationToken ct)
        {
            SspiContext ctx;
            // Creating the context or producing the first token can fail before any command is
            // sent. The reason is then returned and the session stays usable for the next
            // mechanism.
            try { ctx = SspiContext.Client(gssapi ? "Kerberos" : "NTLM", spn, gssapi); }
            catch (Exception ex) { return Tuple.Create(false, ex.Message); }
            using (ctx)
            {
                byte[] token;
                try { token = ctx.Step(null); }
                catch (Exception ex) { return Tuple.Create(false, ex.Message); }
                SmtpReply r;
                if (gssapi)
                    r = await CommandAsync(io, ip, port, "AUTH GSSAPI " + (token.Length == 0 ? "=" : Convert.ToBase64String(token)),
                        ct, "AUTH GSSAPI ***").ConfigureAwait(false);
                else
                {
                    r = await CommandAsync(io, ip, port, "AUTH NTLM", ct).ConfigureAwait(false);
                    if (r.Code == 334)
                        r = await CommandAsync(io, ip, port, Convert.ToBase64String(token), ct, "***").ConfigureAwait(false);
                }
                // A bounded handshake; a well-formed server answers within a few rounds.
                for (int round = 0; r.Code == 334 && round < 10; round++)
                {
                    byte[] reply;
                    try
                    {
                        byte[] challenge;
                        if (!TryBase64(r.FirstLine.Trim(), out challenge)) throw new FormatException("invalid base64 challenge");
                        // While the security context is incomplete, each challenge feeds the next
                        // SSPI step.
                        if (!ctx.IsComplete) reply = ctx.Step(challenge);
                        else if (gssapi)
                        {
                            // Security layer negotiation (RFC 4752): no layer, maximum message size 0.
                            byte[] layers = ctx.Unwrap(challenge);
                            // The unwrapped server message must be 4 bytes with bit 1 of its first
                            // byte set, meaning "no security layer" is allowed. The reply {1, 0,
                            // 0, 0} selects that layer with a maximum size of 0.
                            if (layers.Length != 4 || (layers[0] & 1) == 0)
                                throw new InvalidOperationException("the server requires a SASL security layer");
                            reply = ctx.Wrap(new byte[] { 1, 0, 0, 0 });
                        }
                        else reply = new byte[0];
                    }
                    catch (Exception ex)
                    {
                        // Any local failure cancels the exchange with "*" so the server leaves the
                        // AUTH state before the reason is returned.
                        await CommandAsync(io, ip, port, "*", ct).ConfigureAwait(false);
                        return Tuple.Create(false, ex.Message);
                    }
                    r = await CommandAsync(io, ip, port, Convert.ToBase64String(reply), ct, "***").ConfigureAwait(false);
                }
                // Only 235 counts as success; any other final reply is returned as the reason.
                return r.Code == 235 ? Tuple.Create(true, (string)null) : Tuple.Create(false, r.ToString());
            }
        }

        /// <summary>AUTH XOAUTH2: one command carrying all credentials, explicit error-challenge handling.</summary>
        private async Task<bool> AuthenticateOAuth2Async(SmtpStream io, IPAddress ip, int port,
            Dictionary<string, string> ext, DeliveryAttempt attempt, CancellationToken ct)
        {
            // The license check comes first, so without the feature no token is ever requested.
            if (!NorneTec.MailRelay.Licensing.LicenseState.Has(NorneTec.MailRelay.Licensing.ProFeature.OAuth2))
            {
                attempt.Error = "Outbound XOAUTH2 needs a Professional license";
                await QuitAsync(io, ip, port, ct).ConfigureAwait(false); return false;
            }
            string mechs;
            ext.TryGetValue("AUTH", out mechs);
            if ((" " + (mechs ?? "").ToUpperInvariant() + " ").IndexOf(" XOAUTH2 ", StringComparison.Ordinal) < 0)
            {
                attempt.Error = "The remote server does not offer AUTH XOAUTH2";
                await QuitAsync(io, ip, port, ct).ConfigureAwait(false); return false;
            }
            var cfg = _security.OAuth2 ?? new OAuth2Config();
            string initial;
            try
            {
                // The token fetch runs on the thread pool. Any error from it or from building the
                // initial response, except cancellation, ends the session with that message.
                string token = await Task.Run(() => OAuthTokenProvider.GetToken(cfg), ct).ConfigureAwait(false);
                // The user is the first non-blank of mailbox, configured user name and envelope
                // sender. For example, a blank mailbox and user name "relay" gives "relay".
                string user = new[] { cfg.Mailbox, _security.UserName, _envelopeSender }
                    .FirstOrDefault(s => !string.IsNullOrWhiteSpace(s))?.Trim();
                initial = OAuthTokenProvider.BuildXOAuth2(user, token);
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                attempt.Error = ex.Message;
                await QuitAsync(io, ip, port, ct).ConfigureAwait(false); return false;
            }
            var r = await CommandAsync(io, ip, port, "AUTH XOAUTH2 " + initial, ct, "AUTH XOAUTH2 ***")
                .ConfigureAwait(false);
            // A 334 here is the XOAUTH2 error challenge; an empty line is sent so the server
            // issues its final error reply.
            if (r.Code == 334)
                r = await CommandAsync(io, ip, port, "", ct, "*** (empty response to the error challenge)")
                    .ConfigureAwait(false);
            if (r.Code == 235) return true;
            // Invalidate is called with the same config on every non-235 outcome before the
            // failure is recorded.
            OAuthTokenProvider.Invalidate(cfg);
            attempt.Error = "XOAUTH2 authentication failed: " + r;
            await QuitAsync(io, ip, port, ct).ConfigureAwait(false);
            return false;
        }

        /// <summary>
        /// Set by HelloAsync just before it returns null, and read immediately afterwards by
        /// TransactAsync.
        /// </summary>
        private string _lastError; private bool _lastPermanent;
        /// <summary>
        /// Set only when HandshakeAsync returns null, and copied into the attempt right afterwards.
        /// </summary>
        private string _tlsError;
        /// <summary>
        /// Recorded by the certificate callback of the most recent handshake and consumed by
        /// CredentialBlocker.
        /// </summary>
        private bool _certificateTrusted, _certificatePinned;
        private string _certificateProblem;

        private async Task<SslStream> HandshakeAsync(SmtpStream io, string host, CancellationToken ct)
        {
            var policy = _security.Tls;
            string validationProblem = null;
            // The certificate verdict is reset before every handshake so a result from an earlier
            // connection cannot unblock credentials on this one.
            _certificateTrusted = false; _certificatePinned = false; _certificateProblem = null;
            var ssl = new SslStream(io.Inner, false, (sender, cert, chain, errors) =>
            {
                // A matching pin counts as trusted even when the chain has problems.
                bool pinned = cert != null && PinMatches(new X509Certificate2(cert));
                // The verdict fields are recorded for every policy, independently of whether the
                // callback accepts the certificate.
                _certificateTrusted = errors == SslPolicyErrors.None || pinned;
                _certificatePinned = pinned;
                _certificateProblem = errors != SslPolicyErrors.None ? errors.ToString() : null;
                switch (policy)
                {
                    // RequiredVerifyName accepts only a certificate with no chain or name errors.
                    // RequiredPinned accepts only a pin match, whatever the chain says.
                    case TlsPolicy.RequiredVerifyName:
                        if (errors != SslPolicyErrors.None) validationProblem = "certificate validation failed: " + errors;
                        return errors == SslPolicyErrors.None;
                    case TlsPolicy.RequiredPinned:
                        if (!pinned) validationProblem = "server certificate does not match the pinned thumbprints";
                        return pinned;
                    default:
                        // Opportunistic / Required: encryption without identity checks.
                        if (errors != SslPolicyErrors.None)
                            validationProblem = "certificate not trusted (" + errors + "), accepted by policy " + policy;
                        return true;
                }
            }, null);
            var certs = new X509CertificateCollection();
            // A configured client certificate that cannot be resolved only produces a warning, and
            // the handshake goes ahead without one.
            var clientCert = CertificateResolver.Resolve(_security.ClientCertificate, true);
            if (clientCert != null)
                certs.Add(clientCert);
            else if (!_security.ClientCertificate.IsEmpty)
                ServiceLog.Warn("Outbound TLS: client certificate '" + _security.ClientCertificate + "' not found in LocalMachine\\My.", null);
            try
            {
                // Brackets are removed from IP-literal hosts for the target name. The last
                // argument, false, disables revocation checking.
                var auth = ssl.AuthenticateAsClientAsync(host.Trim('[', ']'), certs, _protocols, false);
                // The handshake has its own fixed 60-second limit, independent of the configured
                // timeout.
                if (await Task.WhenAny(auth, Task.Delay(60000, ct)).ConfigureAwait(false) != auth)
                    throw new TimeoutException("TLS handshake timeout");
                await auth.ConfigureAwait(false);
                // A certificate accepted despite errors under the lenient policies is still noted
                // in the service log.
                if (validationProblem != null)
                    ServiceLog.Info("Outbound TLS to " + host + ": " + validationProblem);
                io.Replace(ssl);
                return ssl;
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // When the callback rejected the certificate, its policy-specific reason is
                // reported instead of the library exception text.
                _tlsError = "TLS handshake with " + host + " failed: " + (validationProblem != null ? validationProblem : ex.Message + (ex.InnerException == null ? "" : " (" + ex.InnerException.Message + ")"));
                // The SslStream was created with leaveInnerStreamOpen false, so disposing it also
                // closes the stream it wraps; this connection can carry no further commands.
                try { ssl.Dispose(); } catch (Exception) { }
                return null;
            }
        }

        private bool PinMatches(X509Certificate2 cert)
        {
            // Pins may be separated by semicolons, commas or spaces and are normalised the same
            // way as configured certificate thumbprints.
            var pins = (_security.PinnedThumbprints ?? "").Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(CertificateResolver.Normalize).ToList();
            // With no pins configured nothing ever matches, so RequiredPinned rejects every
            // server.
            if (pins.Count == 0) return false;
            string sha256;
            using (var h = SHA256.Create()) sha256 = BitConverter.ToString(h.ComputeHash(cert.RawData)).Replace("-", "");
            // A pin may be either the SHA-1 thumbprint or the SHA-256 hash of the DER certificate,
            // both compared as uppercase hex without separators.
            return pins.Any(p => p == cert.Thumbprint.ToUpperInvariant() || p == sha256);
        }

        private static string Describe(SslStream ssl)
        {
            // Yields text such as "<protocol> Aes256/256", with " (client certificate)" appended
            // when mutual authentication took place.
            return TlsSupport.Describe(ssl.SslProtocol) + " " + ssl.CipherAlgorithm + "/" + ssl.CipherStrength + (ssl.IsMutuallyAuthenticated ? " (client certificate)" : "");
        }

        /// <summary>
        /// Streams the spool file in 64 KiB chunks while converting to SMTP wire form: bare LF and
        /// bare CR become CRLF, and a dot at line start is doubled. The prefix is written unchanged
        /// before the body.
        /// </summary>
        private static async Task SendBodyAsync(SmtpStream io, string path, string prefix, CancellationToken ct)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true))
            {
                if (!string.IsNullOrEmpty(prefix))
                {
                    byte[] p = Encoding.ASCII.GetBytes(prefix);
                    await io.WriteRawAsync(p, 0, p.Length, ct).ConfigureAwait(false);
                }
                byte[] input = new byte[65536];
                var output = new MemoryStream(70000);
                // prev and atLineStart live outside the read loop so line state carries across
                // buffer boundaries; starting with prev = LF treats the first body byte as a line
                // start.
                bool atLineStart = true; byte prev = (byte)'\n';
                int n;
                while ((n = await fs.ReadAsync(input, 0, input.Length, ct).ConfigureAwait(false)) > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        byte b = input[i];
                        // Trace for input "a\n.b": 'a' is written, '\n' becomes "\r\n", the
                        // following '.' is at line start and becomes "..", then 'b' follows,
                        // giving "a\r\n..b".
                        if (b == (byte)'\n' && prev != (byte)'\r') output.WriteByte((byte)'\r');
                        // A CR not followed by LF gets its LF written before the current byte. For
                        // example, "a\rb" becomes "a\r\nb", and the next byte counts as a line
                        // start.
                        if (prev == (byte)'\r' && b != (byte)'\n') { output.WriteByte((byte)'\n'); atLineStart = true; }
                        if (atLineStart && b == (byte)'.') output.WriteByte((byte)'.');
                        output.WriteByte(b);
                        atLineStart = (b == (byte)'\n');
                        prev = b;
                    }
                    // The converted chunk is written from the MemoryStream's buffer and the stream
                    // is emptied, so memory stays around one chunk.
                    await io.WriteRawAsync(output.GetBuffer(), 0, (int)output.Length, ct).ConfigureAwait(false);
                    output.SetLength(0);
                }
                // The terminator completes the final line first. After LF only ".\r\n" is needed,
                // after a lone CR "\n.\r\n", otherwise "\r\n.\r\n"; an empty file ends with just
                // ".\r\n".
                string tail = prev == (byte)'\n' ? ".\r\n" : (prev == (byte)'\r' ? "\n.\r\n" : "\r\n.\r\n");
                byte[] t = Encoding.ASCII.GetBytes(tail);
                await io.WriteRawAsync(t, 0, t.Length, ct).ConfigureAwait(false);
                await io.Inner.FlushAsync(ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Sends one line and waits for its full reply. logText replaces the command in the
        /// protocol log so secrets such as base64 credentials are never written.
        /// </summary>
        private async Task<SmtpReply> CommandAsync(SmtpStream io, IPAddress ip, int port, string command,
            CancellationToken ct, string logText = null)
        {
            var sw = Stopwatch.StartNew();
            await io.WriteLineAsync(command, ct).ConfigureAwait(false);
            SmtpReply r = await io.ReadReplyAsync(ct).ConfigureAwait(false);
            string shown = logText ?? command;
            // The logged method is the first word and the rest becomes the query. For example,
            // "RCPT TO:<x>" logs method "RCPT" with "TO:<x> -> " plus the reply.
            int sp = shown.IndexOf(' ');
            Log(ip, port, sp < 0 ? shown : shown.Substring(0, sp), (sp < 0 ? "" : shown.Substring(sp + 1)) + " -> " + r, r.Code, sw.ElapsedMilliseconds);
            return r;
        }

        /// <summary>
        /// All exceptions are swallowed because the attempt's outcome is already decided when QUIT
        /// is sent.
        /// </summary>
        private async Task QuitAsync(SmtpStream io, IPAddress ip, int port, CancellationToken ct)
        {
            try
            {
                await io.WriteLineAsync("QUIT", ct).ConfigureAwait(false);
                var r = await io.ReadReplyAsync(ct).ConfigureAwait(false);
                Log(ip, port, "QUIT", r.ToString(), r.Code);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Copies the reply text into the error and takes permanence from the reply class.
        /// </summary>
        private void Fail(DeliveryAttempt attempt, SmtpReply r) { attempt.Error = r.ToString(); attempt.ErrorIsPermanent = r.IsPermanent; }

        private void Log(IPAddress ip, int port, string method, string query, int status = 0, long ms = 0)
        {
            // Protocol logging is optional; with no log configured nothing is written.
            if (_log != null) _log.Write(ip.ToString(), "OutboundConnection", "-", port, method, query, status, 0, 0, ms);
        }
    }
}
