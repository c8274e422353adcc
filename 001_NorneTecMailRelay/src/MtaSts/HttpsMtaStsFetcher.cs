/*
 * Downloads a domain's MTA-STS policy text over HTTPS and returns the body as read by ReadLimited.
 * Any redirect, non-200 status, media type other than text/plain, or certificate with policy
 * errors makes the fetch throw instead.
 */
using System;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace NorneTec.MailRelay.MtaSts
{
    /// <summary>The production MTA-STS policy fetcher: HTTPS GET of mta-sts.&lt;domain&gt;/.well-known/mta-sts.txt, no redirects (RFC 8461
    /// s3.3: a redirect is an error), a 15-second timeout, 64 KB cap, text/plain content type and normal certificate validation.</summary>
    public sealed class HttpsMtaStsFetcher : IMtaStsFetcher
    {
        /// <summary>
        /// 65536 bytes, the limit passed to ReadLimited when the body is read.
        /// </summary>
        public const int MaxBytes = 64 * 1024;

        public string Fetch(string domain)
        {
            var request = (HttpWebRequest)WebRequest.Create("https://mta-sts." + domain + "/.well-known/mta-sts.txt");
            request.Method = "GET";
            // With redirects not followed, a 3xx response comes back as-is and fails the status
            // check below.
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.UserAgent = "NorneTec-MailRelay";
            request.ServerCertificateValidationCallback =
                (object s, X509Certificate c, X509Chain ch, SslPolicyErrors errors) => errors == SslPolicyErrors.None;
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                // 200 is the only status that gets past this check.
                if (response.StatusCode != HttpStatusCode.OK) throw new InvalidOperationException("HTTP " + (int)response.StatusCode);
                string contentType = response.ContentType ?? "";
                // A prefix test, so "text/plain; charset=utf-8" passes, but a missing header, read
                // as "", fails.
                if (!contentType.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("unexpected media type '" + contentType + "'");
                using (var stream = response.GetResponseStream())
                    return OAuth.WebTokenHttpClient.ReadLimited(stream, MaxBytes);
            }
        }
    }
}
