using System;
using System.Collections.Generic;
using System.Linq;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// English-lexicon spell safety net for OCR output (bounded Levenshtein).
///
/// Background:
///   Vision OCR occasionally returns English text with one or two stray
///   wrong letters, for example:
///   <code>
///     "Effecsiveness of Area Damage"   → "Effectiveness of Area Damage"
///     "Aoe"                            → "AoE"
///   </code>
///
///   A dictionary-based correction lets the pipeline keep those samples
///   instead of dropping them.
///
/// Safety principles:
///   - Conservative on purpose. It is purely an OCR-error repair tool, not a
///     translation source: every correction it returns is an entry of the
///     caller-supplied lexicon.
///   - No <c>Random</c>, <c>Sample()</c> or probabilistic shortcuts. Match
///     decisions are deterministic.
///   - The edit budget scales with the token length, and a direct match must
///     also share a decent prefix (at most one differing character among the
///     first three) with the lexicon entry.
///   - When no direct match qualifies, a prefix-noise scan drops up to
///     <see cref="MaxPrefixGarbage"/> leading letters of the OCR token and
///     retries against lexicon entries of at least
///     <see cref="MinSuffixMatchLen"/> letters.
/// </summary>
public sealed class OcrLexiconCorrector
{
    private readonly IReadOnlyList<string> _lexicon;
    private readonly bool _enabled;

    /// <summary>Maximum number of leading letters the prefix-noise scan may
    /// drop from the OCR token.</summary>
    private const int MaxPrefixGarbage = 4;

    /// <summary>Minimum letter count of the OCR token and of a lexicon word
    /// for the prefix-noise scan to consider them.</summary>
    private const int MinSuffixMatchLen = 6;

