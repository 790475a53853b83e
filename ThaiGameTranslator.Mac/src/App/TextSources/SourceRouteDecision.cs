namespace ThaiGameTranslator.App.TextSources;

/// <summary>
/// Diagnostic snapshot of which source the cross-source
/// coordinator (or a pre-route bypass like the selected-region bypass)
/// chose for the current cycle.
/// </summary>
public sealed record SourceRouteDecision(
    string   Source,            // "UiAutomation" | "Hook" | "Clipboard" | "WholeGamePatch" | "BrowserDom" | "BrowserUia" | "AiOcrRegion" | "(none)"
    double   Confidence,        // ranker score or sensible default
    int      Items,             // accepted text count this cycle (0 = nothing produced / bypass)
    bool     ShouldSkipOcr,     // hard gate already decided this cycle MUST run no OCR
    string   Reason);           // machine-readable: "replaced_directly" | "source_returned_text" | "all_sources_empty" | "selected_region_only_bypass" | "below_threshold" | "no_coordinator"

/// <summary>
/// Pure helpers that translate a runner's local source-detection variables
/// into a <see cref="SourceRouteDecision"/>. Stateless, allocation-light,
/// and trivially unit-testable — no API calls, no UI, no globals.
/// </summary>
public static class SourceRouteDecisionBuilder
{
    /// <summary>
    /// Builds the decision for a normal coordinator-driven cycle. The
    /// caller already ran RunOnceAsync and has the result in hand.
    /// </summary>
    public static SourceRouteDecision FromCoordinator(TextSourceCycleResult result)
    {
        if (result.ReplacedDirectly)
        {
            // Falls back to WholeGamePatch when the type is unknown, since that is the source that
            // replaces directly.
            return new SourceRouteDecision(
                Source: NameFromType(result.SelectedSource) ?? "WholeGamePatch",
                Confidence: 1.0,
                Items: 0,
                ShouldSkipOcr: true,
                Reason: "replaced_directly");
        }

        var pick = result.AutoPick;
        if (pick is not null)
        {
            // Items is 1 because only the auto-picked candidate is used, however many were ranked.
            return new SourceRouteDecision(
                Source: NameFromType(pick.Source.SourceType) ?? "(none)",
                Confidence: ClampConfidence(pick.Score),
                Items: 1,
                // AiOcrRegion is the only source where OCR is the source.
                // Every other source skips OCR by virtue of producing text.
                ShouldSkipOcr: pick.Source.SourceType != TextSourceType.AiOcrRegion,
                Reason: "source_returned_text");
        }

        var rank = result.Rank;
        // Reached for vetoed winners too, so below_threshold also covers vetoes, not only low
        // scores.
        if (rank?.Best is not null)
        {
            // The coordinator ranked a candidate but it didn't cross
            // AutoSelect. Surface the best as confidence so the
            // operator can see why we didn't skip OCR, and report the
            // source as whatever type produced it.
            return new SourceRouteDecision(
                Source: NameFromType(rank.Best.Source.SourceType) ?? "(none)",
                Confidence: ClampConfidence(rank.Best.Score),
                Items: 0,
                ShouldSkipOcr: false,
                Reason: "below_threshold");
        }

        // Also reached for ReplacedDirectly=false results whose Rank is null, such as
        // TextSourceCycleResult.Empty.
        return new SourceRouteDecision(
            Source: "(none)",
            Confidence: 0,
            Items: 0,
            ShouldSkipOcr: false,
            Reason: "all_sources_empty");
    }

    /// <summary>
    /// Builds the decision for a "selected-region-only" state where the
    /// cross-source layer was intentionally skipped.
    /// </summary>
    public static SourceRouteDecision SelectedRegionOnlyBypass() =>
        new(
            Source: "(none)",
            Confidence: 0,
            Items: 0,
            ShouldSkipOcr: false,
            Reason: "selected_region_only_bypass");

    /// <summary>
    /// Builds the decision for the no-coordinator-wired state.
    /// </summary>
    public static SourceRouteDecision NoCoordinator() =>
        new(
            Source: "(none)",
            Confidence: 0,
            Items: 0,
            ShouldSkipOcr: false,
            Reason: "no_coordinator");

    /// <summary>
    /// Pre-route decision for the browser sources.
    /// </summary>
    public static SourceRouteDecision BrowserPreRoute(string sourceName, int items, double confidence = 1.0) =>
        new(
            Source: sourceName,
            Confidence: ClampConfidence(confidence),
            Items: items,
            ShouldSkipOcr: true,
            Reason: sourceName == Sources.BrowserDom
                ? Reasons.BrowserDomPreroute
                : Reasons.BrowserUiaPreroute);

