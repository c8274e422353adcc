/*
 * Carries the SMTP connection details handed to plugins and the verdict a plugin returns; plugins
 * can read these values but cannot set them, because the setters are internal and PluginResult is
 * built only through its private constructor.
 */
using System.Net;

namespace NorneTec.MailRelay.Plugins {
    /// <summary>The SMTP connection a message arrived on.</summary>
    public sealed class PluginSession {
        public string SessionId { get; internal set; }
        public int ServerId { get; internal set; }
        public IPAddress RemoteAddress { get; internal set; }
        public int RemotePort { get; internal set; }
        public IPAddress LocalAddress { get; internal set; }
        public int LocalPort { get; internal set; }
        public string HeloName { get; internal set; }
        /// <summary>Authenticated user of the session.</summary>
        public string User { get; internal set; }
        public bool IsTls { get; internal set; }
        public bool IsRelayPermitted { get; internal set; }
    }

    /// <summary>What a plugin decided about the message.</summary>
    public sealed class PluginResult {
        public PluginAction Action { get; }
        public string Message { get; }

        /// <summary>
        /// The private constructor limits results to the three factories below. Continue is one
        /// shared instance with no message, while Reject and Defer build a new result holding their
        /// message on each call.
        /// </summary>
        private PluginResult(PluginAction action, string message) {
            Action = action;
            Message = message;
        }

        public static readonly PluginResult Continue = new PluginResult(PluginAction.Continue, null);
        public static PluginResult Reject(string message) => new PluginResult(PluginAction.Reject, message);
        public static PluginResult Defer(string message) => new PluginResult(PluginAction.Defer, message);
    }
}
