using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Ocr.Models;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Picks the most plausible full-text OCR result from multiple cloud/local engine candidates.
/// </summary>
public static class BrowserOcrCandidateScorer
{
    private static readonly char[] WhitespaceChars = [' ', '\t', '\n', '\r', '\u00A0'];

    private static readonly HashSet<string> CommonEnglishWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "the", "of", "and", "a", "to", "in", "is", "it", "you", "that", "he", "was", "for",
        "on", "are", "with", "as", "at", "be", "this", "from", "or", "have", "an", "they",
        "which", "one", "by", "if", "will", "all", "we", "but", "not", "what", "can", "her",
        "his", "would", "there", "their", "when", "your", "do", "no", "so", "up", "out", "my",
        "me", "us", "him", "she", "its", "than", "into", "about", "after", "video", "image",
        "page", "site",
    };

    public readonly record struct EnglishSpacingMetrics(
        int TokenCount,
        int LongTokenCount,
        double AverageTokenLength,
        int MaxTokenLength,
        double GluedWordRatio,
        double DictionaryWordCoverage);

    public static EnglishSpacingMetrics ComputeEnglishSpacingMetrics(string? text)
    {
        // Blank text yields all zeros, which IsEnglishGluedText reports as "no_tokens" and not as
        // glued.
        if (string.IsNullOrWhiteSpace(text)) return new EnglishSpacingMetrics(0, 0, 0, 0, 0, 0);

        var letterTokens = new List<string>(text.Length / 4 + 8);
        var current = new System.Text.StringBuilder(text.Length);

        foreach (var ch in text)
        {
            // Only ASCII letters build tokens. Digits, apostrophes, accented letters and other
            // scripts split them, so "don't" becomes "don" and "t".
            if (char.IsLetter(ch) && ch < 128)
            {
                current.Append(ch);
                continue;
            }

            if (current.Length > 0)
            {
                letterTokens.Add(current.ToString());
                current.Clear();
            }
        }

        if (current.Length > 0) letterTokens.Add(current.ToString());

        if (letterTokens.Count == 0) return new EnglishSpacingMetrics(0, 0, 0, 0, 0, 0);

        long sumLength = 0;
        var maxLen = 0;
        var longTokens = 0;
        var dictLikeCount = 0;

        foreach (var token in letterTokens)
        {
            var len = token.Length;
            sumLength += len;
            if (len > maxLen) maxLen = len;
            // Tokens of 12 or more letters are treated as probably glued words.
            if (len >= 12) longTokens++;
            if (IsDictionaryLikeToken(token)) dictLikeCount++;
        }

        var avg = (double)sumLength / letterTokens.Count;
        var glued = (double)longTokens / letterTokens.Count;
        var dictCoverage = (double)dictLikeCount / letterTokens.Count;

        return new EnglishSpacingMetrics(
            letterTokens.Count,
            longTokens,
            avg,
            maxLen,
            glued,
            dictCoverage);
    }

    public static bool IsEnglishGluedText(string? text, out EnglishSpacingMetrics metrics, out string reason)
    {
        metrics = ComputeEnglishSpacingMetrics(text);
        if (metrics.TokenCount == 0)
        {
            reason = "no_tokens";
            return false;
        }

        // The checks run in this order and the reason names only the first one that fails.
        if (metrics.AverageTokenLength > 14.0)
        {
            reason = "avg_token_too_long";
            return true;
        }

        if (metrics.MaxTokenLength > 28)
        {
            reason = "max_token_too_long";
            return true;
        }

        if (metrics.GluedWordRatio > 0.35)
        {
            reason = "glued_word_ratio_high";
            return true;
        }

        if (metrics.DictionaryWordCoverage < 0.6)
        {
            reason = "dict_coverage_low";
            return true;
        }

        reason = "ok";
        return false;
    }

    private static bool IsDictionaryLikeToken(string letterToken)
    {
        // Tokens outside 2..10 letters never count as dictionary-like, even "a", which is in the
        // word list.
        if (letterToken.Length is < 2 or > 10) return false;

        if (CommonEnglishWords.Contains(letterToken)) return true;

        var hasVowel = false;
        var consonantRun = 0;
        // The run starts at 1, so three equal letters in a row ("aaa") reject the token.
        var sameRun = 1;
        var prevLower = '\0';
        foreach (var ch in letterToken)
        {
            var lower = char.ToLowerInvariant(ch);
            if (IsEnglishVowelLower(lower))
            {
                hasVowel = true;
                consonantRun = 0;
            }
            else
            {
                consonantRun++;
                // Four consonants in a row reject the token. Since 'y' counts as a vowel here,
                // "rhythm" is not cut off by this rule.
                if (consonantRun >= 4)
                    return false;
            }

            if (lower == prevLower)
            {
                sameRun++;
                if (sameRun >= 3)
                    return false;
            }
            else
            {
                sameRun = 1;
            }

            prevLower = lower;
        }

        // Tokens that pass the run rules still need at least one vowel, with 'y' counted as a
        // vowel.
        return hasVowel;
    }

    private static bool IsEnglishVowelLower(char ch) =>
        ch is 'a' or 'e' or 'i' or 'o' or 'u' or 'y';

    public sealed record Score
    {
        /// <summary>Final numeric score (higher is better). 0 when rejected.</summary>
        public required double Value { get; init; }
        public required bool Accepted { get; init; }
        public required int CharCount { get; init; }
        /// <summary>Average OCR region confidence (0.0 to 1.0).</summary>
        public required double AvgConfidence { get; init; }
        /// <summary>Fraction of chars judged garbage (control, PUA, box-drawing); lower is better.</summary>
        public required double GarbageRatio { get; init; }
        /// <summary>Fraction of chars that are letters/digits.</summary>
        public required double LetterRatio { get; init; }
        /// <summary>Fraction of words that look real (len>=2 and 60%+ letter chars).</summary>
        public required double WordLikeRatio { get; init; }
        /// <summary>Penalty for a few stray glyphs of another script inside text dominated by one script.</summary>
        public required double MixedScriptPenalty { get; init; }
        /// <summary>Crop width in pixels; 0 unknown.</summary>
        public required int CropWidth { get; init; }
        /// <summary>Crop height in pixels; 0 unknown.</summary>
        public required int CropHeight { get; init; }
        /// <summary>Crop area in pixels.</summary>
        public int CropArea => CropWidth * CropHeight;
        /// <summary>Number of non-empty text regions reported by the engine.</summary>
        public required int DetectedRegionCount { get; init; }
        /// <summary>Longest line length in characters.</summary>
        public required int LongestLineLength { get; init; }
        /// <summary>Fraction of crop area covered by detected text regions (0..1).</summary>
        public required double TextCoverageRatio { get; init; }
        public required bool HasWhitespace { get; init; }
        public required bool EndsWithTerminator { get; init; }
        public required bool IsAlmostAllLatin { get; init; }
        public required double WordSegmentationRatio { get; init; }
        public required bool HasLeadingGarbage { get; init; }
        /// <summary>
        /// Script-vs-expected-language penalty in [0, 1] when <c>expectedLang</c> is set to a concrete
        /// language. 0 means no penalty (or expectedLang not specified). High values indicate
        /// OCR produced text in the wrong script (e.g. emoji/CJK dribble when English was expected).
        /// </summary>
        public double WrongScriptPenalty { get; init; }
        /// <summary>
        /// True when English candidate shows likely lost word spaces and should be locally repaired.
        /// </summary>
        public bool RepairRequired { get; init; }
        /// <summary>
        /// Extra English-specific penalty applied to Value (already included in Value). 0 otherwise.
        /// </summary>
        public double EnglishSpacingPenalty { get; init; }
        public string? Reason { get; init; }
    }

    /// <summary>
    /// Checks whether a scored candidate is clean and complete enough to be used as is.
    /// </summary>
    public static bool IsGoodEnough(Score s)
    {
        if (!s.Accepted) return false;
        // Being accepted by Compute is not enough; a candidate used as is also needs a score of at
        // least 70.
        if (s.Value < 70) return false;
        // Tighter garbage allowance: manga samples should be near-clean.
        if (s.GarbageRatio > 0.05) return false;
        if (s.LetterRatio < 0.55) return false;
        if (s.MixedScriptPenalty > 0.2) return false;
        // Long, mostly Latin text with no whitespace is treated as lost spacing and not used as
        // is.
        if (s.IsAlmostAllLatin && s.CharCount > 12 && !s.HasWhitespace) return false;
        // Crops of at least 350x70 get the strict checks. Crops of at least 200x40 that miss that
        // size only need 10 or more chars.
        var hasVisualSizeForStrictCheck = s.CropWidth >= 350 && s.CropHeight >= 70;
        var isShortButVisuallyReadable = !hasVisualSizeForStrictCheck && s.CropWidth >= 200 && s.CropHeight >= 40;
        if (hasVisualSizeForStrictCheck)
        {
            // Wide manga/game text blocks should not be satisfied by a one-region
            // single-word OCR result, even if it looks "clean".
            if (s.CharCount < 24) return false;
            // A coverage of 0 means unknown and skips this check. Any known coverage below 25%
            // fails.
            if (s.TextCoverageRatio > 0 && s.TextCoverageRatio < 0.25) return false;
            // Without a closing terminator, a strict-size crop needs at least two regions.
            if (!s.EndsWithTerminator && (s.DetectedRegionCount < 2 || s.CharCount < 24))
                return false;
        }
        else if (isShortButVisuallyReadable && s.CharCount < 10)
        {
            // Allow short labels like "IMP" in tall/narrow UI crops, but reject tiny
            // short noise strings on wide manga blocks.
            return false;
        }
        // Crops 60 px or taller with exactly one detected region are rejected. Zero regions,
        // meaning none were reported, does not trigger this.
        if (s.CropHeight >= 60 && s.DetectedRegionCount > 0 && s.DetectedRegionCount < 2)
            return false;
        return true;
    }

    /// <param name="text">Full combined text.</param>
    /// <param name="regions">Engine-reported regions or null.</param>
    /// <param name="cropWidth">Crop width in pixels; 0 unknown.</param>
    /// <param name="cropHeight">Crop height in pixels; 0 unknown.</param>
    /// <param name="textCoverageRatio">Fraction of crop area covered by text regions (0..1).</param>
    /// <param name="expectedLang">
    /// Optional language code (e.g. "en", "ja") used to penalize candidates whose script and
    /// letter distribution don't match the expected language. When null or "auto", no
    /// script mismatch penalty is applied — the scorer ranks candidates by general quality only.
    /// </param>
    public static Score Compute(
        string? text,
        IReadOnlyList<OcrTextRegion>? regions,
        int cropWidth = 0,
        int cropHeight = 0,
        double textCoverageRatio = 0,
        string? expectedLang = null,
        bool isMangaRoute = false,
        bool isManualLangOverride = false)
    {
        // All counts use the trimmed text, so leading and trailing whitespace never affects
        // length, ratios or terminator detection.
        var t = (text ?? string.Empty).Trim();
        if (t.Length == 0)
        {
            return new Score
            {
                Value = 0,
                Accepted = false,
                CharCount = 0,
                AvgConfidence = 0,
                GarbageRatio = 0,
                LetterRatio = 0,
                WordLikeRatio = 0,
                MixedScriptPenalty = 0,
                CropWidth = cropWidth,
                CropHeight = cropHeight,
                DetectedRegionCount = 0,
                LongestLineLength = 0,
                TextCoverageRatio = textCoverageRatio,
                HasWhitespace = false,
                EndsWithTerminator = false,
                IsAlmostAllLatin = false,
                WordSegmentationRatio = 0,
                HasLeadingGarbage = false,
                Reason = "empty",
            };
        }

        var charCount = t.Length;
        var letters = 0;
        var garbage = 0;
        foreach (var ch in t)
        {
            // Digits count as letters. Whitespace and the listed punctuation are never garbage,
            // and other symbols count only if IsLikelyGarbage says so. So most stray symbols lower
            // the letter ratio without raising the garbage ratio.
            if (char.IsLetterOrDigit(ch)) letters++;
            else if (!char.IsWhiteSpace(ch) && !IsAcceptablePunctuation(ch) && IsLikelyGarbage(ch))
                garbage++;
        }

        var letterRatio = charCount > 0 ? (double)letters / charCount : 0;
        var garbageRatio = charCount > 0 ? (double)garbage / charCount : 0;

        // Word-like evaluation.
        var words = t.Split(WhitespaceChars, StringSplitOptions.RemoveEmptyEntries);
        var wordCount2 = 0;
        var wordCount2Target = 0;
        var commonWordHits = 0;
        foreach (var w in words)
        {
            if (w.Length < 2) continue;
            var lw = 0;
            foreach (var ch in w) if (char.IsLetterOrDigit(ch)) lw++;
            // A word is word-like when at least 60% of it is letters or digits. "ok!" gives 2/3
            // and passes, while "?!" fails.
            if ((double)lw / w.Length >= 0.6) wordCount2++;

            // Single-char words are skipped but still sit in the denominators below, so "a" or "I"
            // lowers both ratios.
            var stripped = w.Trim('.', ',', ':', ';', '!', '?', '"', '\'', '(', ')', '[', ']', '{', '}');
            if (stripped.Length >= 2 && CommonEnglishWords.Contains(stripped))
                commonWordHits++;
        }

        var wordLikeRatio = words.Length > 0 ? (double)wordCount2 / words.Length : 0;

        // This is the share of whitespace-separated words that are common English words after
        // trimming surrounding punctuation. Glued text like "ItIsTooLate" is one word with no hit,
        // so it scores 0 here.
        var spaceConfidence = words.Length > 0 ? (double)commonWordHits / words.Length : 0;
        var leadingGarbage = HasLeadingLowerThenUpper(t);

        // Mixed-script penalty: a few stray glyphs (1..3) of another script inside text
        // dominated by one script are treated as OCR misreads.
        // Count script buckets.
        var latinCount = 0; var cjkCount = 0; var thaiCount = 0;
        foreach (var ch in t)
        {
            if (IsLatinLetter(ch)) latinCount++;
            else if (IsCjk(ch)) cjkCount++;
            else if (IsThai(ch)) thaiCount++;
        }

        var totalSignificant = latinCount + cjkCount + thaiCount;
        var mixedPenalty = 0.0;
        // The minority is the sum of the two smaller buckets, and the dominant script needs at
        // least 5 glyphs. With 20 Latin and 2 Thai the share is 2/22 ≈ 0.09 < 0.15, giving a
        // penalty of 0.09, or about 5.5 points at weight 60. With 4 or more minority glyphs there
        // is no penalty.
        if (totalSignificant > 0 && letters > 0)
        {
            var maxSig = Math.Max(latinCount, Math.Max(cjkCount, thaiCount));
            var minSig = totalSignificant - maxSig;
            // Penalize only when the dominant script is meaningful and the minority
            // is tiny (1..3 glyphs) but non-zero.
            var isLatinIntrusion = maxSig >= 5 && minSig >= 1 && minSig <= 3
                                    && (double)minSig / totalSignificant < 0.15;
            if (isLatinIntrusion)
                mixedPenalty = (double)minSig / totalSignificant;
        }

        // Average confidence.
        double avgConf = 0;
        if (regions != null && regions.Count > 0)
        {
            var sig = regions.Where(r => !string.IsNullOrWhiteSpace(r.Text)).ToList();
            // Only regions with text count toward the average, and 0 is kept when no region has
            // text.
            if (sig.Count > 0) avgConf = sig.Average(r => r.Confidence);
        }

        // Script-vs-expected-language mismatch.
        OcrScriptLanguageGuard.ScriptRatios? ratios = null;
        double wrongScriptPenalty = 0;
        if (!string.IsNullOrWhiteSpace(expectedLang))
        {
            ratios = OcrScriptLanguageGuard.ComputeRatios(t);
            wrongScriptPenalty = ComputeWrongScriptPenaltyFromRatios(expectedLang!, ratios);
        }

        // Reject garbage.
        var accepted = true;
        var reason = new List<string>(4);
        if (letterRatio < 0.25) { accepted = false; reason.Add("letter_ratio_too_low"); }
        else if (garbageRatio > 0.30) { accepted = false; reason.Add("too_many_garbage_chars"); }
        // The strict script rejections apply only when an expected language was given and the
        // guard counted at least 4 chars. Any nonzero wrong-script penalty then rejects outright,
        // on top of the score weight.
        if (ratios != null && ratios.TotalChars >= 4)
        {
            if (wrongScriptPenalty > 0) { accepted = false; reason.Add("wrong_script"); }
            var exp = (expectedLang ?? string.Empty).Trim().ToLowerInvariant();
            if (exp == "en" || exp == "latin")
            {
                if (ratios.NonLatinForeignScripts > 0.20)
                {
                    accepted = false;
                    reason.Add("non_latin_output");
                }
                if (ratios.Latin < 0.70)
                {
                    accepted = false;
                    reason.Add("latin_ratio_low");
                }
            }
        }
        var rejectReason = reason.Count == 0 ? null : string.Join(",", reason);

        // Final score: reward length, confidence, letter-ness, word-likeness;
        // punish garbage, glitch script mixes, and wrong-script output.
        // charCount weight up (manga/game lines are long); cap at 80 to avoid runaway.
        // Hard penalty when OCR drops spaces between words ("ItIsTooLate!").
        var lenBonus = Math.Min(charCount, 80); // length bonus (0..80)
        var confB = avgConf * 25;                     // confidence bonus (0..25)
        var letterB = letterRatio * 15;                // letter-like bonus
        var garbageP = garbageRatio * 80;                // heavier than letterB
        var wordB = wordLikeRatio * 10;
        var mixedP = mixedPenalty * 60;                // heavier: glitch Latin inside foreign script should lose
        var segmentB = spaceConfidence * 25;           // reward multi-word English segmentation
        var leadingP = leadingGarbage ? 25 : 0;          // lowercase-then-uppercase start
        var allLatinP = (latinCount + cjkCount + thaiCount) > 0
                        && (double)latinCount / (latinCount + cjkCount + thaiCount) >= 0.8
                        && charCount > 12;
        var noWhitespace = false;
        foreach (var ch in t) if (char.IsWhiteSpace(ch)) { noWhitespace = true; break; }
        // The flag from the loop above is true once any whitespace is found. So this 25-point
        // penalty applies only to text longer than 12 chars, at least 80% Latin among counted
        // scripts, and with no whitespace at all.
        var allLatinLongNoSpaceP = allLatinP && !noWhitespace ? 25 : 0;
        var wrongScriptP = wrongScriptPenalty * 60;    // heavier: mixed-CJK/exclamation outputs must lose when English expected

        var shouldRepair = false;
        var spacingPenaltyValue = 0.0;

        // The spacing penalty needs exactly "en" (case-insensitive, untrimmed). The rejection
        // block above also takes "latin" after trimming, so "latin" can reject but never adds a
        // spacing penalty.
        var enablePenalty =
            string.Equals(expectedLang, "en", StringComparison.OrdinalIgnoreCase);

        if (enablePenalty)
        {
            var glued = ComputeEnglishSpacingMetrics(t);
            if (glued.TokenCount > 0)
            {
                if (glued.AverageTokenLength > 14.0)
                {
                    // Each excess is scaled and capped. An average token length of 20 adds
                    // (20-14)*1.5 = 9, and the cap of 15 is reached at 24.
                    spacingPenaltyValue += Math.Min(15, (glued.AverageTokenLength - 14.0) * 1.5);
                    shouldRepair = true;
                }
                if (glued.MaxTokenLength > 28)
                {
                    spacingPenaltyValue += Math.Min(10, (glued.MaxTokenLength - 28) * 1.0);
                    shouldRepair = true;
                }
                if (glued.GluedWordRatio > 0.35)
                {
                    // A glued ratio of 0.6 adds (0.6-0.35)*30 = 7.5. The cap of 15 is reached at
                    // 0.85.
                    spacingPenaltyValue += Math.Min(15, (glued.GluedWordRatio - 0.35) * 30.0);
                    shouldRepair = true;
                }
                if (glued.DictionaryWordCoverage < 0.6)
                {
                    // A dictionary coverage of 0.3 adds (0.6-0.3)*30 = 9. Coverage 0 adds 18,
                    // capped to 15.
                    spacingPenaltyValue += Math.Min(15, (0.6 - glued.DictionaryWordCoverage) * 30.0);
                    shouldRepair = true;
                }
                // "Hi.There,you" counts 2 misses and adds 6 points. Four or more misses hit the
                // cap of 10.
                var punctNoSpace = CountMissingSpaceAfterPunct(t);
                if (punctNoSpace > 0)
                {
                    spacingPenaltyValue += Math.Min(10, punctNoSpace * 3.0);
                    shouldRepair = true;
                }
            }
        }

        // A rejected candidate scores 0 whatever its bonuses. An accepted one is clamped at 0, so
        // heavy penalties can never make it negative.
        var scoreAfter = accepted
            ? Math.Max(0, lenBonus + confB + letterB + wordB + segmentB - garbageP - mixedP - leadingP - allLatinLongNoSpaceP - wrongScriptP - spacingPenaltyValue)
            : 0;

        // The minimum-score gate runs only when both crop sides are known and at least 200x40. A
        // width or height of 0 means unknown and skips the gate, so small or unsized crops keep
        // any positive score.
        var isSmallOrUnknownCrop = cropWidth <= 0 || cropHeight <= 0 || cropWidth < 200 || cropHeight < 40;
        // The bar rises from 70 to 75 on the manga route and to 80 with a manual language
        // override, which beats the manga flag when both are set. A score of 72 passes by default
        // but is rejected on manga pages.
        var minScore = isManualLangOverride ? 80.0 : isMangaRoute ? 75.0 : 70.0;
        if (accepted && !isSmallOrUnknownCrop && scoreAfter < minScore)
        {
            accepted = false;
            reason.Add("score_below_min");
        }
        var finalScore = accepted ? scoreAfter : 0;

        // Rebuilt here because "score_below_min" may have been added after the first join.
        rejectReason = reason.Count == 0 ? null : string.Join(",", reason);

        var regionCount = 0;
        var longestLine = 0;
        if (regions != null && regions.Count > 0)
        {
            foreach (var r in regions)
            {
                if (string.IsNullOrWhiteSpace(r.Text)) continue;
                regionCount++;
                var tt = r.Text.Trim();
                if (tt.Length > longestLine) longestLine = tt.Length;
            }
        }

        var hasWs = false;
        foreach (var ch in t) if (char.IsWhiteSpace(ch)) { hasWs = true; break; }
        bool endsTerm = false;
        // The loop skips trailing whitespace and tests only the last visible char.
        for (var i = t.Length - 1; i >= 0; i--)
        {
            var ch2 = t[i];
            if (char.IsWhiteSpace(ch2)) continue;
            endsTerm = IsSentenceTerminator(ch2);
            break;
        }
        var totalAllCount = latinCount + cjkCount + thaiCount;
        // This uses the same 80% Latin threshold as allLatinP but without the length condition.
        var isAllLatin = totalAllCount > 0 && (double)latinCount / totalAllCount >= 0.8;

        return new Score
        {
            Value = finalScore,
            Accepted = accepted,
            CharCount = charCount,
            AvgConfidence = avgConf,
            GarbageRatio = garbageRatio,
            LetterRatio = letterRatio,
            WordLikeRatio = wordLikeRatio,
            MixedScriptPenalty = mixedPenalty,
            CropWidth = cropWidth,
            CropHeight = cropHeight,
            DetectedRegionCount = regionCount,
            LongestLineLength = longestLine,
            TextCoverageRatio = textCoverageRatio,
            HasWhitespace = hasWs,
            EndsWithTerminator = endsTerm,
            IsAlmostAllLatin = isAllLatin,
            WordSegmentationRatio = spaceConfidence,
            HasLeadingGarbage = leadingGarbage,
            WrongScriptPenalty = wrongScriptPenalty,
            RepairRequired = shouldRepair,
            EnglishSpacingPenalty = spacingPenaltyValue,
            Reason = rejectReason,
        };
    }

    private static int CountMissingSpaceAfterPunct(string t)
    {
        var count = 0;
        for (var i = 0; i < t.Length - 1; i++)
        {
            var c = t[i];
            if (c != ',' && c != '.' && c != ';' && c != ':' && c != '!' && c != '?') continue;
            var next = t[i + 1];
            if ((next >= 'A' && next <= 'Z') || (next >= 'a' && next <= 'z')) count++;
        }

        return count;
    }

    private static bool IsSentenceTerminator(char ch) =>
        ch is '.' or '!' or '?' or '…' or '"' or '\'' or ')' or '」' or '』'
            or '？' or '！' or '⋯' or '。' or '）';

    private static double ComputeWrongScriptPenaltyFromRatios(
        string expectedLang,
        OcrScriptLanguageGuard.ScriptRatios r)
    {
        // Fewer than 4 counted chars never produce a penalty, matching the TotalChars guard in
        // Compute.
        if (r.TotalChars < 4) return 0;
        var e = expectedLang.Trim().ToLowerInvariant();
        // Blank, "auto", "unknown" and any code not listed below all mean no script check.
        if (e.Length == 0 || e == "auto" || e == "unknown") return 0;

        switch (e)
        {
            case "en":
            case "latin":
                var foreign = r.NonLatinForeignScripts;
                if (foreign <= 0.05) return 0;
                if (foreign >= 0.50) return 1.0;
                // The penalty ramps linearly from 0.05 to 0.50 foreign share. At 0.275 it is
                // (0.275-0.05)/0.45 = 0.5.
                return (foreign - 0.05) / 0.45;
            case "ja":
                // Japanese is satisfied by a small kana share (5%) or a larger CJK share (30%).
                // Otherwise a mostly Latin result is fully penalized and anything else gets a
                // fixed 0.6.
                if (r.Kana >= 0.05 || r.Cjk >= 0.30) return 0;
                if (r.Latin >= 0.70) return 1.0;
                return 0.60;
            case "ko":
                if (r.Hangul >= 0.30) return 0;
                // Below 5% of the expected script, a mostly Latin result gets the full penalty and
                // other output gets 0.7. Between 5% and 30% it falls linearly, so Hangul at 0.15
                // gives 0.5.
                if (r.Hangul <= 0.05) return (r.Latin >= 0.5) ? 1.0 : 0.7;
                return (0.30 - r.Hangul) / 0.30;
            case "th":
                if (r.Thai >= 0.30) return 0;
                if (r.Thai <= 0.05) return (r.Latin >= 0.5) ? 1.0 : 0.7;
                return (0.30 - r.Thai) / 0.30;
            case "zh":
            case "zh-cn":
            case "zh-tw":
            case "zh_hans":
            case "zh_hant":
                if (r.Cjk >= 0.30) return 0;
                if (r.Cjk <= 0.05) return (r.Latin >= 0.5) ? 1.0 : 0.7;
                return (0.30 - r.Cjk) / 0.30;
            default:
                return 0;
        }
    }

    public static bool IsMangaPageUrl(string? pageUrl)
    {
        if (string.IsNullOrWhiteSpace(pageUrl)) return false;
        string url;
        // Any exception while trimming or lowering is treated as not a manga page.
        try { url = pageUrl.Trim().ToLowerInvariant(); }
        catch { return false; }
        foreach (var s in new[]
            {
                "asurascans",
                "mangaclash",
                "mangadex",
                "mangakakalot",
                "mangapark",
                "webtoons",
                "mangahub",
                "mangabuddy",
                "mangafire",
                "mangafox",
                "mangareader",
                "mangaowl",
                "manhuaplus",
                "manhuabox",
                "manhwaclan",
                "flamescans",
                "reaperscans",
                "cosmicscans",
                "leviatanscans" })
        {
            if (url.Contains(s)) return true;
        }
        // Generic manga hints.
        if (url.Contains("manga") || url.Contains("manhwa") || url.Contains("manhua")
            || url.Contains("comic") || url.Contains("scans") || url.Contains("scanlation"))
            return true;
        return false;
    }

    private static bool HasLeadingLowerThenUpper(string t)
    {
        // "tItIsTooLate"-style glitch: starts with a lowercase letter followed by an uppercase one.
        if (t.Length < 2) return false;
        var c0 = t[0];
        var c1 = t[1];
        // Only ASCII a-z followed by A-Z counts. Text starting with other scripts or accented
        // letters never matches.
        if (c0 < 'a' || c0 > 'z') return false;
        if (c1 < 'A' || c1 > 'Z') return false;
        return true;
    }

    /// <summary>Latin glyph (A–Z, a–z).</summary>
    private static bool IsLatinLetter(char ch) =>
        (ch >= 'A' && ch <= 'Z') ||
        (ch >= 'a' && ch <= 'z');

    /// <summary>CJK, Hiragana, Katakana, Hangul — scripts where Latin glyphs alone look suspicious.</summary>
    private static bool IsCjk(char ch) =>
        (ch >= 0x3040 && ch <= 0x309f) || // Hiragana
        (ch >= 0x30a0 && ch <= 0x30ff) || // Katakana
        (ch >= 0x3400 && ch <= 0x4dbf) || // CJK Ext A
        (ch >= 0x4e00 && ch <= 0x9fff) || // CJK Unified
        (ch >= 0xac00 && ch <= 0xd7af) || // Hangul
        (ch >= 0xf900 && ch <= 0xfaff);

    private static bool IsThai(char ch) => ch >= 0x0e00 && ch <= 0x0e7f;

    private static bool IsAcceptablePunctuation(char ch) =>
        ".,;:!?'\"()-—–[]{}<>/\\@#$%^&*+=_~`|·".IndexOf(ch) >= 0 ||
        // CJK/Hiragana/Katakana reading marks & common Chinese/Japanese punctuation.
        (ch >= 0x3000 && ch <= 0x303f) ||
        // Currency symbols and mathematical operators.
        (ch >= 0x20a0 && ch <= 0x20cf) ||
        (ch >= 0x2200 && ch <= 0x22ff);

    /// <summary>
    /// Control chars, Private Use Area and box-drawing or block glyphs are the only things that
    /// count as garbage.
    /// </summary>
    private static bool IsLikelyGarbage(char ch) =>
        char.IsControl(ch) ||
        (ch >= 0xe000 && ch <= 0xf8ff) || // Private Use Area
        (ch >= 0x2500 && ch <= 0x259f);    // Box drawing and block elements
}