    // Internal helpers (NOT public — keeps the public surface tiny).
    private static string? NameFromType(TextSourceType? t) => t switch
    {
        TextSourceType.WholeGamePatch => Sources.WholeGamePatch,
        TextSourceType.Clipboard      => Sources.Clipboard,
        TextSourceType.Hook           => Sources.Hook,
        TextSourceType.UiAutomation   => Sources.UiAutomation,
        TextSourceType.AiOcrRegion    => Sources.AiOcrRegion,
        // Speech is reserved at the type level; no current source produces it.
        TextSourceType.Speech         => Sources.Speech,
        _ => null,
    };

    /// <summary>
    /// NaN and infinities map to 0 so the F2 log field always prints a number in [0, 1].
    /// </summary>
    private static double ClampConfidence(double v)
    {
        if (double.IsNaN(v) || double.IsInfinity(v)) return 0.0;
        if (v < 0.0) return 0.0;
        if (v > 1.0) return 1.0;
        return v;
    }

    /// <summary>
    /// Well-known <see cref="SourceRouteDecision.Reason"/> values.
    /// </summary>
    public static class Reasons
    {
        /// <summary>A source replaced the screen output without running translation.</summary>
        public const string ReplacedDirectly = "replaced_directly";
        /// <summary>A non-OCR source produced auto-eligible translatable text.</summary>
        public const string SourceReturnedText = "source_returned_text";
        /// <summary>Every non-OCR source came back empty.</summary>
        public const string AllSourcesEmpty = "all_sources_empty";
        /// <summary>SelectedRegionOnly rail synthesised the candidate, bypassing non-OCR sources.</summary>
        public const string SelectedRegionOnlyBypass = "selected_region_only_bypass";
        /// <summary>Coordinator was not wired for this cycle.</summary>
        public const string NoCoordinator = "no_coordinator";
        /// <summary>Non-OCR text existed but failed the auto-select threshold.</summary>
        public const string BelowThreshold = "below_threshold";
        /// <summary>BrowserDomTextSource pre-routed the cycle.</summary>
        public const string BrowserDomPreroute = "browser_dom_preroute";
        /// <summary>BrowserUiaTextSource pre-routed the cycle.</summary>
        public const string BrowserUiaPreroute = "browser_uia_preroute";
    }

    /// <summary>
    /// Well-known <see cref="SourceRouteDecision.Source"/> values.
    /// </summary>
    public static class Sources
    {
        /// <summary>No source claimed the cycle (everything came back empty).</summary>
        public const string None = "(none)";
        /// <summary>WholeGamePatch source replaced the screen output.</summary>
        public const string WholeGamePatch = "WholeGamePatch";
        /// <summary>Clipboard source captured the candidate text.</summary>
        public const string Clipboard = "Clipboard";
        /// <summary>Hook source captured the candidate text.</summary>
        public const string Hook = "Hook";
        /// <summary>UI Automation source captured the candidate text.</summary>
        public const string UiAutomation = "UiAutomation";
        /// <summary>Browser DOM source.</summary>
        public const string BrowserDom = "BrowserDom";
        /// <summary>Browser UIA source.</summary>
        public const string BrowserUia = "BrowserUia";
        /// <summary>OCR region source.</summary>
        public const string AiOcrRegion = "AiOcrRegion";
        /// <summary>Reserved for future Speech-to-text candidates.</summary>
        public const string Speech = "Speech";
    }
}

/// <summary>
/// Stable one-line log formatter for <see cref="SourceRouteDecision"/>.
/// Numbers are emitted with <see cref="System.Globalization.CultureInfo.InvariantCulture"/>
/// so the log doesn't switch to a comma decimal separator under other
/// regional settings — log scrapers and grep pipelines depend on the dot.
/// </summary>
public static class SourceRouteLogFormatter
{
    /// <summary>
    /// Stable line prefix so log scrapers can grep on it.
    /// </summary>
    public const string LinePrefix = "TextSourceRoute:";

    /// <summary>
    /// Format as a single line. No trailing newline; the caller decides
    /// how to write it out.
    /// </summary>
    public static string Format(int cycleId, SourceRouteDecision d)
    {
        var sb = new System.Text.StringBuilder(160);
        sb.Append(LinePrefix);
        sb.Append(" cycle=").Append(cycleId.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" selected=").Append(d.Source);
        sb.Append(" skippedOcr=").Append(d.ShouldSkipOcr ? "true" : "false");
        sb.Append(" items=").Append(d.Items.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" confidence=").Append(d.Confidence.ToString(
            "F2", System.Globalization.CultureInfo.InvariantCulture));
        sb.Append(" reason=").Append(d.Reason);
        return sb.ToString();
    }
}