    public OcrLexiconCorrector(
        IEnumerable<string>? lexicon = null,
        bool enabled = true)
    {
        // Null lexicon becomes empty; blank entries are dropped, entries are trimmed and exact
        // duplicates removed, keeping first-seen order so ties resolve to the earlier word.
        _lexicon = (lexicon ?? Array.Empty<string>())
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim())
            .Distinct(StringComparer.Ordinal)
            .ToList();
        _enabled = enabled;
    }

    public bool Enabled => _enabled;
    public int LexiconSize => _lexicon.Count;
    public IReadOnlyList<string> LexiconWords => _lexicon;

    public CorrectionResult TryCorrect(string? ocrText, bool isTechnicalContext = true)
    {
        // Guard order fixes the Reason returned: a disabled corrector reports "disabled" even for
        // empty input or an empty lexicon.
        if (!_enabled)
        {
            return new(false, ocrText, null, 0, "disabled");
        }
        if (string.IsNullOrWhiteSpace(ocrText))
        {
            return new(false, ocrText, null, 0, "empty");
        }
        if (!isTechnicalContext)
        {
            return new(false, ocrText, null, 0, "not_technical_context");
        }
        if (_lexicon.Count == 0)
        {
            return new(false, ocrText, null, 0, "empty_lexicon");
        }

        // The exact-match check and edit distance use the trimmed text, so surrounding whitespace
        // never costs an edit.
        var trimmed = ocrText.Trim();

        // Pre-pass: exact lexicon hit suppresses any further edits.
        if (_lexicon.Contains(trimmed, StringComparer.Ordinal))
        {
            // Corrected is false here because the text already equals a lexicon entry;
            // MatchedLexiconEntry is still set.
            return new(false, trimmed, trimmed, 0, "exact_match");
        }

        // Budget comes from the OCR token length, e.g. "Effecsiveness" (13 chars) allows 3 edits.
        var maxDistance = MaxDistanceForLength(trimmed.Length);

        string? bestCandidate = null;
        var bestEditDistance = int.MaxValue;

        foreach (var candidate in _lexicon)
        {
            // Length gap alone already exceeds the budget, so the distance cannot be within it;
            // skips the DP work.
            if (Math.Abs(candidate.Length - trimmed.Length) > maxDistance)
            {
                continue;
            }
            var d = LevenshteinBounded(trimmed, candidate, maxDistance);
            if (d < 0) continue;
            // Strict less-than keeps the earliest lexicon entry on ties, making the choice depend
            // on lexicon order.
            if (d < bestEditDistance)
            {
                bestEditDistance = d;
                bestCandidate = candidate;
                if (d == 0) break;
            }
        }

        // Direct match needs both the edit budget and the prefix check; "Aoe" vs "AoE" is distance
        // 1 with prefix differing only in one letter.
        if (bestCandidate != null && bestEditDistance <= maxDistance && SharedPrefixIsDecent(trimmed, bestCandidate))
        {
            return new(true, bestCandidate, bestCandidate, bestEditDistance, "ok");
        }

        // Fallback: prefix-noise scan for a lexicon word preceded by a few
        // stray letters.
        var prefixResult = TryPrefixNoiseMatch(trimmed);
        // Prefix-noise scan runs before reporting a weak direct match, so a suffix match wins over
        // a close word with a bad prefix.
        if (prefixResult != null)
        {
            return prefixResult;
        }

        if (bestCandidate == null || bestEditDistance > maxDistance)
        {
            // -1 signals that no candidate came within budget at all.
            return new(false, trimmed, null, bestEditDistance == int.MaxValue ? -1 : bestEditDistance, "no_close_match");
        }

        // A candidate within budget whose first three characters differ in two or more positions
        // is reported but not applied.
        return new(false, trimmed, bestCandidate, bestEditDistance, "weak_prefix_overlap");
    }

    /// <summary>
    /// Drops up to <see cref="MaxPrefixGarbage"/> leading letters of the OCR
    /// token and looks for the closest lexicon word in the remainder.
    /// Comparison is case-insensitive on letters only.
    /// </summary>
    private CorrectionResult? TryPrefixNoiseMatch(string ocrText)
    {
        // Case and non-letters are removed here, so the returned entry may differ from the token
        // in case, spacing or punctuation.
        var ocrLetters = StripNonLetters(ocrText.ToLowerInvariant());
        if (ocrLetters.Length < MinSuffixMatchLen)
        {
            return null;
        }

        string? bestCandidate = null;
        var bestDistance = int.MaxValue;
        // Trim length only feeds the Reason string.
        var bestTrimLength = -1;

        foreach (var lexiconWord in _lexicon)
        {
            var genuineLetters = StripNonLetters(lexiconWord.ToLowerInvariant());
            if (genuineLetters.Length < MinSuffixMatchLen)
            {
                continue;
            }

            // Dynamic distance budget scales with the lexicon word length so
            // a 6-letter entry only allows 1 edit while entries longer than
            // 15 letters tolerate 4.
            var distanceBudget = MaxDistanceForLength(genuineLetters.Length);

            // Cap the trim window at MaxPrefixGarbage and at the longest
            // amount of garbage that still leaves room for the lexicon
            // word inside the OCR token.
            var maxTrim = Math.Min(
                MaxPrefixGarbage,
                ocrLetters.Length - genuineLetters.Length + distanceBudget);
            // Negative when the OCR token is too short to contain this word even with the full
            // budget.
            if (maxTrim < 0) continue;

            for (var trim = 0; trim <= maxTrim; trim++)
            {
                // Tail length is the letter count left after dropping the first trim letters.
                var tail = ocrLetters.Length - trim;
                if (tail <= 0) break;
                if (Math.Abs(tail - genuineLetters.Length) > distanceBudget) continue;
                // Untrimmed comparison is held to the same prefix rule as a direct match.
                if (trim == 0 && !SharedPrefixIsDecent(ocrLetters, genuineLetters)) continue;

                var distance = LevenshteinBounded(ocrLetters.Substring(trim), genuineLetters, distanceBudget);
                // Strict comparison keeps the smallest trim for a given distance, because trims
                // are tried in increasing order.
                if (distance < 0 || distance >= bestDistance) continue;

                bestDistance = distance;
                bestCandidate = lexiconWord;
                bestTrimLength = trim;
                // Perfect untrimmed match cannot be beaten for this word; other lexicon words
                // still run but cannot replace it.
                if (distance == 0 && trim == 0) break;
            }
        }

        if (bestCandidate == null)
        {
            return null;
        }
        return new(
            Corrected: true,
            OutputText: bestCandidate,
            MatchedLexiconEntry: bestCandidate,
            EditDistance: bestDistance,
            Reason: $"prefix_noise_match (trim={bestTrimLength} dist={bestDistance})");
    }

    /// <summary>
    /// Keeps only the characters that <see cref="char.IsLetter(char)"/>
    /// accepts; digits, punctuation and whitespace are dropped.
    /// </summary>
    private static string StripNonLetters(string s)
    {
        var sb = new System.Text.StringBuilder(s.Length);
        foreach (var ch in s)
        {
            if (!char.IsLetter(ch)) continue;
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Edit budget allowed for a token of the given length.
    /// </summary>
    public static int MaxDistanceForLength(int length) => length switch
    {
        <= 6 => 1,
        <= 10 => 2,
        <= 15 => 3,
        _ => 4,
    };

    /// <summary>
    /// Levenshtein distance with cheap band pruning: stops as soon as the
    /// running minimum for a row exceeds <paramref name="budget"/> and
    /// returns -1 when the distance is over budget.
    /// </summary>
    public static int LevenshteinBounded(string a, string b, int budget)
    {
        // Negative budget cannot be met; -1 is the over-budget sentinel callers test with d < 0.
        if (budget < 0) return -1;
        if (a == b) return 0;
        var n = a.Length;
        var m = b.Length;
        // Length difference is a lower bound on edit distance, so this rejects early.
        if (Math.Abs(n - m) > budget) return -1;
        var previous = new int[m + 1];
        var current = new int[m + 1];
        // Two rolling rows keep memory at O(m); row 0 is the cost of inserting the first j
        // characters of b.
        for (var j = 0; j <= m; j++) previous[j] = j;
        for (var i = 1; i <= n; i++)
        {
            current[0] = i;
            var rowMin = current[0];
            for (var j = 1; j <= m; j++)
            {
                var cost = a[i - 1] == b[j - 1] ? 0 : 1;
                var ins = previous[j] + 1;
                var del = current[j - 1] + 1;
                var sub = previous[j - 1] + cost;
                var v = Math.Min(ins, Math.Min(del, sub));
                current[j] = v;
                if (v < rowMin) rowMin = v;
            }
            // Every later row's values are at least this row's minimum, so the final distance
            // would also exceed the budget.
            if (rowMin > budget) return -1;
            (previous, current) = (current, previous);
        }
        // After the last swap the final row sits in previous.
        return previous[m] <= budget ? previous[m] : -1;
    }

    /// <summary>
    /// Returns true when the first (up to three) characters of both strings
    /// differ, case-insensitively, in at most one position.
    /// </summary>
    private static bool SharedPrefixIsDecent(string a, string b)
    {
        // Compares at most three characters; a two-letter string like "Ao" compares two.
        var limit = Math.Min(3, Math.Min(a.Length, b.Length));
        // Either string empty gives no evidence against the match, so it passes.
        if (limit <= 0) return true;
        var diff = 0;
        for (var i = 0; i < limit; i++)
        {
            if (char.ToLowerInvariant(a[i]) != char.ToLowerInvariant(b[i])) diff++;
        }
        return diff <= 1;
    }

    public sealed record CorrectionResult(
        bool Corrected,
        string? OutputText,
        string? MatchedLexiconEntry,
        int EditDistance,
        string Reason);
}
