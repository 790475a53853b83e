using System;
using System.Text;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Filters out OCR cycles whose recognised text is a near-duplicate of the previously-accepted
/// text.
///
/// Contract:
///   1. Input text is normalised (NFC → lowercase → whitespace-collapse → punctuation-strip
///      when configured).
///   2. <see cref="Evaluate(string)"/> never throws — empty / null / whitespace-only
///      candidates get Similarity=0 and IsDuplicate=false (never dedup a blank frame).
///   3. <see cref="Accept(string)"/> records the post-normalisation form as the new baseline
///      only when the candidate is not blank after normalisation, so a blank /
///      garbled OCR frame doesn't poison the baseline.
///   4. <see cref="HasBaseline"/> is false until the first accepted cycle, and
///      <see cref="Evaluate(string)"/> returns IsDuplicate=false on a cold filter so the
///      first cycle always reaches the translator.
///   5. <see cref="FormatFilterLog"/> tags its lines with <c>[ocr-text-similarity]</c> so triage can
///      grep for the filter's decisions directly.
///   6. Short-text guard: when both sides are no longer than
///      <see cref="OcrTextSimilaritySettings.ShortTextLengthCutoff"/> the filter requires
///      an exact match — otherwise "ใช่" ↔ "ใชง" (one character off) would register as
///      similar and silently drop a real option-cycle event.
/// </summary>
public sealed class OcrTextSimilarityFilter
{
    private readonly OcrTextSimilaritySettings _settings;
    private string? _lastAcceptedNormalized;
    private string? _lastAcceptedRaw;

    public OcrTextSimilarityFilter(OcrTextSimilaritySettings? settings = null)
    {
        _settings = settings ?? new OcrTextSimilaritySettings();
        // Reject out-of-range settings at construction so Evaluate never has to clamp; a threshold
        // of 0 marks every non-short pair a duplicate, 1 only identical text.
        if (_settings.TextSimilarityThreshold is < 0.0 or > 1.0)
            throw new ArgumentOutOfRangeException(nameof(settings), _settings.TextSimilarityThreshold,
                "TextSimilarityThreshold must be in [0, 1]");
        // A cutoff of 0 turns the short-text guard off, because a non-empty normalised text is
        // always longer than 0.
        if (_settings.ShortTextLengthCutoff < 0)
            throw new ArgumentOutOfRangeException(nameof(settings), _settings.ShortTextLengthCutoff,
                "ShortTextLengthCutoff must be ≥ 0");
    }

    /// <summary>True when a non-duplicate cycle has ever been accepted. Cold filter is false.</summary>
    public bool HasBaseline
    {
        get { return _lastAcceptedNormalized != null; }
    }

    /// <summary>The most recently accepted (non-duplicate) OCR text, raw. Null when cold.</summary>
    public string? LastAcceptedText
    {
        get { return _lastAcceptedRaw; }
    }

    /// <summary>Same as <see cref="LastAcceptedText"/> but after the normaliser has run.
    /// Useful for logs so the operator can see what key the filter used for comparison.</summary>
    public string? LastAcceptedNormalizedText
    {
        get { return _lastAcceptedNormalized; }
    }

