namespace ThaiGameTranslator.App.TextSources;

/// <summary>
/// Scores Thai-translatable candidate texts and decides
/// whether to auto-translate, log-only, or skip. A single auditable
/// decision layer so any source plugs in through the same scoring.
///
/// Scoring model:
///   start 0.00
///   + 0.20 dialogue-length bonus (5 ≤ len ≤ 200)
///   + 0.30 JP/CJK script bonus
///   + 0.10 natural Latin (letters + spaces)
///   + 0.10 sentence-end punctuation
///   + 0.05 source priority bonus (UIA / hook / clipboard / WGP)
///   − 0.10 low confidence (&lt; 0.5)
///   − 0.30 repeated within 30 s
///   − 0.20 length out of band (len &lt; 5 OR len &gt; 500)
///   −0.80 any OCR veto class (CodePath, UrlOnly, FilePath, FileName,
///          DevBreadcrumb, UiLayerName, DebugLabel, OcrGibberish)
///   −0.80 Thai already (never re-translate Thai)
///   final score clamped to [0, 1]
///
/// Auto-select threshold defaults to 0.40. Vetoed candidates are flagged
/// and can never be auto-selected.
///
/// Pure logic — no I/O; the only clock reads serve the small in-memory
/// repeat window, which callers can also feed via <see cref="MarkHandled"/>.
/// </summary>
public sealed class CandidateTextRanker
{
    /// <summary>Threshold knobs. Tunable at construction; defaults are conservative.</summary>
    public sealed class Options
    {
        /// <summary>Minimum final score for auto-translate. Candidates below this are log-only.</summary>
        public double AutoSelectThreshold { get; init; } = 0.40;

        /// <summary>Lower bound for the dialogue-length bonus.</summary>
        public int DialogueMinLen { get; init; } = 5;

        /// <summary>Upper bound for the dialogue-length bonus.</summary>
        public int DialogueMaxLen { get; init; } = 200;

        /// <summary>How long a "recently translated" text counts against a candidate that re-appears.</summary>
        public double RepeatWindowSec { get; init; } = 30.0;

        /// <summary>Cap on the per-ranker repeat history. Older entries fall off.</summary>
        public int HistoryMaxEntries { get; init; } = 64;

        /// <summary>
        /// Override the severe-veto set; defaults to all OCR classes that
        /// should never auto-translate (UI layer names, dev breadcrumbs,
        /// code paths, low-quality OCR garbage). Useful when wiring a
        /// sub-set of vetoes.
        /// </summary>
        public IReadOnlySet<Ocr.Models.OcrCandidateKind>? SevereVetoKinds { get; init; }
    }

    /// <summary>
    /// Used when Options.SevereVetoKinds is null; a caller-supplied set replaces this one entirely
    /// rather than adding to it.
    /// </summary>
    private static readonly IReadOnlySet<Ocr.Models.OcrCandidateKind> DefaultSevereVeto =
        new HashSet<Ocr.Models.OcrCandidateKind>
        {
            Ocr.Models.OcrCandidateKind.CodePath,
            Ocr.Models.OcrCandidateKind.UrlOnly,
            Ocr.Models.OcrCandidateKind.FilePath,
            Ocr.Models.OcrCandidateKind.FileName,
            Ocr.Models.OcrCandidateKind.DevBreadcrumb,
            Ocr.Models.OcrCandidateKind.UiLayerName,
            Ocr.Models.OcrCandidateKind.DebugLabel,
            Ocr.Models.OcrCandidateKind.OcrGibberish,
            // Dev-tool veto classes — code panels must never auto-translate,
            // regardless of which source emitted them.
            Ocr.Models.OcrCandidateKind.CodeSnippet,
            Ocr.Models.OcrCandidateKind.CodeStringLiteral,
            Ocr.Models.OcrCandidateKind.DevToolText,
        };

    // Sentence-end punctuation: Latin + fullwidth / JP variants.
    private static readonly char[] SentenceEndChars =
        { '.', '!', '?', '。', '！', '？', '・', '．' };

