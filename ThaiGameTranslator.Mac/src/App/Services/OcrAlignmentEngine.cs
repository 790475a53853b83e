using System.Text;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Mac-side pair aligner (SPEC_MAC §4.2): aligns the noisy-raw OCR vs Vision
/// pair via Levenshtein similarity, extracts token-level corrections with the
/// shared <see cref="OcrSpacingMemoryService.ExtractPairs" />, and folds the
/// token breakdown into a quality score in [0, 1].
///
/// Pure CPU. Designed to be called off-thread once and reused; reads no I/O.
/// Pairs below a similarity of 0.6 are rejected so that
/// downstream <see cref="OcrCorrectionQualityGates" /> can compose both.
/// </summary>
public static class OcrAlignmentEngine
{
    public const double AlignmentSimilarityThreshold = 0.6;

    /// <param name="rawLocal">Noisy-raw OCR text from macOS Vision / Windows.Media.Ocr.</param>
    /// <param name="cloudVision">Cloud Vision text for the same region.</param>
    public static AlignmentResult Align(string rawLocal, string cloudVision)
    {
        if (string.IsNullOrWhiteSpace(rawLocal) || string.IsNullOrWhiteSpace(cloudVision))
        {
            // Blank or whitespace-only input on either side is rejected before any distance work,
            // with similarity reported as 0.
            return new AlignmentResult(false, Array.Empty<TokenCorrection>(), null, 0.0, 0.0, "input_empty");
        }

        var rawLetters = LettersOnly(rawLocal);
        var cloudLetters = LettersOnly(cloudVision);
        // Text made only of digits, punctuation or non-ASCII script has no letters left after
        // filtering, so similarity would be meaningless.
        if (rawLetters.Length == 0 || cloudLetters.Length == 0)
        {
            return new AlignmentResult(false, Array.Empty<TokenCorrection>(), null, 0.0, 0.0, "no_letters");
        }

        // Similarity is measured on lowercase ASCII letters only, so case, spacing and punctuation
        // differences never lower it. "Hello, World" vs "helloworld" scores 1.0.
        var similarity = NormalizedLevenshteinSimilarity(rawLetters, cloudLetters);
        if (similarity < AlignmentSimilarityThreshold)
        {
            return new AlignmentResult(
                false,
                Array.Empty<TokenCorrection>(),
                null,
                0.0,
                similarity,
                "too_dissimilar");
        }

        var pairs = OcrSpacingMemoryService.ExtractPairs(rawLocal, cloudVision);
        var corrections = new List<TokenCorrection>(pairs.Count);
        foreach (var pair in pairs)
        {
            // Pairs that differ only in surrounding whitespace teach nothing and are skipped.
            if (string.Equals(pair.RawToken.Trim(), pair.FixedText.Trim(), StringComparison.Ordinal))
            {
                continue;
            }

            var perTokenSim = ComputeTokenConfidence(pair.RawToken, pair.FixedText, similarity);
            corrections.Add(new TokenCorrection(pair.RawToken, pair.FixedText, perTokenSim));
        }

        // The whole pair is also kept as a phrase-level correction carrying the overall similarity
        // as its confidence.
        var phrase = new TokenCorrection(rawLocal, cloudVision, similarity);
        var quality = ComputeQualityScore(similarity, corrections, rawLocal, cloudVision);
        return new AlignmentResult(true, corrections, phrase, quality, similarity, "ok");
    }

