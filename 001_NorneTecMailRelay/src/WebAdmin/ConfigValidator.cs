/*
 * Turns configuration XML from the web form into a RelayConfig and collects readable problems in a
 * caller-supplied list instead of throwing. Parse reads the XML with DTDs prohibited and no
 * resolver, deserializes it and lets ConfigStore.Normalize adjust it. It then runs Validate and
 * returns the object only if the error list is still empty. Validate checks the global settings
 * and then each virtual server, passing sections to helpers that add messages prefixed with a
 * label naming the server, domain or section. Dictionaries that live for the whole server loop
 * make listener address/port pairs of enabled servers and normalized queue folders unique. Folder
 * checks also reject paths that resolve into system, program or MailRelay folders.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Serialization;
using NorneTec.MailRelay.Configuration;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Util;

namespace NorneTec.MailRelay.WebAdmin
{
    // Parses configuration XML submitted from the web form, normalizes it and validates it.
    public static class ConfigValidator
    {
        /// <summary>
        /// Built once for the RelayConfig type and shared by every Parse call.
        /// </summary>
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(RelayConfig));
        private static readonly Regex HostName = new Regex(
            @"^(?=.{1,253}$)[A-Za-z0-9_]([A-Za-z0-9_-]{0,62})(\.[A-Za-z0-9_]([A-Za-z0-9_-]{0,62}))*\.?$",
            RegexOptions.CultureInvariant);
        /// <summary>
        /// Accepts a lone "*", or labels with the same rules as HostName, optionally prefixed by
        /// "*.". No length limit and no trailing dot. "*.contoso.com" matches; "a.*.com" and
        /// "contoso.com." do not.
        /// </summary>
        private static readonly Regex DomainPattern = new Regex(
            @"^(\*|(\*\.)?[A-Za-z0-9_]([A-Za-z0-9_-]{0,62})(\.[A-Za-z0-9_]([A-Za-z0-9_-]{0,62}))*)$",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Appends to errors, so errors must not be null. Returns null for blank input, unreadable
        /// XML, a null deserialization result, or any validation error.
        /// </summary>
        public static RelayConfig Parse(string xml, List<string> errors)
        {
            // Whitespace-only input is rejected here, before XmlReader would fail on it with a
            // less readable message.
            if (string.IsNullOrWhiteSpace(xml))
            {
                errors.Add("The configuration XML is empty.");
                return null;
            }

            RelayConfig cfg;
            try
            {
                using (var text = new StringReader(xml))
                {
                    // With DtdProcessing.Prohibit, a DOCTYPE makes the reader throw, and the catch
                    // below reports that as unreadable XML. With a null XmlResolver, no external
                    // entities or schemas are fetched.
                    var settings = new XmlReaderSettings();
                    settings.DtdProcessing = DtdProcessing.Prohibit;
                    settings.XmlResolver = null;
                    using (var reader = XmlReader.Create(text, settings))
                        cfg = (RelayConfig)Serializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                // XmlSerializer wraps the real cause in an InvalidOperationException that carries
                // only the position, such as "There is an error in XML document (3, 5)". Joining
                // the whole inner chain puts both the position and the reason into one message.
                string message = ex.Message;
                for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException)
                    message += " " + inner.Message;
                errors.Add("The configuration XML cannot be read: " + message);
                return null;
            }

            // A null result is reported the same way as blank input.
            if (cfg == null)
            {
                errors.Add("The configuration XML is empty.");
                return null;
            }
            // Normalization runs first, so every check below sees the normalized values.
            ConfigStore.Normalize(cfg);
            Validate(cfg, errors);
            // The count includes any entries the caller put in the list before the call, so a
            // non-empty list yields null even for valid XML.
            return errors.Count == 0 ? cfg : null;
        }

        /// <summary>
        /// Public, so it can also be called without Parse. Replaces a null server list with an
        /// empty one, so it changes cfg. Global and each server's Access, Messages, Delivery,
        /// Folders and Logging are dereferenced without null checks, so they must be set.
        /// </summary>
        public static void Validate(RelayConfig cfg, List<string> errors)
        {
            if (cfg.VirtualServers == null) cfg.VirtualServers = new List<VirtualServerConfig>();
            ValidateGlobal(cfg.Global, errors);

            // ids finds repeated positive ids. bindings maps "address|port" to the label of the
            // first enabled server that uses it. queues maps a normalized queue path to the label
            // of its first server. Both maps ignore case.
            var ids = new HashSet<int>();
            var bindings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var queues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (VirtualServerConfig server in cfg.VirtualServers)
            {
                // For example, id 3 named "Edge" gives "Virtual server 3 (Edge)"; a blank name
                // gives "Virtual server 3".
                string label = "Virtual server " + server.Id +
                               (string.IsNullOrWhiteSpace(server.Name) ? "" : " (" + server.Name + ")");
                // Non-positive ids are never added to the set, so two servers with id 0 each get
                // only the "positive" message, not a duplicate message.
                if (server.Id <= 0)
                    errors.Add(label + ": the id must be a positive number.");
                else if (!ids.Add(server.Id))
                    errors.Add(label + ": the id " + server.Id + " is used more than once.");
                if (string.IsNullOrWhiteSpace(server.Name))
                    errors.Add(label + ": enter a name.");
                if (!string.IsNullOrWhiteSpace(server.Fqdn) && !HostName.IsMatch(server.Fqdn.Trim()))
                    errors.Add(label + ": the FQDN '" + server.Fqdn + "' is not a valid host name.");
                if (server.ConnectionLimit < 0)
                    errors.Add(label + ": the connection limit cannot be negative.");
                if (server.ConnectionTimeoutSeconds <= 0)
                    errors.Add(label + ": the connection time-out must be greater than 0.");
                // A disabled server may have no listeners. Its listeners are still checked for
                // syntax but do not reserve their address and port.
                if (server.Enabled && (server.Bindings == null || server.Bindings.Count == 0))
                    errors.Add(label + ": add at least one listener (IP address and port).");
                foreach (BindingConfig binding in server.Bindings ?? new List<BindingConfig>())
                {
                    string address = (binding.Address ?? "").Trim();
                    if (address == "*" || address.Length == 0) address = "0.0.0.0";
                    System.Net.IPAddress parsed;
                    if (!System.Net.IPAddress.TryParse(address, out parsed))
                    {
                        errors.Add(label + ": the listener address '" + binding.Address + "' is not an IP address.");
                        // An unusable address or port skips the duplicate check for that listener,
                        // so each listener gets at most one message.
                        continue;
                    }
                    if (binding.Port < 1 || binding.Port > 65535)
                    {
                        errors.Add(label + ": the listener port " + binding.Port + " must be between 1 and 65535.");
                        continue;
                    }
                    // The key uses the parsed address's text, not the typed text, so "::0" and
                    // "::" on the same port give the same key.
                    string key = parsed + "|" + binding.Port;
                    if (server.Enabled)
                    {
                        string owner;
                        if (bindings.TryGetValue(key, out owner))
                            errors.Add(label + ": the listener " + binding + " is already used by " + owner + ".");
                        else
                            bindings[key] = label;
                    }
                }

                ValidateAccess(label, server.Access, errors);

                // All four limits share one message, and 0 stays valid because it means unlimited.
                if (server.Messages.MaxMessageSizeKB < 0 || server.Messages.MaxSessionSizeKB < 0 ||
                    server.Messages.MaxMessagesPerConnection < 0 || server.Messages.MaxRecipientsPerMessage < 0)
                    errors.Add(label + ": message limits cannot be negative (0 = unlimited).");
                // The copy address is optional; it is checked only when filled in.
                Email(label + ": send copy of non-delivery report to", server.Messages.NdrCopyTo,
                    false, errors);

                ValidateDelivery(label, server.Delivery, errors);
                ValidateDomains(label, server, errors);

                FolderConfig folders = server.Folders;
                Path(label + ": pickup folder", folders.Pickup, errors);
                Path(label + ": queue folder", folders.Queue, errors);
                Path(label + ": drop folder", folders.Drop, errors);
                Path(label + ": badmail folder", folders.Badmail, errors);
                if (folders.BadmailRetentionDays < 0)
                    errors.Add(label + ": badmail retention cannot be negative.");
                // A blank queue folder was already reported by Path, so only filled-in folders are
                // compared across servers.
                if (!string.IsNullOrWhiteSpace(folders.Queue))
                {
                    // The dictionary ignores case and Normalized resolves the path, so
                    // "D:\Mail\Queue\" and "d:\mail\queue" both map to the same key.
                    string normalized = Normalized(folders.Queue);
                    string owner;
                    if (queues.TryGetValue(normalized, out owner))
                        errors.Add(label + ": the queue folder is already used by " + owner +
                                   ". Every virtual server needs its own queue folder.");
                    else
                        queues[normalized] = label;
                }

                // Checked only when logging is on, with logFolder true, so a folder below the
                // system LogFiles folder passes.
                if (server.Logging.Enabled)
                    Path(label + ": log folder", server.Logging.Directory, errors, true);
                // The size limit matters only when files roll over by size.
                if (server.Logging.Rollover == LogRollover.Size && server.Logging.MaxSizeMB <= 0)
                    errors.Add(label + ": the log file size must be greater than 0 MB.");
                if (server.Logging.RetentionDays < 0)
                    errors.Add(label + ": log retention cannot be negative.");

                ValidateProtection(label, server.Protection, errors);

                if (server.Rewrite != null)
                {
                    if (server.Rewrite.RedirectEnabled)
                        Email(label + ": redirect address", server.Rewrite.RedirectTo, true, errors);
                    foreach (RewriteRule rule in server.Rewrite.Rules ?? new List<RewriteRule>())
                    {
                        if (rule.Target == RewriteTarget.Header && string.IsNullOrWhiteSpace(rule.Header))
                            errors.Add(label + ": a header rewrite rule needs a header name.");
                        // The Regex is built only to see whether the pattern compiles and is then
                        // discarded. An invalid pattern throws ArgumentException, which becomes a
                        // message. A null or empty pattern is not checked.
                        if (!string.IsNullOrEmpty(rule.Match))
                        {
                            try
                            {
                                _ = new Regex(rule.Match, RegexOptions.None,
                                              TimeSpan.FromSeconds(1));
                            }
                            catch (ArgumentException ex)
                            {
                                errors.Add(label + ": the rewrite pattern '" + rule.Match +
                                           "' is not a valid regular expression (" + ex.Message + ").");
                            }
                        }
                    }
                }

                if (server.Dkim != null)
                {
                    // Keys are "domain|selector" after trimming and ignore case, so "
                    // Example.com"/"s1" and "example.com"/"S1" count as the same key. A key can
                    // get both an "is not valid" message and a duplicate message.
                    var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    foreach (DkimKeyConfig key in server.Dkim.Keys ?? new List<DkimKeyConfig>())
                    {
                        if (string.IsNullOrWhiteSpace(key.Domain) || !HostName.IsMatch(key.Domain.Trim()))
                            errors.Add(label + ": DKIM key domain '" + key.Domain + "' is not valid.");
                        if (string.IsNullOrWhiteSpace(key.Selector) || !HostName.IsMatch(key.Selector.Trim()))
                            errors.Add(label + ": DKIM selector '" + key.Selector + "' is not valid.");
                        if (!keys.Add((key.Domain ?? "").Trim() + "|" + (key.Selector ?? "").Trim()))
                            errors.Add(label + ": the DKIM key " + key.Selector + "._domainkey." +
                                       key.Domain + " is listed more than once.");
                    }
                }

                // The port is checked only when LDAP is present and enabled.
                if (server.Ldap != null && server.Ldap.Enabled && (server.Ldap.Port < 1 || server.Ldap.Port > 65535))
                    errors.Add(label + ": the LDAP port must be between 1 and 65535.");
            }
        }

        /// <summary>
        /// Expects g to be non-null. When ACME is disabled, only the directory URL and account
        /// e-mail are skipped; renewal window, check hour, providers and certificates are still
        /// checked.
        /// </summary>
        private static void ValidateGlobal(GlobalSettings g, List<string> errors)
        {
            if (g.TrackingLogRetentionDays < 0)
                errors.Add("Global settings: tracking log retention cannot be negative.");
            foreach (string account in g.AdminPipeAccounts ?? new List<string>())
                if (string.IsNullOrWhiteSpace(account))
                    errors.Add("Global settings: an admin pipe account is empty.");
            AcmeConfig acme = g.Acme;
            if (acme == null) return;
            if (acme.Enabled)
            {
                Uri directory;
                // A blank or relative URL fails TryCreate, so enabling ACME requires an absolute
                // https directory URL.
                if (!Uri.TryCreate((acme.DirectoryUrl ?? "").Trim(), UriKind.Absolute, out directory) ||
                    directory.Scheme != Uri.UriSchemeHttps)
                    errors.Add("ACME: the directory URL must be an https URL.");
                // The account e-mail is optional but must be valid if given.
                Email("ACME: account e-mail", acme.AccountEmail, false, errors);
            }
            if (acme.RenewDaysBefore < 1 || acme.RenewDaysBefore > 60)
                errors.Add("ACME: renew days before expiry must be between 1 and 60.");
            if (acme.CheckHour < 0 || acme.CheckHour > 23)
                errors.Add("ACME: the check hour must be between 0 and 23.");
            // Provider ids are trimmed and compared without regard to case; a blank id is reported
            // once and not added.
            var providerIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DnsProviderConfig provider in acme.DnsProviders ?? new List<DnsProviderConfig>())
            {
                if (string.IsNullOrWhiteSpace(provider.Id))
                    errors.Add("ACME: every DNS provider needs an id.");
                else if (!providerIds.Add(provider.Id.Trim()))
                    errors.Add("ACME: the DNS provider id '" + provider.Id + "' is used more than once.");
                if (provider.Type == DnsProviderType.NorneTecDdns)
                {
                    var url = provider.Settings == null ? null
                        : provider.Settings.FirstOrDefault(
                            s => string.Equals(s.Name, "Url", StringComparison.OrdinalIgnoreCase));
                    string value = url == null ? "" : (url.Value ?? "").Trim();
                    if (value.Length > 0)
                    {
                        Uri parsed;
                        if (!Uri.TryCreate(value, UriKind.Absolute, out parsed) ||
                            (parsed.Scheme != Uri.UriSchemeHttps &&
                             !(parsed.Scheme == Uri.UriSchemeHttp && parsed.IsLoopback)))
                            errors.Add("ACME: the update URL of the DNS provider '" + provider.Id +
                                       "' must be an https URL.");
                    }
                }
            }
            // This loop runs after the provider loop, so providerIds is complete and a certificate
            // may name a provider listed after it.
            var certIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (AcmeCertificateConfig cert in acme.Certificates ?? new List<AcmeCertificateConfig>())
            {
                // For example, "ACME certificate web01", or "ACME certificate (no id)" when the id
                // is blank.
                string label = "ACME certificate " + (string.IsNullOrWhiteSpace(cert.Id) ? "(no id)" : cert.Id);
                if (string.IsNullOrWhiteSpace(cert.Id))
                    errors.Add("ACME: every certificate needs an id.");
                else if (!certIds.Add(cert.Id.Trim()))
                    errors.Add("ACME: the certificate id '" + cert.Id + "' is used more than once.");
                if (cert.Names == null || cert.Names.Count == 0)
                    errors.Add(label + ": add at least one DNS name.");
                foreach (string name in cert.Names ?? new List<string>())
                {
                    // One leading "*." is removed, so "*.example.com" is checked as "example.com".
                    // "*.*.example.com" becomes "*.example.com" and fails.
                    string candidate = (name ?? "").Trim();
                    if (candidate.StartsWith("*.")) candidate = candidate.Substring(2);
                    if (!HostName.IsMatch(candidate))
                        errors.Add(label + ": '" + name + "' is not a valid DNS name.");
                }
                // A blank provider id gets only "choose a DNS provider". A non-blank id that is
                // not among the trimmed provider ids gets "does not exist".
                if (!string.IsNullOrWhiteSpace(cert.DnsProviderId) &&
                    !providerIds.Contains(cert.DnsProviderId.Trim()))
                    errors.Add(label + ": the DNS provider '" + cert.DnsProviderId + "' does not exist.");
                if (string.IsNullOrWhiteSpace(cert.DnsProviderId))
                    errors.Add(label + ": choose a DNS provider.");
            }
        }

        /// <summary>
        /// ConnectionControl, Relay and ServerCertificate are dereferenced directly, so they must
        /// be set.
        /// </summary>
        private static void ValidateAccess(string label, AccessConfig a, List<string> errors)
        {
            AccessEntries(label + ": connection control", a.ConnectionControl.Entries, errors);
            AccessEntries(label + ": relay restrictions", a.Relay.Entries, errors);
            if (a.MaxAuthFailures < 0)
                errors.Add(label + ": failed authentication attempts cannot be negative.");
            // The lockout threshold and duration are checked only while lockout is on, so
            // out-of-range values are kept when it is off.
            if (a.AuthLockout && (a.AuthLockoutFailures < 2 || a.AuthLockoutFailures > 1000))
                errors.Add(label + ": the AUTH lockout threshold must be between 2 and 1000 failed attempts.");
            if (a.AuthLockout && (a.AuthLockoutMinutes < 1 || a.AuthLockoutMinutes > 1440))
                errors.Add(label + ": the AUTH lockout duration must be between 1 and 1440 minutes.");
            // The length is counted after CertificateResolver.Normalize. A SHA-1 thumbprint is 20
            // bytes, which is 40 hex digits.
            if (!string.IsNullOrWhiteSpace(a.ServerCertificate.Thumbprint) &&
                CertificateResolver.Normalize(a.ServerCertificate.Thumbprint).Length != 40)
                errors.Add(label + ": the server certificate thumbprint must have 40 hex digits.");
        }

        private static void ValidateDelivery(string label, DeliveryConfig d, List<string> errors)
        {
            // All four retry intervals must be positive and share one message.
            if (d.FirstRetryMinutes <= 0 || d.SecondRetryMinutes <= 0 ||
                d.ThirdRetryMinutes <= 0 || d.SubsequentRetryMinutes <= 0)
                errors.Add(label + ": retry intervals must be greater than 0 minutes.");
            if (d.LocalExpirationMinutes <= 0 || d.RemoteExpirationMinutes <= 0)
                errors.Add(label + ": expiration times must be greater than 0 minutes.");
            // Zero is accepted for delay notifications; only negative values are rejected.
            if (d.LocalDelayNotificationMinutes < 0 || d.RemoteDelayNotificationMinutes < 0)
                errors.Add(label + ": delay notification times cannot be negative.");
            if (d.OutboundPort < 1 || d.OutboundPort > 65535)
                errors.Add(label + ": the outbound TCP port must be between 1 and 65535.");
            if (d.OutboundConnectionLimit < 0 || d.OutboundConnectionsPerDomain < 0)
                errors.Add(label + ": outbound connection limits cannot be negative (0 = unlimited).");
            if (d.OutboundTimeoutSeconds <= 0)
                errors.Add(label + ": the outbound time-out must be greater than 0.");
            if (d.MaxHopCount < 1)
                errors.Add(label + ": the maximum hop count must be at least 1.");
            // The main smart host is optional, but every additional entry needs a host.
            SmartHost(label + ": smart host", d.SmartHost, false, errors);
            foreach (SmartHostEntry entry in d.SmartHosts ?? new List<SmartHostEntry>())
                SmartHost(label + ": additional smart host", entry.Host, true, errors);
            if (!string.IsNullOrWhiteSpace(d.MasqueradeDomain) && !HostName.IsMatch(d.MasqueradeDomain.Trim()))
                errors.Add(label + ": the masquerade domain '" + d.MasqueradeDomain + "' is not a valid domain.");
            System.Net.IPAddress source;
            if (!string.IsNullOrWhiteSpace(d.SourceAddress) &&
                !System.Net.IPAddress.TryParse(d.SourceAddress.Trim(), out source))
                errors.Add(label + ": the outbound source address '" + d.SourceAddress +
                           "' is not an IP address.");
            // OutboundSecurity returns at once when the section is null.
            OutboundSecurity(label + ": outbound security", d.OutboundSecurity, errors);
        }

        /// <summary>
        /// A null section means there is nothing to check.
        /// </summary>
        private static void OutboundSecurity(string label, OutboundSecurityConfig o, List<string> errors)
        {
            if (o == null) return;
            if (o.Auth == OutboundAuth.Basic && string.IsNullOrWhiteSpace(o.UserName))
                errors.Add(label + ": basic authentication needs a user name.");
            if (o.Tls == TlsPolicy.RequiredPinned && string.IsNullOrWhiteSpace(o.PinnedThumbprints))
                errors.Add(label + ": enter at least one pinned certificate thumbprint.");
            // The "pinned" credential certificate check uses the same PinnedThumbprints field as
            // TLS pinning and matters only when some authentication is set.
            if (o.Auth != OutboundAuth.None && o.CredentialCertificateCheck == CredentialCertificateCheck.Pinned &&
                string.IsNullOrWhiteSpace(o.PinnedThumbprints))
                errors.Add(label + ": the certificate check \"pinned\" needs at least one pinned certificate thumbprint.");
            if (o.Auth == OutboundAuth.OAuth2)
            {
                // A missing OAuth2 block is replaced by an empty one, so each required field is
                // reported as missing.
                OAuth2Config oauth = o.OAuth2 ?? new OAuth2Config();
                if (string.IsNullOrWhiteSpace(oauth.TenantId) && string.IsNullOrWhiteSpace(oauth.TokenEndpoint))
                    errors.Add(label + ": OAuth 2.0 needs a tenant id or a token endpoint.");
                if (string.IsNullOrWhiteSpace(oauth.ClientId))
                    errors.Add(label + ": OAuth 2.0 needs a client id.");
                // Either a protected client secret or a non-empty client certificate is enough.
                if (string.IsNullOrWhiteSpace(oauth.ProtectedClientSecret) &&
                    (oauth.ClientCertificate == null || oauth.ClientCertificate.IsEmpty))
                    errors.Add(label + ": OAuth 2.0 needs a client secret or a client certificate.");
                if (!string.IsNullOrWhiteSpace(oauth.Mailbox))
                    Email(label + ": OAuth 2.0 mailbox", oauth.Mailbox, true, errors);
            }
        }

        /// <summary>
        /// Domain names are trimmed before all checks, and duplicates are found without regard to
        /// case.
        /// </summary>
        private static void ValidateDomains(string label, VirtualServerConfig server, List<string> errors)
        {
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DomainConfig domain in server.Domains ?? new List<DomainConfig>())
            {
                string name = (domain.Name ?? "").Trim();
                string dlabel = label + ": domain '" + name + "'";
                // An unnamed domain gets one message, and its route and folder are not checked.
                if (name.Length == 0)
                {
                    errors.Add(label + ": a domain has no name.");
                    continue;
                }
                if (!DomainPattern.IsMatch(name))
                    errors.Add(dlabel + " is not a valid domain (use contoso.com, *.contoso.com or *).");
                if (!names.Add(name))
                    errors.Add(dlabel + " is listed more than once.");
                // For a remote domain, the smart host is required only when the route is
                // SmartHost. For other routes it is checked only when filled in.
                if (domain.Type == DomainType.Remote)
                {
                    if (domain.Route == RouteType.SmartHost)
                        SmartHost(dlabel + ": smart host", domain.SmartHost, true, errors);
                    else
                        SmartHost(dlabel + ": smart host", domain.SmartHost, false, errors);
                    // The target folder is required only for the Folder route.
                    if (domain.Route == RouteType.Folder)
                        Path(dlabel + ": target folder", domain.Folder, errors);
                    foreach (SmartHostEntry entry in domain.SmartHosts ?? new List<SmartHostEntry>())
                        SmartHost(dlabel + ": additional smart host", entry.Host, true, errors);
                    OutboundSecurity(dlabel + ": outbound security", domain.OutboundSecurity, errors);
                }
                else if (!string.IsNullOrWhiteSpace(domain.Folder))
                {
                    Path(dlabel + ": drop folder", domain.Folder, errors);
                }
            }
        }

        /// <summary>
        /// Returns at once when protection is not configured. Exemptions use the same entry syntax
        /// as access lists.
        /// </summary>
        private static void ValidateProtection(string label, ProtectionConfig p, List<string> errors)
        {
            if (p == null) return;
            AccessEntries(label + ": protection exemptions", p.Exempt, errors);
            foreach (string zone in p.DnsBlockLists ?? new List<string>())
                if (string.IsNullOrWhiteSpace(zone) || !HostName.IsMatch(zone.Trim()))
                    errors.Add(label + ": the DNS block list '" + zone + "' is not a valid DNS zone.");
            // Zero turns a feature off, so only negative values are rejected.
            if (p.MaxConnectionsPerIp < 0 || p.MaxConnectionsPerMinute < 0 || p.MaxMessagesPerHour < 0 ||
                p.GreetingDelaySeconds < 0 || p.TarpitSeconds < 0 || p.GreylistingMinutes < 0)
                errors.Add(label + ": protection limits cannot be negative (0 = off).");
        }

        /// <summary>
        /// A null list is treated as empty. Each invalid entry is reported with the reason text
        /// from AccessList.
        /// </summary>
        private static void AccessEntries(string label, List<string> entries, List<string> errors)
        {
            foreach (string entry in entries ?? new List<string>())
            {
                string problem;
                if (!AccessList.IsValidEntry(entry, out problem))
                    errors.Add(label + ": '" + entry + "' - " + problem);
            }
        }

        /// <summary>
        /// required decides whether a blank value is an error. The value is trimmed before
        /// Address.IsValid, but the message shows it as typed.
        /// </summary>
        private static void Email(string label, string value, bool required, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                if (required) errors.Add(label + ": enter an e-mail address.");
                return;
            }
            if (!Address.IsValid(value.Trim()))
                errors.Add(label + ": '" + value + "' is not a valid e-mail address.");
        }

        /// <summary>
        /// A folder is always required. The method stops after the first problem, so each folder
        /// gets at most one message.
        /// </summary>
        private static void Path(string label, string value, List<string> errors, bool logFolder = false)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                errors.Add(label + ": enter a folder.");
                return;
            }
            string trimmed = value.Trim();
            // Characters that Path.GetInvalidPathChars lists are reported here, before
            // IsForbiddenFolder expands and resolves the path.
            if (trimmed.IndexOfAny(System.IO.Path.GetInvalidPathChars()) >= 0)
            {
                errors.Add(label + ": '" + value + "' contains invalid characters.");
                return;
            }
            string reason;
            if (IsForbiddenFolder(trimmed, logFolder, out reason))
                errors.Add(label + ": '" + value + "' is not allowed (" + reason + ").");
        }

        // Only absolute paths are checked.
        public static bool IsForbiddenFolder(string folder, bool logFolder, out string reason)
        {
            // Relative paths, and paths whose expansion or resolution throws, count as allowed,
            // and reason stays null.
            reason = null;
            string full;
            try
            {
                string expanded = ConfigStore.Expand(folder);
                if (!System.IO.Path.IsPathRooted(expanded)) return false;
                // GetFullPath resolves ".." segments, so "C:\Data\..\Windows" is compared as
                // "C:\Windows". Trailing separators are trimmed so the result matches the trimmed
                // roots.
                full = System.IO.Path.GetFullPath(expanded).TrimEnd(System.IO.Path.DirectorySeparatorChar);
            }
            catch (Exception)
            {
                return false;
            }
            // These are the Win32 device and long-path prefixes as they stand after GetFullPath.
            if (full.StartsWith(@"\\?\", StringComparison.Ordinal) ||
                full.StartsWith(@"\\.\", StringComparison.Ordinal))
            {
                reason = "device paths are not supported";
                return true;
            }
            // The first matching root decides the message. For example, "C:\Windows\Temp\Queue"
            // gives "inside the Windows folder".
            foreach (Tuple<string, string, bool> root in ProtectedRoots())
            {
                if (string.IsNullOrEmpty(root.Item1) || !IsSameOrBelow(full, root.Item1)) continue;
                // A log folder below the system LogFiles folder stays allowed; the LogFiles folder
                // itself does not.
                if (logFolder && root.Item3)
                {
                    // For example, with system folder C:\Windows\System32,
                    // "C:\Windows\System32\LogFiles\SMTP" skips this root, but
                    // "C:\Windows\System32\LogFiles" does not. Both Windows roots carry Item3, so
                    // the exception applies to each of them.
                    string logFiles = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "LogFiles");
                    if (IsSameOrBelow(full, logFiles) &&
                        !string.Equals(full, logFiles.TrimEnd(System.IO.Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                        continue;
                }
                reason = "inside " + root.Item2;
                return true;
            }
            return false;
        }

        private static bool IsSameOrBelow(string path, string root)
        {
            // The root is trimmed and the separator is added back before StartsWith, so
            // "C:\Windows2" is not counted as below "C:\Windows". Comparison ignores case.
            string trimmed = root.TrimEnd(System.IO.Path.DirectorySeparatorChar);
            // A root that is only separators would become empty and match every path, so it
            // matches nothing instead.
            if (trimmed.Length == 0) return false;
            return string.Equals(path, trimmed, StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith(trimmed + System.IO.Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        // Locations that must never become a mail queue or drop folder. Item3 = part of the Windows
        // folder.
        private static IEnumerable<Tuple<string, string, bool>> ProtectedRoots()
        {
            // Rebuilt on each call from the environment, the config path, the assembly location
            // and the registry. The Windows folder usually appears twice, which does no harm
            // because the first match wins.
            var roots = new List<Tuple<string, string, bool>>();
            // Skips blank inputs, then expands, resolves and trims each root. A path that throws
            // drops only that root.
            Action<string, string, bool> add = (p, description, winRoot) =>
            {
                if (string.IsNullOrWhiteSpace(p)) return;
                try
                {
                    roots.Add(Tuple.Create(System.IO.Path.GetFullPath(ConfigStore.Expand(p)).TrimEnd(System.IO.Path.DirectorySeparatorChar),
                                           description, winRoot));
                }
                catch (Exception) { }
            };
            add(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "the Windows folder", true);
            add(Environment.GetEnvironmentVariable("SystemRoot"), "the Windows folder", true);
            add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "the program files folder", false);
            add(Environment.GetEnvironmentVariable("ProgramW6432"), "the program files folder", false);
            add(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "the program files (x86) folder", false);
            // These two roots are the folder of ConfigStore.ConfigPath and the folder of this
            // assembly.
            add(System.IO.Path.GetDirectoryName(ConfigStore.ConfigPath), "the MailRelay configuration folder", false);
            add(System.IO.Path.GetDirectoryName(typeof(ConfigValidator).Assembly.Location), "the MailRelay program folder", false);
            try
            {
                // The 64-bit registry view finds the setup values even from a 32-bit process. A
                // missing key, or a failure to open it, leaves the other roots in place.
                using (Microsoft.Win32.RegistryKey view = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64))
                using (Microsoft.Win32.RegistryKey key = view.OpenSubKey(@"SOFTWARE\NorneTec\MailRelay\Setup"))
                {
                    if (key != null)
                    {
                        add(key.GetValue("INSTALLFOLDER") as string, "the MailRelay program folder", false);
                        add(key.GetValue("WEBFOLDER") as string, "the web admin folder", false);
                    }
                }
            }
            catch (Exception) { }
            return roots;
        }

        /// <summary>
        /// If expansion or resolution throws, the trimmed text without a trailing separator is used
        /// as the key.
        /// </summary>
        private static string Normalized(string path)
        {
            try { return System.IO.Path.GetFullPath(ConfigStore.Expand(path)).TrimEnd(System.IO.Path.DirectorySeparatorChar); }
            catch (Exception) { return path.Trim().TrimEnd(System.IO.Path.DirectorySeparatorChar); }
        }

        // A host name, a host name with port, or a bracketed IP address with optional port.
        public static bool IsValidSmartHost(string value)
        {
            string trimmedValue = (value ?? "").Trim();
            if (trimmedValue.Length == 0) return false;
            string host = trimmedValue;
            string port = null;
            if (trimmedValue.StartsWith("["))
            {
                // The host is the text between "[" and the first "]". "[]" gives an empty host,
                // which fails TryParse.
                int close = trimmedValue.IndexOf(']');
                if (close < 0) return false;
                host = trimmedValue.Substring(1, close - 1);
                string rest = trimmedValue.Substring(close + 1);
                if (rest.Length > 0)
                {
                    // After the bracket there may be nothing, or ":" followed by the port.
                    if (!rest.StartsWith(":")) return false;
                    port = rest.Substring(1);
                }
                System.Net.IPAddress address;
                if (!System.Net.IPAddress.TryParse(host, out address)) return false;
            }
            else
            {
                // Without brackets, one colon separates host and port.
                int colon = trimmedValue.LastIndexOf(':');
                if (colon >= 0)
                {
                    if (trimmedValue.IndexOf(':') != colon) return false; // more than one colon = IP address
                    host = trimmedValue.Substring(0, colon);
                    port = trimmedValue.Substring(colon + 1);
                }
                if (!HostName.IsMatch(host)) return false;
            }
            if (port != null)
            {
                int p;
                // An empty port, as in "host:", fails TryParse.
                if (!int.TryParse(port, out p) || p < 1 || p > 65535) return false;
            }
            return true;
        }

        /// <summary>
        /// required decides whether a blank value is an error; a filled-in value must pass
        /// IsValidSmartHost.
        /// </summary>
        private static void SmartHost(string label, string value, bool required, List<string> errors)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                if (required) errors.Add(label + ": enter a host name.");
                return;
            }
            if (!IsValidSmartHost(value))
                errors.Add(label + ": '" + value + "' is not valid. Use a host name, host:587 or [10.0.0.5].");
        }
    }
}
