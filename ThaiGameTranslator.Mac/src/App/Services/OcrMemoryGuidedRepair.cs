using System.Text;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Memory-guided / dictionary-guided post-OCR repair.
///
/// Sits BETWEEN existing <see cref="PostOcrEnglishSpacingRepair"/> (per-line char-DP segmenter)
/// and the line-merger, and adds three layers of correction that ride on
/// user-accumulated memory before falling back to the heuristic DP:
///
/// <list type="number">
///   <item>
///     <description>
///       <b>Phrase memory</b> (Option-1). One-line exact lookup against the user's
///       accumulated <c>ocr_text → corrected_text</c> mappings. Hit only when the
///       quality-score gate already filtered single-source hallucinations.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Token memory</b> (Option-2). Per-token cache of glued-or-mis-OCR English
///       fragments mapped to their known-good split. Any stored split with at least
///       one hit is used. Goes BEFORE the builtin dictionary because user-specific
///       splits beat the generic lexicon.
///     </description>
///   </item>
///   <item>
///     <description>
///       <b>Dictionary-guided segmenter.</b> Falls through to the existing
///       <see cref="PostOcrEnglishSpacingRepair"/>, which uses
///       <see cref="PostOcrEnglishSpacingRepair.Dictionary"/> as its scoring corpus and
///       <see cref="EnglishCorpusSegmenter"/>'s DP lattice for token splitting.
///     </description>
///   </item>
/// </list>
///
/// Zero per-game hardcoding — every component is corpus- or memory-driven and
/// the same code path runs on every supported game.
/// </summary>
public static class OcrMemoryGuidedRepair
{
    /// <summary>
    /// Memory-confidence threshold at or above which phrase-memory hits are accepted as
    /// authoritative. Below the threshold the hit is ignored and the token-memory
    /// and dictionary layers run instead.
    /// </summary>
    private const double PhraseMemoryConfidenceThreshold = 0.7;

    /// <summary>
    /// Top-level entry point. Runs the three-layer pipeline and returns a rich
    /// diagnostic envelope so the UI can show telemetry per OCR cycle.
    /// </summary>
    /// <param name="rawLines">Raw OCR lines (newline-joined view used by the overlay).</param>
    /// <param name="lang">Two-letter lang code; memory only triggers for "en".</param>
    /// <param name="phraseStore">Caller-injectable phrase memory; defaults to <see cref="OcrCorrectionMemoryService.Default"/>.</param>
    /// <param name="tokenStore">Caller-injectable token memory; defaults to <see cref="OcrSpacingMemoryService.Default"/>.</param>
    public static async Task<Result> RepairAsync(
        IReadOnlyList<string> rawLines,
        string lang,
        OcrCorrectionMemoryService? phraseStore = null,
        OcrSpacingMemoryService? tokenStore = null,
        CancellationToken ct = default)
    {
        // The defaults are applied before the early returns, although the empty and non-English
        // paths never use the stores.
        phraseStore ??= OcrCorrectionMemoryService.Default;
        tokenStore ??= OcrSpacingMemoryService.Default;

        // When the list is null or empty, RawText and every repaired rendering are the empty
        // string.
        if (rawLines is null || rawLines.Count == 0)
        {
            return Empty(string.Empty);
        }

        // The text is joined before the blank check, so a list of only empty or whitespace lines
        // returns Empty with those newlines kept, not with an empty string.
        string fullRaw = string.Join("\n", rawLines);
        if (string.IsNullOrWhiteSpace(fullRaw))
        {
            return Empty(fullRaw);
        }

        // Non-English → no memory, no heuristic. Preserve raw.
        if (!string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase))
        {
            return new Result(
                RawText: fullRaw,
                RepairedTextNewlineJoined: fullRaw,
                RepairedTextSpaceJoined: string.Join(" ", rawLines),
                RepairApplied: false,
                MemoryRepairApplied: false,
                MemoryHits: 0,
                PhraseHits: 0,
                TokenHits: 0,
                DictionarySegmentations: 0,
                TokensRewritten: 0,
                TokensRecognized: 0,
                TokensUnsegmentable: 0,
                Confidence: 1.0,
                Diagnostics: Array.Empty<string>());
        }

        // ------------------------------------------------------------------
        // Layer 1 — Phrase memory
        // ------------------------------------------------------------------
        string normalizedFullRaw = OcrCorrectionMemoryService.NormalizeForSimilarity(fullRaw);
        // The key is the whole normalized text, all lines together, so one changed character
        // anywhere in the raw text misses the phrase memory completely.
        OcrCorrectionRecord? phraseHit = await phraseStore
            .FindByNormalizedRawAsync(normalizedFullRaw, "en", ct)
            .ConfigureAwait(false);

