/*
 * Wraps HttpWebRequest for the ACME client. Send builds one request, writes any body and turns
 * every HTTP answer, error statuses included, into an HttpResult holding the status, the headers
 * and the whole body read into memory. Only failures that produce no HTTP response become an
 * AcmeException, and the URL in its message has its query string cut. HttpResult decodes the body
 * and reads headers such as Retry-After on demand, while AcmeProblemException carries a server
 * problem's type, status and retry delay, from which IsBadNonce and IsRateLimited are derived.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>HTTP response of the ACME client (Status, Headers, verbatim Body).</summary>
    public sealed class HttpResult
    {
        public int Status { get; set; }
        public WebHeaderCollection Headers { get; set; } = new WebHeaderCollection();
        public byte[] Body { get; set; } = new byte[0];

        /// <summary>
        /// A null Body decodes as an empty string instead of throwing.
        /// </summary>
        public string Text => Encoding.UTF8.GetString(Body ?? new byte[0]);

        /// <summary>
        /// Gives null when Headers is null or the header is absent.
        /// </summary>
        public string Header(string name) => Headers?[name];

        public bool IsSuccess => Status >= 200 && Status < 300;

        /// <summary>Retry-After as a relative interval (seconds or HTTP date).</summary>
        public TimeSpan? RetryAfter
        {
            get
            {
                var v = Header("Retry-After");
                if (string.IsNullOrWhiteSpace(v)) return null;
                int sec;
                // The integer form is taken first: "120" gives two minutes, and a negative value
                // such as "-5" is clamped to zero.
                if (int.TryParse(v.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out sec))
                    return TimeSpan.FromSeconds(Math.Max(0, sec));
                DateTime dt;
                // Otherwise the value is read as an HTTP date in UTC: a date 90 s ahead gives
                // about 90 s, a past date gives zero, and an unparsable value gives null.
                if (DateTime.TryParse(v, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out dt))
                {
                    var rel = dt - DateTime.UtcNow;
                    return rel < TimeSpan.Zero ? TimeSpan.Zero : rel;
                }
                return null;
            }
        }
    }

    /// <summary>
    /// Thin HttpWebRequest wrapper (.NET Framework 4.7.2, no external dependency):
    /// no automatic redirects, own User-Agent, error statuses are read without exception.
    /// </summary>
    public static class AcmeHttp
    {
        public static string UserAgent
            => "NorneTec-MailRelay/" + typeof(AcmeHttp).Assembly.GetName().Version.ToString(3) + " (ACME)";

        static AcmeHttp()
        {
            // Adds TLS 1.2 to the already enabled protocols without removing any; a failure here
            // is ignored.
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; }
            catch (Exception) { }
        }

        public static HttpResult Send(string method, string url, IDictionary<string, string> headers = null,
            byte[] body = null, string contentType = null, int timeoutMs = 30000)
        {
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = method;
            req.UserAgent = UserAgent;
            req.Timeout = timeoutMs;
            req.ReadWriteTimeout = timeoutMs;
            // Redirect answers come back to the caller as results with their own status and
            // Location header instead of being followed.
            req.AllowAutoRedirect = false;
            req.KeepAlive = true;
            req.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            if (headers != null)
                foreach (var kv in headers)
                {
                    // Accept and Content-Type are routed to their dedicated properties because
                    // HttpWebRequest refuses them in the Headers collection; a Content-Type given
                    // here overrides the contentType argument.
                    if (string.Equals(kv.Key, "Accept", StringComparison.OrdinalIgnoreCase))
                        req.Accept = kv.Value;
                    else if (string.Equals(kv.Key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                        contentType = kv.Value;
                    else
                        req.Headers[kv.Key] = kv.Value;
                }
            if (body != null)
            {
                req.ContentType = contentType ?? "application/octet-stream";
                req.ContentLength = body.Length;
                using (var s = req.GetRequestStream())
                    s.Write(body, 0, body.Length);
            }
            else if (method == "POST" || method == "PUT" || method == "PATCH")
            {
                // POST, PUT and PATCH without a body still send an explicit Content-Length of 0.
                req.ContentLength = 0;
            }

            HttpWebResponse resp;
            try
            {
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException wex) when (wex.Response is HttpWebResponse hr)
            {
                // For 4xx and 5xx answers HttpWebRequest throws, but the response is attached; it
                // is used as the result so that problem documents can be read.
                resp = hr;
            }
            catch (WebException wex)
            {
                // Reached when there is no HTTP response at all, such as a failed connection or a
                // timeout.
                throw new AcmeException("HTTP " + method + " " + SafeUrl(url) + " failed: " + wex.Message, wex);
            }
            using (resp)
            {
                var result = new HttpResult { Status = (int)resp.StatusCode, Headers = resp.Headers };
                using (var stream = resp.GetResponseStream())
                using (var ms = new MemoryStream())
                {
                    if (stream != null)
                    {
                        var buf = new byte[16384];
                        int n;
                        while ((n = stream.Read(buf, 0, buf.Length)) > 0)
                        {
                            ms.Write(buf, 0, n);
                            // The body is capped at 8 MiB; the check runs after each 16 KiB chunk,
                            // so at most one chunk beyond the cap is read before throwing.
                            if (ms.Length > 8388608L) throw new AcmeException("HTTP response too large: " + SafeUrl(url));
                        }
                    }
                    result.Body = ms.ToArray();
                }
                return result;
            }
        }

        public static HttpResult SendJson(string method, string url, IDictionary<string, string> headers, object json)
            => Send(method, url, headers, json == null ? null : Encoding.UTF8.GetBytes(AcmeJson.Serialize(json)), "application/json");

        public static string SafeUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return url;
            var q = url.IndexOf('?');
            // Everything after the first '?' is replaced by "?...", keeping the scheme, host and
            // path.
            return q < 0 ? url : url.Substring(0, q) + "?...";
        }
    }

    /// <summary>Base exception of the ACME client (context: URL/status/detail).</summary>
    public class AcmeException : Exception
    {
        public AcmeException(string message, Exception inner = null) : base(message, inner) { }
    }

    /// <summary>Problem document of the ACME server (RFC 8555 §6.7).</summary>
    public sealed class AcmeProblemException : AcmeException
    {
        public string Type { get; }
        public int Status { get; }
        public TimeSpan? RetryAfter { get; }

        public AcmeProblemException(string type, string detail, int status, TimeSpan? retryAfter = null)
            : base("ACME error " + status + " " + type + ": " + detail)
        {
            Type = type;
            Status = status;
            RetryAfter = retryAfter;
        }

        public bool IsBadNonce => Type == "urn:ietf:params:acme:error:badNonce";
        /// <summary>
        /// True for the rateLimited problem type, or for any 429 status whatever its type.
        /// </summary>
        public bool IsRateLimited => Type == "urn:ietf:params:acme:error:rateLimited" || Status == 429;
    }
}
