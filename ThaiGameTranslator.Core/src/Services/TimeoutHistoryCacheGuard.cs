namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// <para>Pure-logic
/// guard helper. Keeps the guard logic testable outside WPF entirely: the
/// orchestrator passes a structured input and reads back a structured
/// decision; no UI types, no logger I/O, no timing.</para>
///
/// <para><b>Semantics</b>: before the timeout/vision-unreadable history or
/// cache writes in <c>OverlayViewModel</c>, callers run
/// <see cref="Evaluate"/> and respect the boolean outputs:</para>
/// <list type="number">
///   <item>Empty / sentinel translation text → reject (never poison cache or history).</item>
///   <item><c>provider == "timeout"</c> → reject both history + cache writes
///         (shows must come from real translated content, not stub rows).</item>
///   <item><c>provider == "model_explanation"</c> unexpectedly flowing through the
///         history path → reject both, so the already-separated Model History
///         keeps its own cache provenance.</item>
///   <item><c>provider == "vision_unreadable"</c> (gameplay icon / UI chrome /
///         Japanese scanlation overlay…) → reject both; the source-reading
///         pipeline already declared the frame unusable.</item>
///   <item><c>visionConfidence &lt; 0.5</c> on any provider → reject both; low
///         confidence means Gemini was not sure about its reading, so caching
///         the translation would be stickier than warranted.</item>
/// </list>
///
/// <para><b>Safety contract</b> — cache keys must never change shape because
/// of this guard:</para>
/// <list type="bullet">
///   <item>No new fields on <c>TranslationCacheKey</c>.</item>
///   <item>No changes to <c>BuildContextCacheParts</c> / <c>BuildCacheKey</c>.</item>
///   <item>No changes to <c>ContextFingerprint</c>.</item>
///   <item>Decision runs at the call site, BEFORE <c>storeCache</c> is built —
///         the helper never sees cache keys or mutates them.</item>
/// </list>
///
/// <para>Lives in Core so the unit tests can drive every dimension without
/// importing any WPF helpers — the orchestrator's
/// <c>_readCacheFingerprintGuard</c> remains the fast path for the known-bad
/// fingerprint prefixes, and this guard adds the missing <c>gemini-...
/// timeout</c> / low-confidence / unreadable-vision cases.</para>
/// </summary>
public static class TimeoutHistoryCacheGuard
{
    /// <summary>Confidence floor below which a Gemini result is treated as
    /// flaky and excluded from history + cache writes.</summary>
    public const double LowVisionConfidenceFloor = 0.5;

    /// <summary>
    /// All fields are nullable. A null provider or null text is rejected, while a null confidence
    /// skips the confidence check.
    /// </summary>
    public sealed record GuardInput(
        string? Provider,
        string? TranslationText,
        double? VisionConfidence);

    /// <summary>
    /// Decide whether a result is safe to persist into history + cache.
    /// </summary>
    public static Decision Evaluate(GuardInput input)
    {
        // Sentinels and empty rows can never poison the cache — the existing
        // path already stores these in history only and skips storeCache,
        // so this guard is a defensive belt-and-braces.
        if (string.IsNullOrEmpty(input.TranslationText)
            || input.TranslationText == "-"
            || input.TranslationText == "?")
        {
            // "-" and "?" are compared exactly; a sentinel with spaces around it, such as " - ",
            // is not caught here.
            return new Decision(false, false, "empty_or_sentinel_translation");
        }

        // Provider names are compared in lowercase, so "Timeout" and "TIMEOUT" are excluded the
        // same way as "timeout".
        var provider = input.Provider?.ToLowerInvariant() ?? string.Empty;
        // A null or empty provider is rejected outright, so an unlabelled row can never reach
        // history or cache.
        if (string.IsNullOrEmpty(provider))
            return new Decision(false, false, "missing_provider");

        // Denylist of providers whose rows must never reach history or
        // cache; every other provider is allowed through to the
        // confidence check below.
        if (provider is "timeout" or "model_explanation" or "vision_unreadable")
            return new Decision(false, false, $"provider_excluded ({provider})");

        // Low vision confidence applies to ANY provider — including
        // ok / memory / dictionary — because a confidence-0.45 read is
        // the textbook "Gemini is unsure but the merger keeps going"
        // case the Vision-depth constants then treat as suspicious.
        if (input.VisionConfidence is { } confidence && confidence > 0.0
            && confidence < LowVisionConfidenceFloor)
        {
            // History and cache are always allowed or rejected together in this guard, even though
            // the decision carries two separate flags.
            return new Decision(false, false, $"low_vision_confidence ({confidence:F2})");
        }

        // Any provider not on the deny list gets here once its text and confidence checks pass,
        // including providers this guard does not name.
        return new Decision(true, true, "ok");
    }

    public sealed record Decision(bool AllowHistory, bool AllowCache, string Reason);
}