    /// <summary>
    /// Compares a candidate text against the last accepted text. Returns the similarity
    /// score in [0, 1] plus an <see cref="OcrTextSimilarityResult.IsDuplicate"/> boolean that
    /// matches the gate's dedup decision. Never mutates internal state —
    /// callers who want to remember this cycle as the new baseline must follow up with
    /// <see cref="Accept"/>.
    ///
    /// Decision table:
    ///   - Candidate empty / whitespace:   IsDuplicate = false, reason = "empty_input".
    ///   - HasBaseline == false:           IsDuplicate = false, reason = "no_baseline".
    ///   - Both normalised ≤ cutoff chars: exact equality required, reason =
    ///                                     "short_text_exact_match" or "short_text_mismatch".
    ///   - similarity ≥ threshold:         IsDuplicate = true,  reason = "above_similarity_threshold".
    ///   - similarity &lt; threshold:         IsDuplicate = false, reason = "below_similarity_threshold".
    /// </summary>
    public OcrTextSimilarityResult Evaluate(string? candidateText)
    {
        // Null or whitespace returns before normalisation, so blank frames never reach the
        // comparison and are never deduplicated.
        if (string.IsNullOrWhiteSpace(candidateText))
            return new OcrTextSimilarityResult(0.0, IsDuplicate: false, Reason: "empty_input");

        string normalized = Normalize(candidateText);
        // Text made only of punctuation or symbols can become empty once stripped; treat it as
        // blank input rather than compare it against the baseline.
        if (normalized.Length == 0)
            return new OcrTextSimilarityResult(0.0, IsDuplicate: false, Reason: "empty_input");

        string? baseline = _lastAcceptedNormalized;
        if (baseline == null)
            return new OcrTextSimilarityResult(0.0, IsDuplicate: false, Reason: "no_baseline");

        // Guard against dividing by zero when computing the similarity ratio.
        int maxLen = Math.Max(baseline.Length, normalized.Length);
        // Both lengths are positive by this point, so this branch is never taken in practice; it
        // only shields the division below.
        if (maxLen == 0)
            return new OcrTextSimilarityResult(1.0, IsDuplicate: true, Reason: "above_similarity_threshold");

        // Short-text guard. When both sides are tiny, Levenshtein underestimates how
        // different the words are (1 edit on a 3-char word is a huge change) so we bypass
        // the fuzzy compare and require an exact match. A text whose length equals the
        // cutoff still counts as short; one side being longer drops the guard.
        if (baseline.Length <= _settings.ShortTextLengthCutoff &&
            normalized.Length <= _settings.ShortTextLengthCutoff)
        {
            bool exact = string.Equals(baseline, normalized, StringComparison.Ordinal);
            return new OcrTextSimilarityResult(
                Similarity: exact ? 1.0 : 0.0,
                IsDuplicate: exact,
                Reason: exact ? "short_text_exact_match" : "short_text_mismatch");
        }

        // Example: baseline "hello world" (11) against "hello worle" gives distance 1, so
        // similarity = 1 - 1/11 ≈ 0.909.
        int distance = LevenshteinDistance(baseline, normalized);
        double similarity = 1.0 - (double)distance / maxLen;
        // The comparison is inclusive, so a score exactly at the threshold counts as a duplicate.
        bool isDuplicate = similarity >= _settings.TextSimilarityThreshold;
        return new OcrTextSimilarityResult(
            Similarity: similarity,
            IsDuplicate: isDuplicate,
            Reason: isDuplicate ? "above_similarity_threshold" : "below_similarity_threshold");
    }

    /// <summary>
    /// Records <paramref name="text"/> as the new accepted baseline. The post-normalisation
    /// form is stored for comparison; the raw form is kept for diagnostic logs. Silently
    /// skips obviously-blank input so a bad OCR pass (≡ empty text) doesn't poison the
    /// baseline and cause the next legitimate cycle to be flagged as a duplicate.
    /// </summary>
    public void Accept(string? text)
    {
        // Both checks mirror Evaluate's blank handling, so a blank frame can never become the
        // baseline that later cycles are compared with.
        if (string.IsNullOrWhiteSpace(text)) return;
        string normalized = Normalize(text);
        if (normalized.Length == 0) return;
        // Raw and normalised forms are always set together, so HasBaseline and LastAcceptedText
        // agree.
        _lastAcceptedRaw = text;
        _lastAcceptedNormalized = normalized;
    }

    /// <summary>Clears the baseline so <see cref="HasBaseline"/> is false and the next
    /// <see cref="Evaluate"/> reports "no_baseline".</summary>
    public void Reset()
    {
        _lastAcceptedRaw = null;
        _lastAcceptedNormalized = null;
    }

    /// <summary>
    /// Formats a single log line for an evaluation so operators can reconstruct a session's
    /// dedup decisions without instrumenting the filter.
    /// </summary>
    public static string FormatFilterLog(OcrTextSimilarityResult result)
    {
        if (result == null) throw new ArgumentNullException(nameof(result));
        return $"[ocr-text-similarity] similarity={result.Similarity:F3} " +
               $"duplicate={(result.IsDuplicate ? "true" : "false")} " +
               $"reason={result.Reason}";
    }

