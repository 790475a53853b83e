using System;
using System.Collections.Generic;
using System.Text;

namespace ThaiGameTranslator.Ocr.Services;
/// <summary>
/// Rewrites garbled tokens in OCR'd English toward the nearest seed or loaded word by weighted edit
/// distance; tokens that are known, allowlisted, real English or too short pass through unchanged.
/// </summary>
public sealed class NaturalEnglishOcrCorrector
{
    public const double DefaultWeightedDistanceThreshold = 0.8;

    /// <summary>
    /// Case-insensitive, so "dont", "Dont" and "DONT" all match the upper-case seed entry.
    /// </summary>
    private readonly HashSet<string> _dictionary;
    /// <summary>
    /// Holds the same words as _dictionary; each word is added to it only when _dictionary.Add
    /// reports it new, so no word is indexed twice.
    /// </summary>
    private readonly LengthBucketWordIndex _index;
    private readonly HashSet<string> _allowlist;
    public NaturalEnglishOcrCorrector(IEnumerable<string>? extraWords = null)
        : this(extraWords, allowlist: null)
    {
    }
    public NaturalEnglishOcrCorrector(IEnumerable<string>? extraWords, IEnumerable<string>? allowlist)
    {
        _dictionary = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        _index = new LengthBucketWordIndex();
        foreach (string word in DefaultDictionary)
        {
            // The seed holds duplicates such as "EVERYTHING" and "STILL"; the Add check keeps them
            // out of the index a second time.
            if (_dictionary.Add(word))
                _index.Add(word);
        }

        if (extraWords is not null)
        {
            foreach (string w in extraWords)
            {
                if (string.IsNullOrWhiteSpace(w)) continue;
                // Words are trimmed before storing because lookups in IsInDictionary also trim.
                string t = w.Trim();
                if (_dictionary.Add(t))
                    _index.Add(t);
            }
        }

        // Allowlisted tokens are kept as written but are never search targets, since they are not
        // put in the index.
        _allowlist = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (allowlist is not null)
        {
            foreach (string w in allowlist)
            {
                if (string.IsNullOrWhiteSpace(w)) continue;
                _allowlist.Add(w.Trim());
            }
        }
    }

    /// <summary>
    /// Glossary and manga terms become correction targets, while names go only to the allowlist so
    /// they are protected without ever being offered as a replacement.
    /// </summary>
    public static NaturalEnglishOcrCorrector FromResources(
        OcrResourceLoader loader,
        Action<string>? log = null)
    {
        if (loader is null) throw new ArgumentNullException(nameof(loader));

        var englishWords = loader.LoadEnglishCommonWords();
        var mangaTerms   = loader.LoadEnglishMangaTerms();
        var glossary     = loader.LoadUserGlossary();
        var names        = loader.LoadNamesAllowlist();

        // Pre-sized to the total so AddRange never regrows the list.
        var extras = new List<string>(englishWords.Count + mangaTerms.Count + glossary.Count);
        extras.AddRange(englishWords);
        extras.AddRange(mangaTerms);
        extras.AddRange(glossary);

        log?.Invoke($"OcrResourceLoader: en words={englishWords.Count} manga={mangaTerms.Count} " +
                    $"glossary={glossary.Count} names={names.Count}");

        return new NaturalEnglishOcrCorrector(extras, names);
    }

    // --- Real-English safety wall ----
    //
    // Weighted Levenshtein happily rewrites ordinary English words into
    // other ordinary English words. The wall: any token that is a real
    // English word in the big wordlist is protected and never rewritten;
    // tokens outside the wordlist may still be corrected.

    /// <summary>Embedded-resource name for the big wordlist.</summary>
    public const string RealWordLexiconResourceName = "tgt.ocr.english_lexicon.txt";

    /// <summary>Loose-file fallback name under Resources/ocr/en.</summary>
    public const string RealWordLexiconFileName = "english_lexicon.txt";

    /// <summary>
    /// Loaded once per process on first use and shared by every instance.
    /// </summary>
    private static readonly Lazy<HashSet<string>> RealWordLexicon =
        new Lazy<HashSet<string>>(LoadRealWordLexicon);

    /// <summary>Size of the loaded real-English wordlist (0 when absent).</summary>
    public static int RealWordLexiconSize => RealWordLexicon.Value.Count;

