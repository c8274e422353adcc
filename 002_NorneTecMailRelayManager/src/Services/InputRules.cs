using System.IO;
using NorneTec.MailRelay.Net;
using NorneTec.MailRelay.Util;
using NorneTec.MailRelay.WebAdmin;

namespace NorneTec.MailRelay.Manager.Services
{
    /// <summary>Input checks of the editors, made with the service's own rules. Checks return null when the input is fine.</summary>
    internal static class InputRules
    {
        public static string CheckAccessEntry(string entry)
        {
            string error;
            return AccessList.IsValidEntry(entry, out error) ? null : error;
        }

        /// <summary>The folder rules of the service's configuration validator, with the same messages.</summary>
        public static string CheckFolder(string path, string label, bool required)
        {
            if (string.IsNullOrWhiteSpace(path)) return required ? label + ": enter a folder." : null;
            string trimmed = path.Trim();
            if (trimmed.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return label + ": '" + path + "' contains invalid characters.";
            string reason;
            // Log folders may lie below the system's LogFiles folder, as in the validator.
            if (ConfigValidator.IsForbiddenFolder(trimmed, label.EndsWith("log folder"), out reason))
                return label + ": '" + path + "' is not allowed (" + reason + ").";
            return null;
        }

        /// <summary>A bare host name: the validator's smart-host rule without port or brackets.</summary>
        public static bool IsHostName(string value)
        {
            return value != null && value.IndexOfAny(new[] { ':', '[', ']' }) < 0 && ConfigValidator.IsValidSmartHost(value);
        }

        public static bool IsMailAddress(string value)
        {
            return Address.IsValid(value);
        }
    }
}