        // A hit below the 0.7 threshold is dropped, and a hit at exactly 0.7 is accepted. The
        // returned Confidence is the stored quality score, so on this path it is at least 0.7.
        if (phraseHit is not null
            && phraseHit.CorrectionQualityScore >= PhraseMemoryConfidenceThreshold)
        {
            // High-confidence phrase hit — return the cached text outright. Both the
            // newline-joined and space-joined renderings come from the SAME string
            // (the persisted ``CloudVisionText``) so the overlay and the recognizer
            // see identical inputs.
            string[] lines = phraseHit.CloudVisionText
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Split('\n');
            return new Result(
                RawText: fullRaw,
                RepairedTextNewlineJoined: phraseHit.CloudVisionText,
                RepairedTextSpaceJoined: string.Join(" ", lines),
                RepairApplied: true,
                MemoryRepairApplied: true,
                MemoryHits: 1,
                PhraseHits: 1,
                TokenHits: 0,
                DictionarySegmentations: 0,
                TokensRewritten: 0,
                TokensRecognized: 0,
                TokensUnsegmentable: 0,
                Confidence: phraseHit.CorrectionQualityScore,
                Diagnostics: new[]
                {
                    $"phrase memory hit: quality={phraseHit.CorrectionQualityScore:F2} hits={phraseHit.HitCount}",
                });
        }

        // ------------------------------------------------------------------
        // Layer 2 + 3 — Token memory then dictionary-guided segmenter, per line
        // ------------------------------------------------------------------
        var repairedLines = new List<string>(rawLines.Count);
        var diagnostics = new List<string>();
        int tokenHits = 0;
        int dpSegmentations = 0;
        int tokensRewritten = 0;
        int tokensRecognized = 0;
        int tokensUnsegmentable = 0;

        foreach (string line in rawLines)
        {
            // Blank or whitespace-only lines are kept exactly as they are and are not collapsed,
            // so the line count and the positions of the line breaks stay aligned with rawLines.
            if (string.IsNullOrWhiteSpace(line))
            {
                repairedLines.Add(line);
                continue;
            }

            // Pre-pass: token-memory substitution. Whitespace-delimited tokens
            // are looked up against the per-token memory store BEFORE the DP
            // segmenter so that user-specific splits (e.g. "Iremember" →
            // "I remember", captured from a prior manual correction) take
            // precedence over the generic DP — even when the DP would have
            // found a different (and possibly wrong) split.
            //
            // Token memory keys are normalized form:
            //   token.lower() with non-letter characters stripped.
            // The stored value is the space-joined split, exactly what the
            // overlay should display in place of the glued raw token.
            var rawTokens = SplitOnWhitespace(line);
            // The line is rebuilt from tokens joined by single spaces, so leading, trailing and
            // repeated whitespace in the raw line is gone even when no token changes. That alone
            // can make RepairApplied true through the string comparison below.
            var spliced = new StringBuilder(line.Length + 16);
            for (int i = 0; i < rawTokens.Count; i++)
            {
                if (i > 0) spliced.Append(' ');
                string token = rawTokens[i];
                string normalized = LettersOnlyLower(token);
                // Tokens with no ASCII letters, such as "...", "42" or "!!", have an empty key, so
                // they pass through unchanged and cost no store lookup.
                if (normalized.Length == 0)
                {
                    spliced.Append(token);
                    continue;
                }

                OcrSpacingMemoryRecord? tokenHit = await tokenStore
                    .FindByNormalizedRawTokenAsync(normalized, "en", ct)
                    .ConfigureAwait(false);

                // A record with a HitCount of zero or less counts as a miss and the raw token is
                // kept. The raw token is replaced by FixedText, keeping punctuation attached to
                // it, like the period in "Iremember.", and the raw letter casing.
                if (tokenHit is not null && tokenHit.HitCount >= 1)
                {
                    // The memory's value is a single space-joined split
                    // ("I remember"), which we splice in place of the raw
                    // glued token. The downstream DP segmenter then has a
                    // smaller, easier line to work with — and the dictionary
                    // layer doesn't need to re-derive the user's preference.
                    spliced.Append(ShapeLikeToken(token, tokenHit.FixedText, tokenHit.RawToken));
                    tokenHits++;
                    diagnostics.Add(
                        $"token memory: '{token}' → '{tokenHit.FixedText}' " +
                        $"(hits={tokenHit.HitCount})");
                    continue;
                }

                spliced.Append(token);
            }

            var lineResult = PostOcrEnglishSpacingRepair.Repair(spliced.ToString());

            // Layer 3 — runs the line-level DP segmenter, then merges orphan single
            // letters and quoted short tokens back into their neighbour via the
            // existing PostOcrEnglishSplitMerger pipeline. Operates on the post-
            // memory-substitution line so dictionary-resolvable determiner glue
            // (e.g. "ourwork" → "our work" via dictionary) still works
            // alongside token-memory hits earlier in the line.
            var merged = PostOcrEnglishSplitMerger.Merge(lineResult.RepairedText, line, PostOcrEnglishSpacingRepair.Dictionary);

            repairedLines.Add(merged.Output);
            // The guard has no effect on the sum, so DictionarySegmentations always equals
            // TokensRewritten.
            if (lineResult.TokensRewritten > 0) dpSegmentations += lineResult.TokensRewritten;
            tokensRewritten += lineResult.TokensRewritten;
            tokensRecognized += lineResult.TokensRecognized;
            tokensUnsegmentable += lineResult.TokensUnsegmentable;
            if (lineResult.Diagnostics.Count > 0) diagnostics.AddRange(lineResult.Diagnostics);
            if (merged.Diagnostics.Count > 0) diagnostics.AddRange(merged.Diagnostics);
        }

