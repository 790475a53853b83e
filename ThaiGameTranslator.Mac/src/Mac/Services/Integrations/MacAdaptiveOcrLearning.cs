using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.App.Services;

namespace ThaiGameTranslator.Mac.Services.Integrations;

/// <summary>
/// Adaptive OCR learning for the Mac local-OCR bridge.
///
/// A cloud OCR result for a capture arrives as a `BrowserOcrBox` message carrying the cloud
/// text + confidence but not the local text. The engine's local `raw_text` for the same capture
/// is cached here keyed by the `boxId`. On arrival that cached row is consumed to rebuild the
/// (before, after) pair, which feeds the two learning stores: the phrase store and the token store.
///
/// The same stores are also used to repair later local English reads before translation.
/// </summary>
public sealed class MacAdaptiveOcrLearning
{
    // User-facing summary shown when learning persisted something.
    public const string LearningSummaryThai = "ใช้ผลลัพธ์นี้ช่วยปรับปรุง OCR ครั้งถัดไปแล้ว";

    private readonly Action<string> _log;

    public OcrCorrectionMemoryService PhraseStore { get; }
    public OcrSpacingMemoryService TokenStore { get; }

    // The last local OCR attempt (ts + text + lang + content-type + site-origin + confidence) per
    // capture `boxId`. A stale entry is ignored (TTL) rather than mis-learned.
    private static readonly TimeSpan RecentLocalAttemptTtl = TimeSpan.FromMinutes(5);
    public sealed record RecentLocalOcrAttempt(
        string BoxId,
        string RawText,
        string Lang,
        OcrCorrectionContentType ContentType,
        string SiteOrigin,
        double? Confidence,
        DateTimeOffset Timestamp);
    private readonly ConcurrentDictionary<string, RecentLocalOcrAttempt> _recent =
        new(StringComparer.Ordinal);

    public MacAdaptiveOcrLearning(string dataDirectory, Action<string> log)
    {
        _log = log;
        // The directory is created before the store paths are built, and it already exists on
        // later runs without error.
        Directory.CreateDirectory(dataDirectory);
        PhraseStore = new OcrCorrectionMemoryService(Path.Combine(dataDirectory, "ocr_correction_memory.json"));
        TokenStore = new OcrSpacingMemoryService(Path.Combine(dataDirectory, "ocr_spacing_memory.json"));
    }

    /// <summary>
    /// Content type for the manga gate — `Manga` only on a manga/e-reader origin
    /// (`IsMangaPageUrl`); any other site comes out `BrowserText`.
    /// </summary>
    public static OcrCorrectionContentType ContentTypeFor(string pageUrl)
        => BrowserOcrCandidateScorer.IsMangaPageUrl(pageUrl)
            ? OcrCorrectionContentType.Manga
            : OcrCorrectionContentType.BrowserText;

    /// <summary>
    /// URL-shape check for the learning redlines (private/banking pages), decided on the
    /// host `pageUrl`.
    /// </summary>
    public static bool IsSensitivePageUrl(string? url)
    {
        // A null or empty URL counts as not sensitive, so learning may proceed.
        if (string.IsNullOrEmpty(url)) return false;
        // The match is substring-based, so "auth" also matches words such as "author". "private"
        // matches in any position, including inside a query string.
        string lower = url!.ToLowerInvariant();
        return lower.Contains("bank")
            || lower.Contains("wallet")
            || lower.Contains("checkout")
            || lower.Contains("payment")
            || lower.Contains("password")
            || lower.Contains("/login")
            || lower.Contains("signin")
            || lower.Contains("auth")
            || lower.Contains("private");
    }