    private readonly Options _options;
    private readonly IReadOnlySet<Ocr.Models.OcrCandidateKind> _veto;
    private readonly LinkedList<HistoryEntry> _history = new();
    private readonly object _historyLock = new();
    private readonly Ocr.Services.OcrCandidateClassifier? _classifier;

    /// <param name="classifier">
    /// Optional OCR veto classifier. When provided, candidates flagged
    /// as CodePath / UrlOnly / FileName / DevBreadcrumb etc. take a
    /// hard −0.80 hit so they cannot ever cross the auto-select
    /// threshold.
    /// </param>
    public CandidateTextRanker(Ocr.Services.OcrCandidateClassifier? classifier = null, Options? options = null)
    {
        _options = options ?? new Options();
        // Any kind left out of the veto set can still score high and auto-select even when the
        // classifier says not to translate it.
        _veto = _options.SevereVetoKinds ?? DefaultSevereVeto;
        _classifier = classifier;
    }

    /// <summary>Score every candidate, return them sorted descending plus the chosen "best".</summary>
    public RankResult Rank(IReadOnlyList<TextSourceResult> candidates)
    {
        if (candidates is null || candidates.Count == 0) return RankResult.Empty;
        // Old entries are dropped before scoring so IsRepeated only scans the live window and the
        // history cap holds.
        TrimHistory();

        var scored = new List<RankedCandidate>(candidates.Count);
        foreach (var c in candidates)
        {
            scored.Add(Score(c));
        }
        // The sort is not stable, so equal scores may come out in any order; the 0.05 source bonus
        // is what usually breaks ties.
        scored.Sort(static (a, b) => b.Score.CompareTo(a.Score));
        var best = scored.Count > 0 ? scored[0] : null;
        // Threshold is inclusive: a score of exactly 0.40 auto-selects.
        var auto = best is not null && !best.HasVeto && best.Score >= _options.AutoSelectThreshold;
        // Only the auto-selected text enters history; below-threshold or vetoed winners never damp
        // later repeats.
        if (auto && best is not null) RecordHistory(best.NormalizedText);
        return new RankResult(scored, best, auto);
    }

    /// <summary>
    /// Record a text as "handled" externally — useful when the caller
    /// already knows the text was getting translated by another path.
    /// Future repeats within the window are dampened.
    /// </summary>
    public void MarkHandled(string normalizedText)
    {
        // Null or empty text is ignored, matching IsRepeated, which never treats empty text as a
        // repeat.
        if (string.IsNullOrEmpty(normalizedText)) return;
        RecordHistory(normalizedText);
    }

    /* --- scoring internals --- */

