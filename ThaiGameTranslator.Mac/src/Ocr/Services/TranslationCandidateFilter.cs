using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Ocr.Models;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Classifies raw OCR text into a final translation decision, combining the generic text
/// normalizer, the language-detection result, the dev-tool classifier decision, and a
/// memory cache key. Produces a richer <see cref="TranslationCandidate"/> than the
/// <see cref="OcrCandidateDecision"/> returned by <see cref="OcrCandidateClassifier"/>, so a
/// caller can show why a block was skipped (already-Thai, dev-path, stat-line, etc.).
///
/// **Classification order**:
/// 1. Empty normalized text → Reject.
/// 2. Detect language, then run the existing classifier with that result.
/// 3. Stat-line shaped text ("HP 100", "ATK +5", "Lv.42") the classifier accepted → Reject (NumberOnly kind).
/// 4. If language is not translatable (target Thai, or non-text noise) → Reject.
/// 5. If the classifier rejected → Reject with its kind.
/// 6. Otherwise, Accept.
///
/// The classifier is intentionally game-agnostic: it does not match a single Thai panel or
/// game object. The dev-tool safeguards live in the existing classifier; this class
/// adds the language and stat-line layer.
/// </summary>
public sealed class TranslationCandidateFilter
{
    public const string DefaultTargetLang = "th";
    public const string DefaultStyleId = "general";

    private readonly OcrTextNormalizer _normalizer;
    private readonly OcrCandidateClassifier _classifier;
    private readonly ILanguageDetectionService? _detector;

    public TranslationCandidateFilter(
        OcrTextNormalizer? normalizer = null,
        OcrCandidateClassifier? classifier = null,
        ILanguageDetectionService? detector = null)
    {
        _normalizer = normalizer ?? new OcrTextNormalizer();
        _classifier = classifier ?? new OcrCandidateClassifier(_normalizer);
        _detector = detector;
    }

    /// <summary>
    /// Evaluate an OCR block and return a fully-decorated candidate. <paramref name="styleId"/>
    /// participates in the cache key so the same input under different styles yields different
    /// decisions.
    /// </summary>
    public async Task<TranslationCandidate> EvaluateAsync(
        OcrTextRegion region,
        string styleId,
        string targetLang = DefaultTargetLang,
        CancellationToken ct = default)
    {
        if (region is null) throw new System.ArgumentNullException(nameof(region));

        string normalized = _normalizer.Normalize(region.Text);
        if (string.IsNullOrEmpty(normalized))
        {
            // Even an empty result carries a key, with source language "und", so every returned
            // candidate has one.
            TranslationCacheKey emptyKey = TranslationCacheKey.Build(targetLang, "und", styleId, string.Empty);
            return TranslationCandidate.Reject(
                region, string.Empty, "Empty after normalization",
                OcrCandidateKind.UnknownNoise, emptyKey, 0, null, null);
        }

        LanguageDetectionResult? lang = null;
        if (_detector is not null)
        {
            // Cancellation is rethrown so the caller sees it; any other detector failure continues
            // without a language result.
            try { lang = await _detector.DetectAsync(normalized, ct).ConfigureAwait(false); }
            catch (System.OperationCanceledException) { throw; }
            catch { lang = null; }
        }

        // Bridge to the cheap classifier so the dev-tool filter still applies; rebuild
        // the region with the normalized text the classifier expects.
        OcrTextRegion bridgedRegion = WithText(region, normalized);
        OcrCandidateDecision decision = _classifier.Decide(bridgedRegion, lang);

        return BuildFromExisting(region, lang, decision, styleId, targetLang);
    }