    public static double NormalizedLevenshteinSimilarity(string a, string b)
    {
        if (string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b)) return 1.0;
        if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return 0.0;
        var maxLen = Math.Max(a.Length, b.Length);
        if (maxLen == 0) return 1.0;
        // Distance is divided by the longer length, so the result stays in [0, 1]. "kitten" vs
        // "sitting" is distance 3 over 7, about 0.571.
        var d = LevenshteinDistance(a, b);
        return 1.0 - (double)d / maxLen;
    }

    public static int LevenshteinDistance(string a, string b)
    {
        if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
        if (string.IsNullOrEmpty(b)) return a.Length;

        int n = a.Length, m = b.Length;
        // Only two rows are kept, so memory is O(m) rather than O(n*m).
        var prev = new int[m + 1];
        var curr = new int[m + 1];
        for (int j = 0; j <= m; j++) prev[j] = j;
        for (int i = 1; i <= n; i++)
        {
            curr[0] = i;
            char ai = a[i - 1];
            for (int j = 1; j <= m; j++)
            {
                int cost = ai == b[j - 1] ? 0 : 1;
                int a1 = prev[j] + 1;
                int a2 = curr[j - 1] + 1;
                int a3 = prev[j - 1] + cost;
                int best = a1 < a2 ? a1 : a2;
                if (a3 < best) best = a3;
                curr[j] = best;
            }
            // After the swap, prev holds the row just finished, which is why the result is read
            // from prev.
            var swap = prev; prev = curr; curr = swap;
        }
        return prev[m];
    }

    private static double ComputeTokenConfidence(string raw, string fixedText, double overallSimilarity)
    {
        // Tokens absorbing more spaces than raw saw are more likely
        // gap-corrections — penalize confidence slightly.
        var rawSpaces = CountSpaces(raw);
        var fixedSpaces = CountSpaces(fixedText);
        // Each extra space in the fixed text costs 0.05. Raw "helloworld" to "hello world" gives
        // 0.9 - 0.05 = 0.85.
        var penalty = Math.Max(0, fixedSpaces - rawSpaces) * 0.05;
        var score = overallSimilarity - penalty;
        // Confidence is floored at 0.5, so a large penalty can never push a token below that.
        return Math.Clamp(score, 0.5, 1.0);
    }

    private static double ComputeQualityScore(
        double similarity,
        IReadOnlyList<TokenCorrection> corrections,
        string raw,
        string cloud)
    {
        // An empty correction list contributes 0, so the score for an aligned pair with no fixes
        // cannot exceed 0.5 * similarity.
        var perTokenAvg = corrections.Count == 0
            ? 0.0
            : corrections.Average(c => c.Confidence);

        var rawWhitespaceTokens = CountWhitespaceTokens(raw);
        // Coverage ratio is corrections over raw words, capped at 1. Two fixes over four raw words
        // give 0.5.
        var gateRatio = rawWhitespaceTokens == 0
            ? 0.0
            : Math.Clamp((double)corrections.Count / rawWhitespaceTokens, 0.0, 1.0);

        // Weighted blend: similarity dominates, then the average per-token
        // confidence, then a small bonus when corrections actually cover the
        // pair (gating against a "similar but never patched" false positive).
        return similarity * 0.5 + perTokenAvg * 0.3 + gateRatio * 0.2;
    }

    private static int CountSpaces(string s)
    {
        var count = 0;
        foreach (var ch in s)
        {
            if (ch == ' ') count++;
        }
        return count;
    }

    private static int CountWhitespaceTokens(string s)
    {
        int count = 0;
        bool inWord = false;
        foreach (var ch in s)
        {
            if (char.IsWhiteSpace(ch)) { inWord = false; continue; }
            if (!inWord) { inWord = true; count++; }
        }
        return count;
    }

    private static string LettersOnly(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (ch is >= 'A' and <= 'Z') sb.Append((char)(ch + ('a' - 'A')));
            else if (ch is >= 'a' and <= 'z') sb.Append(ch);
        }
        return sb.ToString();
    }

    public readonly record struct TokenCorrection(string Raw, string Fixed, double Confidence);

    public sealed record AlignmentResult(
        bool Aligned,
        IReadOnlyList<TokenCorrection> TokenCorrections,
        TokenCorrection? PhraseCorrection,
        double QualityScore,
        double NormalizedLevenshteinSimilarity,
        string Reason);
}