    private RankedCandidate Score(TextSourceResult result)
    {
        var reasons = new List<string>(8);
        double score = 0.0;
        bool hasVeto = false;
        var t = (result.Text ?? string.Empty).Trim();

        // Veto: strict script filter — Thai-dominant text is a hard skip,
        // so Thai text never gets translated Thai → Thai.
        bool isThaiDominant = false;
        // A detector failure leaves the text counted as not Thai, so scoring carries on instead of
        // failing the whole Rank call.
        try
        {
            isThaiDominant = Ocr.Services.TextScriptDetector.Analyze(t).DominantScript == Ocr.Services.ScriptKind.Thai;
        }
        catch { /* defensive */ }
        if (isThaiDominant)
        {
            score -= 0.8;
            hasVeto = true;
            reasons.Add("veto:Thai-dominant -0.80");
        }

        // Veto: classifier (CodePath / UrlOnly / FileName / DevBreadcrumb / etc.)
        Ocr.Models.OcrCandidateDecision? decision = null;
        if (_classifier is not null)
        {
            try
            {
                // The classifier sees trimmed text plus a synthetic region; a throw here leaves
                // decision null and no veto applied.
                decision = _classifier.Decide(BuildSyntheticRegion(t, result));
                if (decision is not null && !decision.ShouldTranslate && _veto.Contains(decision.Kind))
                {
                    score -= 0.8;
                    hasVeto = true;
                    reasons.Add($"veto:{decision.Kind}({decision.Reason}) -0.80");
                }
                else if (decision is not null && !decision.ShouldTranslate
                         && decision.Kind == Ocr.Models.OcrCandidateKind.AlreadyThai)
                {
                    // Backup veto — the Thai script check above already
                    // covers the common case, so the penalty is not doubled.
                    if (!hasVeto) { score -= 0.8; }
                    // Set even when the Thai check already vetoed, so HasVeto stays true while the
                    // score takes only one −0.80.
                    hasVeto = true;
                    reasons.Add("veto:AlreadyThai(lang) -0.80");
                }
            }
            catch { /* classifier defensive */ }
        }

        // Bonus: script analysis
        try
        {
            var analysis = Ocr.Services.TextScriptDetector.Analyze(t);
            // CJK and Latin bonuses are exclusive; mixed text gets only the +0.30.
            if (analysis.HasKana || analysis.HasCjk || analysis.HasKorean)
            {
                score += 0.30;
                reasons.Add("script:JP/CJK/KR +0.30");
            }
            else if (analysis.HasLatin && IsNaturalLatin(t))
            {
                score += 0.10;
                reasons.Add("script:Latin natural +0.10");
            }
        }
        catch { /* defensive */ }

        // Bonus: dialogue length band
        int len = t.Length;
        // Lengths 201–500 get neither bonus nor penalty; for example 300 chars scores 0 on length.
        if (len >= _options.DialogueMinLen && len <= _options.DialogueMaxLen)
        {
            score += 0.20;
            reasons.Add($"length:{len} in [{_options.DialogueMinLen},{_options.DialogueMaxLen}] +0.20");
        }
        else if (len < 5 || len > 500)
        {
            score -= 0.20;
            reasons.Add($"length:{len} out-of-band -0.20");
        }

        // Bonus: sentence-end punctuation
        if (HasSentenceEnd(t))
        {
            score += 0.10;
            reasons.Add("punct:sentence-end +0.10");
        }

        // Bonus: source priority (UIA / hook / clipboard are usually
        // cleaner sources than OCR — biases ranking when two candidates
        // tie on the textual signals).
        switch (result.SourceType)
        {
            case TextSourceType.WholeGamePatch:
            case TextSourceType.Clipboard:
            case TextSourceType.Hook:
            case TextSourceType.UiAutomation:
                score += 0.05;
                reasons.Add($"source:{result.SourceType} +0.05");
                break;
        }

        // Penalty: low confidence (carry-over from source's own reading)
        if (result.Confidence > 0 && result.Confidence < 0.5)
        {
            score -= 0.10;
            reasons.Add($"conf:{result.Confidence:F2} -0.10");
        }

        // Penalty: recently handled (rendering ping-pong guard)
        if (IsRepeated(t))
        {
            score -= 0.30;
            reasons.Add("repeat:recent -0.30");
        }

        // Clamping hides how far below zero a vetoed candidate went: a Japanese sentence of 20
        // chars ending in '。' with a veto is 0.30+0.20+0.10−0.80 = −0.20, reported as 0.
        if (score < 0) score = 0;
        if (score > 1) score = 1;

        return new RankedCandidate
        {
            Source = result,
            NormalizedText = t,
            Score = score,
            HasVeto = hasVeto,
            Decision = decision,
            Reasons = reasons,
        };
    }

    private static Ocr.Models.OcrTextRegion BuildSyntheticRegion(string text, TextSourceResult result)
    {
        // Sources other than OCR don't have rectangles — synthesise a
        // large bounding box so the classifier's rect heuristics
        // ("looks like UI label", "too isolated") don't fire spuriously
        // for legitimate dialogue.
        int x = result.BoundingBox?.X ?? 0;
        int y = result.BoundingBox?.Y ?? 0;
        int w = result.BoundingBox?.Width  ?? 999;
        int h = result.BoundingBox?.Height ?? 999;
        // A reported box of zero or negative size is also replaced with 999, so a degenerate OCR
        // rectangle cannot trip the rect heuristics.
        if (w <= 0) w = 999;
        if (h <= 0) h = 999;
        return new Ocr.Models.OcrTextRegion
        {
            Text = text,
            X = x, Y = y, Width = w, Height = h,
            Confidence = result.Confidence > 0 ? result.Confidence : 1.0,
        };
    }

