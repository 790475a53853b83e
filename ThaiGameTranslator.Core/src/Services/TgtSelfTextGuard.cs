using System.Linq;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Pure decision helper for self-UI text
/// filtering before OCR. Given the recognised OCR text, decide whether
/// the text is most likely TGT's own UI (status messages, action labels)
/// or real in-game text. Lives in Core (no UI deps) so unit tests can
/// drive it without spinning up WPF.
///
/// The measurement is intentionally simple:
///   - normalise whitespace + lowercase
///   - mark every position covered by a guard phrase
///   - if ANY guard phrase matched AND
///     (the text is a SHORT-PHRASE UI snippet (length <= 50 chars) OR
///      the matched character ratio reaches 0.60)
///     → SelfText = true.
///
/// Real fantasy / cinematic dialogue is normally long (>200 chars) and
/// has a near-zero self-text ratio, so it escapes the guard. The 50-char
/// short-phrase branch explicitly catches a TGT self-status string like
/// "OCR ไม่สำเร็จ • ตรวจจับข้อความ" — that's 30 chars of which only
/// "ocr ไม่สำเร็จ" is a guard phrase, so the matched-ratio path alone
/// would stay below the threshold; the short branch makes the intent
/// explicit and survives any future tweak to the ratio threshold.
/// </summary>
public static class TgtSelfTextGuard
{
    public const double RatioThreshold = 0.6;
    public const int ShortStringThreshold = 50;

    /// <summary>
    /// Phrases the guard looks for. The list mirrors the hardcoded set in
    /// TranslationOrchestrator._ocrNoisePatterns plus the diagnostic /
    /// action labels that hijacked the real English game text in the
    /// 2026-07-07 OCR2-Fix probes:
    ///   - 'แปลไทย' / 'กำลัง ocr' / 'ลอง ocr ใหม่' event labels
    ///   - 'คัดลอก' / 'ปรับสำนวน' button labels
    ///   - 'cloud vision' / 'auto 3s' toolbar labels
    /// </summary>
    public static readonly IReadOnlyList<string> GuardPhrases = new[]
    {
        // Event-row labels
        "แปลไทย",
        "กำลัง ocr",
        "กำลังแปล",
        "กำลังตรวจจับข้อความ",
        "คัดลอก",
        "คัดลอกแล้ว",
        "ปรับสำนวน",
        "ลอง ocr ใหม่",
        "ocr ไม่สำเร็จ",
        "แปลไม่สำเร็จ",
        "ดูข้อความต้นฉบับ",
        // Toolbar / panel labels
        "cloud vision",
        "auto 3s",
        "หยุด auto",
        "ภาษาที่ใช้กับหน้านี้",
        "โมเดล ocr",
        "ตรวจจับจาก",
        "ตรวจจับภาษาใหม่",
        "เปลี่ยนภาษาเอง",
        "ใช้ cloud vision",
        "เลือกพื้นที่ใหม่",
        "ผลการอ่านอาจไม่ครบ",
    };

    public sealed record Result(
        bool IsSelfText,
        IReadOnlyList<string> MatchedPhrases,
        double MatchedRatio,
        string Reason)
    {
        /// <summary>
        /// Single-line summary for logs; the phrases are joined with commas and no spaces.
        /// </summary>
        public string ReasonForLog() =>
            $"isSelfText={IsSelfText} matchedRatio={MatchedRatio:F2} " +
            $"matchedPhrases=[{string.Join(",", MatchedPhrases)}] reason={Reason}";
    }

    public static Result Evaluate(string? sourceText)
    {
        if (string.IsNullOrWhiteSpace(sourceText))
            return new Result(false, Array.Empty<string>(), 0.0, "empty");

        // Runs of any whitespace collapse to one space and the text is lowercased, so phrases are
        // stored in lowercase with single spaces; "OCR  ไม่สำเร็จ" becomes "ocr ไม่สำเร็จ" and
        // matches.
        var normalised = Regex.Replace(sourceText, @"\s+", " ").Trim().ToLowerInvariant();
        // Whitespace-only input is already rejected above, so this only guards against an empty
        // result after normalisation.
        if (normalised.Length == 0)
            return new Result(false, Array.Empty<string>(), 0.0, "empty");

        var matchedPhrases = new List<string>();
        // One flag per character, so overlapping phrases such as "คัดลอก" inside "คัดลอกแล้ว"
        // count each covered character once rather than twice.
        var coveredMask = new bool[normalised.Length];

        foreach (var phrase in GuardPhrases)
        {
            if (string.IsNullOrEmpty(phrase)) continue;

            var idx = 0;
            var matchedThisPhrase = false;
            // Ordinal comparison matches the exact code units, with no culture rules applied to
            // the Thai text.
            while ((idx = normalised.IndexOf(phrase, idx, StringComparison.Ordinal)) >= 0)
            {
                matchedThisPhrase = true;
                for (var i = idx; i < idx + phrase.Length && i < coveredMask.Length; i++)
                    coveredMask[i] = true;
                // Skipping past the whole match means overlapping repeats of the same phrase are
                // not found twice; other phrases still scan the full string.
                idx += phrase.Length;
            }

            if (matchedThisPhrase) matchedPhrases.Add(phrase);
        }

        // Without any phrase match the text is never self-text, however short it is.
        if (matchedPhrases.Count == 0)
            return new Result(false, Array.Empty<string>(), 0.0, "no_guard_match");

        // The ratio counts distinct covered characters against the normalised length; for example,
        // 36 covered out of 60 gives exactly 0.60 and counts as self-text.
        var coveredCount = coveredMask.Count(b => b);
        var ratio = (double)coveredCount / normalised.Length;

        // Short-phrase snippet (e.g. 'OCR ไม่สำเร็จ • ตรวจจับข้อความ') is
        // unconditionally treated as self-text — even when the match count
        // dilutes the ratio. Real character dialogue is normally longer
        // than 50 chars and so flows through the ratio path.
        if (normalised.Length <= ShortStringThreshold)
            return new Result(true, matchedPhrases, ratio, "short_text_with_guard_match");

        if (ratio >= RatioThreshold)
            return new Result(true, matchedPhrases, ratio, "matched_ratio_exceeded");

        // Long text with a few guard phrases, such as a label captured alongside real dialogue, is
        // kept as game text.
        return new Result(false, matchedPhrases, ratio, "matched_but_below_ratio");
    }
}
