/*
 * Holds the outcome of judging one OCR text region for translation: the region, its normalized
 * text, an accept or reject flag with a reason, its kind, cache key, score, and optional language
 * and decision details. The two factory methods are the intended way to build one, because they
 * keep the flag, reason and kind consistent with each other.
 */
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Ocr.Models;

public sealed record TranslationCandidate
{
    public required OcrTextRegion Region { get; init; }

    public required string NormalizedText { get; init; }

    public required bool IsAccepted { get; init; }

    public required string Reason { get; init; }

    public required OcrCandidateKind Kind { get; init; }

    public required TranslationCacheKey CacheKey { get; init; }

    public required double Score { get; init; }

    public LanguageDetectionResult? Language { get; init; }

    public OcrCandidateDecision? Decision { get; init; }

    /// <summary>
    /// Reject turns null text or a null reason into empty strings and keeps whatever kind the
    /// caller passes, while language and decision may be left null.
    /// </summary>
    public static TranslationCandidate Reject(OcrTextRegion region, string normalizedText, string reason, OcrCandidateKind kind, TranslationCacheKey cacheKey, double score, LanguageDetectionResult? lang = null, OcrCandidateDecision? decision = null)
        => new() { Region = region, NormalizedText = normalizedText ?? string.Empty, IsAccepted = false, Reason = reason ?? string.Empty, Kind = kind, CacheKey = cacheKey, Score = score, Language = lang, Decision = decision };

    /// <summary>
    /// Accept always sets Kind to TranslatableText and substitutes "OK" when the reason is null or
    /// empty, so an accepted candidate never carries a blank reason.
    /// </summary>
    public static TranslationCandidate Accept(OcrTextRegion region, string normalizedText, string reason, TranslationCacheKey cacheKey, double score, LanguageDetectionResult lang, OcrCandidateDecision decision)
        => new() { Region = region, NormalizedText = normalizedText ?? string.Empty, IsAccepted = true, Reason = string.IsNullOrEmpty(reason) ? "OK" : reason, Kind = OcrCandidateKind.TranslatableText, CacheKey = cacheKey, Score = score, Language = lang, Decision = decision };
}
