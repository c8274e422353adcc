using System;
using System.Text;
using System.Threading;
using Admin = NorneTec.MailRelay.Admin;
using Util = NorneTec.MailRelay.Util;
using Cfg = NorneTec.MailRelay.Configuration;

namespace NorneTec.MailRelay.Licensing
{
    /// <summary>
    /// Administrative access to the MailRelay license: status, online activation,
    /// renewal and the phone activation flow as admin pipe commands. The COM
    /// component lives only in the MailRelay service; these handlers run there and
    /// every change is recorded in the event log.
    /// </summary>
    public sealed class LicenseModule : Server.IRelayModule
    {
        /// <summary>How often the license state is checked again.</summary>
        public static readonly TimeSpan RefreshInterval = TimeSpan.FromHours(6);

        /// <summary>Timer period; also the retry delay after a failed license check.</summary>
        public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

        private Timer _timer;

        public void Start(Server.RelayEngine engine)
        {
            Server.AdminHandlers.Register("license.get", (e, r) =>
                Result(string.Equals(r.Arg("refresh"), "true", StringComparison.OrdinalIgnoreCase)
                    ? LicenseClient.Instance.Refresh()
                    : LicenseClient.Instance.Status, null));
            Server.AdminHandlers.Register("license.activate",
                (e, r) => Change(r, "activate", c => c.Activate(r.Arg("key"))));
            Server.AdminHandlers.Register("license.renew",
                (e, r) => Change(r, "renew", c => c.Renew()));
            Server.AdminHandlers.Register("license.request",
                (e, r) => Change(r, "request phone activation code", c => c.CreateRequestCode()));
            Server.AdminHandlers.Register("license.phone",
                (e, r) => Change(r, "phone activation", c => c.ActivatePhone(r.Arg("code"))));

            // First check at service start, then a periodic check. Issues (component
            // unavailable, network error) never touch the relaying service; a failed refresh
            // is retried after RetryInterval instead of waiting for the next full RefreshInterval.
            LicenseClient.Instance.EnsureInitialized();
            // The timer fires every RetryInterval; IsRefreshDue decides whether a tick does a full
            // check, so a failure is retried within 5 minutes.
            _timer = new Timer(_ =>
            {
                try
                {
                    LicenseClient client = LicenseClient.Instance;
                    if (IsRefreshDue(client.RetryPending, client.Status.UpdatedUtc, DateTime.UtcNow))
                        client.Refresh();
                }
                catch (Exception ex) { Util.ServiceLog.Warn("License refresh failed", ex); }
            }, null, RetryInterval, RetryInterval);
        }

        /// <summary>
        /// Timer tick decision: refresh while a failed check is pending
        /// (LicenseClient.RetryPending) or when the last check is a full
        /// RefreshInterval old (with a slight tolerance).
        /// </summary>
        internal static bool IsRefreshDue(bool retryPending, DateTime lastRefreshUtc, DateTime nowUtc)
        {
            // The 30 second tolerance lets a 6 hour interval be met by a 5 minute tick that lands
            // slightly early; without it the check could slip by a whole tick.
            return retryPending || (nowUtc - lastRefreshUtc) >= RefreshInterval - TimeSpan.FromSeconds(30);
        }

        /// <summary>
        /// The caller of a license admin command for the event log: the pipe client,
        /// qualified by the optional web user name.
        /// </summary>
        internal static string Caller(Admin.AdminRequest r)
        {
            string client = r?.Arg("_pipeClient");
            string user = r?.Arg("user");
            string basis = string.IsNullOrWhiteSpace(client) ? "local caller" : client.Trim();
            // The user is added only when it differs from the pipe client, so the same name is not
            // logged twice.
            if (!string.IsNullOrWhiteSpace(user)
                && !string.Equals(user.Trim(), basis, StringComparison.OrdinalIgnoreCase))
                basis = "web user " + Sanitize(user) + " via " + basis;
            return basis;
        }

        private static string Sanitize(string s)
        {
            StringBuilder sb = new StringBuilder();
            string v = s.Trim();
            for (int i = 0; i < v.Length; i++)
            {
                char c = v[i];
                // Control characters are replaced so a user name cannot break or forge lines in
                // the event log.
                sb.Append(char.IsControl(c) ? ' ' : c);
            }
            string r = sb.ToString();
            // Limited to 128 characters plus an ellipsis to keep log entries bounded.
            return r.Length > 128 ? r.Substring(0, 128) + "..." : r;
        }

        public void ConfigChanged(Server.RelayEngine engine, Cfg.RelayConfig config)
        {
        }

        public void Stop()
        {
            try { _timer?.Dispose(); } catch (Exception) { }
            _timer = null;
        }

        private static Admin.AdminResponse Change(Admin.AdminRequest r, string what,
            Func<LicenseClient, Admin.LicenseStatusInfo> action)
        {
            string caller = Caller(r);
            try
            {
                Admin.LicenseStatusInfo st = action(LicenseClient.Instance);
                Util.ServiceLog.EventInfo("License " + what + " (by " + caller + "): " + st.StateText + ".",
                    111);
                return Result(st, st.Message);
            }
            catch (Exception ex)
            {
                Util.ServiceLog.Warn("License " + what + " (by " + caller + ") failed: " + ex.Message, null);
                Admin.AdminResponse resp = Admin.AdminResponse.Fail(ex.Message);
                // A failed command still returns the current status, so the caller can show it
                // alongside the error.
                resp.Data = Json(LicenseClient.Instance.Status);    // status shown in the error box
                return resp;
            }
        }

        private static Admin.AdminResponse Result(Admin.LicenseStatusInfo st, string message)
        {
            return new Admin.AdminResponse { Ok = true, Message = message ?? st.StateText, Data = Json(st) };
        }

        internal static string Json(Admin.LicenseStatusInfo st)
        {
            return Encoding.UTF8.GetString(Admin.AdminWire.Serialize(st));
        }
    }

    /// <summary>
    /// Lets other modules read the current license state. Defaults to Lite;
    /// the license client publishes its Shared <see cref="LicenseInfo"/> here.
    /// </summary>
    public static class LicenseState
    {
        private static volatile LicenseInfo _current = LicenseInfo.Lite();

        /// <summary>Test override (wins over <see cref="Current"/>).</summary>
        internal static volatile LicenseInfo TestOverride;

        public static LicenseInfo Current
        {
            // Read once into a local so a concurrent reset of the override cannot yield null
            // between check and return.
            get { LicenseInfo o = TestOverride; return o != null ? o : _current; }
            // Null falls back to Lite, so readers never get null.
            set { _current = value ?? LicenseInfo.Lite(); }
        }

        /// <summary>True if the current license grants <paramref name="feature"/>.</summary>
        public static bool Has(ProFeature feature)
        {
            return Current.Has(feature);
        }
    }
}
