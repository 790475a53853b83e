using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Fast synchronous language detector for game text captures. Returns
/// essentially instantly.
///
/// Rules:
///
///   1. Thai letters dominant            → "th"   (isTargetThai=true)
///   2. Hangul letters present           → "ko"   (isSource=ko, translatable=true)
///   3. Kana letters present             → "ja"   (isSource=ja, translatable=true)
///   4. Han letters present              → "zh"   ambiguous: zh/ja both Han → default zh
///   5. Latin letters (≥ 3)              → "en"   (isSourceLanguage=true)
///   6. Letters absent
///      (only digits / symbols / placeholders) → "und" garbage
///   7. Otherwise                          → "und" with low confidence
/// </summary>
public class FastGameLanguageDetector : ILanguageDetectionService
{
    /// <summary>
    /// Rules 1, 4 and 5 compare confidence against this; Korean and Japanese results are always
    /// marked reliable.
    /// </summary>
    private const double ReliableThreshold = 0.65;
    /// <summary>
    /// Caps Han-only confidence so it stays just above ReliableThreshold, e.g. pure Han text gets
    /// 0.7.
    /// </summary>
    private const double HanOnlyMaxConfidence = 0.7;
    private const double GarbageBelow = 0.3;
    private const int LatinMinLetters = 3;

    public virtual string Name => "FastGame";

    public bool IsAvailable => true;

    /// <summary>
    /// Detection is synchronous; the token is never checked.
    /// </summary>
    public Task<LanguageDetectionResult> DetectAsync(string? text, CancellationToken ct = default)
    {
        return Task.FromResult(Detect(text));
    }

    /// <summary>Synchronous core — available for direct callers.</summary>
    public LanguageDetectionResult Detect(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return LanguageDetectionResult.Unknown;
        }

        // Rule order matters: each later rule only sees text the earlier rules rejected, so Hangul
        // beats Kana and Kana beats Han.
        var stats = ScriptStats.From(text);

        // Rule 1 — Thai letters at least as many as all other script letters combined.
        if (stats.Thai > 0 && stats.Thai >= (stats.Hiragana + stats.Katakana + stats.Cjk + stats.Hangul + stats.Latin))
        {
            // Falls back to 1.0 when LetterTotal is zero, which avoids division by zero.
            var total = stats.LetterTotal > 0 ? stats.Thai / (double)stats.LetterTotal : 1.0;
            return new(
                LanguageCode: "th",
                Confidence: total,
                IsReliable: total >= ReliableThreshold,
                IsTargetThai: true,
                IsSourceLanguage: false,
                LooksLikeGarbage: false,
                IsTranslatable: false,
                IsAmbiguous: false,
                Reason: $"Thai dominant ({stats.Thai}/{stats.LetterTotal})");
        }

        // Rule 2 — any Hangul letters → Korean.
        if (stats.Hangul > 0)
        {
            var ratio = stats.LetterTotal > 0 ? stats.Hangul / (double)stats.LetterTotal : 1.0;
            // Lifts minority Hangul to at least 0.5, e.g. ratio 0.2 gives 0.6; ratios at or above
            // 0.5 are used as is.
            var conf = ratio < 0.5 ? 0.5 + ratio * 0.5 : ratio;
            return new(
                LanguageCode: "ko",
                Confidence: conf,
                IsReliable: true,
                IsTargetThai: false,
                IsSourceLanguage: true,
                LooksLikeGarbage: false,
                IsTranslatable: true,
                IsAmbiguous: false,
                Reason: $"Hangul present ({stats.Hangul})");
        }

        // Rule 3 — Kana letters (Hiragana + Katakana, no Hangul) → Japanese.
        var kanaTotal = stats.Hiragana + stats.Katakana;
        if (kanaTotal > 0)
        {
            // Han counts toward Japanese here because Kana was found, e.g. 2 kana plus 3 Han of 10
            // letters gives 0.5.
            var ratio = stats.LetterTotal > 0 ? (kanaTotal + stats.Cjk) / (double)stats.LetterTotal : 1.0;
            var conf = ratio < 0.5 ? 0.5 : ratio;
            return new(
                LanguageCode: "ja",
                Confidence: conf,
                IsReliable: true,
                IsTargetThai: false,
                IsSourceLanguage: true,
                LooksLikeGarbage: false,
                IsTranslatable: true,
                IsAmbiguous: false,
                Reason: $"Kana present (hira={stats.Hiragana} kata={stats.Katakana})");
        }

        // Rule 4 — Han-only segment: explicitly ambiguous between zh and ja.
        // Default to zh with capped confidence; IsAmbiguous=true tells
        // consumers not to trust `.zh` outright.
        if (stats.Cjk > 0)
        {
            var conf = stats.LetterTotal > 0 ? stats.Cjk / (double)stats.LetterTotal : (double)1.0;
            var capped = conf > HanOnlyMaxConfidence ? HanOnlyMaxConfidence : conf;
            return new(
                LanguageCode: "zh",
                Confidence: capped,
                IsReliable: capped >= ReliableThreshold,
                IsTargetThai: false,
                IsSourceLanguage: true,
                LooksLikeGarbage: false,
                IsTranslatable: true,
                IsAmbiguous: true,
                Reason: $"Han only ({stats.Cjk}); zh/ja ambiguous, default zh");
        }

        // Rule 5 — at least 3 Latin letters → English. Confidence is the
        // Latin share of letters plus digits, so text like "Resists: 2"
        // still qualifies as an English source candidate.
        if (stats.Latin >= LatinMinLetters)
        {
            // Digits widen the denominator, e.g. "Resists: 2" gives 7/8 = 0.875 if only these
            // Latin letters count as letters.
            var ratio = (stats.LetterTotal + stats.Digits) > 0
                ? stats.Latin / (double)(stats.LetterTotal + stats.Digits)
                : 1.0;
            return new(
                LanguageCode: "en",
                Confidence: ratio,
                IsReliable: ratio >= ReliableThreshold,
                IsTargetThai: false,
                IsSourceLanguage: true,
                LooksLikeGarbage: false,
                IsTranslatable: true,
                IsAmbiguous: false,
                Reason: $"Latin dominant ({stats.Latin})");
        }

        // Rule 6 — no letters at all (only digits / symbols / placeholders).
        if (stats.LetterTotal == 0)
        {
            return new(
                LanguageCode: "und",
                Confidence: 0.0,
                IsReliable: false,
                IsTargetThai: false,
                IsSourceLanguage: false,
                LooksLikeGarbage: true,
                IsTranslatable: false,
                IsAmbiguous: false,
                Reason: $"No letters (digits={stats.Digits} symbols={stats.Symbols} placeholder={stats.Placeholder})");
        }

        // Catch-all: some letters but fewer than 3 Latin and no other script → low-confidence garbage.
        return new(
            LanguageCode: "und",
            Confidence: GarbageBelow,
            IsReliable: false,
            IsTargetThai: false,
            IsSourceLanguage: false,
            LooksLikeGarbage: true,
            IsTranslatable: false,
            IsAmbiguous: false,
            Reason: $"Below threshold (latin={stats.Latin}, total={stats.LetterTotal})");
    }
}
