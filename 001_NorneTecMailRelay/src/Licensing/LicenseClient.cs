using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NorneTec.License;
using Sr = NorneTec.MailRelay.Server;
using Admin = NorneTec.MailRelay.Admin;
using Util = NorneTec.MailRelay.Util;
using Cfg = NorneTec.MailRelay.Configuration;
using System.Reflection;

namespace NorneTec.MailRelay.Licensing
{
    /// <summary>
    /// The MailRelay product license, backed by the NorneTec License Component v3
    /// (NorneTec.License.dll): online activation, renewal, grace handling and
    /// phone activation with request/response codes.
    /// Only the MailRelay service uses the COM component; other processes only read
    /// the status over the admin pipe. All errors degrade gracefully to the Lite edition -
    /// the mail relaying itself never depends on a working license.
    /// </summary>
    public sealed class LicenseClient
    {
        /// <summary>MailRelay product id.</summary>
        public static readonly Guid ProductId = new Guid("f04ef78c-e63f-4cf0-8a88-8c8046f6e4ad");

        /// <summary>Product name registered with the license component.</summary>
        public const string ProductName = "NorneTec MailRelay";

        /// <summary>Public key for the phone activation codes.</summary>
        private const string PhoneKeyHex =
            "d23797d17107a07540b2ff9c4b7c7c182ed5da6b0f56137398e8664abab94216";
        private const uint PhoneKeyVersion = 1;

        /// <summary>
        /// Entry assembly name of the MailRelay service, the only process that manages
        /// the license.
        /// </summary>
        public const string ServiceExeName = "NorneTec.MailRelay.Service";

        /// <summary>How long a network problem with the license server may keep the last good license status.</summary>
        public static readonly TimeSpan ErrorGracePeriod = TimeSpan.FromHours(24);

        /// <summary>Trust anchor (production root certificate) for the license component.</summary>
        private const string ProductionRoot =
            "MIICEjCCAZigAwIBAgIIZQSvqW/PpqIwCgYIKoZIzj0EAwMwTDELMAkGA1UEBhMCREUxFzAVBgNVBAoTDlByaUNvU29mdCBHbWJIMSQwIgYDVQQDExtQcmlDb1NvZnQgTGljZW5zZSBSb290IDIwMjYwIBcNMjYxMTE0MjAwMjU5WhgPMjA1NjExMTUyMDAyNTlaMEwxCzAJBgNVBAYTAkRFMRcwFQYDVQQKEw5QcmlDb1NvZnQgR21iSDEkMCIGA1UEAxMbUHJpQ29Tb2Z0IExpY2Vuc2UgUm9vdCAyMDI2MHYwEAYHKoZIzj0CAQYFK4EEACIDYgAEvkiLE3zRk7xDpuF4jA8K9JY0ck+dXj5jztqJokNrK+Fmxl2MQJ7H5pThY9+yEcFs4lKgomGmj2KiouqYphCc5k/71ckIgQdaOWxGBSrsN/L5YQ7zbWEydD5Z6R1VhdTro0UwQzASBgNVHRMBAf8ECDAGAQH/AgEAMA4GA1UdDwEB/wQEAwIBBjAdBgNVHQ4EFgQUcbM5YntXf1YH4K3povw/hoR8x68wCgYIKoZIzj0EAwMDaAAwZQIwWPh6O6w1aWMYy/wfQA1ptRJPUSzBXAveQtjFU6BAPAh6oDkBE1p5d8ucBUYb1qfnAjEAmEiLeo4LM2a6tl7k9Zh1LVmN4NqsZydSTLrUDnfn/TxCUtk40UIoEJGs0rhleW6n";

        /// <summary>
        /// The singleton manages the license only when the entry assembly is the service; it alone
        /// publishes its Shared object to LicenseState.
        /// </summary>
        private static readonly Lazy<LicenseClient> _instance = new Lazy<LicenseClient>(
            () => new LicenseClient(ProductId, null, IsServiceProcess()) { _processClient = true });

