using System;

namespace NorneTec.MailRelay.Acme
{
    /// <summary>When certificates are checked, when one is due and how long to wait after failures.</summary>
    public static class AcmeSchedule
    {
        /// <summary>The first check after the service starts (later ones run daily at CheckHour).</summary>
        public static TimeSpan StartDelay { get; internal set; } = TimeSpan.FromMinutes(2);

        /// <summary>The next checkHour:00 local time after localNow.</summary>
        public static DateTime NextDaily(DateTime localNow, int checkHour)
        {
            var next = localNow.Date.AddHours(checkHour);
            return next > localNow ? next : next.AddDays(1);
        }

        /// <summary>
        /// True when no current certificate covers the names or it expires within renewDaysBefore
        /// days; false while a retry after failures is not yet allowed.
        /// </summary>
        public static bool IsDue(DateTime nowUtc, DateTime? notAfterUtc, int renewDaysBefore, AcmeCertState state, out string reason)
        {
            if (state != null && state.Failures > 0 && state.RetryNotBeforeUtc > nowUtc)
            {
                reason = state.Failures + " failure(s), next attempt not before " +
                    state.RetryNotBeforeUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
                return false;
            }
            if (notAfterUtc == null)
            {
                reason = "no valid certificate covers all names";
                return true;
            }
            var expires = notAfterUtc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            if (notAfterUtc.Value - nowUtc <= TimeSpan.FromDays(renewDaysBefore))
            {
                reason = "certificate expires " + expires + " (renewal " + renewDaysBefore + " days before)";
                return true;
            }
            reason = "certificate valid until " + expires;
            return false;
        }

        /// <summary>True when failures are recorded but their retry time has passed.</summary>
        public static bool ShouldClearFailures(DateTime nowUtc, AcmeCertState state)
            => state != null && state.Failures > 0 && !(state.RetryNotBeforeUtc > nowUtc);

        /// <summary>Wait after the given number of consecutive failures: 1 h, doubling, at most 24 h.</summary>
        public static TimeSpan Backoff(int failures)
            => TimeSpan.FromHours(Math.Min(24, Math.Pow(2, Math.Max(0, failures - 1))));
    }
}