    /// <summary>
    /// Same as <see cref="EvaluateAsync"/> but takes pre-computed lang/decision so callers
    /// that already have these values cached don't pay twice.
    /// </summary>
    public TranslationCandidate BuildFromExisting(
        OcrTextRegion region,
        LanguageDetectionResult? lang,
        OcrCandidateDecision decision,
        string styleId,
        string targetLang = DefaultTargetLang)
    {
        if (region is null) throw new System.ArgumentNullException(nameof(region));
        if (decision is null) throw new System.ArgumentNullException(nameof(decision));

        string normalized = decision.NormalizedText ?? string.Empty;
        string sourceLang = lang?.LanguageCode ?? "und";
        // The key is built before any reject, so rejected candidates also get a cache key and
        // score.
        TranslationCacheKey key = TranslationCacheKey.Build(targetLang, sourceLang, styleId, normalized);
        double score = ComputeScore(region, normalized, lang, decision);

        if (decision.ShouldTranslate)
        {
            // With no language result this defaults to true, so stat lines like "HP 100" or
            // "Lv.42" are still rejected.
            if ((lang?.IsTranslatable ?? true) && IsStatOnly(normalized))
                return TranslationCandidate.Reject(region, normalized, "StatLine", OcrCandidateKind.NumberOnly, key, score, lang, decision);
        }

        if (lang is not null && !lang.IsTranslatable)
        {
            // The classifier's reason is reused when it has one, so an accepted decision
            // overridden here reports the classifier's "OK" or "CommonUi".
            string langReason = string.IsNullOrEmpty(decision.Reason) ? "NotTranslatable (" + lang.LanguageCode + ")" : decision.Reason!;
            // When the classifier accepted, the kind comes from the language result; when it
            // rejected, its own kind is kept.
            OcrCandidateKind langKind = decision.ShouldTranslate
                ? (lang.IsTargetThai ? OcrCandidateKind.AlreadyThai : OcrCandidateKind.UnknownNoise)
                : decision.Kind;
            return TranslationCandidate.Reject(region, normalized, langReason, langKind, key, score, lang, decision);
        }

        if (!decision.ShouldTranslate)
        {
            string rejectReason = string.IsNullOrEmpty(decision.Reason) ? "rejected" : decision.Reason!;
            return TranslationCandidate.Reject(region, normalized, rejectReason, decision.Kind, key, score, lang, decision);
        }

        string acceptReason = decision.Reason ?? "OK";
        return TranslationCandidate.Accept(region, normalized, acceptReason, key, score, lang, decision);
    }

    // -----------------------------------------------------------------------
    // Helpers
    // -----------------------------------------------------------------------

    private static OcrTextRegion WithText(OcrTextRegion src, string newText)
        => new()
        {
            Text = newText,
            X = src.X,
            Y = src.Y,
            Width = src.Width,
            Height = src.Height,
            Confidence = src.Confidence
        };

    /// <summary>
    /// Composite score in [0..1]: OCR confidence (40%), language-detection confidence (20%),
    /// classifier verdict (+15% accept / −20% reject), length window (+15% for 3–200 chars,
    /// −10% when very short or very long), letter presence (10%), and −30% when
    /// <see cref="LanguageDetectionResult.LooksLikeGarbage"/>; clamped to [0..1].
    /// </summary>
    private static double ComputeScore(
        OcrTextRegion region,
        string normalizedText,
        LanguageDetectionResult? lang,
        OcrCandidateDecision decision)
    {
        double score = 0d;

        // An unreported confidence (0 or below) counts as 0.5; higher values are capped at 1.
        double ocr = region.Confidence > 0 ? System.Math.Min(1d, region.Confidence) : 0.5;
        score += 0.40 * ocr;

        double langConfidence = lang?.Confidence ?? 0.5;
        score += 0.20 * langConfidence;

        if (decision.ShouldTranslate) score += 0.15;
        else score -= 0.20;

        int len = normalizedText?.Length ?? 0;
        // Lengths 201 to 500 get neither bonus nor penalty; 0 gets nothing either.
        if (len >= 3 && len <= 200) score += 0.15;
        else if (len > 0 && len < 3) score -= 0.10;
        else if (len > 500) score -= 0.10;

        if (HasLetter(normalizedText)) score += 0.10;

        if (lang is not null && lang.LooksLikeGarbage) score -= 0.30;

        // Clamped so the garbage penalty and reject penalty cannot push the score below 0.
        if (score < 0) score = 0;
        if (score > 1) score = 1;
        return score;
    }

    private static bool HasLetter(string? s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s)
            if (char.IsLetter(c)) return true;
        return false;
    }

    /// <summary>
    /// Two to four ASCII capitals then a number with optional sign, decimals, "/max" and percent:
    /// "HP 100/250" and "ATK +5" match.
    /// </summary>
    private static readonly Regex StatLineCapsRx = new(@"^\s*[A-Z]{2,4}\s*[+\-]?\d+(\.\d+)?(\s*/\s*\d+(\.\d+)?)?\s*%?\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches "Lv 42", "LVL.5" or "lv42", with nothing after the number.
    /// </summary>
    private static readonly Regex StatLineLvRx = new(@"^\s*[Ll][Vv][Ll]?\.?\s*\d+\s*$", RegexOptions.Compiled);

    /// <summary>
    /// Stat-line shape detector: short uppercase HP/ATK/MP style code or "Lv 42" / "LVL.5".
    /// These should be informational, not translated as if they were a sentence.
    /// </summary>
    private static bool IsStatOnly(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s)
        {
            // Any Thai, CJK, kana or Hangul character means the line is not treated as a stat
            // line.
            if (c is >= '\u0E00' and <= '\u0E7F') return false;
            if (c is >= '\u4E00' and <= '\u9FFF') return false;
            if (c is >= '\u3400' and <= '\u4DBF') return false;
            if (c is >= '\u3040' and <= '\u30FF') return false;
            if (c is >= '\uAC00' and <= '\uD7AF') return false;
        }
        return StatLineCapsRx.IsMatch(s) || StatLineLvRx.IsMatch(s);
    }
}
