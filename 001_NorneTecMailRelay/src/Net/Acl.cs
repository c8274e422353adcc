using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.Net
{
    /// <summary>"Only listed, or: all except listed" without a richer format: every entry is an IP or CIDR; a single address is /32 (or /128).
    /// An entry can also be a domain name; a connection whose reverse lookup gives that name (or a subdomain of it) counts as a match.
    /// Entries that don't parse as an IP range are taken as domain names.</summary>
    public sealed class AccessList
    {
        private readonly AccessListMode            _mode;
        private readonly List<IpRange>             _ranges  = new List<IpRange>();
        private readonly List<string>              _domains = new List<string>();   // lower-cased host names

        /// <summary>True if at least one entry is a host name; the caller only needs to run a (potentially slow) reverse lookup then.</summary>
        public bool NeedsReverseDns => _domains.Count > 0;

        public AccessList(AccessListConfig config)
        {
            // A null config yields an empty list in OnlyListed mode, so nothing is ever granted;
            // in the other mode everything would be.
            _mode = config?.Mode ?? AccessListMode.OnlyListed;
            if (config?.Entries == null) return;
            foreach (string raw in config.Entries)
            {
                string entry = (raw ?? "").Trim();
                if (entry.Length == 0) continue;
                if (IpRange.TryParse(entry, out IpRange range)) _ranges.Add(range);
                else _domains.Add(entry.ToLowerInvariant());
            }
        }

        /// <summary>False (with an explanation of what's wrong) if the config file entry isn't usable; the GUI's editor uses it to mark bad lines.
        /// Format: a single IP address, CIDR (10.0.0.0/8, 2001:db8::/64), IP and mask (10.0.0.0 255.0.0.0) or a domain.</summary>
        public static bool IsValidEntry(string entry, out string error)
        {
            error = null;
            string e = (entry ?? "").Trim();
            if (e.Length == 0) { error = "Empty entry."; return false; }
            if (IpRange.TryParse(e, out _)) return true;
            // A host name: one or more dot-separated labels of letters, digits and hyphens, optionally starting `*.` for "this domain and all
            // its subdomains".
            if (Regex.IsMatch(e, @"^(\*\.)?[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)*$")) return true;
            error = "Use an IP address, CIDR (10.0.0.0/8), IP and mask (10.0.0.0 255.0.0.0) or a domain (*.contoso.com).";
            return false;
        }

        /// <summary>Whether the connection is allowed: in <see cref="AccessListMode.OnlyListed"/> mode if it is listed, otherwise if it isn't.
        /// `hostName` is the reverse lookup result and may be null if the lookup failed or wasn't done.</summary>
        public bool IsGranted(IPAddress address, string hostName)
        {
            bool listed = IsListed(address, hostName);
            // In the all-except-listed mode an empty list grants every connection.
            return _mode == AccessListMode.OnlyListed ? listed : !listed;
        }

        private bool IsListed(IPAddress address, string hostName)
        {
            if (address != null)
            {
                // An IPv4 client on a dual-stack socket arrives as ::ffff:a.b.c.d; without
                // unmapping, its 16 bytes would never match a 4-byte IPv4 range.
                if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
                foreach (IpRange range in _ranges) if (range.Contains(address)) return true;
            }
            if (!string.IsNullOrEmpty(hostName))
            {
                // Reverse lookups can return a fully qualified name with a trailing dot, which
                // would defeat the comparison.
                string host = hostName.TrimEnd('.');
                // A plain name takes in its subdomains too, as the class documents.
                foreach (string domain in _domains)
                    if (Address.DomainMatches(domain, host) || Address.DomainMatches("*." + domain, host)) return true;
            }
            return false;
        }
    }

    /// <summary>An IP and a prefix length (the network part of a /24-style entry). One byte array per range, sized for the family.</summary>
    public struct IpRange
    {
        private byte[] _network;
        private int    _prefix;

        /// <summary>Accepts CIDR (`10.0.0.0/8`), IP and mask (`10.0.0.0 255.0.0.0`) or a single IP address (which is treated as a host, /32 or
        /// /128); rejects a mask that isn't contiguous 1-bits. `true` with the range in `range`.</summary>
        public static bool TryParse(string text, out IpRange range)
        {
            range = default(IpRange);
            text = text.Trim();
            int prefix;
            string addressText;
            int slash = text.IndexOf('/');
            int space = text.IndexOf(' ');
            if (slash > 0)
            {
                addressText = text.Substring(0, slash);
                if (!int.TryParse(text.Substring(slash + 1), out prefix)) return false;
            }
            else if (space > 0)
            {
                addressText = text.Substring(0, space);
                if (!IPAddress.TryParse(text.Substring(space + 1).Trim(), out IPAddress mask)) return false;
                // Mask family is not compared with the address: an IPv4 mask on an IPv6 address
                // gives a prefix of at most 32, which is accepted.
                prefix = MaskToPrefix(mask.GetAddressBytes());
                if (prefix < 0) return false;
            }
            else
            {
                addressText = text;
                // -1 marks a host entry; it becomes the full address width once the family is
                // known.
                prefix = -1;    // a host
            }
            if (!IPAddress.TryParse(addressText, out IPAddress address)) return false;
            if (address.AddressFamily != AddressFamily.InterNetwork && address.AddressFamily != AddressFamily.InterNetworkV6) return false;
            byte[] bytes = address.GetAddressBytes();
            // For example, 4 bytes give /32 and 16 bytes give /128.
            if (prefix < 0) prefix = bytes.Length * 8;
            // A prefix such as /33 on IPv4 would index past the network bytes in Contains.
            if (prefix > bytes.Length * 8) return false;
            range._network = bytes;
            range._prefix  = prefix;
            return true;
        }

        /// <summary>Bits in a subnet mask as a prefix length: -1 if the mask isn't contiguous 1-bits (like 255.0.255.0).</summary>
        private static int MaskToPrefix(byte[] mask)
        {
            int prefix = 0;
            bool ended = false;
            foreach (byte b in mask) for (int bit = 7; bit >= 0; bit--)
            {
                bool set = ((b >> bit) & 1) == 1;
                // A 1-bit after the first 0-bit means the mask isn't contiguous.
                if (set && ended) return -1;
                if (set) prefix++; else ended = true;
            }
            return prefix;
        }

        /// <summary>True if the address is in this network; addresses of a different family (IPv4 against an IPv6 range) aren't.</summary>
        public bool Contains(IPAddress address)
        {
            byte[] bytes = address.GetAddressBytes();
            // A default(IpRange) has a null network and never matches.
            if (_network == null || bytes.Length != _network.Length) return false;
            int wholeBytes = _prefix / 8;
            for (int i = 0; i < wholeBytes; i++) if (bytes[i] != _network[i]) return false;
            int bits = _prefix % 8;
            // With a whole-byte prefix nothing remains to compare; this also keeps /32 from
            // indexing past the end.
            if (bits == 0) return true;
            // For example, /20 means 2 whole bytes and 4 bits, so the mask is 0xF0 on the third
            // byte.
            byte mask = (byte)(0xFF << (8 - bits));
            return (bytes[wholeBytes] & mask) == (_network[wholeBytes] & mask);
        }
    }
}