    /// <summary>
    /// True when the token is a real English word in the big wordlist —
    /// bare OR after stripping a trailing possessive 's ("KELVIN'S" ->
    /// "kelvin"). The wall: a real word is never counted unknown and never
    /// rewritten.
    /// </summary>
    public static bool IsRealEnglishWord(string? token)
    {
        if (string.IsNullOrEmpty(token)) return false;
        HashSet<string> lex = RealWordLexicon.Value;
        // The set ignores case, so "KELVIN" and "kelvin" both hit.
        if (lex.Contains(token)) return true;
        // The length above 3 keeps very short tokens like "a's" from being stripped to one letter.
        if (token.Length > 3 &&
            token.EndsWith("'s", StringComparison.OrdinalIgnoreCase) &&
            lex.Contains(token.Substring(0, token.Length - 2)))
            return true;
        return false;
    }

    private static HashSet<string> LoadRealWordLexicon()
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using System.IO.Stream? stream =
                typeof(NaturalEnglishOcrCorrector).Assembly.GetManifestResourceStream(RealWordLexiconResourceName)
                ?? OpenRealWordLexiconFile();
            // With no resource and no loose file, the set stays empty and every token counts as
            // not a real word.
            if (stream is null) return set;
            using var reader = new System.IO.StreamReader(stream);
            string? line;
            while ((line = reader.ReadLine()) is not null)
            {
                string l = line.Trim();
                // Blank lines and lines starting with '#' are skipped as comments.
                if (l.Length == 0 || l[0] == '#') continue;
                set.Add(l);
            }
        }
        catch { /* wordlist missing — no wall (degraded, still safe) */ }
        return set;
    }

    /// <summary>Loose-file fallback: Resources/ocr/en/english_lexicon.txt
    /// under the app base directory.</summary>
    private static System.IO.Stream? OpenRealWordLexiconFile()
    {
        string? path = System.IO.Path.Combine(
            AppContext.BaseDirectory, "Resources", "ocr", "en", RealWordLexiconFileName);
        return System.IO.File.Exists(path) ? System.IO.File.OpenRead(path) : null;
    }
    public bool IsInDictionary(string token) =>
        !string.IsNullOrEmpty(token) && _dictionary.Contains(token.Trim());

    public bool IsInAllowlist(string token) =>
        !string.IsNullOrEmpty(token) && _allowlist.Contains(token.Trim());

    public int DictionarySize => _dictionary.Count;

    public int AllowlistSize => _allowlist.Count;
    /// <summary>
    /// Same scan as Correct, but with the fixed length-aware threshold and a confidence grade for
    /// the whole line.
    /// </summary>
    public OcrCorrectionDecision CorrectWithDecision(
        string ocrText,
        OcrCorrectionContext context = OcrCorrectionContext.MangaNaturalEnglish)
    {
        if (string.IsNullOrWhiteSpace(ocrText))
        {
            return new OcrCorrectionDecision(
                InputText: ocrText ?? string.Empty,
                OutputText: ocrText ?? string.Empty,
                Changed: false,
                Confidence: OcrCorrectionConfidence.Low,
                Reason: "empty",
                HadUnknownTokens: false,
                AllTokensInDictionary: false,
                CandidateCountWasOne: false,
                TokenChanges: Array.Empty<TokenChange>());
        }

        // Normalise typographic apostrophes first so contractions such as
        // we're and can't don't become unknown tokens. U+2018 / U+2019 /
        // U+0060 all fold to U+0027.
        ocrText = NormalizeApostrophes(ocrText);

        // Any context other than MangaNaturalEnglish returns the text unchanged and graded High.
        if (context != OcrCorrectionContext.MangaNaturalEnglish)
        {
            return new OcrCorrectionDecision(
                InputText: ocrText,
                OutputText: ocrText,
                Changed: false,
                Confidence: OcrCorrectionConfidence.High,
                Reason: "context_skipped",
                HadUnknownTokens: true,
                AllTokensInDictionary: true,
                CandidateCountWasOne: true,
                TokenChanges: Array.Empty<TokenChange>());
        }

        var sb = new StringBuilder(ocrText.Length + 8);
        var changes = new List<TokenChange>();
        bool anyChanged = false;
        int unknownTokens = 0;
        int allDictAndCorrectableTokens = 0;
        int totalCorrectableTokens = 0;
        double sumNormalizedDistance = 0;
        int i = 0;
        while (i < ocrText.Length)
        {
            if (!IsWordChar(ocrText[i])) { sb.Append(ocrText[i]); i++; continue; }
            int start = i;
            while (i < ocrText.Length && IsWordChar(ocrText[i])) i++;
            string raw = ocrText.Substring(start, i - start);
            // Tokens under 3 chars are never rewritten and never counted; dictionary hits of 3 or
            // more count as settled.
            if (raw.Length < 3 || _dictionary.Contains(raw))
            {
                sb.Append(raw);
                if (raw.Length >= 3) allDictAndCorrectableTokens++;
                continue;
            }
            if (_allowlist.Contains(raw))
            {
                sb.Append(raw);
                allDictAndCorrectableTokens++;
                continue;
            }
            if (IsRealEnglishWord(raw))
            {
                sb.Append(raw);
                allDictAndCorrectableTokens++;
                continue;
            }
            // Tokens skipped here count neither as unknown nor as settled, so they do not lower
            // confidence.
            if (!LooksCorrectable(raw)) { sb.Append(raw); continue; }

            double tokenThreshold = ThresholdForLength(raw.Length);
            var (best, bestDist) = FindNearestDictionaryWord(raw, tokenThreshold);
            // No candidate within the threshold means the token is left as is and counted unknown,
            // which forces Low confidence.
            if (best is null || bestDist > tokenThreshold) {
                sb.Append(raw);
                unknownTokens++;
                continue;
            }
            if (!FirstCharCheck(raw, best)) { sb.Append(raw); unknownTokens++; continue; }
            string outWord = MatchCase(raw, best);
            sb.Append(outWord);
            changes.Add(new TokenChange(raw, outWord, bestDist, tokenThreshold, "weighted_lev_match"));
            anyChanged = true;
            totalCorrectableTokens++;
            // Distance is normalised by the token's own threshold, e.g. 0.3 against 1.0 adds 0.3,
            // and 1.5 against 2.5 adds 0.6.
            sumNormalizedDistance += bestDist / tokenThreshold;
        }

        OcrCorrectionConfidence confidence;
        string reason;
        // A single unknown token makes the whole line Low, however good the rewrites were.
        if (unknownTokens > 0)
        {
            confidence = OcrCorrectionConfidence.Low;
            reason = $"unknown_tokens={unknownTokens}";
        }
        else if (totalCorrectableTokens == 0)
        {
            confidence = OcrCorrectionConfidence.High;
            reason = "all_in_dict";
        }
        else
        {
            // Mean of per-token normalised distances: below 0.4 gives High, below 0.85 Medium,
            // otherwise Low.
            double avgNormDist = sumNormalizedDistance / Math.Max(1, totalCorrectableTokens);
            if (avgNormDist < 0.4) {
                confidence = OcrCorrectionConfidence.High;
                reason = "high_confidence_rewrite";
            } else if (avgNormDist < 0.85) {
                confidence = OcrCorrectionConfidence.Medium;
                reason = "medium_confidence_rewrite";
            } else {
                confidence = OcrCorrectionConfidence.Low;
                reason = "low_confidence_rewrite";
            }
        }

        // These three flags follow only from the confidence grade, not from per-token counts.
        bool hadUnknown = confidence != OcrCorrectionConfidence.High;
        bool allDictionary = confidence == OcrCorrectionConfidence.High;
        bool candidateOne = confidence != OcrCorrectionConfidence.High;

        return new OcrCorrectionDecision(
            InputText: ocrText,
            OutputText: sb.ToString(),
            Changed: anyChanged,
            Confidence: confidence,
            Reason: reason,
            HadUnknownTokens: hadUnknown,
            AllTokensInDictionary: allDictionary,
            CandidateCountWasOne: candidateOne,
            TokenChanges: changes);
    }
    public CorrectionResult Correct(string ocrText, double threshold = DefaultWeightedDistanceThreshold)
    {
        if (string.IsNullOrWhiteSpace(ocrText))
        {
            return new CorrectionResult(ocrText ?? string.Empty, false, Array.Empty<TokenCorrection>());
        }
        ocrText = NormalizeApostrophes(ocrText);
        var sb = new StringBuilder(ocrText.Length + 8);
        var corrections = new List<TokenCorrection>();
        bool anyChanged = false;

        int i = 0;
        while (i < ocrText.Length)
        {
            char c = ocrText[i];
            if (!IsWordChar(c))
            {
                sb.Append(c); i++; continue;
            }
            int start = i;
            while (i < ocrText.Length && IsWordChar(ocrText[i])) i++;
            string raw = ocrText.Substring(start, i - start);

            if (raw.Length < 3 || _dictionary.Contains(raw))
            {
                sb.Append(raw);
                continue;
            }
            if (_allowlist.Contains(raw))
            {
                sb.Append(raw);
                continue;
            }
            // REAL-WORD WALL (applied AFTER the dictionary check): a real
            // English word — bare or possessive-stripped — is never
            // rewritten, whatever the caller's threshold.
            if (IsRealEnglishWord(raw))
            {
                sb.Append(raw);
                continue;
            }

            if (!LooksCorrectable(raw))
            {
                sb.Append(raw);
                continue;
            }

            // Compute per-word effective threshold (length-aware cap),
            // then take the larger of caller-supplied and per-word so the
            // length-aware cap dominates short tokens and gives longer tokens
            // breathing room only when the caller wants it.
            double effective = ThresholdForLength(raw.Length);
            // A caller passing exactly the default gets the pure length-aware threshold; any other
            // value can only widen it, never shrink it below the length cap.
            double searchThreshold = Math.Abs(threshold - DefaultWeightedDistanceThreshold) < 1e-9
                ? effective                    // default → use length-aware
                : Math.Max(threshold, effective); // caller-supplied → use the larger

            var (best, dist) = FindNearestDictionaryWord(raw, searchThreshold);
            if (best is null || dist > searchThreshold)
            {
                sb.Append(raw);
                continue;
            }

            // First-char gate (length-tiered, see FirstCharCheck). A failed
            // gate is treated as a de-structure — leave raw.
            if (!FirstCharCheck(raw, best))
            {
                sb.Append(raw);
                continue;
            }

            string corrected = MatchCase(raw, best);
            sb.Append(corrected);
            corrections.Add(new TokenCorrection(raw, corrected, dist, "weighted_lev_match"));
            anyChanged = true;
        }

        return new CorrectionResult(sb.ToString(), anyChanged, corrections);
    }

    private (string? best, double dist) FindNearestDictionaryWord(string token, double threshold)
    {
        string? best = null;
        double bestDist = double.MaxValue;
        int tokLen = token.Length;
        // Each insertion or deletion costs 1, so words whose length differs by more than
        // threshold+1 can't fall within the threshold. For example, a threshold of 1.2 gives a
        // span of 3.
        int span = (int)Math.Ceiling(threshold + 1);
        int lo = Math.Max(1, tokLen - span);
        int hi = tokLen + span;
        foreach (var w in _index.WordsInLengthRange(lo, hi))
        {
            // The small margin stops the row-minimum cut-off from discarding a word whose distance
            // equals the threshold exactly.
            double d = WeightedDistance(token, w, threshold + 0.001);
            // The first word at the lowest distance wins; an exact 0 ends the search early.
            if (d < bestDist) { bestDist = d; best = w; if (d == 0) break; }
        }
        return (best, bestDist);
    }


    /// <summary>
    /// 0.3 per char, at least 1.0, at least 2.5 from length 8, at most 3.5. For example, 5 gives
    /// 1.5, 8 gives 2.5 and 12 gives 3.5.
    /// </summary>
    public static double ThresholdForLength(int length)
    {
        double cap = Math.Max(1.0, length * 0.3);
        if (length >= 8) cap = Math.Max(cap, 2.5);
        return Math.Min(3.5, cap);
    }


    /// <summary>
    /// Levenshtein in two rolling rows: inserting or deleting costs 1, and a substitution costs 0
    /// (case ignored), a confusion weight, or 1.
    /// </summary>
    public static double WeightedDistance(string a, string b, double earlyExitBudget = double.MaxValue)
    {
        // A null or empty input costs the other string's length.
        if (string.IsNullOrEmpty(a)) return b?.Length ?? 0;
        if (string.IsNullOrEmpty(b)) return a.Length;

        int n = a.Length, m = b.Length;
        var prev = new double[m + 1];
        var curr = new double[m + 1];
        for (int j = 0; j <= m; j++) prev[j] = j;

        for (int i = 1; i <= n; i++)
        {
            curr[0] = i;
            double rowMin = curr[0];
            for (int j = 1; j <= m; j++)
            {
                // Substitution cost: 0 when chars match ignoring case, else
                // a per-pair weight (0.2–0.5 for known confusions, 1.0 else).
                double sub = char.ToUpperInvariant(a[i - 1]) == char.ToUpperInvariant(b[j - 1])
                    ? 0.0
                    : SubstitutionCost(a[i - 1], b[j - 1]);
                double best = prev[j] + 1.0;            // deletion
                double cand = curr[j - 1] + 1.0;        // insertion
                double diag = prev[j - 1] + sub;        // substitution
                double val = Math.Min(best, Math.Min(cand, diag));
                curr[j] = val;
                if (val < rowMin) rowMin = val;
            }
            // Once every cell in a row exceeds the budget, the final cost can't drop below it, so
            // the search gives up with MaxValue.
            if (rowMin > earlyExitBudget) return double.MaxValue;
            (prev, curr) = (curr, prev);
        }
        return prev[m];
    }

    private static double SubstitutionCost(char a, char b)
    {
        if (a == b) return 0.0;
        // Callers compare in upper case, so the table lists only upper-case letters and digits.
        char ua = char.ToUpperInvariant(a), ub = char.ToUpperInvariant(b);
        if (ua == ub) return 0.0;
        return TryConfusionCost(ua, ub, out double w) ? w : 1.0;
    }

    // Flat table of substitution costs for visually confusable upper-case
    // characters; any other pair is not a known confusion.
    private static bool TryConfusionCost(char a, char b, out double cost)
    {
        cost = 1.0;
        switch (a)
        {
            case 'D' when b == 'U': case 'U' when b == 'D': cost = 0.3; return true;
            case 'K' when b == 'R': case 'R' when b == 'K': cost = 0.3; return true;
            case 'O' when b == '0': case '0' when b == 'O': cost = 0.2; return true;
            // I, L and 1 are mutually confusable at 0.3 in every direction.
            case 'I' when b is '1' or 'L': case 'L' when b is '1' or 'I': case '1' when b is 'I' or 'L': cost = 0.3; return true;
            case 'S' when b == '5': case '5' when b == 'S': cost = 0.2; return true;
            case 'B' when b == '8': case '8' when b == 'B': cost = 0.2; return true;
            case 'H' when b == 'N': case 'N' when b == 'H': cost = 0.4; return true;
            case 'Q' when b == 'O': case 'O' when b == 'Q': cost = 0.4; return true;
            case 'C' when b == 'G': case 'G' when b == 'C': cost = 0.4; return true;
            case 'M' when b == 'W': case 'W' when b == 'M': cost = 0.5; return true;
            default: return false;
        }
    }

    /// <summary>
    /// Token char class for scanning OCR text into tokens: letters, digits
    /// and the apostrophe, so contractions and possessives stay one token.
    /// </summary>
    private static bool IsWordChar(char c) =>
        char.IsLetterOrDigit(c) || c == '\'';

    /// <summary>
    /// Rejects tokens shorter than 3, and mixed-case tokens longer than six, before any dictionary
    /// search.
    /// </summary>
    private static bool LooksCorrectable(string token)
    {
        if (token.Length < 3) return false;
        bool hasUpper = false, hasLower = false;
        foreach (char c in token)
        {
            // Digits and apostrophes are neither upper nor lower, so all-digit tokens still pass.
            if (char.IsUpper(c)) hasUpper = true;
            else if (char.IsLower(c)) hasLower = true;
        }
        // Mixed-case tokens longer than six characters (PascalCase /
        // camelCase like "OcrLine", likely proper nouns) → skip.
        if (hasUpper && hasLower && token.Length > 6) return false;
        return true;
    }

    /// <summary>
    /// True iff the token's first characters are plausibly the SAME starting
    /// letter — either they match ignoring case OR they are a known
    /// visual-confusion pair (O/0, I/1/L, S/5, B/8, ...). Any other mismatch
    /// is treated as a de-structure: the rewrite would be wrong more often
    /// than it would be right.
    /// </summary>
    private static bool FirstCharSane(string raw, string candidate)
    {
        if (raw.Length == 0 || candidate.Length == 0) return false;
        char a = char.ToUpperInvariant(raw[0]);
        char b = char.ToUpperInvariant(candidate[0]);
        if (a == b) return true;

        // Any table pair counts here, including letter-letter pairs such as H/N.
        if (TryConfusionCost(a, b, out _)) return true;

        return false;
    }

    /// <summary>
    /// Length-tiered first-char gate.
    ///
    /// Short tokens (≤4) pass only when the first letters match (ignoring
    /// case), or when the raw starts with a digit that is a known confusion
    /// of the candidate's first letter (e.g. '0' → 'O').
    ///
    /// Mid tokens (5..7) go through the standard first-char sanity check.
    ///
    /// Long tokens (≥8) are <em>always</em> committed: at this length the
    /// rest of the token positions carry enough mass that a first-char
    /// mismatch is a weak signal and we prefer to rewrite rather than
    /// surrender structure.
    /// </summary>
    private static bool FirstCharCheck(string raw, string candidate)
    {
        // A length of 8 or more always passes, so long tokens may be rewritten even when the first
        // letter differs.
        if (raw.Length == 0 || candidate.Length == 0) return false;
        if (raw.Length >= 8) return true; // long: always commit

        if (raw.Length <= 4)
        {
            // Short: same first letter, or a digit→letter confusion.
            char a = char.ToUpperInvariant(raw[0]);
            char b = char.ToUpperInvariant(candidate[0]);
            if (a == b) return true;
            bool digitRaw = char.IsDigit(raw[0]);
            // A letter-letter confusion such as H/N is refused for short tokens; only a leading
            // digit may stand for a letter.
            if (digitRaw && TryConfusionCost(a, b, out _)) return true;
            return false;
        }

        // mid: first-char SANITY (raw must be plausibly the same starting
        // letter as the dictionary hit, or one of a known confusion pair).
        return FirstCharSane(raw, candidate);
    }

    /// <summary>
    /// Folds U+2018, U+2019 and U+0060 to the straight apostrophe U+0027 in
    /// a single O(n) pass without regex. Anything else is left alone.
    /// </summary>
    public static string NormalizeApostrophes(string? text)
    {
        // Null and empty come back as given.
        if (string.IsNullOrEmpty(text)) return text!;
        bool any = false;
        foreach (char c in text)
            if (c == '\u2018' || c == '\u0060' || c == '\u2019') { any = true; break; }
        // Returns the same instance when there is nothing to fold, avoiding an allocation.
        if (!any) return text;
        var sb = new StringBuilder(text.Length);
        foreach (char c in text)
            sb.Append(c is '\u2018' or '\u0060' or '\u2019' ? '\'' : c);
        return sb.ToString();
    }

    /// <summary>
    /// Copies the raw token's case shape onto the match: all letters upper gives all upper, a
    /// leading capital gives title case, otherwise lower. For example, "h3llo" becomes "hello", and
    /// "W0NT" becomes "WONT" since digits are ignored.
    /// </summary>
    private static string MatchCase(string raw, string canonical)
    {
        if (raw.Length == 0) return canonical;
        // Check for letter-uppercase pattern. Digits don't count.
        bool allUp = true;
        // If raw starts with a digit this is false, so a token like "0pen" gets lower case.
        bool firstIsUpper = char.IsUpper(raw[0]);
        foreach (char c in raw)
        {
            if (char.IsLetter(c) && !char.IsUpper(c)) { allUp = false; break; }
        }
        if (allUp) return canonical.ToUpperInvariant();
        if (firstIsUpper) return char.ToUpperInvariant(canonical[0]) + canonical.Substring(1).ToLowerInvariant();
        return canonical.ToLowerInvariant();
    }
    public sealed record TokenCorrection(string Raw, string Corrected, double Distance, string Reason);
    public sealed record CorrectionResult(
        string OutputText,
        bool Corrected,
        IReadOnlyList<TokenCorrection> TokenCorrections);

    // --- Built-in seed dictionary ----------------------------------------------------
    // Always loaded; extra words passed to the constructor are added on top.
    private static readonly string[] DefaultDictionary =
    {
        // Apostrophe-containing contractions are part of the seed so OCR
        // variants of "WON'T / WONT / DON'T / DONT / CAN'T / IT'S / I'M"
        // surface at a small distance.
        "LIQUOR", "SWEETS", "AND", "THE", "SECOND", "PRINCE", "WHY", "ARE", "YOU", "HERE",
        "DONT", "DON'T", "FORGIVE", "RIDICULOUS", "PASS", "DROP", "HEART", "ATTACK", "MAGIC",
        "SWORD", "SECT", "MASTER", "DISCIPLE", "CAN'T", "WON'T", "WONT", "IT'S", "I'M", "I'LL",
        "I'VE", "WE'RE", "THEY'RE", "YOU'RE", "HE'S", "SHE'S", "THERE'S", "I'D", "WE'D",
        "YOU'D", "HE'D", "SHE'D", "THAT'S", "WHAT'S", "WHO'S", "LET'S", "NOW",
        "YOUR", "METHOD", "METHODS",
        "CAUGHT", "CATCH",
        "CAUGHTEN", "TAUGHT", "TEACH",
        "BROUGHT", "BRING",
        "BOUGHT", "BUY",
        "SOUGHT", "SEEK",
        "FOUGHT", "FIGHT",
        "THOUGHT", "THINK",
        "MEAN", "MEANT",
        "KEEP", "KEPT",
        "GROW", "GREW", "GROWN",
        "SHOW", "SHOWN",
        "SHOWED",
        "ALIVE", "DEAD", "DIE", "DIED", "DYING",
        "ENOUGH",
        "PROBABLY", "MAYBE", "PERHAPS", "EITHER", "NEITHER",
        "WHILE", "UNTIL", "SINCE",
        "BECAUSE", "THOUGH", "ALTHOUGH",
        "BESIDES", "MEANWHILE",
        "SUCH", "WHOSE", "WHOM", "WHEREVER", "WHENEVER", "WHATEVER", "WHOEVER",
        "ALREADY",
        "STILL",
        "EVER", "EVERYTHING", "EVERYONE", "EVERYTHING", "ANYONE", "ANYTHING", "ANYTIME", "ANYWAY", "ANYWHERE",
        "NOTHING", "NOWHERE", "NOBODY", "NONE", "NEITHER",
        "TIME", "TIMES", "WAY", "WAYS", "PLACE", "AREA", "WORLD", "PEOPLE", "ROOM",
        "HOME", "HOUSE", "STREET", "ROAD", "MOMENT", "MINUTE", "HOUR", "DAY",
        "WEEK", "MONTH", "YEAR", "USED", "USING", "USE", "SAME",
        "DIFFERENT", "ANOTHER", "OTHER", "OTHERS",
        "A", "AN", "OF", "TO", "IS", "IT", "BE", "OR", "AT", "IN", "ON", "BY",
        "WE", "US", "ME", "MY", "NO", "GO", "DO", "AS", "IF", "SO", "UP", "OUT",
        "BUT", "NOT", "ALL", "CAN", "WILL", "WHAT", "WHO", "HOW", "WHEN", "WHERE",
        "WAS",
        "HAVE", "HAS", "HAD", "WERE", "BEEN", "BEING", "DID", "DOES", "WOULD",
        "COULD", "SHOULD", "MIGHT", "MUST", "MAY", "SHALL",
        "I", "HE", "SHE", "THEY", "THEM", "HIS", "HER", "ITS", "THEIR",
        "OUR", "THIS", "THAT", "THESE", "THOSE", "MUCH", "MORE", "MOST",
        "ANY", "EVERY", "ONLY", "SOME", "EVEN", "JUST", "STILL", "ALSO",
        "TOO", "VERY", "QUITE", "RATHER", "ALWAYS", "NEVER", "OFTEN", "SOMETIMES",
        "FROM", "WITH", "WITHOUT", "ABOUT", "AGAINST", "BETWEEN", "INTO",
        "THROUGH", "DURING", "BEFORE", "AFTER", "ABOVE", "BELOW", "OVER", "UNDER",
        "AGAIN", "FURTHER", "ONCE", "TWICE",
        "GOOD", "BAD", "BIG", "SMALL", "OLD", "NEW", "YOUNG", "STRONG", "WEAK",
        "FAST", "SLOW", "HIGH", "LOW", "NEAR", "FAR", "RIGHT", "LEFT",
        "TRUE", "FALSE", "REAL", "COLD", "HOT", "WARM", "COOL",
        "EXPENSIVE", "CHEAP", "BEAUTIFUL", "UGLY", "DANGEROUS", "SAFE",
        "EASY", "HARD", "DIFFICULT", "SIMPLE", "COMPLEX", "RICH", "POOR",
        "HAPPY", "SAD", "ANGRY", "AFRAID", "BRAVE", "WISE", "FOOLISH",
        "KIND", "CRUEL", "HONEST", "PROUD", "HUMBLE", "TIRED", "BUSY",
        "FREE", "BUSY", "READY", "GENTLE", "STRENGTH", "WEAKNESS", "COURAGE",
        "WISDOM", "JUSTICE", "MERCHANT", "ALCOHOL", "WINE", "WHISKEY",
        "BREAD", "DESSERT",
        // Common verbs/nouns.
        "MAKE", "MADE", "TAKE", "TOOK", "GIVE", "GAVE", "GET", "GOT", "PUT",
        "SEE", "SEEN", "SAW", "LOOK", "FIND", "FOUND", "WANT", "WANTED", "SAY", "SAID", "TELL",
        "TOLD", "ASK", "ASKED", "KNOW", "KNEW", "THINK", "THOUGHT", "FEEL", "FELT",
        "COME", "CAME", "GO", "WENT", "GONE", "RUN", "RAN", "WALK", "STAND",
        "STOOD", "SIT", "SAT", "LIE", "LAY", "EAT", "ATE", "DRINK", "DRANK",
        "SLEEP", "SLEPT", "WAKE", "WOKE", "LOVE", "LOVED", "HATE", "HATED",
        "FIGHT", "FOUGHT", "WIN", "WON", "LOSE", "LOST", "STOP", "START",
        "BEGIN", "BEGAN", "END", "ENDED", "OPEN", "CLOSE", "BREAK", "BROKE",
        "SAVE", "SAVED", "KILL", "KILLED",
        "KING", "QUEEN", "PRINCESS", "EMPEROR", "EMPRESS", "LORD", "LADY",
        "GOD", "GODDESS", "DEMON", "ANGEL", "DEVIL", "DRAGON", "BEAST", "MONSTER",
        "WIZARD", "WITCH", "MAGE", "PRIEST", "PRIESTESS", "SAINT", "HERO", "HEROINE",
        "VILLAIN", "SLAVE", "GUARD", "KNIGHT", "WARRIOR",
        "BLOOD", "FIRE", "ICE", "WIND", "EARTH", "WATER", "LIGHT", "DARK", "DARKNESS",
        "SHADOW", "STORM", "THUNDER", "LIGHTNING", "FATE", "DESTINY", "POWER",
        "SOUL", "SPIRIT", "MIND", "BODY", "BATTLE", "WAR", "FIGHT", "DEATH", "LIFE",
        "DREAM", "NIGHTMARE",
        "FOOD", "DRINK", "WINE", "BEER", "TEA", "COFFEE", "BREAD", "MEAT", "RICE",
        "FISH", "FRUIT", "CAKE", "DESSERT", "SUGAR", "SALT",
        "MOTHER", "FATHER", "BROTHER", "SISTER", "SON", "DAUGHTER",
        "FAMILY", "FRIEND", "ENEMY", "STRANGER", "HUSBAND", "WIFE", "ELDER",
        "YOUNGER", "CHILD", "BABY", "BOY", "GIRL", "MAN", "WOMAN",
        "FOREVER", "TODAY", "TOMORROW", "YESTERDAY", "MORNING", "NIGHT",
        "SUMMER", "WINTER", "SPRING", "AUTUMN", "FALL",
        "NORTH", "SOUTH", "EAST", "WEST",
        "SCHOOL", "STUDENT", "TEACHER", "CLASS", "LIBRARY", "BOOK", "DOOR",
        "WINDOW", "ROOM", "HOUSE", "CASTLE", "TOWER", "TEMPLE", "SHOP", "MARKET",
        "TOWN", "CITY", "VILLAGE", "FOREST", "MOUNTAIN", "RIVER", "LAKE", "SEA",
        "OCEAN", "ISLAND", "ROAD", "PATH",
        "ONE", "TWO", "THREE", "FOUR", "FIVE", "SIX", "SEVEN", "EIGHT", "NINE",
        "TEN", "HUNDRED", "THOUSAND", "MILLION",
        "THANKS", "SORRY", "HELLO", "GOODBYE", "PLEASE", "WELCOME",
        "YES", "OKAY",
    };
}
