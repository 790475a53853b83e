using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using ThaiGameTranslator.Ocr.Models;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Classify a browser-path OCR result that fell below
/// <c>BrowserOcrConfidenceCalibration.MinTextConfidence</c> into one of
/// the user-facing reason codes. Pure function (no I/O) so it can be
/// unit-tested deterministically without spinning up the OCR pipeline.
///
/// The caller builds the inputs from an actual
/// <c>OcrResult</c> +
/// <c>OcrResult.BestAttemptRegions</c>. Centralising the decision rule
/// keeps the wire diff small and lets the tests pin every edge.
///
/// Wire impact: adds payload-only <c>reject_reasons</c> /
/// <c>preview</c> sub-fields onto the existing
/// <c>ocr_low_confidence</c> failure envelope and (for the wrong-script
/// case) replaces the generic code with
/// <c>ocr_wrong_script</c>. The error_code recognised by the
/// extension popup is unchanged for every other gate.
/// </summary>
public static class BrowserOcrRejectClassifier
{
    /// <summary>
    /// Cap the preview length so a runaway garbage blob cannot bloat
    /// the localStorage outcome payload. Picked for "enough to read"
    /// (~80 chars ≈ a single normal subtitle line / short message)
    /// while staying well under the extension's <c>MAX_TEXT_LENGTH</c>
    /// guard so the same string is safe to surface via
    /// <c>status.lastError</c>.
    /// </summary>
    public const int PreviewMaxChars = 80;

    /// <summary>
    /// When the user has manually picked a specific
    /// language (English / Korean / Thai / etc.) the recognizer should
    /// be that model. If the per-language model can't be loaded and the
    /// English Latin‑multilingual fallback also can't be loaded
    /// (`fallbackUsed=true`), Vision returns no text and the generic
    /// `ocr_failed` (Thai body via `BuildFailureResult`) is the wrong
    /// message — the user actually has <em>no working OCR model for
    /// their requested language</em>, and finding a different language
    /// can't fix it. Surface a precise ML‑model‑unavailable wording so
    /// the body points straight at the missing asset.
    /// </summary>
    public const string EnglishOcrModelUnavailableThai =
        "English OCR model ใช้งานไม่ได้ กรุณาตรวจสอบโมเดลหรือใช้ Cloud Vision";

