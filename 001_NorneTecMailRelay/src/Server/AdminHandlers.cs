using System;
using System.Collections.Concurrent;
using NorneTec.MailRelay.Admin;

namespace NorneTec.MailRelay.Server
{
    // Registry of admin command handlers, keyed case-insensitively by command
    // name. A registered handler receives the engine and the request and
    // returns the response.
    public static class AdminHandlers
    {
        private static readonly ConcurrentDictionary<string, Func<RelayEngine, AdminRequest, AdminResponse>> Map
            = new ConcurrentDictionary<string, Func<RelayEngine, AdminRequest, AdminResponse>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// An existing registration for the same name, in any letter case, is replaced.
        /// </summary>
        public static void Register(string command, Func<RelayEngine, AdminRequest, AdminResponse> handler)
        {
            if (string.IsNullOrEmpty(command))
            {
                throw new ArgumentNullException("command");
            }
            Map[command] = handler ?? throw new ArgumentNullException("handler");
        }

        public static bool TryGet(string command, out Func<RelayEngine, AdminRequest, AdminResponse> handler)
        {
            // A null command is looked up as "". Register never accepts that key, so the lookup
            // finds nothing.
            return Map.TryGetValue(command ?? "", out handler);
        }
    }
}