    /// <summary>
    /// Normalises a text for comparison. Public so callers can surface the
    /// post-normalisation form without duplicating the rules.
    /// </summary>
    public string Normalize(string? text)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // With normalisation off, the raw text is compared as-is, untrimmed, so leading or
        // trailing spaces count as edits.
        if (!_settings.NormalizeBeforeCompare) return text;

        // 1. NFC unicode normalisation. Important for Thai because composed vs decomposed
        //    forms share visual glyphs but differ byte-wise; decomposed text would otherwise
        //    look like a huge edit-distance gap to the composed baseline.
        string normalized = text.Normalize(NormalizationForm.FormC);

        // 2. Lowercase. Thai has no case distinction but Latin-script UI labels do.
        normalized = normalized.ToLowerInvariant();

        // 3. Collapse whitespace runs into single spaces.
        normalized = CollapseWhitespace(normalized);

        // 4. Optionally strip whitespace, punctuation and symbols so differences in
        //    punctuation (e.g. trailing "!" vs "?") don't break the duplicate check on a
        //    game that adds/omits punctuation between cycles.
        if (_settings.IgnoreWhitespaceAndPunctuation)
        {
            var sb = new StringBuilder(normalized.Length);
            foreach (char c in normalized)
            {
                // Removing whitespace here also merges words: "a b" and "ab" normalise to the same
                // key.
                if (char.IsWhiteSpace(c)) continue;
                if (char.IsPunctuation(c)) continue;
                if (char.IsSymbol(c)) continue;
                sb.Append(c);
            }
            normalized = sb.ToString();
        }
        else
        {
            // Collapsing leaves at most one space at each end; trimming removes it so padding
            // alone never counts as a change.
            normalized = normalized.Trim();
        }

        return normalized;
    }

    private static string CollapseWhitespace(string s)
    {
        if (s.Length == 0) return s;
        var sb = new StringBuilder(s.Length);
        bool inWhitespace = false;
        foreach (char c in s)
        {
            if (char.IsWhiteSpace(c))
            {
                // Every whitespace character, tabs and newlines included, becomes one space per
                // run. Example: "a\t\n b" becomes "a b".
                if (!inWhitespace) sb.Append(' ');
                inWhitespace = true;
                continue;
            }
            sb.Append(c);
            inWhitespace = false;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Iterative two-row Levenshtein distance. Standard textbook implementation — no SIMD
    /// or early-exit tricks; memory is bounded by the shorter string's length.
    /// </summary>
    public static int LevenshteinDistance(string a, string b)
    {
        if (a == null) throw new ArgumentNullException(nameof(a));
        if (b == null) throw new ArgumentNullException(nameof(b));
        if (a.Length == 0) return b.Length;
        if (b.Length == 0) return a.Length;
        // This shortcut comes after the empty checks, so two empty strings have already returned
        // b.Length, which is 0.
        if (ReferenceEquals(a, b)) return 0;
        // Swap so `a` is the shorter one → memory is bounded by the shorter string's length.
        if (a.Length > b.Length)
        {
            var tmp = b; b = a; a = tmp;
        }

        var previous = new int[a.Length + 1];
        var current = new int[a.Length + 1];
        for (int j = 0; j <= a.Length; j++) previous[j] = j;

        for (int i = 1; i <= b.Length; i++)
        {
            current[0] = i;
            for (int j = 1; j <= a.Length; j++)
            {
                // Comparison is per UTF-16 char, so a character outside the BMP counts as two
                // positions.
                int cost = a[j - 1] == b[i - 1] ? 0 : 1;
                int insertion = current[j - 1] + 1;
                int deletion = previous[j] + 1;
                int substitution = previous[j - 1] + cost;
                int candidate = insertion < deletion ? insertion : deletion;
                if (substitution < candidate) candidate = substitution;
                current[j] = candidate;
            }
            // Swap rows without allocating.
            var swap = previous; previous = current; current = swap;
        }
        // After the final swap, previous holds the last computed row, so its end cell is the full
        // distance.
        return previous[a.Length];
    }
}
