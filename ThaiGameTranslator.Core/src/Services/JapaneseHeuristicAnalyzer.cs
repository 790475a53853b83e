using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Built-in heuristic Japanese analyzer — splits normalised text on script
/// boundaries (see <see cref="JapaneseScriptSegmenter"/>) and emits one token
/// per hiragana/katakana/kanji/latin/digit run. No dependencies — no
/// MeCab, no SudachiPy, no fugashi, no llama.cpp sidecar.
/// </summary>
/// <remarks>
/// <para>
/// What it does well. Item text, names written in a single script and
/// short UI strings are reliably segmented into their component script
/// runs, so glossary char-spans usually fall on token boundaries.
/// </para>
/// <para>
/// What it does not do. No part-of-speech tagging, no dictionary lookup,
/// no person-name knowledge. Downstream consumers should treat the
/// <see cref="TextAnalysisResult.Quality"/> field
/// (<c>"fallback"</c>) as a hint to expect weaker analysis and not
/// over-trust it for token-level structure.
/// </para>
/// <para>
/// <see cref="IsAvailable"/> is always true, so this analyzer can serve as
/// the last-resort fallback when no real tokenizer is present.
/// </para>
/// </remarks>
public sealed class JapaneseHeuristicAnalyzer : ITextAnalyzer
{
    /// <inheritdoc />
    public string Provider => "ja.heuristic";

    /// <inheritdoc />
    public AnalyzerCapability Capability => AnalyzerCapability.BuiltInLightweight;

    /// <summary>"fallback" — heuristic runs are surfaced as degraded quality.</summary>
    public string Quality => "fallback";

    /// <summary>Always true — this analyzer is heuristic.</summary>
    public bool IsHeuristic => true;

    /// <summary>
    /// Always <c>false</c> — heuristic has no dictionary; names remain
    /// unresolved at the token layer.
    /// </summary>
    public bool DictionaryLoaded => false;

    /// <summary>
    /// Always <c>true</c> — script segmentation is pure managed code, no
    /// external dependency.
    /// </summary>
    public bool IsAvailable => true;

    /// <summary>Accept any Japanese source language tag ("ja", "ja-JP", "JA", ...).</summary>
    public bool CanHandle(string sourceLang) =>
        !string.IsNullOrEmpty(sourceLang) &&
        sourceLang.StartsWith("ja", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public TextAnalysisResult Analyze(TextAnalysisRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        // A missing language tag is treated as "ja", so requests without a tag still go through
        // Japanese normalisation.
        var sourceLang = string.IsNullOrEmpty(request.SourceLang) ? "ja" : request.SourceLang;
        var norm = CacheKeyNormalizer.Normalize(request.Text, sourceLang);

        if (string.IsNullOrEmpty(norm))
        {
            // Text that normalises to empty gives an identity result, and the segmenter is never
            // called.
            return TextAnalysisResultFactory.Identity(norm, sourceLang, norm, Provider);
        }

        // Token offsets refer to the normalised text, not to request.Text, so a caller that
        // matches glossary entries must pass the same normalised string as the source text.
        var tokens = BuildTokens(norm);

        return new TextAnalysisResult(
            NormalizedText: norm,
            DetectedLang: sourceLang,
            Tokens: tokens,
            // The cache key is the normalised input; this analyzer resolves no names.
            CacheKeyText: norm,
            Confidence: 1.0,
            AnalyzerProvider: Provider,
            CorrectedText: null,
            GlossaryMatches: Array.Empty<GlossaryMatch>(),
            DictionaryHints: Array.Empty<DictionaryHint>(),
            AnalysisMs: 0,
            AnalyzerCacheHit: false,
            Capability: Capability,
            Quality: Quality,
            IsHeuristic: IsHeuristic,
            DictionaryLoaded: DictionaryLoaded);
    }

    /// <summary>
    /// Build a token list from <see cref="JapaneseScriptSegmenter"/> runs,
    /// keeping only word-bearing scripts (drops punctuation and whitespace).
    /// </summary>
    private static List<AnalyzedToken> BuildTokens(string text)
    {
        var runs = JapaneseScriptSegmenter.Segment(text);
        var tokens = new List<AnalyzedToken>(runs.Count);

        foreach (var run in runs)
        {
            // Punctuation, space and Other runs are dropped, which leaves gaps between the offsets
            // of neighbouring tokens.
            if (!JapaneseScriptSegmenter.IsWordScript(run.Script))
            {
                continue;
            }

            // Run offsets are char indices, so a surrogate pair counts as two chars and falls into
            // Other.
            var surface = text.Substring(run.Start, run.End - run.Start);
            tokens.Add(new AnalyzedToken(
                Surface: surface,
                Start: run.Start,
                End: run.End,
                Reading: null,
                Romanization: null,
                BaseForm: null,
                Pos: PosForScript(run.Script),
                Confidence: HeuristicConfidence(run.Script)));
        }

        return tokens;
    }

    /// <summary>
    /// Best-effort POS guess from the script the run sits in. NOT a real
    /// part-of-speech tagger — the JA "noun-vs-particle" distinction is
    /// impossible without a dictionary. Treat this as a hint, not a fact.
    /// </summary>
    private static string? PosForScript(JapaneseScript s) => s switch
    {
        JapaneseScript.Hiragana => "PARTICLE",
        JapaneseScript.Katakana => "NOUN",
        JapaneseScript.Kanji => "NOUN",
        JapaneseScript.Latin => "WORD",
        JapaneseScript.Digit => "NUM",
        _ => "OTHER"
    };

    /// <summary>
    /// Heuristic confidence — Kanji / Katakana runs are
    /// often proper nouns or technical terms and worth surfacing.
    /// Hiragana runs are weak signal (mostly particles or okurigana).
    /// </summary>
    private static double HeuristicConfidence(JapaneseScript s) => s switch
    {
        JapaneseScript.Kanji => 0.6,
        JapaneseScript.Katakana => 0.6,
        JapaneseScript.Latin => 0.7,
        JapaneseScript.Digit => 0.9,
        JapaneseScript.Hiragana => 0.3,
        _ => 0.2
    };
}