    private static bool HasSentenceEnd(string text)
    {
        if (string.IsNullOrEmpty(text)) return false;
        // Walk back from end skipping trailing whitespace.
        for (int i = text.Length - 1; i >= 0; i--)
        {
            char c = text[i];
            // Only the last non-whitespace char counts; "Hi! " is true, "Hi!)" is false.
            if (char.IsWhiteSpace(c)) continue;
            foreach (var p in SentenceEndChars)
            {
                if (p == c) return true;
            }
            return false;
        }
        return false;
    }

    private static bool IsNaturalLatin(string text)
    {
        // Strings under 10 chars never get the natural-Latin bonus, even with a space.
        if (text.Length < 10) return false;
        bool hasUpper = false;
        bool hasLower = false;
        bool hasSpace = false;
        foreach (var c in text)
        {
            if (c == ' ') hasSpace = true;
            else if (char.IsUpper(c)) hasUpper = true;
            else if (char.IsLower(c)) hasLower = true;
        }
        // Needs a space and at least one cased letter, so single words and digit-only lines fail.
        return hasSpace && (hasUpper || hasLower);
    }

    private void TrimHistory()
    {
        var cutoff = DateTime.UtcNow.AddSeconds(-_options.RepeatWindowSec);
        lock (_historyLock)
        {
            // History is appended in time order, so expired entries are always at the front and
            // the loop can stop at the first live one.
            while (_history.First is { } front && front.Value.SeenAt < cutoff)
            {
                _history.RemoveFirst();
            }
            while (_history.Count > _options.HistoryMaxEntries)
            {
                _history.RemoveFirst();
            }
        }
    }

    private bool IsRepeated(string normalizedText)
    {
        if (string.IsNullOrEmpty(normalizedText)) return false;
        var cutoff = DateTime.UtcNow.AddSeconds(-_options.RepeatWindowSec);
        lock (_historyLock)
        {
            for (var node = _history.Last; node is not null; node = node.Previous)
            {
                // Scans newest first and stops at the first expired entry, relying on the same
                // time ordering.
                if (node.Value.SeenAt < cutoff) return false;
                // Ordinal match on trimmed text, so a case or inner-space change counts as new
                // text.
                if (string.Equals(node.Value.Text, normalizedText, StringComparison.Ordinal)) return true;
            }
        }
        return false;
    }

    private void RecordHistory(string normalizedText)
    {
        lock (_historyLock)
        {
            _history.AddLast(new HistoryEntry(normalizedText, DateTime.UtcNow));
            // Removes at most one entry, enough because each call adds exactly one.
            if (_history.Count > _options.HistoryMaxEntries)
            {
                _history.RemoveFirst();
            }
        }
    }

    private readonly record struct HistoryEntry(string Text, DateTime SeenAt);
}

/// <summary>One scored candidate. <see cref="Reasons"/> lists every signal that fired.</summary>
public sealed class RankedCandidate
{
    public required TextSourceResult Source { get; init; }
    public required string NormalizedText { get; init; }
    public required double Score { get; init; }
    public required bool HasVeto { get; init; }
    public Ocr.Models.OcrCandidateDecision? Decision { get; init; }
    public required IReadOnlyList<string> Reasons { get; init; }
}

/// <summary>Outcome of <see cref="CandidateTextRanker.Rank"/>.</summary>
public sealed class RankResult
{
    /// <summary>All candidates, sorted by score descending. Empty when caller passed nothing.</summary>
    public IReadOnlyList<RankedCandidate> All { get; }

    /// <summary>Top-ranked candidate; equals the first item of <see cref="All"/>, or null when empty.</summary>
    public RankedCandidate? Best { get; }

    /// <summary>True when Best scored above the threshold AND has no veto.</summary>
    public bool AutoSelect { get; }

    public RankResult(IReadOnlyList<RankedCandidate> all, RankedCandidate? best, bool autoSelect)
    {
        All = all ?? Array.Empty<RankedCandidate>();
        Best = best;
        AutoSelect = autoSelect;
    }

    public static RankResult Empty { get; } = new(Array.Empty<RankedCandidate>(), null, false);
}