        string repairedNewlineJoined = string.Join("\n", repairedLines);
        string repairedSpaceJoined = string.Join(" ", repairedLines);
        // Only token hits count as memory engagement here, because a phrase hit has already
        // returned above.
        bool memoryEngaged = tokenHits > 0;
        // The newline-joined comparison catches changes made only by the merger or by whitespace
        // collapsing, which tokensRewritten does not count.
        bool applied = memoryEngaged
            || tokensRewritten > 0
            || !string.Equals(repairedNewlineJoined, fullRaw, StringComparison.Ordinal);
        int totalCoded = tokensRewritten + tokensRecognized + tokensUnsegmentable;
        // Confidence is (rewritten + recognized) / total. With 3 rewritten, 5 recognized and 2
        // unsegmentable tokens, that is 8 / 10 = 0.8. When the segmenter reports no tokens,
        // confidence is 1.0 and there is no division by zero.
        double confidence = totalCoded == 0
            ? 1.0
            : (double)(tokensRewritten + tokensRecognized) / totalCoded;

        return new Result(
            RawText: fullRaw,
            RepairedTextNewlineJoined: repairedNewlineJoined,
            RepairedTextSpaceJoined: repairedSpaceJoined,
            RepairApplied: applied,
            MemoryRepairApplied: memoryEngaged,
            MemoryHits: tokenHits,
            PhraseHits: 0,
            TokenHits: tokenHits,
            DictionarySegmentations: dpSegmentations,
            TokensRewritten: tokensRewritten,
            TokensRecognized: tokensRecognized,
            TokensUnsegmentable: tokensUnsegmentable,
            Confidence: confidence,
            Diagnostics: diagnostics.Count == 0 ? Array.Empty<string>() : diagnostics);
    }

    /// <summary>
    /// Puts the stored split between the raw token's own leading/trailing non-letter characters,
    /// and keeps the raw letter casing except where the learned fix changed a letter's case.
    /// </summary>
    private static string ShapeLikeToken(string token, string fixedText, string learnedRaw)
    {
        static (int Start, int End) LetterSpan(string s)
        {
            int start = 0;
            while (start < s.Length && !char.IsAsciiLetter(s[start])) start++;
            int end = s.Length;
            while (end > start && !char.IsAsciiLetter(s[end - 1])) end--;
            return (start, end);
        }
        var (start, end) = LetterSpan(token);
        var (fixedStart, fixedEnd) = LetterSpan(fixedText);
        string core = fixedText[fixedStart..fixedEnd];
        var sb = new StringBuilder(token.Length + core.Length);
        sb.Append(token, 0, start);
        if (string.Equals(LettersOnlyLower(core), LettersOnlyLower(token), StringComparison.Ordinal)
            && string.Equals(LettersOnlyLower(learnedRaw), LettersOnlyLower(token), StringComparison.Ordinal))
        {
            string tokenLetters = string.Concat(token.Where(char.IsAsciiLetter));
            string learnedLetters = string.Concat(learnedRaw.Where(char.IsAsciiLetter));
            int r = 0;
            foreach (char c in core)
            {
                if (!char.IsAsciiLetter(c)) { sb.Append(c); continue; }
                sb.Append(c == learnedLetters[r] ? tokenLetters[r] : c);
                r++;
            }
        }
        else
        {
            sb.Append(core);
        }
        sb.Append(token, end, token.Length - end);
        return sb.ToString();
    }

    private static Result Empty(string raw)
        => new(
            RawText: raw,
            RepairedTextNewlineJoined: raw,
            RepairedTextSpaceJoined: raw,
            RepairApplied: false,
            MemoryRepairApplied: false,
            MemoryHits: 0,
            PhraseHits: 0,
            TokenHits: 0,
            DictionarySegmentations: 0,
            TokensRewritten: 0,
            TokensRecognized: 0,
            TokensUnsegmentable: 0,
            Confidence: 1.0,
            Diagnostics: Array.Empty<string>());

    /// <summary>
    /// Whitespace tokenizer that preserves multi-space gaps as a single
    /// separator (matches the line-level pipeline which calls <c>SplitOnWhitespace</c>
    /// internally). Returns the tokens WITHOUT the gaps so the caller can
    /// reconstruct with single spaces.
    /// </summary>
    private static List<string> SplitOnWhitespace(string s)
    {
        // Runs of any whitespace, including tabs, end a token. Empty tokens are never produced,
        // and a string that is entirely whitespace yields an empty list.
        var result = new List<string>();
        var current = new StringBuilder();
        foreach (char c in s)
        {
            if (char.IsWhiteSpace(c))
            {
                if (current.Length > 0)
                {
                    result.Add(current.ToString());
                    current.Clear();
                }
                continue;
            }
            current.Append(c);
        }
        if (current.Length > 0) result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// Lowercases and strips any character that isn't an ASCII letter — used as
    /// the canonical token key for memory lookup. "Iremember" and "iREMEMBER"
    /// both → "iremember"; punctuation is dropped so "Iremember." still hits.
    /// </summary>
    private static string LettersOnlyLower(string s)
    {
        var sb = new StringBuilder(s.Length);
        foreach (char c in s)
        {
            // Only ASCII letters survive, so a token made purely of digits, punctuation or
            // non-Latin letters yields an empty key and is never looked up. Uppercase maps to
            // lowercase by adding 32: 'R' (82) becomes 'r' (114).
            if (c is >= 'A' and <= 'Z') sb.Append((char)(c + 32));
            else if (c is >= 'a' and <= 'z') sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Result envelope returned to the OCR loop and surfaced in the UI's overlay
    /// telemetry. Diagnostics are accumulated per-token so the user can see exactly
    /// which memory layer / dictionary entry hit on each cycle.
    /// </summary>
    /// <param name="RawText">The untouched OCR output. Persisted into history.</param>
    /// <param name="RepairedTextNewlineJoined">The repaired text with line breaks preserved — used by overlay rendering (<c>OverlayText</c>) and OCR cache.</param>
    /// <param name="RepairedTextSpaceJoined">The repaired text with line breaks flattened to spaces — used by the RecognizedText TextBlock for prose readability.</param>
    /// <param name="RepairApplied">True iff the repair pipeline differed from raw in any way.</param>
    /// <param name="MemoryRepairApplied">True iff at least one phrase- or token-memory hit contributed.</param>
    /// <param name="MemoryHits">Total memory hits (phrase + token).</param>
    /// <param name="PhraseHits">Phrase-memory hits only.</param>
    /// <param name="TokenHits">Token-memory hits only.</param>
    /// <param name="DictionarySegmentations">Dictionary-only had-effect token counts (after memory layers fell through).</param>
    /// <param name="TokensRewritten">Tokens the pipeline rewrote.</param>
    /// <param name="TokensRecognized">Tokens already recognized by the dictionary layer.</param>
    /// <param name="TokensUnsegmentable">Tokens that fell through every layer (raw preserved).</param>
    /// <param name="Confidence">Heuristic 0..1 confidence (rewritten + recognized / total tokens).</param>
    /// <param name="Diagnostics">Per-token decisions for telemetry.</param>
    public sealed record Result(
        string RawText,
        string RepairedTextNewlineJoined,
        string RepairedTextSpaceJoined,
        bool RepairApplied,
        bool MemoryRepairApplied,
        int MemoryHits,
        int PhraseHits,
        int TokenHits,
        int DictionarySegmentations,
        int TokensRewritten,
        int TokensRecognized,
        int TokensUnsegmentable,
        double Confidence,
        IReadOnlyList<string> Diagnostics);
}
