using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>
    /// An ACME order as returned by the CA (RFC 8555 §7.1.3).
    /// </summary>
    public sealed class AcmeOrder
    {
        /// <summary>Order URL ("Location" of the POST new-order answer).</summary>
        public string Url { get; set; }
        /// <summary>pending/ready/processing/valid/invalid.</summary>
        public string Status { get; set; }
        /// <summary>
        /// Finalize URL; FinalizeOrder posts the CSR to it.
        /// </summary>
        public string Finalize { get; set; }
        /// <summary>Certificate URL (status "valid").</summary>
        public string Certificate { get; set; }
        public string Error { get; set; }

        /// <summary>Authorization URLs, one per identifier.</summary>
        public List<string> Authorizations { get; } = new List<string>();
    }

    /// <summary>
    /// One challenge of an authorization (RFC 8555 §8).
    /// </summary>
    public sealed class AcmeChallenge
    {
        /// <summary>"dns-01", "http-01", "tls-alpn-01".</summary>
        public string Type { get; set; }
        public string Url { get; set; }
        public string Token { get; set; }
        /// <summary>pending/processing/valid/invalid.</summary>
        public string Status { get; set; }
    }

    /// <summary>An authorization (RFC 8555 §7.1.4) for exactly one identifier.</summary>
    public sealed class AcmeAuthorization
    {
        public string Url { get; set; }
        public string Identifier { get; set; }
        public bool Wildcard { get; set; }
        /// <summary>pending/processing/valid/invalid/revoked/expired.</summary>
        public string Status { get; set; }
        public string Error { get; set; }
        /// <summary>The challenges offered by the CA, in the order the CA reported them.</summary>
        public List<AcmeChallenge> Challenges { get; } = new List<AcmeChallenge>();
    }

    /// <summary>
    /// RFC 8555 client: directory, account, order → challenge → finalize → certificate.
    /// The clock can be replaced via <see cref="Clock"/> (tests).
    /// </summary>
    public sealed class AcmeClient
    {
        private readonly string _directoryUrl;
        private readonly AcmeAccountKey _key;
        private Dictionary<string, object> _directory;
        private string _nonce;

        /// <summary>Account URL ("kid"); <c>null</c> until the account has been registered.</summary>
        public string AccountUrl { get; set; }
        public AcmeClock Clock { get; set; } = AcmeClock.Real;
        /// <summary>Log sink (may be <c>null</c>).</summary>
        public Action<string> Log { get; set; }
        /// <summary>Cooperative cancellation between polls.</summary>
        public CancellationToken Cancellation { get; set; }
        /// <summary>Upper bound for waiting on validation/issuance (default 5 min).</summary>
        public TimeSpan PollTimeout { get; set; } = TimeSpan.FromMinutes(5);
        /// <summary>Upper bound for "Retry-After" handling on 429/503 (default 2 min).</summary>
        public TimeSpan MaxRetryAfter { get; set; } = TimeSpan.FromMinutes(2);

        public AcmeClient(string directoryUrl, AcmeAccountKey key, string accountUrl = null)
        {
            _directoryUrl = directoryUrl;
            _key = key;
            AccountUrl = accountUrl;
        }

        /// <summary>meta.termsOfService of the directory (may be <c>null</c>).</summary>
        public string TermsOfService => AcmeJson.Str(AcmeJson.Get(Directory(), "meta"), "termsOfService");

        /// <summary>The ACME directory (fetched once and cached).</summary>
        public Dictionary<string, object> Directory()
        {
            if (_directory != null) return _directory;
            var r = AcmeHttp.Send("GET", _directoryUrl, new Dictionary<string, string> { ["Accept"] = "application/json" });
            if (!r.IsSuccess)
                throw new AcmeException("ACME directory " + _directoryUrl + " returned HTTP " + r.Status + ".");
            _directory = AcmeJson.Obj(AcmeJson.TryParse(r.Text))
                         ?? throw new AcmeException("ACME directory " + _directoryUrl + " is not valid JSON.");
            return _directory;
        }

        private string Endpoint(string name)
            => AcmeJson.Str(Directory(), name)
               ?? throw new AcmeException("ACME directory has no " + name + " URL.");

        /// <summary>
        /// Get a nonce: the one from the previous response if there is one, otherwise
        /// fetched via HEAD newNonce (RFC 8555 §7.2).
        /// </summary>
        private string Nonce()
        {
            // A nonce is single-use, so the cached one is cleared as it is taken; a second call
            // without a new response goes to newNonce.
            if (_nonce != null) { var n = _nonce; _nonce = null; return n; }
            var r = AcmeHttp.Send("HEAD", Endpoint("newNonce"));
            var nonce = r.Header("Replay-Nonce");
            if (string.IsNullOrEmpty(nonce))
                throw new AcmeException("ACME server returned no nonce (HTTP " + r.Status + ").");
            return nonce;
        }

        /// <summary>
        /// Signed POST request (JWS, RFC 8555 §6.2).  <paramref name="useJwk"/> = sign with the
        /// JWK header instead of the account URL (account registration).
        /// </summary>
        public HttpResult Post(string url, object payload, bool useJwk = false, string accept = null)
        {
            if (!useJwk && string.IsNullOrEmpty(AccountUrl))
                throw new AcmeException("ACME account is not registered.");

            // A bad nonce is retried up to attempt 3, since the check is attempt < maxAttempts;
            // 429/503 only up to attempt 2, and only when Retry-After is given and no longer than
            // MaxRetryAfter.
            const int maxAttempts = 4;
            for (var attempt = 1; ; attempt++)
            {
                Cancellation.ThrowIfCancellationRequested();
                var nonce = Nonce();
                var body = _key.Sign(url, nonce, useJwk ? null : AccountUrl, payload);
                var r = AcmeHttp.Send("POST", url,
                    accept == null ? null : new Dictionary<string, string> { ["Accept"] = accept },
                    Encoding.UTF8.GetBytes(body), "application/jose+json");
                // The fresh nonce is stored before the status is checked, so the badNonce retry
                // signs with the nonce the error response carried.
                var fresh = r.Header("Replay-Nonce");
                if (!string.IsNullOrEmpty(fresh)) _nonce = fresh;
                if (r.IsSuccess) return r;

                var problem = ToProblem(r);
                // The continue skips any sleep; the next attempt uses the nonce just stored.
                if (problem.IsBadNonce && attempt < maxAttempts)
                { Log?.Invoke("ACME: bad nonce, retrying."); continue; }
                if ((r.Status == 503 || r.Status == 429) && attempt < maxAttempts - 1 && problem.RetryAfter != null
                    && problem.RetryAfter.Value <= MaxRetryAfter)
                {
                    Log?.Invoke("ACME: server busy (HTTP " + r.Status + "), retrying after " + (int)problem.RetryAfter.Value.TotalSeconds + " s.");
                    Clock.Sleep(problem.RetryAfter.Value, Cancellation);
                    continue;
                }
                throw problem;
            }
        }

        private static AcmeProblemException ToProblem(HttpResult r)
        {
            var j = AcmeJson.TryParse(r.Text);
            // When the body has no "detail", a shortened raw body (200 characters) is used as the
            // message instead.
            var detail = AcmeJson.Str(j, "detail") ?? DnsProviders.Short(r.Text, 200);
            var subs = AcmeJson.Arr(AcmeJson.Get(j, "subproblems"));
            if (subs.Count > 0)
                detail += " (" + string.Join("; ", subs.Select(s => AcmeJson.Str(AcmeJson.Get(s, "identifier"), "value") + ": " + AcmeJson.Str(s, "detail"))) + ")";
            return new AcmeProblemException(AcmeJson.Str(j, "type"), detail, r.Status, r.RetryAfter);
        }

        private static object Json(HttpResult r)
        {
            var j = AcmeJson.TryParse(r.Text);
            if (j == null) throw new AcmeException("ACME server returned invalid JSON (HTTP " + r.Status + ").");
            return j;
        }

        /// <summary>Register/log in account; returns the account URL (RFC 8555 §7.3).</summary>
        public string RegisterAccount(string email, bool termsAgreed)
        {
            if (!termsAgreed)
                throw new AcmeException("The terms of service of the ACME CA have not been accepted (Acme.TermsAccepted).");
            // An '@' at position 0 or missing is rejected; the address is trimmed and sent as a
            // mailto: contact.
            if (string.IsNullOrWhiteSpace(email) || email.IndexOf('@') <= 0)
                throw new AcmeException("An ACME account e-mail address is required (Acme.AccountEmail).");
            var r = Post(Endpoint("newAccount"), new Dictionary<string, object>
            {
                ["termsOfServiceAgreed"] = true,
                ["contact"] = new List<object> { "mailto:" + email.Trim() }
            }, useJwk: true);
            // The account URL from Location becomes the kid for all later signed requests.
            AccountUrl = r.Header("Location")
                         ?? throw new AcmeException("ACME server returned no account URL.");
            return AccountUrl;
        }

        /// <summary>New-order request (RFC 8555 §7.4); the server returns URL and authorization URLs.</summary>
        public AcmeOrder NewOrder(IEnumerable<string> names)
        {
            // Identifiers are trimmed and lower-cased, so the CSR names should be normalised the
            // same way to match the order.
            var ids = names.Select(n => (object)new Dictionary<string, object>
                 { ["type"] = "dns", ["value"] = n.Trim().ToLowerInvariant() }).ToList();
            var r = Post(Endpoint("newOrder"), new Dictionary<string, object> { ["identifiers"] = ids });
            var o = ParseOrder(Json(r));
            o.Url = r.Header("Location") ?? throw new AcmeException("ACME server returned no order URL.");
            return o;
        }

        /// <summary>Order re-read (POST-as-GET, RFC 8555 §7.4).</summary>
        public AcmeOrder GetOrder(string url)
        {
            // A null payload gives a POST-as-GET, which is how RFC 8555 reads resources.
            var o = ParseOrder(Json(Post(url, null)));
            o.Url = url;
            return o;
        }

        private static AcmeOrder ParseOrder(object j)
        {
            var o = new AcmeOrder
            {
                Status = AcmeJson.Str(j, "status"),
                Finalize = AcmeJson.Str(j, "finalize"),
                Certificate = AcmeJson.Str(j, "certificate"),
                Error = AcmeJson.Str(AcmeJson.Get(j, "error"), "detail")
            };
            o.Authorizations.AddRange(AcmeJson.Arr(AcmeJson.Get(j, "authorizations")).Select(x => x as string).Where(x => x != null));
            return o;
        }

        /// <summary>Read authorization (RFC 8555 §7.1.4) including its challenges.</summary>
        public AcmeAuthorization GetAuthorization(string url)
        {
            var j = Json(Post(url, null));
            var a = new AcmeAuthorization
            {
                Url = url,
                Identifier = AcmeJson.Str(AcmeJson.Get(j, "identifier"), "value"),
                Wildcard = AcmeJson.Bool(j, "wildcard"),
                Status = AcmeJson.Str(j, "status")
            };
            foreach (var c in AcmeJson.Arr(AcmeJson.Get(j, "challenges")))
            {
                a.Challenges.Add(new AcmeChallenge
                {
                    Type = AcmeJson.Str(c, "type"),
                    Url = AcmeJson.Str(c, "url"),
                    Token = AcmeJson.Str(c, "token"),
                    Status = AcmeJson.Str(c, "status")
                });
                var err = AcmeJson.Str(AcmeJson.Get(c, "error"), "detail");
                // If several challenges carry errors, the last one reported wins.
                if (err != null) a.Error = err;
            }
            // The "*." prefix is stripped and Wildcard is set, so "*.example.org" is stored as
            // "example.org" with Wildcard = true.
            if (a.Identifier != null && a.Identifier.StartsWith("*."))
            { a.Identifier = a.Identifier.Substring(2); a.Wildcard = true; }
            return a;
        }

        /// <summary>Tell the server that the challenge is in place (POST {} RFC 8555 §7.5.1).</summary>
        public void AnswerChallenge(string url)
            => Post(url, new Dictionary<string, object>());

        /// <summary>
        /// Polls until the authorization is no longer pending/processing; throws after
        /// <see cref="PollTimeout"/>.
        /// </summary>
        public AcmeAuthorization WaitAuthorization(string url)
        {
            var deadline = Clock.UtcNow + PollTimeout;
            for (;;)
            {
                var a = GetAuthorization(url);
                // Any final status is returned, including invalid, expired or revoked; callers
                // must check Status.
                if (a.Status != "pending" && a.Status != "processing") return a;
                if (Clock.UtcNow >= deadline)
                    throw new AcmeException("Authorization for " + a.Identifier + " still " + a.Status + " after " + (int)PollTimeout.TotalSeconds + " s.");
                Clock.Sleep(TimeSpan.FromSeconds(3), Cancellation);
            }
        }

        /// <summary>Finalize with a CSR (DER, PKCS#10 base64url encoded, RFC 8555 §7.4).</summary>
        public AcmeOrder FinalizeOrder(AcmeOrder order, byte[] csrDer)
        {
            var r = Post(order.Finalize, new Dictionary<string, object>
            { ["csr"] = Base64Url.Encode(csrDer) });
            var o = ParseOrder(Json(r));
            o.Url = order.Url;
            return o;
        }

        /// <summary>Polls while the order is "ready" or "processing", honouring Retry-After (capped at 30 s).</summary>
        public AcmeOrder WaitOrder(AcmeOrder order)
        {
            var deadline = Clock.UtcNow + PollTimeout;
            var o = order;
            // "ready" keeps the loop going as well, so the order must already have been finalized,
            // otherwise the loop only ends at the timeout.
            while (o.Status == "processing" || o.Status == "ready")
            {
                if (Clock.UtcNow >= deadline)
                    throw new AcmeException("Order still " + o.Status + " after " + (int)PollTimeout.TotalSeconds + " s.");
                Clock.Sleep(TimeSpan.FromSeconds(2), Cancellation);
                // The original URL is used, not o.Url; the two are always equal here.
                var r = Post(order.Url, null);
                o = ParseOrder(Json(r));
                o.Url = order.Url;
                // Retry-After is honoured only beyond the fixed 2 s and only while processing,
                // capped at 30 s. For example, Retry-After 45 gives a 30 s sleep plus 2 s at the
                // top of the loop.
                if (r.RetryAfter != null && r.RetryAfter.Value > TimeSpan.FromSeconds(2)
                    && o.Status == "processing")
                    Clock.Sleep(r.RetryAfter.Value > TimeSpan.FromSeconds(30) ? TimeSpan.FromSeconds(30) : r.RetryAfter.Value, Cancellation);
            }
            return o;
        }

        /// <summary>Download the certificate PEM (POST-as-GET with Accept header, RFC 8555 §7.4.2).</summary>
        public string DownloadCertificate(string url)
            => Post(url, null, accept: "application/pem-certificate-chain").Text;
    }
}
