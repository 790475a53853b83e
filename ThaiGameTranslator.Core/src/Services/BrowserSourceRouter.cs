/*
 * Picks the text source for one capture cycle: reading the browser page's DOM, or OCR over a
 * screen region. Decide runs its checks in a fixed order, and the first failed check returns OCR
 * with the matching reason. FormatDecision turns the result into a single log line.
 */
namespace ThaiGameTranslator.Core.Services;

public static class BrowserSourceRouter
{
    public enum SelectedSource
    {
        BrowserDom,
        AiOcrRegion,
    }

    public enum FallbackReason
    {
        None,
        NotBrowserCategory,
        ModeForcedOcr,
        ExtensionNotConnected,
        UrlNotSupported,
        EmptyDom,
    }

    public sealed record RouteDecision(SelectedSource Source, FallbackReason Reason);

    public static RouteDecision Decide(
        ThaiGameTranslator.Core.Models.WindowCategory category,
        ThaiGameTranslator.Core.Models.BrowserTextMode mode,
        bool extensionConnected,
        bool urlSupported,
        int domBlockCount)
    {
        // Order matters. For example, a Browser window in OcrOnly mode with no extension connected
        // reports ModeForcedOcr, not ExtensionNotConnected.
        if (category != ThaiGameTranslator.Core.Models.WindowCategory.Browser)
            return new RouteDecision(SelectedSource.AiOcrRegion, FallbackReason.NotBrowserCategory);

        if (mode == ThaiGameTranslator.Core.Models.BrowserTextMode.OcrOnly)
            return new RouteDecision(SelectedSource.AiOcrRegion, FallbackReason.ModeForcedOcr);

        // DomOnly mode does not get past this check or the URL check below. A disconnected
        // extension or an unsupported URL still routes to OCR.
        if (!extensionConnected)
            return new RouteDecision(SelectedSource.AiOcrRegion, FallbackReason.ExtensionNotConnected);

        if (!urlSupported)
            return new RouteDecision(SelectedSource.AiOcrRegion, FallbackReason.UrlNotSupported);

        if (domBlockCount > 0)
            return new RouteDecision(SelectedSource.BrowserDom, FallbackReason.None);

        // No DOM text captured this cycle. In DomOnly mode DOM stays the
        // selected source and the empty result is reported; otherwise the
        // router falls back to OCR.
        if (mode == ThaiGameTranslator.Core.Models.BrowserTextMode.DomOnly)
            return new RouteDecision(SelectedSource.BrowserDom, FallbackReason.EmptyDom);

        // An empty DOM result falls back to OCR but keeps EmptyDom as the reason, so logs still
        // show why DOM was skipped.
        return new RouteDecision(SelectedSource.AiOcrRegion, FallbackReason.EmptyDom);
    }

    public static string FormatDecision(RouteDecision decision)
    {
        var src = decision.Source.ToString();
        // Any decision with reason None is a DOM result with text, so that line carries no reason
        // field.
        return decision.Reason == FallbackReason.None
            ? $"BrowserSourceRouter: selected source={src}"
            : $"BrowserSourceRouter: selected source={src} reason={decision.Reason}";
    }
}
