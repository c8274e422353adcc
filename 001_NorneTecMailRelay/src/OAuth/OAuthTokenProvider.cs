/*
 * Obtains OAuth2 client-credentials access tokens and formats them for XOAUTH2 SASL. GetToken
 * resolves and checks the endpoint and builds a cache key from endpoint, client id, scope and auth
 * material. It returns a cached token or, under a per-key lock, posts a form through the swappable
 * Http client, authenticating either with a client secret decrypted from config or with a signed
 * JWT from BuildClientAssertion. The answer is parsed with Parse plus a regex for expires_in and
 * stored in the shared static Cache until Invalidate or ClearCache removes it, and BuildXOAuth2
 * wraps the token for the SASL exchange.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;

namespace NorneTec.MailRelay.OAuth
{
    /// <summary>HTTP answer of the token endpoint.</summary>
    public sealed class TokenHttpResponse
    {
        public int StatusCode { get; set; }
        public string Body { get; set; }
    }

    /// <summary>HTTP client abstraction — tests inject a fake (no network).</summary>
    public interface ITokenHttpClient
    {
        /// <summary>POST form body (application/x-www-form-urlencoded) to an https URL.</summary>
        TokenHttpResponse PostForm(string url, string formBody, int timeoutMs);
    }

    /// <summary>
    /// Token-endpoint client over System.Net.HttpWebRequest (proxy/TLS as configured in
    /// machine.config, default: the OS system proxy). The response is fully read and
    /// capped at 64 KB.
    /// </summary>
    public sealed class WebTokenHttpClient : ITokenHttpClient
    {
        public TokenHttpResponse PostForm(string url, string formBody, int timeoutMs)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-www-form-urlencoded";
            req.Accept = "application/json";
            req.UserAgent = "NorneTec-MailRelay";
            // Redirects are not followed, so a 3xx answer comes back with its own status code and
            // GetToken rejects it as non-200.
            req.AllowAutoRedirect = false;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // TLS is accepted only when the platform reports no certificate policy errors; a name
            // mismatch or chain problem fails the request with a WebException.
            req.ServerCertificateValidationCallback = (s, c, ch, errors) => errors == SslPolicyErrors.None;
            // ASCII is enough here because GetToken percent-escapes every value it appends with
            // Uri.EscapeDataString.
            var body = Encoding.ASCII.GetBytes(formBody);
            req.ContentLength = body.Length;
            using (var rs = req.GetRequestStream())
            {
                rs.Write(body, 0, body.Length);
            }
            HttpWebResponse resp;
            try
            {
                // Failures that carry no HTTP response, such as timeouts or name resolution
                // errors, are not caught here and reach GetToken's catch.
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException wex) when (wex.Response is HttpWebResponse err)
            {
                resp = err;   // 4xx/5xx answers still carry the JSON error body
            }
            using (resp)
            using (var s = resp.GetResponseStream())
            {
                return new TokenHttpResponse { StatusCode = (int)resp.StatusCode, Body = ReadLimited(s, 64 * 1024) };
            }
        }

        /// <summary>
        /// Reads to the end in 8 KB chunks and throws as soon as the total would pass max: with max
        /// 65536, a 65536-byte body is returned and a 65537-byte body throws "Response larger than
        /// 64 KB.".
        /// </summary>
        internal static string ReadLimited(Stream s, int max)
        {
            using (var ms = new MemoryStream())
            {
                var buf = new byte[8192];
                int n;
                while ((n = s.Read(buf, 0, buf.Length)) > 0)
                {
                    if (ms.Length + n > max) throw new InvalidDataException("Response larger than " + (max / 1024) + " KB.");
                    ms.Write(buf, 0, n);
                }
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }
    }

    /// <summary>
    /// OAuth2 client-credentials token provider for the XOAUTH2 outbound SASL mechanism:
    /// token endpoint from config or derived from TenantId, client-secret or
    /// client-certificate auth (RFC 7523 client_assertion, signed SHA256 with the
    /// certificate's RSA key), tokens cached per account until expiry − 5 min, one refresh
    /// per account at a time, invalidated on authentication failure.
    ///
    /// XOAUTH2 format: base64(user=&lt;mailbox&gt;\x01auth=Bearer &lt;token&gt;\x01\x01).
    /// Token values are never logged.
    /// </summary>
    public static class OAuthTokenProvider
    {
        private const int TimeoutMs = 30000;

        private sealed class CachedToken
        {
            public string Token;
            public DateTime ValidUntilUtc;
        }

        /// <summary>
        /// Shared by all threads and keyed by the string built in GetToken; entries stay until
        /// overwritten, removed by Invalidate or wiped by ClearCache.
        /// </summary>
        private static readonly ConcurrentDictionary<string, CachedToken> Cache =
            new ConcurrentDictionary<string, CachedToken>();
        /// <summary>
        /// One lock object per cache key, created on the first refresh and never removed, so each
        /// distinct key keeps its object for the life of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, object> Locks =
            new ConcurrentDictionary<string, object>();

        /// <summary>HTTP layer (inject a fake for tests).</summary>
        internal static ITokenHttpClient Http { get; set; } = new WebTokenHttpClient();

        /// <summary>Client-certificate lookup (tests inject certificates without a store).</summary>
        internal static Func<CertificateRef, X509Certificate2> CertificateLookup { get; set; } =
            r => CertificateResolver.Resolve(r, true);

        /// <summary>Token endpoint URL resolved from the configuration.</summary>
        public static string TokenEndpoint(OAuth2Config cfg)
        {
            // An explicit endpoint wins and is used as given apart from trimming; only without one
            // is the tenant checked and the fixed tenant-based URL built.
            if (!string.IsNullOrWhiteSpace(cfg.TokenEndpoint)) return cfg.TokenEndpoint.Trim();
            var tenant = (cfg.TenantId ?? "").Trim();
            // tenant id or domain only — never Host-header injection via a crafted value
            if (!Regex.IsMatch(tenant, @"^[A-Za-z0-9][A-Za-z0-9.\-]{0,253}$"))
                throw new InvalidOperationException("OAuth2: invalid or missing tenant id.");
            return "https://login.microsoftonline.com/" + tenant + "/oauth2/v2.0/token";
        }

        /// <summary>
        /// Access token for the configured service identity. Cached per client/scope/auth
        /// material until expiry − 5 min; exactly one refresh per cache key runs at a time
        /// (other callers wait and reuse the result).
        /// </summary>
        public static string GetToken(OAuth2Config cfg)
        {
            if (cfg == null) throw new InvalidOperationException("OAuth2 is not configured.");
            var endpoint = TokenEndpoint(cfg);
            Uri u;
            // Plain http is accepted only for loopback hosts; any other scheme or an unparsable
            // URL stops here before a request body is built.
            if (!Uri.TryCreate(endpoint, UriKind.Absolute, out u) ||
                (u.Scheme != Uri.UriSchemeHttps && !(u.Scheme == Uri.UriSchemeHttp && u.IsLoopback)))
                throw new InvalidOperationException("OAuth2: the token endpoint must be an https URL.");
            if (string.IsNullOrWhiteSpace(cfg.ClientId) || cfg.ClientId.Length > 200)
                throw new InvalidOperationException("OAuth2: client id missing.");
            var scope = string.IsNullOrWhiteSpace(cfg.Scope) ? "https://outlook.office365.com/.default" : cfg.Scope.Trim();
            bool usesCert = !cfg.ClientCertificate.IsEmpty;
            // Two configurations share a token only if endpoint, trimmed client id, scope and auth
            // material all match; the secret enters only as a SHA-256 digest, so a changed secret
            // gives a new key.
            var cacheKey = endpoint + "|" + cfg.ClientId.Trim() + "|" + scope + "|" + (usesCert
                ? "cert:" + cfg.ClientCertificate
                : "secret:" + Hash(cfg.ProtectedClientSecret));

            CachedToken cached;
            // Fast path without locking; an entry whose ValidUntilUtc has passed is ignored and
            // refreshed below rather than removed.
            if (Cache.TryGetValue(cacheKey, out cached) && cached.ValidUntilUtc > DateTime.UtcNow)
                return cached.Token;

            // Callers for the same key queue here, while different keys can refresh in parallel.
            lock (Locks.GetOrAdd(cacheKey, _ => new object()))
            {
                // another caller may have refreshed meanwhile
                if (Cache.TryGetValue(cacheKey, out cached) && cached.ValidUntilUtc > DateTime.UtcNow)
                    return cached.Token;

                var body = new StringBuilder();
                body.Append("grant_type=client_credentials");
                body.Append("&client_id=").Append(Uri.EscapeDataString(cfg.ClientId.Trim()));
                body.Append("&scope=").Append(Uri.EscapeDataString(scope));
                string secret = null;
                if (usesCert)
                {
                    var cert = CertificateLookup(cfg.ClientCertificate);
                    if (cert == null)
                        throw new InvalidOperationException("OAuth2: client certificate '" + cfg.ClientCertificate + "' not found (LocalMachine\\My, private key required).");
                    body.Append("&client_assertion_type=").Append(Uri.EscapeDataString("urn:ietf:params:oauth:client-assertion-type:jwt-bearer"));
                    body.Append("&client_assertion=").Append(Uri.EscapeDataString(
                        BuildClientAssertion(cert, cfg.ClientId.Trim(), endpoint, DateTime.UtcNow)));
                }
                else
                {
                    try
                    {
                        // Any decryption failure is rethrown as InvalidOperationException carrying
                        // the inner message, like every other failure of this method.
                        secret = ConfigStore.UnprotectSecret(cfg.ProtectedClientSecret);
                    }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException("OAuth2: the stored client secret cannot be decrypted: " + ex.Message);
                    }
                    if (string.IsNullOrEmpty(secret))
                        throw new InvalidOperationException("OAuth2: neither a client secret nor a client certificate is configured.");
                    body.Append("&client_secret=").Append(Uri.EscapeDataString(secret));
                }

                TokenHttpResponse resp;
                try
                {
                    // Transport errors, timeouts and oversized responses all become one
                    // InvalidOperationException that names only the endpoint host.
                    resp = Http.PostForm(endpoint, body.ToString(), TimeoutMs);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException("OAuth2: token request to " + u.Host + " failed: " + ex.Message);
                }
                // Parsed before the status check so that error and error_description from a 4xx
                // body can go into the exception message.
                var parsed = Parse(resp?.Body);
                if (resp == null || resp.StatusCode != 200 || string.IsNullOrEmpty(parsed?.AccessToken))
                {
                    // Without a JSON error field the status code is used; a 401 with an empty body
                    // yields "token request rejected: HTTP 401".
                    var err = parsed?.Error ?? ("HTTP " + (resp == null ? (int?)null : resp.StatusCode));
                    // Only the first line of the description, cut to 300 characters, is kept so
                    // the message stays on one line.
                    var desc = (parsed?.ErrorDescription ?? "").Split('\r', '\n')[0];
                    if (desc.Length > 300) desc = desc.Substring(0, 300);
                    throw new InvalidOperationException("OAuth2: token request rejected: " + err + (desc.Length > 0 ? " - " + desc : ""));
                }
                // CR, LF, SOH and space would break the SOH-delimited string built by
                // BuildXOAuth2, so tokens containing them are refused.
                if (parsed.AccessToken.Length > 16384 || parsed.AccessToken.IndexOfAny(new[] { '\r', '\n', (char)1, ' ' }) >= 0)
                    throw new InvalidOperationException("OAuth2: invalid access token received.");
                int expiresIn = 3600;
                // Reads expires_in whether sent as a number or a quoted string; nine digits always
                // fit into int, and zero or a missing value keep 3600.
                var m = Regex.Match(resp.Body, @"""expires_in""\s*:\s*""?(\d{1,9})");
                if (m.Success && int.TryParse(m.Groups[1].Value, out var e) && e > 0) expiresIn = e;
                // Tokens are cached five minutes short of expiry: expires_in 3600 gives 55
                // minutes. With 300 or less the result is not after now, so the token is returned
                // but not cached.
                var validUntil = DateTime.UtcNow.AddSeconds(expiresIn).AddMinutes(-5);
                if (validUntil > DateTime.UtcNow)
                    Cache[cacheKey] = new CachedToken { Token = parsed.AccessToken, ValidUntilUtc = validUntil };
                return parsed.AccessToken;
            }
        }

        /// <summary>Drops the cached token after an authentication failure (forces a fresh request).</summary>
        public static void Invalidate(OAuth2Config cfg)
        {
            // Removes every entry whose key holds this client id between separators, across all
            // endpoints, scopes and auth material; enumerating a ConcurrentDictionary while
            // removing does not throw.
            foreach (var key in Cache.Keys)
                if (key.IndexOf("|" + (cfg?.ClientId ?? "").Trim() + "|", StringComparison.Ordinal) >= 0)
                {
                    Cache.TryRemove(key, out _);
                }
        }

        internal static void ClearCache()
        {
            Cache.Clear();
        }

        /// <summary>XOAUTH2 initial response: base64("user=" mailbox SOH "auth=Bearer " token SOH SOH).</summary>
        public static string BuildXOAuth2(string mailbox, string token)
        {
            // SOH, CR and LF delimit the XOAUTH2 fields, so a mailbox containing them is refused;
            // the token is used as passed.
            if (string.IsNullOrEmpty(mailbox) || mailbox.IndexOfAny(new[] { (char)1, '\r', '\n' }) >= 0)
                throw new InvalidOperationException("OAuth2: invalid mailbox.");
            var s = "user=" + mailbox + "\u0001auth=Bearer " + token + "\u0001\u0001";
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// RFC 7523 client_assertion (JWS compact, alg RS256): header x5t = SHA-1
        /// certificate thumbprint, claims aud = token endpoint, iss = sub = client id,
        /// 10 minutes lifetime, signed with the certificate's RSA private key (SHA256, PKCS#1).
        /// </summary>
        public static string BuildClientAssertion(X509Certificate2 cert, string clientId, string audience, DateTime nowUtc)
        {
            var thumb = HexToBytes(cert.Thumbprint);
            var header = "{\"alg\":\"RS256\",\"typ\":\"JWT\",\"x5t\":\"" + Base64Url(thumb) + "\"}";
            // Whole seconds since the Unix epoch: at 1970-01-01T00:01:40Z, nbf and iat are 100 and
            // exp is 700, a ten-minute window.
            var epoch = (long)(nowUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            var claims = "{\"aud\":\"" + JsonEscape(audience) + "\"," +
                         "\"iss\":\"" + JsonEscape(clientId) + "\"," +
                         "\"sub\":\"" + JsonEscape(clientId) + "\"," +
                         "\"jti\":\"" + Guid.NewGuid().ToString("D") + "\"," +
                         "\"nbf\":" + epoch + ",\"iat\":" + epoch + ",\"exp\":" + (epoch + 600) + "}";
            var input = Base64Url(Encoding.UTF8.GetBytes(header)) + "." + Base64Url(Encoding.UTF8.GetBytes(claims));
            // A null key is turned into a descriptive error instead of failing later with a
            // NullReferenceException.
            using (var rsa = cert.GetRSAPrivateKey())
            {
                if (rsa == null) throw new InvalidOperationException("OAuth2: the client certificate has no accessible RSA private key.");
                // The signing input is the base64url header and claims joined by a dot, and the
                // signature is appended as the third segment.
                var sig = rsa.SignData(Encoding.ASCII.GetBytes(input),
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
                return input + "." + Base64Url(sig);
            }
        }

        /// <summary>
        /// Standard base64 made URL-safe: bytes FB FF encode as "+/8=", which becomes "-_8".
        /// </summary>
        public static string Base64Url(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        /// <summary>
        /// Reverses Base64Url by restoring + and / and the padding, so "-_8" becomes "+/8="; a
        /// length with remainder 1 is left as is and FromBase64String throws FormatException.
        /// </summary>
        public static byte[] Base64UrlDecode(string s)
        {
            s = s.Replace('-', '+').Replace('_', '/');
            switch (s.Length % 4)
            {
                case 2: s += "=="; break;
                case 3: s += "="; break;
            }
            return Convert.FromBase64String(s);
        }

        [DataContract]
        private sealed class TokenResponse
        {
            [DataMember(Name = "access_token")]
            public string AccessToken { get; set; }
            [DataMember(Name = "token_type")]
            public string TokenType { get; set; }
            [DataMember(Name = "error")]
            public string Error { get; set; }
            [DataMember(Name = "error_description")]
            public string ErrorDescription { get; set; }
        }

        /// <summary>
        /// Returns null for an empty or non-JSON body instead of throwing, so GetToken falls back
        /// to the HTTP status.
        /// </summary>
        private static TokenResponse Parse(string body)
        {
            if (string.IsNullOrEmpty(body)) return null;
            try
            {
                var ser = new DataContractJsonSerializer(typeof(TokenResponse));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(body)))
                    return (TokenResponse)ser.ReadObject(ms);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Hash(string s)
        {
            // A null secret hashes like an empty one, so both map to the same cache key.
            using (var sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(s ?? "")));
        }

        /// <summary>
        /// Two hex digits per byte after normalization; with an odd digit count the last digit is
        /// dropped by the integer division.
        /// </summary>
        private static byte[] HexToBytes(string hex)
        {
            hex = CertificateResolver.Normalize(hex);
            var b = new byte[hex.Length / 2];
            for (int i = 0; i < b.Length; i++)
                b[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return b;
        }

        private static string JsonEscape(string s)
        {
            var sb = new StringBuilder();
            foreach (var c in s ?? "")
            {
                if (c == '"' || c == '\\') sb.Append('\\').Append(c);
                else if (c < 32) sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