        /// <summary>True for a build without a real product id.</summary>
        public static bool IsProductIdPlaceholder => ProductId == Guid.Empty;

        /// <summary>The phone-activation public key ships with this build (always true).</summary>
        public static bool PhoneAvailable => PhoneKeyHex.Length == 64;

        /// <summary>Product id in registry format (braces, upper case).</summary>
        public static string ProductIdText => ProductId.ToString("B").ToUpperInvariant();

        public static LicenseClient Instance => _instance.Value;

        /// <summary>The Shared LicenseInfo object: this process's license view, updated after each license change.</summary>
        public LicenseInfo Shared { get; } = LicenseInfo.Lite();

        private readonly object _lock = new object();
        private readonly Guid _productId;
        private readonly string _dllPath;
        private readonly bool _enabled;
        /// <summary>
        /// Holds one AddRef'd IUnknown for the process lifetime; each Call wraps it in a fresh RCW
        /// and releases only that wrapper.
        /// </summary>
        private IntPtr _manager;                 // raw ILicenseManager3, own reference
        private volatile bool _initialized;
        private bool _processClient;
        private string _message = "";
        private string _requestCode = "";
        private Admin.LicenseStatusInfo _status;
        private Admin.LicenseStatusInfo _lastGood;
        private DateTime? _errorSinceUtc;

        internal LicenseClient(Guid productId, string dllPath, bool enabled)
        {
            _productId = productId;
            _dllPath = dllPath;
            _enabled = enabled;
            _status = new Admin.LicenseStatusInfo
            {
                ProductId = productId.ToString("B").ToUpperInvariant(),
                PhoneAvailable = PhoneAvailable,
                State = -1,
                StateText = "Not checked yet"
            };
        }

        /// <summary>The last status (cheap: no COM call).</summary>
        public Admin.LicenseStatusInfo Status
        {
            get { lock (_lock) return _status; }
        }

        /// <summary>True while the last license refresh failed and the last good state is still kept.</summary>
        public bool RetryPending
        {
            get { lock (_lock) return _errorSinceUtc.HasValue; }
        }

        /// <summary>
        /// Initializes once (a full license check) on first use.
        /// Later calls return immediately.
        /// </summary>
        public void EnsureInitialized()
        {
            // Volatile fast path; the second check under the lock keeps two first callers from
            // both running a full check.
            if (_initialized) return;
            lock (_lock)
            {
                if (_initialized) return;
                Refresh();
            }
        }

