using System.Text;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Post-OCR split merger.
///
/// Repairs OCR output where Tesseract misinserted spaces in the middle of words
/// or where a faint apostrophe swallowed an earlier letter. This is distinct from
/// <see cref="PostOcrEnglishSpacingRepair"/>, which only re-partitions inside a
/// space-free run using a dictionary DP; here we need to MERGE existing tokens
/// and SPLIT possessives, which the spacing repair does not touch.
///
/// Four passes:
///
/// 1. Possessive split — `Bra'sOverlord` → `Bra's Overlord`. Triggered when `'s`
///    is followed by a word of >= 4 letters that is either in the dictionary or
///    can be re-partitioned by the spacing repair.
///
/// 2. Hard phrase fixes — known OCR garbage matched case-insensitively at word
///    boundaries (e.g. `swallow ing` → `swallowing`).
///
/// 3. Adjacent split merge — joins two or three space-separated tokens when:
///      (a) the merged token exists in dict (case-insensitive), AND
///      (b) the raw text contains the merged form without whitespace,
///          OR (for pairs only) the pieces are not both legitimate dict words
///          unless the right one is a suffix fragment (e.g. `ing`).
///    This avoids false merges like `Parry swing` → `Parryswing`.
///
/// 4. Join-and-re-DP fallback — re-partitions runs of 2–4 tokens whose joined
///    form is raw-aligned.
/// </summary>
public static class PostOcrEnglishSplitMerger
{
    /// <summary>
    /// Public read-only mirror of the hard phrase fix corpus, exposed for testing and
    /// diagnostics only. Each key is matched case-insensitively at a token boundary
    /// (a non-letter on either side or start/end of string).
    /// </summary>
    public static IReadOnlyDictionary<string, string> KnownPhraseFixes => HardPhraseFixes;

    /// <summary>
    /// Public read-only set of suffix fragments used to disqualify spurious dict
    /// matches during run-merge validation. Only a tiny corpus today; extending it
    /// must preserve deterministic behaviour and never widen scope past OCR-010S.
    /// </summary>
    public static IReadOnlySet<string> KnownSuffixFragments => SuffixFragments;

