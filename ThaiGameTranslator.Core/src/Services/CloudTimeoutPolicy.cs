#nullable enable

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Cold-start handling for the Cloud Vision request: give the first call
    /// enough headroom to absorb a cold network path (DNS, TLS handshake,
    /// server cold pool) without changing the retry / failover behavior of
    /// subsequent requests.
    ///
    /// Many users see "Cloud OCR failed/timed out" exactly on the first cloud
    /// call after launch while the very next call succeeds against the warm
    /// connection. Bumping the first call's deadline turns those spurious
    /// failures into successes (or a clearer "warming up" message) without
    /// masking real outages — warm calls still use the short SLA timeout.
    /// </summary>
    public static class CloudTimeoutPolicy
    {
        /// <summary>Timeout applied to the FIRST Cloud Vision request after launch.</summary>
        public const int FirstRequestTimeoutMs = 30000;

        /// <summary>Timeout for every Cloud Vision request after the first.</summary>
        public const int WarmRequestTimeoutMs = 8000;

        /// <summary>
        /// How long a non-error "กำลังอุ่นเครื่องระบบแปล…" status may persist when
        /// it is only ever reached on the first attempt. Cosmetic only; actual
        /// behavior is fully decided by TimeoutMs.
        /// </summary>
        public const int FirstRequestStatusPersistMs = 5000;

        /// <summary>
        /// The caller owns the first-request flag; this method keeps no state, so calling it twice
        /// with true gives the 30000 ms budget both times.
        /// </summary>
        public static TimeoutDecision Decide(bool firstRequestPending)
        {
            if (firstRequestPending)
            {
                // The status text and reason are only set on this path, so callers can tell a cold
                // start from a warm call without comparing timeouts.
                return new TimeoutDecision(
                    TimeoutMs: FirstRequestTimeoutMs,
                    IsFirstRequest: true,
                    StatusMessage: "กำลังอุ่นเครื่องระบบแปล...",
                    Reason: "cold_start_first_request");
            }

            return new TimeoutDecision(
                TimeoutMs: WarmRequestTimeoutMs,
                IsFirstRequest: false,
                StatusMessage: null,
                Reason: "warm_request");
        }

        /// <summary>
        /// Only the flag picks the label; the timeout printed is whatever the decision carries.
        /// </summary>
        public static string FormatLogLine(TimeoutDecision d)
        {
            if (d.IsFirstRequest)
                return $"CloudTimeoutPolicy: firstRequest=True timeout={d.TimeoutMs}ms";
            return $"CloudTimeoutPolicy: warmRequest=True timeout={d.TimeoutMs}ms";
        }

        /// <summary>
        /// StatusMessage is null on warm requests, so callers must check it before showing a
        /// status.
        /// </summary>
        public sealed record TimeoutDecision(
            int TimeoutMs,
            bool IsFirstRequest,
            string? StatusMessage,
            string Reason);
    }
}
