#nullable enable
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Decides whether the app should call Cloud Vision OCR for a Game/PC Window
    /// (OCR region) translate cycle, given the local OCR result.
    ///
    /// Game must NOT call Cloud Vision when local OCR already produced decent accepted
    /// lines. Cloud only kicks in as a safety net when local clearly produced nothing
    /// usable.
    ///
    /// Expected:
    /// - mode != AiOcrRegion -> never trigger Cloud (DOM/Text Blocks route).
    /// - DOM text exists       -> never trigger Cloud (DOM short-circuit).
    /// - Accurate Mode         -> always trigger Cloud (no cost cap from this layer).
    /// - local mergedValid=0   -> trigger Cloud.
    /// - local accepted=0      -> trigger Cloud.
    /// - local garbageRatio &gt; 0.6 -> trigger Cloud.
    /// - local quality is good -> do NOT trigger Cloud.
    /// Pure: no IO, no clock.
    /// </summary>
    public static class CloudVisionTriggerPolicy
    {
        public sealed record Decision(bool Trigger, string Reason);

        /// <summary>
        /// Order matters: the route and DOM checks come before Accurate Mode, so Accurate Mode
        /// never forces Cloud off the OCR region route or when DOM text exists.
        /// </summary>
        public static Decision Decide(
            BrowserSourceMode sourceMode,
            int localMergedValid,
            int localAccepted,
            double localGarbageRatio,
            bool accurateImageOcr,
            bool domBlocksAvailable)
        {
            if (sourceMode != BrowserSourceMode.AiOcrRegion)
                return new Decision(false, "non_ocr_route_" + sourceMode);
            if (domBlocksAvailable)
                return new Decision(false, "dom_text_available");
            if (accurateImageOcr)
                return new Decision(true, "accurate_mode");
            // Zero or negative counts both count as nothing usable, so a negative input triggers
            // Cloud as well.
            if (localMergedValid <= 0)
                return new Decision(true, "local_merged_valid_zero");
            if (localAccepted <= 0)
                return new Decision(true, "local_accepted_zero");
            // Strictly above 0.6: a ratio of exactly 0.6 with lines present keeps local OCR.
            if (localGarbageRatio > 0.6)
                return new Decision(true, "local_garbage_ratio_high");
            return new Decision(false, "local_ocr_good");
        }
    }
}
