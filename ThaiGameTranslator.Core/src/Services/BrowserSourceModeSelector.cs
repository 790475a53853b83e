using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services
{
    /// <summary>
    /// Pure mapping from a (category, mode, extensionConnected) tuple to a
    /// concrete <see cref="BrowserSourceMode"/>. Lives in Core so it can be
    /// unit-tested without launching a process.
    /// </summary>
    public static class BrowserSourceModeSelector
    {
        public static BrowserSourceMode Decide(
            WindowCategory category,
            BrowserTextMode mode,
            bool extensionConnected)
        {
            // Non-browser windows always use OCR, whatever the mode is.
            if (category != WindowCategory.Browser)
            {
                return BrowserSourceMode.AiOcrRegion;
            }

            if (mode == BrowserTextMode.OcrOnly)
            {
                return BrowserSourceMode.AiOcrRegion;
            }

            if (extensionConnected)
            {
                // Extension is the authoritative source. The service probes
                // the page (one cheap DOM dump) and picks the concrete DOM
                // mode it actually wants: full page, visible only, or
                // selected region.
                return BrowserSourceMode.Probe;
            }

            // No extension. BrowserDomOnly still goes straight to DOM-mode
            // semantics; every other mode falls back to the OCR region.
            if (mode == BrowserTextMode.DomOnly)
            {
                // This is the only way to reach a DOM mode without the extension.
                return BrowserSourceMode.BrowserDomFullPage;
            }

            return BrowserSourceMode.AiOcrRegion;
        }

        /// <summary>
        /// Reports whether the requested source skips the user-driven
        /// region selector. DOM modes never need OCR coordinates so they
        /// go straight to capture; Probe goes straight to capture too,
        /// the probe step decides which DOM mode the service uses.
        /// </summary>
        public static bool SkipsRegionSelector(BrowserSourceMode source)
        {
            // BrowserDomSelectedRegion and AiOcrRegion are left out, so both still go through the
            // region selector.
            return source == BrowserSourceMode.Probe
                || source == BrowserSourceMode.BrowserDomFullPage
                || source == BrowserSourceMode.BrowserDomVisiblePage
                || source == BrowserSourceMode.MixedDomAndOcr;
        }

        /// <summary>
        /// Diagnostic-friendly reason string used in the OCR trace so
        /// we can see why a region selector was skipped.
        /// </summary>
        public static string SkipsRegionSelectorReason(BrowserSourceMode source)
        {
            return source switch
            {
                BrowserSourceMode.Probe => "browser_auto_probe",
                BrowserSourceMode.BrowserDomFullPage => "browser_dom_full_page",
                BrowserSourceMode.BrowserDomVisiblePage => "browser_dom_visible_page",
                BrowserSourceMode.MixedDomAndOcr => "browser_dom_mixed",
                _ => "unknown",
            };
        }

        /// <summary>
        /// Maps the probe's recommendation (plain string from JS) to the
        /// strongly-typed enum the router consumes. Unknown strings collapse
        /// to <see cref="BrowserSourceMode.AiOcrRegion"/> — we never want a
        /// typo on the extension side to crash the flow.
        /// </summary>
        public static BrowserSourceMode FromProbeRecommendation(string? recommended)
        {
            if (string.IsNullOrEmpty(recommended))
            {
                return BrowserSourceMode.AiOcrRegion;
            }

            // Matching is exact and case-sensitive, so "browserdomfullpage" also maps to
            // AiOcrRegion.
            return recommended switch
            {
                "BrowserDomFullPage" => BrowserSourceMode.BrowserDomFullPage,
                "BrowserDomVisiblePage" => BrowserSourceMode.BrowserDomVisiblePage,
                "BrowserDomSelectedRegion" => BrowserSourceMode.BrowserDomSelectedRegion,
                "MixedDomAndOcr" => BrowserSourceMode.MixedDomAndOcr,
                "AiOcrRegion" => BrowserSourceMode.AiOcrRegion,
                _ => BrowserSourceMode.AiOcrRegion,
            };
        }
    }
}