    /// <summary>
    /// Cache the engine's local attempt for a `boxId` so a later `BrowserOcrBox` from the extension
    /// can rebuild the local read and learn from (local → cloud).
    /// </summary>
    public void RecordLocalAttempt(string boxId, string rawText, string lang, string pageUrl, double? confidence)
    {
        // Blank local text is never cached. A cloud result for such a box therefore ends as
        // no_cached_local_attempt.
        if (string.IsNullOrEmpty(boxId) || string.IsNullOrWhiteSpace(rawText)) return;
        try
        {
            // A later attempt for the same boxId overwrites the earlier one. Only the most recent
            // local read is paired with the cloud result.
            _recent[boxId] = new RecentLocalOcrAttempt(
                BoxId: boxId,
                RawText: rawText,
                Lang: lang ?? string.Empty,
                ContentType: ContentTypeFor(pageUrl),
                SiteOrigin: pageUrl,
                Confidence: confidence,
                Timestamp: DateTimeOffset.UtcNow);

            // Bounded growth: drop anything older than the TTL.
            DateTimeOffset cutoff = DateTimeOffset.UtcNow - RecentLocalAttemptTtl;
            // Enumerating a ConcurrentDictionary while removing from it is allowed and does not
            // throw. The sweep runs on every recorded attempt, so its cost grows with the number
            // of entries made within the TTL.
            foreach (var kv in _recent)
            {
                if (kv.Value.Timestamp < cutoff) _recent.TryRemove(kv.Key, out _);
            }
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] BrowserOcrBox: local attempt cache failed {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Consume (remove) the cached local attempt for a `boxId`, or null if absent/expired.</summary>
    public RecentLocalOcrAttempt? TryConsume(string boxId)
    {
        if (string.IsNullOrEmpty(boxId)) return null;
        if (!_recent.TryRemove(boxId, out var row)) return null;
        // Removal happens before the age check, so an expired row is dropped and yields null in
        // one step. The same capture is never learned from twice, because a second call for this
        // boxId finds nothing.
        if (DateTimeOffset.UtcNow - row.Timestamp > RecentLocalAttemptTtl) return null;
        return row;
    }

    /// <summary>
    /// Feedback-pair learning for a `BrowserOcrBox` (local + cloud OCR for the same capture):
    ///
    ///   1. consume the cached local attempt (raw text + lang + content type) for this `boxId`;
    ///   2. run `OcrAlignmentEngine.Align(before=local, after=cloud)`;
    ///   3. if aligned, record it into the phrase store (`TryRecordAsync`) AND the token store
    ///      (`TryRecordPairsAsync`).
    ///
    /// Refuses on a sensitive origin. Returns whether anything persisted, with the Thai summary
    /// + a reason for diagnostics. Never throws out.
    /// </summary>
    public async Task<LearnOutcome> LearnFromCloudAsync(
           string boxId,
           string pageUrl,
           string cloudText,
           double? cloudConfidence,
           CancellationToken ct)
    {
        try
        {
            // The cached row is consumed before the sensitive-page check. A refused page therefore
            // still clears its entry and cannot be learned from on a retry.
            var local = TryConsume(boxId);
            if (local is null)
            {
                _log($"[mac-bridge] BrowserOcrBox: learn-pair skipped boxId={boxId} reason=no_cached_local_attempt");
                return new LearnOutcome(false, null, "no_cached_local_attempt");
            }

            // This test uses the pageUrl of the cloud message, not the SiteOrigin stored with the
            // local attempt.
            if (IsSensitivePageUrl(pageUrl))
            {
                _log($"[mac-bridge] BrowserOcrBox: learn-pair skipped boxId={boxId} reason=sensitive_page_url");
                return new LearnOutcome(false, null, "sensitive_page_url");
            }

            // The local text is the "before" and the cloud text the "after". Swapping them would
            // teach the stores to turn cloud readings back into local errors.
            var alignment = OcrAlignmentEngine.Align(local.RawText, cloudText);
            _log(
                $"[mac-bridge] BrowserOcrBox: learn-pair boxId={boxId} aligned={alignment.Aligned} " +
                $"similarity={alignment.NormalizedLevenshteinSimilarity:F2} quality={alignment.QualityScore:F2} " +
                $"tokens={alignment.TokenCorrections.Count} reason={alignment.Reason}");

            if (!alignment.Aligned)
            {
                return new LearnOutcome(false, null, "not_aligned:" + alignment.Reason);
            }

            // The target is fixed to "th" for every cloud-learned pair; sensitive pages returned
            // above, so nothing recorded here is sensitive.
            var phraseRecord = await PhraseStore.TryRecordAsync(new OcrCorrectionMemoryService.Input(
                RawLocalOcrText: local.RawText,
                ConfidenceLocal: local.Confidence,
                CloudVisionText: cloudText,
                ConfidenceCloud: cloudConfidence,
                CloudOk: true,
                SourceLang: local.Lang,
                TargetLang: "th",
                ContentType: local.ContentType,
                IsSensitive: false,
                SiteOrigin: local.SiteOrigin), ct).ConfigureAwait(false);

            // Token store: per-token pairs from the same local/cloud texts.
            var tokenRecords = await TokenStore.TryRecordPairsAsync(
                local.RawText,
                cloudText,
                local.Lang,
                local.ContentType,
                cloudConfidence,
                local.SiteOrigin,
                ct).ConfigureAwait(false);

            // Persistence counts as success if either store accepted. The phrase store returns
            // null and the token store an empty list when their own gates refuse.
            bool applied = phraseRecord is not null || tokenRecords.Count > 0;
            _log(applied
                ? $"[mac-bridge] BrowserOcrBox: learn-pair persisted boxId={boxId} phraseRecorded={phraseRecord is not null} tokenRecords={tokenRecords.Count}"
                : $"[mac-bridge] BrowserOcrBox: learn-pair gated boxId={boxId} (quality gates or the learning toggle refused)");

            // Only the "persisted" outcome carries the Thai summary. Every other reason leaves
            // Summary null.
            return new LearnOutcome(applied, applied ? LearningSummaryThai : null, applied ? "persisted" : "gated");
        }
        catch (Exception ex)
        {
            // This path also catches an OperationCanceledException from ct, reporting it as
            // "error" instead of letting it propagate.
            _log($"[mac-bridge] BrowserOcrBox: learn-pair threw {ex.GetType().Name}: {ex.Message}");
            return new LearnOutcome(false, null, "error");
        }
    }

    /// <summary>
    /// Memory-guided repair of a local English read using the phrase and token stores, before
    /// translation. Only `en` reads are repaired. `spacingBroken` is the engine's own
    /// `spacing_broken` verdict: a read already judged naturally spaced is kept as is unless a
    /// phrase hit occurred.
    /// </summary>
    public async Task<RepairOutcome> RepairLocalAsync(
        string rawText,
        string lang,
        bool spacingBroken,
        CancellationToken ct)
    {
        // Only English is repaired, and the comparison ignores case, so "EN" qualifies. The
        // outcome then echoes the input with zero hits and confidence 1.
        if (!string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase)
            || string.IsNullOrWhiteSpace(rawText))
        {
            return new RepairOutcome(rawText, rawText, false, false, 0, 1d);
        }
        try
        {
            // Lines are split on '\n' with any trailing '\r' removed, so CRLF input works. Empty
            // lines are dropped, but lines made only of whitespace are kept.
            var lines = rawText
                .Split('\n')
                .Select(static l => l.TrimEnd('\r'))
                .Where(static l => l.Length > 0)
                .ToList();
            var result = await OcrMemoryGuidedRepair.RepairAsync(
                lines,
                "en",
                PhraseStore,
                TokenStore,
                ct).ConfigureAwait(false);

            // Repair gate: broken spacing, OR a real phrase hit. A read the engine already
            // judged naturally spaced is not rewritten from memory.
            if (!spacingBroken && result.PhraseHits == 0)
            {
                if (result.TokensRewritten > 0 || result.TokenHits > 0)
                {
                    _log(
                        $"[mac-bridge] BrowserOcrBox: guided repair skipped reason=spacing_ok rewritten={result.TokensRewritten} " +
                        $"token={result.TokenHits} — the read is already spaced, kept as is");
                }
                return new RepairOutcome(rawText, rawText, false, false, 0, 1d);
            }

            // Token rewrites alone count only at a confidence of 0.5 or higher. For example, 3
            // tokens rewritten at confidence 0.4 leave the text unchanged unless a memory repair
            // fired.
            bool improved = result.TokensRewritten > 0 && result.Confidence >= 0.5d;
            bool applied = result.MemoryRepairApplied || improved;
            if (applied)
            {
                _log(
                    $"[mac-bridge] BrowserOcrBox: guided repair applied memory={result.MemoryRepairApplied} " +
                    $"hits={result.MemoryHits} phrase={result.PhraseHits} token={result.TokenHits} " +
                    $"rewritten={result.TokensRewritten} conf={result.Confidence:F2}");
            }
            // The response keeps the line structure by joining with newlines. The translation text
            // joins with spaces, so line breaks in the capture do not split sentences.
            return applied
                ? new RepairOutcome(
                    ForResponse: result.RepairedTextNewlineJoined,
                    ForTranslation: result.RepairedTextSpaceJoined,
                    Applied: true,
                    MemoryApplied: result.MemoryRepairApplied,
                    MemoryHits: result.MemoryHits,
                    Confidence: result.Confidence)
                : new RepairOutcome(rawText, rawText, false, false, result.MemoryHits, result.Confidence);
        }
        catch (Exception ex)
        {
            _log($"[mac-bridge] BrowserOcrBox: guided repair failed {ex.GetType().Name}: {ex.Message}");
            // Failure falls back to the raw text, so translation goes ahead on the unrepaired
            // read.
            return new RepairOutcome(rawText, rawText, false, false, 0, 1d);
        }
    }

    /// <param name="Applied">Whether anything persisted.</param>
    /// <param name="Summary">Thai user-facing summary when applied; null otherwise.</param>
    /// <param name="Reason">Machine-readable outcome tag for diagnostics.</param>
    public sealed record LearnOutcome(bool Applied, string? Summary, string Reason);

    /// <summary>
    /// Outcome of the memory-guided repair. When Applied, `ForResponse` carries the
    /// memory-repaired lines (newline-joined) and `ForTranslation` the repaired text
    /// (space-joined) for translation. When not applied, both equal the input text.
    /// </summary>
    /// <param name="MemoryApplied">True when a phrase/token memory rewrite fired.</param>
    /// <param name="MemoryHits">Memory hits the repair found.</param>
    /// <param name="Confidence">Repair confidence (0..1).</param>
    public sealed record RepairOutcome(
        string ForResponse,
        string ForTranslation,
        bool Applied,
        bool MemoryApplied,
        int MemoryHits,
        double Confidence);
}