    private static readonly Dictionary<string, string> HardPhraseFixes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["press uring"] = "pressuring",
        ["swallow ing"] = "swallowing",
        ["swallow ing the"] = "swallowing the",
        ["over geared"] = "overgeared",
        ["go ing"] = "going",
        ["th ought"] = "thought",
        ["w ith"] = "with",
        ["bleed ing"] = "bleeding",
        ["sw allow"] = "swallow",
        ["pre ssuring"] = "pressuring",
    };

    /// <summary>
    /// Suffix fragments: when the right-hand piece of a pair is one of these, the
    /// pair may be merged even if both pieces are dictionary words on their own.
    /// </summary>
    private static readonly HashSet<string> SuffixFragments = new(StringComparer.OrdinalIgnoreCase)
    {
        "uring",
        "ing",
        "ed",
        "ly",
        "tion",
        "sion",
        "ment",
        "ness",
        "able",
        "ible",
        "ize",
        "ise",
        "ingt",
        "ier",
    };

    /// <summary>
    /// Diagnostic record of one rewrite.
    /// </summary>
    public readonly record struct Result(
        string Input,
        string Output,
        int MergeCount,
        int PhraseFixCount,
        IReadOnlyList<string> Diagnostics);

    /// <summary>
    /// Main entry point. Always safe on null/empty input (returns empty result).
    /// </summary>
    public static Result Merge(string repaired, string raw, ISet<string> dict)
    {
        if (string.IsNullOrEmpty(repaired) || dict is null)
        {
            // A null repaired string comes back as empty in both Input and Output, and no
            // diagnostics are written; a null dict returns the input unchanged.
            return new Result(repaired ?? string.Empty, repaired ?? string.Empty, 0, 0, Array.Empty<string>());
        }

        var diagnostics = new List<string>();

        // Pass 1: possessive split — Bra'sOverlord → Bra's Overlord.
        var afterPossessive = SplitPossessives(repaired, dict, diagnostics, out var splitCount);

        // Pass 2: hard phrase fixes — press uring → pressuring, swallow ing → swallowing, etc.
        var afterPhrase = ApplyHardPhraseFixes(afterPossessive, diagnostics, out var phraseFixCount);
        // Possessive splits are folded into the phrase-fix count, so Result.PhraseFixCount counts
        // the work of pass 1 and pass 2 together, and MergeCount counts pass 3 and pass 4
        // together.
        phraseFixCount += splitCount;

        // Pass 3: adjacent split merge with raw-aligned dictionary guard. Its raw form keeps the
        // spaces, so two words the raw text held apart never count as raw-aligned.
        var rawNormalized = NormalizeForAlignment(raw ?? string.Empty);
        var afterMerge = MergeAdjacentSplits(
            afterPhrase,
            NormalizeForAlignment(raw ?? string.Empty, keepSpaces: true),
            dict,
            diagnostics,
            out var mergeCount);

        // Pass 4: join-and-re-DP fallback. When pass 3 left a run of 2+ consecutive
        // alpha tokens whose joined form is raw-aligned, re-partition the joined
        // form via the dictionary DP.
        var afterReDp = JoinAndReDpFallback(
            afterMerge,
            rawNormalized,
            dict,
            diagnostics,
            out var reDpCount);
        mergeCount += reDpCount;

        // Token counts are taken on the pass-1 input and the final output, so this line shows the
        // net effect of all four passes.
        var tokensBefore = CountAlphaTokens(repaired);
        var tokensAfter = CountAlphaTokens(afterReDp);
        diagnostics.Add(
            $"[ocr-repair] post_merge tokensBefore={tokensBefore} " +
            $"tokensAfter={tokensAfter} merges={mergeCount} " +
            $"phraseFixes={phraseFixCount}");

        return new Result(repaired, afterReDp, mergeCount, phraseFixCount, diagnostics);
    }

    /// <summary>
    /// Pass 1. Splits `Bra'sOverlord` into `Bra's Overlord` when a letter is
    /// followed by `'s`/`'S` and then a >= 4-letter alphabetic run that is either
    /// in the dictionary (lowercased) or is split into several words by
    /// <see cref="PostOcrEnglishSpacingRepair"/>.
    /// </summary>
    private static string SplitPossessives(
        string input,
        ISet<string> dict,
        List<string> diagnostics,
        out int splitCount)
    {
        splitCount = 0;
        if (string.IsNullOrEmpty(input)) return input;

        var sb = new StringBuilder(input.Length + 4);
        int i = 0;
        int len = input.Length;
        while (i < len)
        {
            char c = input[i];
            if (c == '\'' && i + 1 < len)
            {
                // Possessive: look for "'s" or "'S" immediately followed by an
                // alphabetic run that resolves to a single dictionary word, OR a
                // token that the PostOcrEnglishSpacingRepair DP can split into 2+
                // dictionary words (e.g. `'sOverlord` → `'s Overlord`).
                if ((input[i + 1] == 's' || input[i + 1] == 'S') &&
                    i > 0 && IsLetter(input[i - 1]))
                {
                    int j = i + 2;
                    if (j < len && IsLetter(input[j]))
                    {
                        int end = j;
                        while (end < len && IsLetter(input[end])) end++;
                        int runLen = end - j;
                        // Runs shorter than 4 letters are never split, so short possessive tails
                        // such as "'sit" stay joined.
                        if (runLen >= 4)
                        {
                            var run = input.Substring(j, runLen);
                            // Direct single-word dict match.
                            if (dict.Contains(run.ToLowerInvariant()))
                            {
                                var apostSym = input[i + 1];
                                sb.Append('\'');
                                sb.Append(apostSym);
                                sb.Append(' ');
                                sb.Append(run);
                                splitCount++;
                                diagnostics.Add(
                                    $"[ocr-repair] possessive_split before=\"'{apostSym}{run}\" " +
                                    $"after=\"'{apostSym} {run}\"");
                                // Setting i to the end of the letter run skips the whole consumed
                                // run, so the same apostrophe cannot trigger a second split.
                                i = end;
                                continue;
                            }
                            // DP fallback — split run into 2+ dict words.
                            var dpResult = PostOcrEnglishSpacingRepair.Repair(run);
                            // The output must differ from the run, so a DP "repair" that only
                            // returns the same text is not counted as a split.
                            if (dpResult.RepairApplied && dpResult.RepairedText != run)
                            {
                                var apostSym = input[i + 1];
                                sb.Append('\'');
                                sb.Append(apostSym);
                                sb.Append(' ');
                                sb.Append(dpResult.RepairedText);
                                splitCount++;
                                diagnostics.Add(
                                    $"[ocr-repair] possessive_split before=\"'{apostSym}{run}\" " +
                                    $"after=\"'{apostSym} {dpResult.RepairedText}\"");
                                i = end;
                                continue;
                            }
                        }
                    }
                }
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Pass 2. Applies hard, documented phrase fixes for OCR garbage the DP cannot
    /// recover. The fixes are matched at WORD BOUNDARIES (start/end of string or a
    /// non-letter) so that a key inside a longer word is never substituted.
    /// Longer keys are applied first.
    /// </summary>
    private static string ApplyHardPhraseFixes(string input, List<string> diagnostics, out int phraseFixCount)
    {
        phraseFixCount = 0;
        if (string.IsNullOrEmpty(input)) return input;

        var sb = new StringBuilder(input);
        // Longer keys are applied first so that "swallow ing the" wins over its prefix "swallow
        // ing"; OrderByKeyLengthDesc returns a copied list, so HardPhraseFixes is never modified
        // while it is being iterated.
        foreach (var kvp in OrderByKeyLengthDesc(HardPhraseFixes))
        {
            int startAt = 0;
            while (true)
            {
                int idx = IndexOfWordBoundary(sb, kvp.Key, startAt);
                if (idx < 0) break;
                var before = sb.ToString(idx, kvp.Key.Length);
                var after = ApplyCasing(before, kvp.Value);
                sb.Remove(idx, kvp.Key.Length);
                sb.Insert(idx, after);
                diagnostics.Add($"[ocr-repair] phrase_fix before=\"{before}\" after=\"{after}\"");
                phraseFixCount++;
                // Scanning resumes after the inserted replacement so that a replacement containing
                // its own key can never be matched again and loop forever.
                startAt = idx + after.Length;
            }
        }
        return sb.ToString();
    }

    private static IEnumerable<KeyValuePair<string, string>> OrderByKeyLengthDesc(Dictionary<string, string> map)
    {
        var list = new List<KeyValuePair<string, string>>(map);
        // List.Sort is not stable, so the relative order of keys with equal length is not
        // guaranteed; the keys of one length must not overlap each other.
        list.Sort((a, b) => b.Key.Length.CompareTo(a.Key.Length));
        return list;
    }

    /// <summary>
    /// Finds the first occurrence of <paramref name="needle"/> in the StringBuilder
    /// contents that sits next to a non-letter character (start, end, whitespace,
    /// or punctuation). Letters IMMEDIATELY adjacent to the needle would mean the
    /// needle is part of a larger word and therefore must not be substituted.
    /// </summary>
    private static int IndexOfWordBoundary(StringBuilder hay, string needle, int startAt)
    {
        if (needle.Length == 0 || hay.Length == 0) return -1;
        // The builder is copied into a string on every call, so each replacement costs a full copy
        // of the text.
        var str = hay.ToString();
        int searchStart = startAt;
        while (searchStart <= str.Length - needle.Length)
        {
            var found = str.IndexOf(needle, searchStart, StringComparison.OrdinalIgnoreCase);
            if (found < 0) return -1;
            bool leftBoundary = found == 0 || !IsLetter(str[found - 1]);
            int end = found + needle.Length;
            bool rightBoundary = end == str.Length || !IsLetter(str[end]);
            if (leftBoundary && rightBoundary)
            {
                return found;
            }
            // After a boundary miss the search moves forward one character, not the needle length,
            // so an overlapping later occurrence can still be found.
            searchStart = found + 1;
        }
        return -1;
    }

    /// <summary>
    /// Pass 3. Adjacent token merging across pure-space separators.
    ///
    /// Triples (`A` + `B` + `C`) are tried first: the merged form must be a
    /// dictionary word AND appear in the raw text without whitespace.
    ///
    /// Pairs follow: the merged form must be a dictionary word, and is rejected
    /// when it is not raw-aligned while both pieces are dict words on their own
    /// and the right piece is not a suffix fragment.
    /// </summary>
    private static string MergeAdjacentSplits(
        string input,
        string rawNormalized,
        ISet<string> dict,
        List<string> diagnostics,
        out int mergeCount)
    {
        mergeCount = 0;
        if (string.IsNullOrEmpty(input)) return input;

        // Tokenise by splitting on non-letters, preserving separator info.
        var pieces = Tokenize(input);

        bool progress = true;
        int safety = 0;
        while (progress && safety++ < 16)
        {
            progress = false;

            // Pass 3a — try to merge triples first (A + B + C → "ABC") when alpha-only
            // AND the merged token is itself in the dictionary.
            for (int i = FirstTokenIndex(pieces); i + 4 < pieces.Count; i += 2)
            {
                // Three consecutive alpha tokens (idx i, i+2, i+4) with separators between.
                if (!pieces[i].IsToken || !pieces[i + 2].IsToken || !pieces[i + 4].IsToken) continue;
                if (!IsPureSpaceSeparator(pieces[i + 1]) || !IsPureSpaceSeparator(pieces[i + 3])) continue;

                var a = pieces[i].Text;
                var b = pieces[i + 2].Text;
                var c = pieces[i + 4].Text;
                if (!IsAlpha(a) || !IsAlpha(b) || !IsAlpha(c)) continue;

                var mergedTriple = (a + b + c).ToLowerInvariant();
                // A triple is merged only when it is both raw-aligned and a dict word; unlike
                // pairs, there is no suffix-fragment exception for triples.
                if (rawNormalized.Contains(mergedTriple, StringComparison.OrdinalIgnoreCase)
                    && dict.Contains(mergedTriple))
                {
                    var rawMerged = $"{a} {b} {c}";
                    var casing = ApplyCasing(rawMerged, a + b + c);
                    pieces[i] = new Piece(casing, IsToken: true);
                    pieces.RemoveRange(i + 1, 4);
                    diagnostics.Add(
                        $"[ocr-repair] merge_split_word rawHit=true " +
                        $"before=\"{rawMerged}\" after=\"{casing}\" " +
                        $"reason=valid_joined_word_triple");
                    mergeCount++;
                    progress = true;
                    // After every merge the list is rescanned from the start, because RemoveRange
                    // shifts later indices; the 16-iteration cap bounds the total merges each pass
                    // can make on one input.
                    break;
                }
            }
            // Triples get priority: as long as some triple merges, no pair is tried, so "a b c" is
            // not first reduced to "ab c".
            if (progress) continue;

            // Pass 3b — pairs.
            for (int i = FirstTokenIndex(pieces); i + 2 < pieces.Count; i += 2)
            {
                if (!pieces[i].IsToken || !pieces[i + 2].IsToken) continue;
                if (!IsPureSpaceSeparator(pieces[i + 1])) continue;

                var left = pieces[i].Text;
                var right = pieces[i + 2].Text;
                if (!IsAlpha(left) || !IsAlpha(right)) continue;

                var merged = (left + right).ToLowerInvariant();
                var rawHit = rawNormalized.Contains(merged, StringComparison.OrdinalIgnoreCase);
                var inDict = dict.Contains(merged);

                if (!inDict) continue; // not a real word — skip

                // When raw did NOT contain the merged form, refuse to merge if
                // both pieces are already legitimate dict words AND right is not
                // a "suffix fragment" (ing, ed, etc.) — those are strong signals
                // the OCR intended them as separate words.
                var leftInDict = dict.Contains(left.ToLowerInvariant());
                var rightInDict = dict.Contains(right.ToLowerInvariant());
                var rightIsSuffix = IsSuffixFragment(right);
                bool bothLegit = leftInDict && rightInDict && !rightIsSuffix;
                // Example: "Parry swing" is not merged into "parryswing" unless the raw text
                // contains that form, because both halves are dict words and "swing" is not a
                // suffix fragment; "swallow ing" would merge because "ing" is one.
                if (bothLegit && !rawHit) continue;

                var rawMerged = left + " " + right;
                var casing = ApplyCasing(rawMerged, left + right);
                pieces[i] = new Piece(casing, IsToken: true);
                pieces.RemoveRange(i + 1, 2);
                diagnostics.Add(
                    $"[ocr-repair] merge_split_word rawHit={rawHit.ToString().ToLowerInvariant()} " +
                    $"before=\"{rawMerged}\" after=\"{casing}\" " +
                    $"reason=valid_joined_word");
                mergeCount++;
                progress = true;
                break;
            }
        }

        // Reconstruct the string from tokens and separators in order.
        var sb = new StringBuilder(input.Length);
        foreach (var p in pieces) sb.Append(p.Text);
        return sb.ToString();
    }

    /// <summary>
    /// Pass 4 — join-and-re-DP fallback.
    ///
    /// Looks for runs of 4, then 3, then 2 consecutive alpha pieces separated only
    /// by spaces, where not every piece is a dictionary word and the
    /// concatenation is raw-aligned. The concatenation is re-partitioned via the
    /// DP and replaces the run when it yields fewer tokens than the run had.
    /// </summary>
    private static string JoinAndReDpFallback(
        string input,
        string rawNormalized,
        ISet<string> dict,
        List<string> diagnostics,
        out int reDpCount)
    {
        reDpCount = 0;
        if (string.IsNullOrEmpty(input)) return input;
        // With no raw text there is nothing to align against, so pass 4 never changes anything;
        // pass 3 still runs, but without raw text it merges a pair only when the pair is not two
        // standalone dict words or the right piece is a suffix fragment.
        if (string.IsNullOrEmpty(rawNormalized)) return input;

        var pieces = Tokenize(input);

        bool progress = true;
        int safety = 0;
        while (progress && safety++ < 16)
        {
            progress = false;
            // Look for run of 2+ consecutive alpha tokens.
            for (int runLen = 4; runLen >= 2; runLen--)
            {
                int runTokens = runLen * 2 - 1; // pieces in the run, separators included
                for (int i = FirstTokenIndex(pieces); i + runTokens - 1 < pieces.Count; i += 2)
                {
                    if (TryReDpMerge(pieces, i, runLen, rawNormalized, dict, diagnostics))
                    {
                        reDpCount++;
                        progress = true;
                        break;
                    }
                }
                if (progress) break;
            }
        }

        var sb = new StringBuilder(input.Length);
        foreach (var p in pieces) sb.Append(p.Text);
        return sb.ToString();
    }

    /// <summary>
    /// Try to join N consecutive alpha pieces starting at <paramref name="startIdx"/>
    /// and re-DP the joined form. Returns true if a merge happened.
    /// </summary>
    private static bool TryReDpMerge(
        List<Piece> pieces,
        int startIdx,
        int runLen,
        string rawNormalized,
        ISet<string> dict,
        List<string> diagnostics)
    {
        // Collect concatenation, refuse if any piece is not alpha or any
        // separator between them is not pure whitespace (e.g. punctuation
        // would also kill the run).
        int alphaCount = 0;
        int dictHits = 0;
        var sb = new StringBuilder();
        for (int k = 0; k < runLen; k++)
        {
            int idx = startIdx + k * 2;
            if (idx >= pieces.Count) return false;
            var p = pieces[idx];
            if (!p.IsToken || !IsAlpha(p.Text)) return false;
            alphaCount++;
            sb.Append(p.Text);
            if (dict.Contains(p.Text.ToLowerInvariant())) dictHits++;
            if (k < runLen - 1)
            {
                int sepIdx = startIdx + k * 2 + 1;
                if (sepIdx >= pieces.Count) return false;
                if (!IsPureSpaceSeparator(pieces[sepIdx])) return false;
            }
        }
        // A run in which every piece is already a dictionary word is left alone, so pass 4 can
        // never undo a pair that pass 3 refused to merge as two legitimate words.
        if (alphaCount == dictHits) return false; // already fully recognised.

        var joined = sb.ToString().ToLowerInvariant();
        if (!rawNormalized.Contains(joined, StringComparison.OrdinalIgnoreCase)) return false;

        // Re-DP the joined form.
        var dpResult = PostOcrEnglishSpacingRepair.Repair(sb.ToString());
        // Both tests must fail before the run is rejected: a joined form that is itself a dict
        // word is kept even when the DP reports no repair, and in that case RepairedText is taken
        // as the replacement.
        if (!dpResult.RepairApplied && !dict.Contains(joined))
        {
            return false; // unrecognisable run — leave it.
        }

        // DP must have produced at least one alpha token.
        var dpTokenCount = CountAlphaTokens(dpResult.RepairedText);
        if (dpTokenCount < 1) return false;

        // The DP result must use fewer tokens than the original joined run —
        // otherwise there's no benefit.
        if (dpTokenCount >= runLen) return false;

        // Apply casing from the leftmost original piece.
        var before = pieces[startIdx].Text;
        // Only the casing of the leftmost piece is copied onto the whole DP output, so "ThOught"
        // style mixed casing in later pieces is lost.
        var casing = ApplyCasing(before, dpResult.RepairedText);

        // Original run text, for diagnostics.
        var rawJoined = string.Join(" ", Enumerable.Range(0, runLen).Select(k => pieces[startIdx + k * 2].Text));

        // Replace the run tokens + inner separators with the DP-partitioned pieces.
        var replacement = Tokenize(casing);
        int removeCount = runLen * 2 - 1;
        pieces.RemoveRange(startIdx, removeCount);
        pieces.InsertRange(startIdx, replacement);

        diagnostics.Add(
            $"[ocr-repair] re_dp_merge rawHit=true before=\"{rawJoined}\" " +
            $"after=\"{casing}\" reason=join_and_re_dp_partition");
        return true;
    }

    /// <summary>
    /// Splits a string into a list of alternating text chunks: alpha chunks
    /// (token) and non-alpha chunks (separators).
    /// </summary>
    private static List<Piece> Tokenize(string input)
    {
        var list = new List<Piece>();
        var sb = new StringBuilder();
        // Null marks that no character has been read yet; an empty input gives an empty list.
        bool? currentIsToken = null;

        for (int i = 0; i < input.Length; i++)
        {
            bool isAlpha = IsLetter(input[i]);
            if (currentIsToken is null)
            {
                currentIsToken = isAlpha;
                sb.Append(input[i]);
                continue;
            }
            if (currentIsToken == isAlpha)
            {
                sb.Append(input[i]);
            }
            else
            {
                list.Add(new Piece(sb.ToString(), currentIsToken.Value));
                sb.Clear();
                sb.Append(input[i]);
                currentIsToken = isAlpha;
            }
        }
        if (sb.Length > 0)
            list.Add(new Piece(sb.ToString(), currentIsToken.GetValueOrDefault()));

        return list;
    }

    /// <summary>
    /// Only the ASCII space counts; a tab, newline or any punctuation between tokens blocks
    /// merging.
    /// </summary>
    private static bool IsPureSpaceSeparator(Piece p) =>
        !p.IsToken && p.Text.Length > 0 && AllSpaces(p.Text);

    private static int FirstTokenIndex(List<Piece> pieces) =>
        pieces.Count > 0 && !pieces[0].IsToken ? 1 : 0;

    private static bool AllSpaces(string s)
    {
        for (int i = 0; i < s.Length; i++)
            if (s[i] != ' ') return false;
        return true;
    }

    private static bool IsAlpha(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        for (int i = 0; i < s.Length; i++)
            if (!IsLetter(s[i])) return false;
        return true;
    }

    /// <summary>
    /// Only ASCII letters count, so accented letters act as separators in every pass.
    /// </summary>
    private static bool IsLetter(char c) =>
        (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z');

    private static bool IsSuffixFragment(string s) => SuffixFragments.Contains(s);

    /// <summary>
    /// Keep only lowercased letters of a raw OCR string for substring alignment
    /// comparison (apostrophes or whitespace runs cannot break a word). With
    /// <paramref name="keepSpaces"/> each whitespace character stays as a space.
    /// </summary>
    private static string NormalizeForAlignment(string raw, bool keepSpaces = false)
    {
        if (string.IsNullOrEmpty(raw)) return string.Empty;
        var sb = new StringBuilder(raw.Length);
        foreach (var ch in raw)
        {
            if (IsLetter(ch))
                sb.Append(char.ToLowerInvariant(ch));
            else if (keepSpaces && char.IsWhiteSpace(ch))
                sb.Append(' ');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Match the casing of <paramref name="before"/> onto <paramref name="joined"/>:
    /// if before is ALL UPPER, uppercase joined; if before is ALL LOWER, lowercase
    /// joined; otherwise (mixed) capitalise joined when the first letter of before
    /// is upper case, else leave joined as is.
    /// </summary>
    private static string ApplyCasing(string before, string joined)
    {
        if (string.IsNullOrEmpty(before)) return joined;

        bool anyUpper = false;
        bool anyLower = false;
        int firstAlphaIdx = -1;
        for (int i = 0; i < before.Length; i++)
        {
            char c = before[i];
            if (c >= 'A' && c <= 'Z')
            {
                anyUpper = true;
                if (firstAlphaIdx < 0) firstAlphaIdx = i;
            }
            else if (c >= 'a' && c <= 'z')
            {
                anyLower = true;
                if (firstAlphaIdx < 0) firstAlphaIdx = i;
            }
        }

        // Example: before "SW ALLOW" (all upper) turns "swallow" into "SWALLOW"; before "go ing"
        // (all lower) gives "going".
        if (anyUpper && !anyLower) return joined.ToUpperInvariant();
        if (anyLower && !anyUpper) return joined.ToLowerInvariant();

        // Mixed — preserve casing at first alpha letter; lowercase the rest.
        if (firstAlphaIdx >= 0 && before[firstAlphaIdx] >= 'A' && before[firstAlphaIdx] <= 'Z')
        {
            if (joined.Length == 0) return joined;
            var sb = new StringBuilder(joined.Length);
            sb.Append(char.ToUpperInvariant(joined[0]));
            if (joined.Length > 1)
                sb.Append(joined.Substring(1).ToLowerInvariant());
            return sb.ToString();
        }
        // When before has no ASCII letters at all, joined is returned unchanged.
        return joined;
    }

    /// <summary>
    /// Count contiguous runs of letters.
    /// </summary>
    private static int CountAlphaTokens(string s)
    {
        if (string.IsNullOrEmpty(s)) return 0;
        int count = 0;
        bool inRun = false;
        foreach (var ch in s)
        {
            if (IsLetter(ch))
            {
                if (!inRun) { count++; inRun = true; }
            }
            else
            {
                inRun = false;
            }
        }
        return count;
    }

    /// <summary>
    /// Lightweight piece record: text + kind (token vs separator).
    /// </summary>
    private readonly record struct Piece(string Text, bool IsToken);
}
