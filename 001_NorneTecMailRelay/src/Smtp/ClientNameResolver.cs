using System;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace NorneTec.MailRelay.Smtp
{
    /// <summary>
    /// Verifies the PTR name for a connecting peer (forward-confirmed reverse DNS). Drops the
    /// PTR answer if the forward lookup of that name doesn't contain the peer's actual IP.
    /// IPv4-mapped IPv6 addresses (<c>::ffff:1.2.3.4</c>), as seen on a dual-stack listener,
    /// are unmapped first so both lookups use the plain IPv4 address.
    /// </summary>
    internal static class ClientNameResolver
    {
        /// <summary>The resolver isn't cancellable and can stall on broken DNS — don't let
        /// one slow peer delay its session start indefinitely.</summary>
        public const int ReverseTimeoutMs = 3000;
        /// <summary>
        /// The forward lookup gets its own budget, so a full verification can take up to twice this
        /// long.
        /// </summary>
        public const int ForwardTimeoutMs = 3000;

        /// <summary>Test seams: override the two DNS operations. <c>null</c> uses the real
        /// resolver; production never sets them. Tests must reset them in a finally block.</summary>
        internal static Func<IPAddress, Task<string>> ReverseOverride { get; set; }
        internal static Func<string, Task<IPAddress[]>> ForwardOverride { get; set; }

        public static async Task<string> VerifiedNameAsync(IPAddress ip)
        {
            try
            {
                // PTR lookups only use the address bytes: ::ffff:x.y.z.w must look up the
                // same name as x.y.z.w. (The mapped form would also make the forward
                // check fail, since DNS answers never carry the ::ffff: prefix.)
                if (ip.IsIPv4MappedToIPv6)
                    ip = ip.MapToIPv4();

                var reverseOp = ReverseOverride ?? ReverseAsync;
                string name = (await WithTimeout(reverseOp(ip), ReverseTimeoutMs)
                                   .ConfigureAwait(false))?.Trim().TrimEnd('.');
                // Rejects empty answers, names over the 253-character DNS limit, literal IP
                // strings and names with control, space or non-ASCII characters; any of these
                // returns null without a forward lookup.
                if (string.IsNullOrEmpty(name) || name.Length > 253
                    || IPAddress.TryParse(name, out _)
                    || name.Any(c => c <= ' ' || c >= 127))
                    return null;

                // The forward lookup uses the trimmed name, so a trailing root dot or whitespace
                // in the PTR answer doesn't change the query.
                var forwardOp = ForwardOverride ?? Dns.GetHostAddressesAsync;
                var addresses = await WithTimeout(forwardOp(name), ForwardTimeoutMs)
                    .ConfigureAwait(false);
                if (addresses == null)
                    return null;
                foreach (var addr in addresses)
                {
                    // Unmaps forward answers too, since ip was unmapped above and Equals compares
                    // the address family.
                    var cmp = addr.IsIPv4MappedToIPv6 ? addr.MapToIPv4() : addr;
                    if (cmp.Equals(ip))
                        return name;
                }
                return null;
            }
            catch (Exception)
            {
                return null; // timeout or lookup failure → unverified
            }
        }

        private static async Task<string> ReverseAsync(IPAddress ip)
            => (await Dns.GetHostEntryAsync(ip).ConfigureAwait(false))?.HostName;

        /// <summary>
        /// Returns null on timeout or fault, so callers treat a slow lookup and a failed lookup the
        /// same way.
        /// </summary>
        private static async Task<T> WithTimeout<T>(Task<T> task, int timeoutMs) where T : class
        {
            if (await Task.WhenAny(task, Task.Delay(timeoutMs)).ConfigureAwait(false) != task)
            {
                // A straggler must not keep spamming UnobservedTaskException.
                task.ContinueWith(t => { _ = t.Exception; },
                    TaskContinuationOptions.OnlyOnFaulted);
                return null;
            }
            // The task has finished by now, so this await only surfaces its result or exception.
            try { return await task.ConfigureAwait(false); }
            catch (Exception) { return null; }
        }
    }
}
