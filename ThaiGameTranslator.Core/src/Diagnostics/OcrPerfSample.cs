/*
 * Defines a per-cycle timing record and a windowed summary record, plus a static formatter that
 * renders either one as a single line: a fixed prefix followed by space-separated key=value pairs.
 * Each Append helper writes one pair plus a trailing space. TrimTrailingSpace then drops the
 * trailing space after the last pair. Numbers are written with the invariant culture, so the text
 * has the same shape under any locale.
 */
using System.Text;

namespace ThaiGameTranslator.Core.Diagnostics;

/// <summary>
/// One sample of per-cycle timings for the
/// OCR → snip → Sidecar → Parser → Filter → Translate → Overlay pipeline.
/// </summary>
public sealed record OcrPerfSample(
    int CycleId,
    long CaptureMs,
    long CropBuildMs,
    long SidecarQueueMs,
    long SidecarMs,
    long OcrParseMs,
    int CandidateCount,
    int RawRegionCount,
    int ValidRegionCount,
    long FilterMs,
    long LanguageDetectMs,
    long TranslateLookupMs,
    long TranslateApiMs,
    long OverlayMs,
    long TotalMs,
    string SourceUsed,
    string SkippedReason,
    bool FrameChanged,
    bool CacheHit,
    bool StaleFrameDropped);

/// <summary>
/// Aggregated summary across a sliding window of samples.
/// </summary>
public sealed record OcrPerfSummary(
    int WindowSeconds,
    int TotalCycles,
    int SkippedCycles,
    int TranslatedCycles,
    int SidecarTimeouts,
    int StaleDrops,
    long AvgTotalMs,
    long P50TotalMs,
    long P95TotalMs,
    double CyclesPerMinute,
    double CacheHitRate);

/// <summary>
/// Single-line key=value formatter for samples and summaries.
/// </summary>
public static class OcrPerfFormatter
{
    /// <summary>
    /// Stable per-sample prefix.
    /// </summary>
    public const string SamplePrefix = "[TGT PERF/v2]";

    /// <summary>
    /// Stable summary prefix.
    /// </summary>
    public const string SummaryPrefix = "[TGT PERF SUMMARY]";

    /// <summary>
    /// Keys come out in a fixed order. Duration fields get an "ms" suffix, for example CaptureMs 12
    /// becomes "cap=12ms". An empty or null SourceUsed prints as "src=(none)".
    /// </summary>
    public static string FormatSample(OcrPerfSample s)
    {
        var sb = new StringBuilder(256);
        sb.Append(SamplePrefix).Append(' ');
        AppendInt(sb, "cycle", s.CycleId);
        AppendMs(sb, "cap", s.CaptureMs);
        AppendMs(sb, "crop", s.CropBuildMs);
        AppendMs(sb, "sqQ", s.SidecarQueueMs);
        AppendMs(sb, "sidecar", s.SidecarMs);
        AppendMs(sb, "ocrParse", s.OcrParseMs);
        AppendInt(sb, "candidates", s.CandidateCount);
        AppendInt(sb, "raw", s.RawRegionCount);
        AppendInt(sb, "valid", s.ValidRegionCount);
        AppendMs(sb, "filter", s.FilterMs);
        AppendMs(sb, "langDetect", s.LanguageDetectMs);
        AppendMs(sb, "trLookup", s.TranslateLookupMs);
        AppendMs(sb, "trApi", s.TranslateApiMs);
        AppendMs(sb, "overlay", s.OverlayMs);
        AppendMs(sb, "total", s.TotalMs);
        AppendStr(sb, "src", string.IsNullOrEmpty(s.SourceUsed) ? "(none)" : s.SourceUsed);
        // The skipped pair is left out entirely when there is no reason, so a sample line does not
        // always have the same number of pairs.
        if (!string.IsNullOrEmpty(s.SkippedReason))
        {
            AppendStr(sb, "skipped", s.SkippedReason);
        }

        AppendBool(sb, "frameChanged", s.FrameChanged);
        AppendBool(sb, "cacheHit", s.CacheHit);
        AppendBool(sb, "stale", s.StaleFrameDropped);
        TrimTrailingSpace(sb);
        return sb.ToString();
    }

    /// <summary>
    /// Pairs follow this order rather than the record's declaration order. The cpm and cacheRate
    /// values print with two decimals.
    /// </summary>
    public static string FormatSummary(OcrPerfSummary s)
    {
        var sb = new StringBuilder(256);
        sb.Append(SummaryPrefix).Append(' ');
        AppendMs(sb, "avgTotal", s.AvgTotalMs);
        AppendMs(sb, "p50Total", s.P50TotalMs);
        AppendMs(sb, "p95Total", s.P95TotalMs);
        AppendDouble(sb, "cpm", s.CyclesPerMinute);
        AppendInt(sb, "cycles", s.TotalCycles);
        AppendInt(sb, "skipped", s.SkippedCycles);
        AppendInt(sb, "translated", s.TranslatedCycles);
        AppendInt(sb, "timeouts", s.SidecarTimeouts);
        AppendInt(sb, "stale", s.StaleDrops);
        AppendDouble(sb, "cacheRate", s.CacheHitRate);
        AppendInt(sb, "windowSec", s.WindowSeconds);
        TrimTrailingSpace(sb);
        return sb.ToString();
    }

    private static void AppendInt(StringBuilder sb, string key, int v)
    {
        // The invariant culture keeps the digits and the minus sign the same whatever the current
        // culture is.
        sb.Append(key).Append('=').Append(v.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
    }

    private static void AppendMs(StringBuilder sb, string key, long ms)
    {
        // Negative durations are clamped to zero, so -3 prints as "0ms"; positive values pass
        // through unchanged.
        var safe = ms < 0 ? 0 : ms;
        sb.Append(key).Append('=').Append(safe.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append("ms ");
    }

    private static void AppendDouble(StringBuilder sb, string key, double v)
    {
        // NaN and infinity are replaced with 0, so they print as "0.00" instead of
        // culture-specific symbols.
        if (double.IsNaN(v) || double.IsInfinity(v))
        {
            v = 0;
        }

        // F2 always shows two decimals, for example 7.1 becomes "7.10" and 0 becomes "0.00".
        sb.Append(key).Append('=').Append(v.ToString("F2", System.Globalization.CultureInfo.InvariantCulture)).Append(' ');
    }

    private static void AppendStr(StringBuilder sb, string key, string v)
    {
        // The value is appended as given. FormatSample passes "(none)" for an empty source and
        // only passes a non-empty skip reason.
        sb.Append(key).Append('=').Append(v).Append(' ');
    }

    private static void AppendBool(StringBuilder sb, string key, bool v)
    {
        // Writes lowercase literals rather than bool.ToString's "True"/"False".
        sb.Append(key).Append('=').Append(v ? "true" : "false").Append(' ');
    }

    private static void TrimTrailingSpace(StringBuilder sb)
    {
        // Removes every trailing space, not just one. On an empty builder the loop exits
        // immediately.
        while (sb.Length > 0 && sb[^1] == ' ')
        {
            sb.Length--;
        }
    }
}
