using System.Text;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Composite quality gate for an OCR pair PRIOR to learning it (SPEC_MAC §5.1).
///
/// Combines three independent signals — none are individually sufficient:
///   1. Pair-alignment scorer: the noisy raw OCR is plausibly the corrupted
///      form of the cleaner Vision text (normalized Levenshtein similarity).
///   2. Cloud-Vision readability scorer: the corrected text passes
///      the dictionary/readability gate.
///   3. Cloud-Vision confidence: Vision returned a confident result for the
///      same region (&gt;= 0.8).
/// Anything that fails any gate is rejected before it can pollute the cache.
///
/// Wired against two existing primitives:
///   - <see cref="EnglishReadabilityScorer" />
///   - <see cref="OcrAlignmentEngine" />
///
/// Pure function: pass the four signals in, get a verdict back. No I/O.
/// </summary>
public static class OcrCorrectionQualityGates
{
    public const int MinCorrectedLength = 8;
    public const double MinCloudConfidence = 0.8;
    public const double MinLevenshteinSimilarity = 0.45;

    public readonly record struct Verdict(
        bool Passed,
        string Reason,
        double Similarity,
        double RawDictCoverage,
        double CorrectedDictCoverage,
        double RawWrongScriptPenalty,
        double CorrectedWrongScriptPenalty,
        bool RawReadable,
        bool CorrectedReadable);

    public static Verdict Evaluate(
        string rawText,
        string correctedText,
        double? cloudConfidence,
        string lang)
    {
        // Both texts are scored with OCR confidence fixed at 1.0, so readability reflects the text
        // alone.
        var rawReadability = EnglishReadabilityScorer.Score(rawText, rawOcrConfidence: 1.0);
        var correctedReadability = EnglishReadabilityScorer.Score(correctedText, rawOcrConfidence: 1.0);
        // This threshold is lower than the aligner's 0.6, so a pair the aligner rejected can still
        // pass this gate.
        var similarity = OcrAlignmentEngine.NormalizedLevenshteinSimilarity(
            LettersOnly(rawText),
            LettersOnly(correctedText));
        var rawWrongScriptPenalty = WrongScriptPenalty(rawText, lang);
        var correctedWrongScriptPenalty = WrongScriptPenalty(correctedText, lang);

        string? failureReason = null;

        // Gates are checked in a fixed order and only the first failure is reported, so Reason
        // names the earliest failing check.
        if (string.IsNullOrEmpty(correctedText) || correctedText.Length < MinCorrectedLength)
            failureReason = "corrected_too_short";
        else if (!cloudConfidence.HasValue || cloudConfidence.Value < MinCloudConfidence)
            failureReason = "cloud_confidence_below_min";
        else if (similarity < MinLevenshteinSimilarity)
            failureReason = "similarity_below_threshold";
        else if (!correctedReadability.IsReadable)
            failureReason = "corrected_not_readable";
        else if (string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase)
            && correctedReadability.DictionaryWordCoverage < rawReadability.DictionaryWordCoverage)
            failureReason = "dict_coverage_regressed";
        else if (correctedWrongScriptPenalty > rawWrongScriptPenalty)
            failureReason = "wrong_script_worsened";

        return new Verdict(
            Passed: failureReason is null,
            Reason: failureReason ?? "ok",
            Similarity: similarity,
            RawDictCoverage: rawReadability.DictionaryWordCoverage,
            CorrectedDictCoverage: correctedReadability.DictionaryWordCoverage,
            RawWrongScriptPenalty: rawWrongScriptPenalty,
            CorrectedWrongScriptPenalty: correctedWrongScriptPenalty,
            RawReadable: rawReadability.IsReadable,
            CorrectedReadable: correctedReadability.IsReadable);
    }

    private static double WrongScriptPenalty(string text, string lang)
    {
        if (string.IsNullOrEmpty(text))
            return 0.0;
        if (string.IsNullOrWhiteSpace(lang))
            return 0.0;
        var normalized = lang.Trim().ToLowerInvariant();
        // Only "en" and "latin" are checked, ignoring case and surrounding spaces. Any other
        // language gives a penalty of 0.
        if (normalized != "en" && normalized != "latin")
            return 0.0;

        int latinLetters = 0;
        int nonLatinLetters = 0;
        foreach (var ch in text)
        {
            if ((ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
                latinLetters++;
            else if (char.IsLetter(ch))
                nonLatinLetters++;
        }

        var total = latinLetters + nonLatinLetters;
        // This is the share of letters outside ASCII A-Z. In "abé", é counts as non-Latin, giving
        // 1/3. Text with no letters gives 0.
        return total == 0 ? 0.0 : (double)nonLatinLetters / total;
    }

    private static string LettersOnly(string text)
    {
        if (string.IsNullOrEmpty(text))
            return string.Empty;

        var sb = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (ch is >= 'A' and <= 'Z') sb.Append((char)(ch + ('a' - 'A')));
            else if (ch is >= 'a' and <= 'z') sb.Append(ch);
        }
        return sb.ToString();
    }
}