    /// <summary>
    /// Returns true when a manual `langCode=en` override is in effect,
    /// the per‑language English Vision model could not be loaded, and
    /// the Latin‑multilingual fallback was also unavailable — i.e. the
    /// recognizer ran with neither model and produced no text.
    /// </summary>
    /// <param name="effectiveLang">Language code that actually drove the
    /// recognizer (e.g. <c>"en"</c> after the manual override wins).
    /// Compared case-insensitively against the Vision sentinels.</param>
    /// <param name="isManualLangOverride">True when
    /// <c>LangSelectionPolicy.ResolveLangCodeDetailed</c> reported
    /// <c>IsManualOverride=true</c> — i.e. a real per-language model was
    /// requested by the user, not just the default Latin fallback.</param>
    /// <param name="fallbackUsed">When the registry loaded the Latin
    /// multilingual model in place of the per-language model. For the
    /// in‑virtual path <c>VisionTextRecognizer.LatestExecutionInfo</c>;
    /// for reject‑classification we rely on this output flag because the
    /// stage-timing surface is global (vs. the per‑request registry view).</param>
    public static bool IsForcedEnglishOcrModelUnavailable(
        string? effectiveLang,
        bool isManualLangOverride,
        bool fallbackUsed)
    {
        // Every gate below must hold; a missing manual override, no fallback, or a blank language
        // each yield false without looking at the others.
        if (!isManualLangOverride) return false;
        if (!fallbackUsed) return false;
        if (string.IsNullOrWhiteSpace(effectiveLang)) return false;
        // Only "en" qualifies, after trimming, so " EN " matches while "ko" or "th" with the same
        // flags still return false.
        return string.Equals(
            effectiveLang.Trim(),
            "en",
            System.StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Result of <see cref="Classify"/>. Carries the
    /// error_code (<c>ocr_wrong_script</c> for the wrong-script path,
    /// <c>ocr_failed</c> otherwise) plus the
    /// payload-only diagnostic fields.</summary>
    public sealed record Outcome(
        string ErrorCode,
        string ThaiMessage,
        string? Preview,
        IReadOnlyList<string> RejectReasons,
        bool IsWrongScript);

    /// <summary>Parse the comma-joined reject-reasons token list back
    /// into an ordered, trimmed list. Empty / null inputs collapse to an
    /// empty list so the caller can decide whether to omit the
    /// ``reject_reasons`` key entirely.</summary>
    public static IReadOnlyList<string> ParseReasons(string? csv)
    {
        // Null, empty and whitespace-only input all give the shared empty array, so callers can
        // test Count == 0 to drop the reject_reasons key.
        if (string.IsNullOrWhiteSpace(csv)) return System.Array.Empty<string>();
        // Empty tokens are dropped after trimming, so "wrong_script, ,latin_ratio_low" yields two
        // entries in their original order; duplicates are kept.
        return csv.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries);
    }

    /// <summary>
    /// Build a short text preview from a pass's strongest regions.
    /// Joins every region's <c>Text</c> with a single ASCII space,
    /// collapses any internal whitespace runs (so the wire value never
    /// shifts the popup's line-wrap math), and truncates to
    /// <see cref="PreviewMaxChars"/>. Empty / null regions or all-blank
    /// text returns <c>null</c> so the renderer can omit the line
    /// rather than show "Saw: ".
    /// </summary>
    public static string? BuildPreview(IReadOnlyList<OcrTextRegion>? regions)
    {
        // A null list gives no preview, and so does an empty list, because the join below comes
        // out empty.
        if (regions is null) return null;
        var joined = string.Join(
            " ",
            regions
                .Where(static r => !string.IsNullOrWhiteSpace(r.Text))
                .Select(static r => r.Text.Trim()));
        // Blank regions were filtered out above, so an empty join means no region carried visible
        // text.
        if (joined.Length == 0) return null;
        // Trimmed region texts can still hold inner newlines or tabs; collapsing every whitespace
        // run to one space keeps the preview on one line.
        var normalised = Regex.Replace(joined, @"\s+", " ").Trim();
        if (normalised.Length == 0) return null;
        // Exactly 80 characters are returned untouched; 81 or more are cut to 80 plus an ellipsis,
        // 81 characters in all.
        if (normalised.Length <= PreviewMaxChars) return normalised;
        // The cut counts UTF-16 units, so a surrogate pair sitting across position 80 can be
        // split.
        return normalised[..PreviewMaxChars] + "…";
    }

    /// <summary>
    /// Detects the case where the recognizer ran on the wrong script (or
    /// produced no script‑matching text) AND the loaded model was almost
    /// certainly <b>correct</b> for the requested language — i.e. the
    /// most likely cause is a per‑model dictionary misconfiguration
    /// (e.g. <c>en_PP‑OCRv5_mobile_rec_infer</c> paired with
    /// <c>ppocrv5_dict.txt</c> instead of the model‑specific
    /// <c>en_dict.txt</c>). When this returns true, the right body is
    /// the dictionary‑misconfiguration hint rather than the generic
    /// "ลอง Cloud Vision หรือเลือกภาษาใหม่" which wrongly implies a
    /// model‑mismatch.
    /// </summary>
    /// <remarks>
    /// Pure (no I/O) so the classifier stays unit‑testable. The wire
    /// caller passes the per‑invocation `temp-ocr` row's
    /// `OCR_REC_MODEL_LOAD` `rec_model` + `dict` fields and the
    /// requested language, and the helper decides whether the
    /// dictionary mismatch heuristic applies.
    /// </remarks>
    /// <param name="effectiveLang">Effective language code after manual/auto
    /// resolution (the same value forwarded to
    /// <c>VisionTextRecognizer.RecognizeAsync</c>'s
    /// <c>overrideLangCode</c>). Compared case‑insensitively against the
    /// supported-language list — non-empty values that are not in the
    /// supported list return <c>false</c> so unknown codes never
    /// misclassify.</param>
    /// <param name="requestedRecModel">The <c>rec_model</c> field from
    /// the matching <c>OCR_REC_MODEL_LOAD</c> per‑invocation log row
    /// (e.g. <c>en_PP-OCRv5_mobile_rec_infer</c>). Empty / null means
    /// no per‑invocation row was captured (e.g. fallback path) and the
    /// helper returns <c>false</c> — no dict mismatch can be inferred.</param>
    /// <param name="effectiveDict">The dictionary basename actually passed
    /// to the registry (e.g. <c>ppocrv5_dict.txt</c> or
    /// <c>en_dict.txt</c>). Empty / null means no per‑invocation row was
    /// captured and the helper returns <c>false</c>.</param>
    /// <param name="fallbackUsed">When the registry loaded a different model
    /// than the one requested (i.e. the Latin-multilingual fallback) the
    /// helper returns <c>false</c> — the "wrong script" was caused by
    /// the fallback's own dict, not by a model‑specific dictionary
    /// misconfiguration, and the existing fallback wording already
    /// names the right cause.</param>
    /// <returns>True when the requested model and the loaded dict look
    /// inconsistent and we should override the generic
    /// "Try Cloud Vision or choose another language" body.</returns>
    public static bool IsLikelyDictMisconfig(
        string? effectiveLang,
        string? requestedRecModel,
        string? effectiveDict,
        bool fallbackUsed)
    {
        // Fallback case: the recognizer ran with a different model than
        // the one it asked for, so a dict mismatch is a red herring —
        // the wrong heuristic to call here.
        if (fallbackUsed) return false;
        // No per-invocation log row captured (old build, error path).
        if (string.IsNullOrWhiteSpace(effectiveDict)) return false;
        // Both the dictionary and the model name must be present before any comparison is
        // attempted.
        if (string.IsNullOrWhiteSpace(requestedRecModel)) return false;

        // A null language becomes empty and fails the supported-language check below, so an
        // unknown code never reports a mismatch.
        var lang = (effectiveLang ?? string.Empty).Trim().ToLowerInvariant();
        // Only Latin/Hangul/Thai lookups can hit the per-model dict
        // trap (PP‑OCRv4/v5 base dicts are CJK-shaped). Other codes
        // either use bundled Latin assets or short-circuit before we
        // even get here.
        if (lang is not ("en" or "ko" or "th" or "latin"))             return false;

        // Normalise the dict basename: registry calls the basename
        // with the full path stripped (we expect the caller to do
        // the same); defensively strip any leading path components.
        var dict = effectiveDict.Trim().ToLowerInvariant();
        // Both separators are stripped, so "assets/en_dict.txt" and "assets\\en_dict.txt" both
        // reduce to "en_dict.txt".
        var lastSlash = dict.LastIndexOfAny(new[] { '/', '\\' });
        if (lastSlash >= 0) dict = dict[(lastSlash + 1)..];

        // PP‑OCR base dicts are CJK / multi-script — loading one
        // alongside an English model is the canonical misconfiguration.
        if (dict.StartsWith("ppocrv5_dict") || dict.StartsWith("ppocrv4_dict")) return true;

        // Model-prefixed dict must match the requested model's family
        // prefix piece (everything before the first underscore). E.g.
        // `en_PP-OCRv5_mobile_rec_infer` -> prefix `en`,
        // `ppocrv5_dict.txt` -> prefix `ppocrv5` (and we already
        // short-circuited that case above).
        var requested = requestedRecModel.Trim().ToLowerInvariant();
        // Only the first underscore splits, so "en_pp-ocrv5_mobile_rec_infer" gives prefix "en"; a
        // name with no underscore keeps the whole string as its prefix.
        var modelSplit = requested.Split('_', 2);
        var modelPrefix = modelSplit[0];

        // A dictionary such as "en_dict.txt" gives prefix "en"; "latin_dict.txt" gives "latin".
        var dictSplit = dict.Split('_', 2);
        var dictPrefix = dictSplit[0];

        // An empty prefix or a generic model name gives nothing to
        // compare, so no mismatch is inferred.
        if (modelPrefix == "" || dictPrefix == "") return false;
        // Model names that begin with a PP-OCRv family tag, or "general", carry no language prefix
        // to compare against.
        if (modelPrefix.StartsWith("pp-ocrv", System.StringComparison.Ordinal) ||
            modelPrefix == "general") return false;

        // Treats "en" and "latin" as one family, so an English model with latin_dict.txt is not
        // flagged; "ko" with en_dict.txt is flagged.
        var matches = modelPrefix == dictPrefix
            || (modelPrefix == "en" && dictPrefix == "latin")
            || (modelPrefix == "latin" && dictPrefix == "en");
        return !matches;
    }

    /// <summary>
    /// Pick the Thai body for the wrong-script reject envelope. Returns
    /// the dict‑misconfiguration hint body when
    /// <see cref="IsLikelyDictMisconfig"/> matched, otherwise falls
    /// through to the existing
    /// <c>"Try Cloud Vision or select another language"</c> body that
    /// keeps the recommendation aligned with the actual cause when the
    /// model genuinely doesn't cover the requested script.
    /// </summary>
    public static string PickThaiBody(bool isWrongScript, bool likelyDictMisconfig)
    {
        // Both flags are needed for the dictionary hint; likelyDictMisconfig alone, without a
        // wrong-script result, still gets the generic retry body.
        if (!isWrongScript)
            return "OCR ไม่สำเร็จ ลองเลือกพื้นที่ใหม่อีกครั้ง";
        if (likelyDictMisconfig)
            return "โมเดล English OCR อาจใช้ dictionary ไม่ถูกต้อง — ลอง Cloud Vision หรือเลือกภาษาใหม่";
        return "ลอง Cloud Vision หรือเลือกภาษาใหม่";
    }

    /// <summary>
    /// Entry point. Splits the OCR-result-side test out so
    /// the wire caller is one short switch and the unit tests can drive
    /// the rule deterministically.
    /// </summary>
    /// <param name="rejectReasonsCsv">Comma-joined
    /// <c>OcrResult.OutputRejectReasons</c> token list (empty when the
    /// output gate was OK).</param>
    /// <param name="bestRegions">Up to 2 strongest regions of the best
    /// pass; pass empty list when no pass produced any regions.</param>
    public static Outcome Classify(string? rejectReasonsCsv, IReadOnlyList<OcrTextRegion> bestRegions)
    {
        // Returned tokens are kept in Outcome.RejectReasons unchanged, so the caller can surface
        // them as they arrived.
        var reasons = ParseReasons(rejectReasonsCsv);
        // Any one of these three tokens switches the error code to ocr_wrong_script; all other
        // tokens, or none, give ocr_failed.
        var hasWrongScript = reasons.Any(static r =>
            r == "wrong_script"
            || r == "non_latin_output"
            || r == "latin_ratio_low");
        var preview = BuildPreview(bestRegions);
        var errorCode = hasWrongScript ? "ocr_wrong_script" : "ocr_failed";
        // This always uses the plain wrong-script body; the dictionary hint comes only from
        // PickThaiBody, which the caller must call separately.
        var thai = hasWrongScript
            ? "ลอง Cloud Vision หรือเลือกภาษาใหม่"
            : "OCR ไม่สำเร็จ ลองเลือกพื้นที่ใหม่อีกครั้ง";
        // The preview is null when no region has visible text, so the outcome can carry reasons
        // without a preview.
        return new Outcome(errorCode, thai, preview, reasons, hasWrongScript);
    }
}