        private static bool IsServiceProcess()
        {
            Assembly entry = Assembly.GetEntryAssembly();
            return entry != null &&
                   string.Equals(entry.GetName().Name, ServiceExeName,
                                 StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Queries the license status (ILicenseProduct4.GetState/GetProductKey/
        /// GetValidUntil/GetGraceUntil) for this product. May block on the activation
        /// server; degrades to the Lite edition on any error (uninitialized
        /// component, no server, no network).
        /// </summary>
        public Admin.LicenseStatusInfo Refresh()
        {
            lock (_lock)
            {
                // Set before the COM call so a failure or exception still counts as initialized;
                // later retries come from the timer, not from EnsureInitialized.
                _initialized = true;
                Admin.LicenseStatusInfo st = new Admin.LicenseStatusInfo
                {
                    ProductId = _productId.ToString("B").ToUpperInvariant(),
                    PhoneAvailable = PhoneAvailable,
                    UpdatedUtc = DateTime.UtcNow
                };
                bool refreshFailed = false;
                if (!_enabled)
                {
                    st.State = -1;
                    st.StateText = "Not available in this process";
                    st.Message = "The license is managed by the MailRelay service; use the admin command license.get.";
                }
                else if (_productId == Guid.Empty)
                {
                    st.State = -1;
                    st.StateText = "Licensing not configured";
                    st.Message = "This build has no MailRelay product id for NorneTec License v3 (development build).";
                }
                else
                {
                    try
                    {
                        Call((m, p) =>
                        {
                            st.State = (int)p.GetState();
                            st.MaxServers = p.GetParameter();
                            st.MaskedKey = Mask(p.GetProductKey());
                            st.ValidUntilUtc = FromOle(p.GetValidUntil());
                            st.GraceUntilUtc = FromOle(p.GetGraceUntil());
                            Guid productId = _productId;
                            // Support info is optional: its failure must not turn an otherwise
                            // good status into an error.
                            try { st.SupportInfo = m.GetSupportInfo(ref productId) ?? ""; }
                            catch (Exception) { st.SupportInfo = ""; }
                        });
                        st.StateText = StateText(st.State);
                        st.Message = _message;
                    }
                    catch (Exception ex)
                    {
                        st.State = -1;
                        st.StateText = StateText(-1);
                        st.Message = ErrorText(ex);
                        refreshFailed = true;
                    }
                }

                // Only a failed call with a remembered licensed state is masked; a failure without
                // one, or a non-licensed answer, is reported as is.
                if (refreshFailed && _lastGood != null)
                {
                    // The grace clock starts at the first failure of a streak and is not reset by
                    // later failures, so 24 hours count from that first error.
                    if (!_errorSinceUtc.HasValue)
                    {
                        _errorSinceUtc = st.UpdatedUtc;
                        Util.ServiceLog.Warn("License component error: " + st.Message
                            + " The last license state (" + _lastGood.StateText + ") is kept for up to "
                            + ((int)ErrorGracePeriod.TotalHours) + " hours; retrying every 5 minutes.", null);
                    }
                    st = KeepLastGood(st, _lastGood, _errorSinceUtc.Value, st.UpdatedUtc);
                }
                else if (!refreshFailed)
                {
                    if (_errorSinceUtc.HasValue)
                        Util.ServiceLog.Info("License component available again (" + StateText(st.State) + ").");
                    _errorSinceUtc = null;
                }

                Complete(st, _requestCode);
                // A successful check to an unlicensed state clears the last good state, so a later
                // outage cannot revive an expired license.
                if (!refreshFailed)
                    _lastGood = st.Licensed ? st : null;
                // Once licensed, a pending phone request code is dropped; it was for the
                // activation that just succeeded.
                if (st.Licensed)
                    _requestCode = "";
                Apply(st);
                return st;
            }
        }

        /// <summary>
        /// A (possibly temporary) connection or component failure during verification
        /// must not downgrade an organization that already has a valid license because
        /// of network or activation-service hiccups. The last good status is therefore
        /// reused for up to ErrorGracePeriod after the first continuous error.
        /// </summary>
        internal static Admin.LicenseStatusInfo KeepLastGood(Admin.LicenseStatusInfo error,
            Admin.LicenseStatusInfo lastGood, DateTime errorSinceUtc, DateTime nowUtc)
        {
            // Example: first error at 08:00, now 07:59 next day keeps the old state; at 08:00 the
            // 24 hours are reached and the error is returned.
            if (lastGood == null || !IsLicensedState(lastGood.State)
                || nowUtc - errorSinceUtc >= ErrorGracePeriod)
                return error;

            DateTime until = errorSinceUtc + ErrorGracePeriod;
            return new Admin.LicenseStatusInfo
            {
                ProductId = lastGood.ProductId,
                PhoneAvailable = lastGood.PhoneAvailable,
                State = lastGood.State,
                StateText = lastGood.StateText,
                MaxServers = lastGood.MaxServers,
                MaskedKey = lastGood.MaskedKey,
                ValidUntilUtc = lastGood.ValidUntilUtc,
                GraceUntilUtc = lastGood.GraceUntilUtc,
                SupportInfo = lastGood.SupportInfo,
                UpdatedUtc = nowUtc,
                Message = "The license component is temporarily not available ("
                    + error?.Message + "). The last license state is kept until "
                    + until.ToString("yyyy-MM-dd HH:mm")
                    + " UTC; the service retries every 5 minutes."
            };
        }

        /// <summary>Fills the derived status fields.</summary>
        internal static void Complete(Admin.LicenseStatusInfo st, string requestCode)
        {
            st.Licensed = IsLicensedState(st.State);
            st.Edition = st.Licensed ? "Professional" : "Lite";
            st.RequestCode = st.Licensed ? "" : (requestCode ?? "");
            if (string.IsNullOrEmpty(st.StateText)) st.StateText = StateText(st.State);
            st.Message = st.Message ?? "";
            st.MaskedKey = st.MaskedKey ?? "";
            st.SupportInfo = st.SupportInfo ?? "";
        }

        private void Apply(Admin.LicenseStatusInfo st)
        {
            Admin.LicenseStatusInfo previous = _status;
            _status = st;
            LicenseInfo info = ToLicenseInfo(st);
            // Other processes show no problem text, since they never query the component and
            // always read -1.
            if (!_enabled) info.Problem = "";     // only the service reports license problems
            // Shared is updated in place so the UI's reference stays valid and
            // reflects the current license.
            lock (Shared) Shared.CopyFrom(info);
            // Only the singleton publishes; clients built directly (e.g. in tests) leave the
            // global state alone.
            if (_processClient) LicenseState.Current = Shared;
            // Logs only transitions, so the 5 minute timer does not flood the log with unchanged
            // states.
            if (_enabled && (previous.State != st.State || previous.Licensed != st.Licensed))
            {
                string detail = "License: " + st.StateText + " (state " + st.State + "), edition "
                                + info.EditionText + ".";
                // Licensed and plain "no license" are normal states; every other state is logged
                // as a warning.
                if (st.Licensed || st.State == 0)
                    Util.ServiceLog.EventInfo(detail, 110);
                else
                    Util.ServiceLog.Warn(detail + (string.IsNullOrEmpty(st.Message) ? "" : " " + st.Message), null);
            }
        }

        /// <summary>A license state that entitles the customer to Pro features for now.</summary>
        public static bool IsLicensedState(int state)
        {
            // Includes trial (2) and expired grace (5): both still grant Pro features; 6 and above
            // do not.
            return state == 2 || state == 3 ||
                   state == 4 || state == 5;
        }

        /// <summary>Human readable state text (English, fixed: logs and the admin pipe).</summary>
        public static string StateText(int state)
        {
            switch (state)
            {
                case -1: return "License component not available";
                case 0: return "No license (Lite edition)";
                case 1: return "Product key not activated";
                case 2: return "Trial / activation grace period";
                case 3: return "Licensed";
                case 4: return "Licensed (renewal pending)";
                case 5: return "License expired - grace period";
                case 6: return "License expired";
                case 7: return "Reactivation required";
                case 8: return "License invalid";
                default: return "Unknown license state " + state;
            }
        }

        /// <summary>The derived edition view (Pro features, expiry) for a status.</summary>
        public static LicenseInfo ToLicenseInfo(Admin.LicenseStatusInfo st)
        {
            bool licensed = IsLicensedState(st.State);
            LicenseInfo info = new LicenseInfo
            {
                Edition = licensed ? Edition.Professional : Edition.Lite,
                IsValid = licensed,
                State = st.State,
                LicenseId = st.MaskedKey ?? "",
                MaxServers = st.MaxServers,
                ExpiresUtc = st.ValidUntilUtc.HasValue && st.ValidUntilUtc.Value < Admin.LicenseStatusInfo.LifetimeUtc
                    ? st.ValidUntilUtc : null
            };
            switch (st.State)
            {
                case 1:
                    info.Problem = "The product key is not activated yet. Activate it online or by phone.";
                    break;
                case 6:
                    info.Problem = "The license expired" + (st.ValidUntilUtc.HasValue
                        ? " on " + st.ValidUntilUtc.Value.ToString("yyyy-MM-dd") : "") + ". Renew it.";
                    break;
                case 7:
                    info.Problem = "The license must be reactivated (e.g. after a hardware change).";
                    break;
                case 8:
                    info.Problem = "The license is invalid. " + st.Message;
                    break;
                case -1:
                    info.Problem = string.IsNullOrEmpty(st.Message) ? st.StateText : st.Message;
                    break;
                default:
                    info.Problem = "";
                    break;
            }
            info.Problem = info.Problem.Trim();
            return info;
        }

        public Admin.LicenseStatusInfo Activate(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("The product key is required.");
            return Run("Product key entered and activated.", p => { p.SetProductKey(key.Trim().ToUpperInvariant()); p.ActivateOnline(); });
        }

        public Admin.LicenseStatusInfo Renew()
        {
            return Run("License checked with the activation service.", p => p.Renew(true));
        }

        /// <summary>
        /// Phone activation step 1: create the request code that is sent to the vendor.
        /// </summary>
        public Admin.LicenseStatusInfo CreateRequestCode()
        {
            if (!PhoneAvailable)
                throw new InvalidOperationException("Phone activation is not available in this build.");
            return Run("Request code created. Send it to NorneTec and enter the response code.",
                p => { _requestCode = p.GetRequestCode() ?? ""; });
        }

        /// <summary>
        /// Phone activation step 2: activate with the response code.
        /// </summary>
        public Admin.LicenseStatusInfo ActivatePhone(string response)
        {
            if (!PhoneAvailable)
                throw new InvalidOperationException("Phone activation is not available in this build.");
            if (string.IsNullOrWhiteSpace(response))
                throw new ArgumentException("The response code is required.");
            return Run("Activated with the response code.", p =>
            {
                p.ActivatePhone(response.Trim().ToUpperInvariant());
                _requestCode = "";
            });
        }

        private Admin.LicenseStatusInfo Run(string success, Action<ILicenseProduct4> action)
        {
            lock (_lock)
            {
                if (!_enabled)
                    throw new InvalidOperationException("The license can only be changed by the MailRelay service.");
                if (_productId == Guid.Empty)
                    throw new InvalidOperationException("Licensing is not configured in this build (no product id). The product runs as Lite.");
                try
                {
                    Call((m, p) => action(p));
                    // Stored so the next Refresh shows it as the status message.
                    _message = success;
                }
                catch (Exception ex)
                {
                    // On failure the status is still refreshed so callers see the current state,
                    // then the error text is rethrown.
                    _message = ErrorText(ex);
                    Refresh();
                    throw new InvalidOperationException(_message, ex);
                }
                // Refresh re-enters the lock already held; C# monitors are reentrant, so this does
                // not deadlock.
                return Refresh();
            }
        }

        private void Call(Action<ILicenseManager3, ILicenseProduct4> action)
        {
            if (_manager == IntPtr.Zero)
                Open();
            ILicenseManager3 m = (ILicenseManager3)Marshal.GetUniqueObjectForIUnknown(_manager);
            ILicenseProduct4 p = null;
            try
            {
                Guid productId = _productId;
                // A missing product surfaces as null or a COMException; either way it is
                // registered next.
                try { p = m.GetProductById(ref productId); }
                catch (COMException) { p = null; }
                if (p == null)
                    p = m.AddProduct(ref productId, ProductName);
                action(m, p);
            }
            finally
            {
                if (p != null && Marshal.IsComObject(p)) Marshal.ReleaseComObject(p);
                // Releases only the wrapper from GetUniqueObjectForIUnknown; the stored _manager
                // reference stays alive.
                Marshal.ReleaseComObject(m);
            }
        }

        private void Open()
        {
            var trustAnchors = new List<string>();
            trustAnchors.Add(ProductionRoot);

            // An explicit constructor argument wins over the MailRelay:LicenseDll app setting.
            string dllPath = _dllPath ?? Setting("MailRelay:LicenseDll");

            LicenseHost.TrustAnchors = trustAnchors.ToArray();
            LicenseHost.Publisher = "NorneTec GmbH";

            ILicenseManager3 m = LicenseHost.Open(
                LicenseHost.MakeOptions(LicenseOptions.Info
                    | LicenseOptions.UrlActivator
                    | LicenseOptions.UsbKey
                    | LicenseOptions.ImplicitProductUrl
                    | (PhoneAvailable ? LicenseOptions.AntiReplayProduct : 0),
                    _productId,
                    PhoneAvailable ? PhoneKeyHex : null,
                    PhoneKeyVersion,
                    Setting("MailRelay:LicenseServerUrl")),
                LicenseHostChecks.All,
                string.IsNullOrWhiteSpace(dllPath) ? null : dllPath);
            try
            {
                Guid productId = _productId;
                // Registers the product once at open; the returned object is not kept.
                ILicenseProduct4 product = m.AddProduct(ref productId, ProductName);
                if (product != null && Marshal.IsComObject(product))
                    Marshal.ReleaseComObject(product);
                // Stores an own reference before the finally releases the RCW, so the manager
                // outlives this method.
                _manager = Marshal.GetIUnknownForObject(m);
            }
            finally
            {
                Marshal.ReleaseComObject(m);
            }
        }

        /// <summary>An application setting; null when the value is absent.</summary>
        private static string Setting(string name)
        {
            // Configuration errors count as an absent setting instead of failing the license
            // check.
            try { return System.Configuration.ConfigurationManager.AppSettings[name]; }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// License date to UTC: 0 = none (null), negative = unlimited (lifetime),
        /// values that are no valid OLE date become null.
        /// </summary>
        internal static DateTime? FromOle(double d)
        {
            if (d == 0) return null;                            // 0 = no date
            // Negative dates are checked before FromOADate, which would accept many of them as
            // dates before 1899.
            if (d < 0) return Admin.LicenseStatusInfo.LifetimeUtc;  // negative = unlimited (sentinel)
            try { return DateTime.SpecifyKind(DateTime.FromOADate(d), DateTimeKind.Utc); }
            catch (ArgumentException) { return null; }          // not an OLE date
        }

        /// <summary>Shows only the last key block (product keys may be visible on screen).</summary>
        internal static string Mask(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return "";
            string[] parts = key.Trim().Split('-');
            // Only the last dash-separated block is shown; a key without dashes is shown whole
            // after the fixed prefix.
            return "XXXXX-XXXXX-XXXXX-XXXXX-" + parts[parts.Length - 1];
        }

        /// <summary>COM HRESULTs to the fixed user-facing English texts (logs and admin pipe).</summary>
        public static string ErrorText(Exception ex)
        {
            // HResult is a signed int; the unchecked cast lets it match the unsigned hex
            // constants.
            switch (unchecked((uint)ex.HResult))
            {
                case 0x80070005:
                    return "Access denied: the service is not trusted by the license component (module signature of NorneTec.MailRelay.Service.exe).";
                case 0x8A1C1001: return "Invalid product key.";
                case 0x8A1C1002: return "The product key belongs to another product.";
                case 0x8A1C1003: return "Phone activation is not available.";
                // activation service unreachable (network, firewall, proxy)
                case 0x8A1C1006:
                case 0x8A1C1007:
                    return "The activation service could not be reached. Check the internet connection (https to activate.example) or use the phone activation.";
                case 0x8A1C1008: return "The license was refused (e.g. revoked or hardware changed). Activate again.";
                case 0x8A1C100A: return "No write access to the license store (HKLM\\SOFTWARE\\NorneTec\\Licenses\\v3). Repair the installation as administrator.";
                case 0x8A1C100B: return "The activation limit of this product key is reached. NorneTec support can release an activation.";
                case 0x8A1C100C: return "The product key is blocked.";
                case 0x8A1C100E: return "The license component (NorneTec.License.dll) or its signature is invalid. Repair the installation.";
            }
            if (ex is System.IO.FileNotFoundException || ex is DllNotFoundException)
                return "License component not found: " + ex.Message;
            // Matched on message text because the load failure arrives as a plain
            // InvalidOperationException.
            if (ex is InvalidOperationException &&
                ex.Message.IndexOf("not found", StringComparison.OrdinalIgnoreCase) >= 0)
                return "License component not found (" + ex.Message + "). Repair the installation to use a license.";
            if (ex is COMException)
                return "License error 0x" + unchecked((uint)ex.HResult).ToString("X8") + ": " + ex.Message;
            return ex.Message;
        }
    }
}
