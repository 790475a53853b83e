/*
 * Chooses where selected-region browser text comes from (extension DOM, a UI Automation region
 * read, or AI OCR) and turns that choice into trace lines. Decide screens out non-browser windows
 * and OCR-only mode, takes DOM when BrowserSourceRouter picks it, tries UI Automation only when
 * the extension is not connected, and otherwise falls back to OCR with a reason naming what
 * failed. FormatTraceLines takes that Decision plus attach flags and yields log lines in a fixed
 * order, ending with the fallback or the selected source.
 */
using System.Collections.Generic;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services
{
    public static class BrowserSourcePreRouter
    {
        public enum SelectedSource
        {
            BrowserDom,
            BrowserRegionUia,
            AiOcrRegion,
        }

        public sealed record Decision(SelectedSource Source, string Reason);

        public static Decision Decide(
            WindowCategory category,
            BrowserTextMode mode,
            bool extensionConnected,
            bool urlSupported,
            int domBlockCount,
            bool uiaAvailable,
            int uiaBlockCount,
            bool domQueryError = false)
        {
            if (category != WindowCategory.Browser)
            {
                return new Decision(SelectedSource.AiOcrRegion, "not_browser_category");
            }

            if (mode == BrowserTextMode.OcrOnly)
            {
                return new Decision(SelectedSource.AiOcrRegion, "user_mode_ocr_only");
            }

            var primary = BrowserSourceRouter.Decide(
                category,
                mode,
                extensionConnected,
                urlSupported,
                domBlockCount);

            if (primary.Source == BrowserSourceRouter.SelectedSource.BrowserDom)
            {
                return new Decision(SelectedSource.BrowserDom, "dom_blocks_present");
            }

            // UIA blocks are ignored while the extension is connected, so a connected extension
            // with no DOM blocks goes straight to OCR.
            if (!extensionConnected && uiaAvailable && uiaBlockCount > 0)
            {
                return new Decision(SelectedSource.BrowserRegionUia, "uia_blocks_present");
            }

            // Example: connected with no query error gives "dom_empty"; not connected with UIA
            // available but zero blocks gives "dom_unavailable_uia_empty".
            var reason = extensionConnected && domQueryError
                ? "dom_query_error"
                : (!extensionConnected && uiaAvailable
                    ? "dom_unavailable_uia_empty"
                    : (!extensionConnected ? "dom_unavailable_uia_unavailable" : "dom_empty"));
            return new Decision(SelectedSource.AiOcrRegion, reason);
        }

        public static IEnumerable<string> FormatTraceLines(
            Decision decision,
            bool extensionConnected,
            bool uiaAttempted,
            bool domAttached,
            bool uiaAttached)
        {
            // This header is emitted for every decision, whatever the decision's actual source.
            yield return "BrowserSourceRouter: target=Browser selectedRegionOnly=True";
            yield return $"BrowserSourceRouter: trying BrowserDomTextSource attached={domAttached}";
            yield return $"BrowserSourceRouter: extensionConnected={extensionConnected}";

            if (uiaAttempted)
            {
                yield return $"BrowserSourceRouter: trying BrowserRegionUiAutomationFallback attached={uiaAttached}";
            }

            // Exactly one outcome line closes the trace; ocrSkipped=True appears only when a
            // non-OCR source won.
            if (decision.Source == SelectedSource.AiOcrRegion)
            {
                yield return "BrowserSourceRouter: fallback=AiOcrRegion reason=" + decision.Reason;
            }
            else
            {
                yield return $"BrowserSourceRouter: selected source={decision.Source} reason={decision.Reason} ocrSkipped=True";
            }
        }
    }
}
