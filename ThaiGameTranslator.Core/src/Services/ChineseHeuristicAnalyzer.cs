/*
 * Tokenizes Chinese text without a dictionary. The text is normalized with CacheKeyNormalizer in
 * CJK mode, then split into script runs by ChineseScriptSegmenter. Each Han char becomes its own
 * token, and each Latin, Digit or Bopomofo run becomes one token. Punctuation, whitespace and
 * other runs produce no token. Token offsets index into the normalized text, not the request text.
 */
using System;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Last-resort Chinese analyzer.
/// Reports IsAvailable=true unconditionally and returns a per-codepoint
/// Han or script-tagged segmentation for any zh-tagged source. Quality
/// is reported as "fallback".
/// </summary>
public sealed class ChineseHeuristicAnalyzer : ITextAnalyzer
{
    public string Provider => "zh.heuristic";

    public AnalyzerCapability Capability => AnalyzerCapability.BuiltInLightweight;

    public string Quality => "fallback";

    public bool IsHeuristic => true;

    public bool DictionaryLoaded => false;

    public bool IsAvailable => true;

    public bool CanHandle(string? sourceLang)
    {
        // This is a prefix test, so tags such as zh-TW or zh-Hans are accepted.
        return !string.IsNullOrEmpty(sourceLang) && sourceLang.StartsWith("zh", StringComparison.OrdinalIgnoreCase);
    }

    public TextAnalysisResult Analyze(TextAnalysisRequest request)
    {
        if (request is null)
            throw new ArgumentNullException(nameof(request));

        // Defaulting to zh keeps the normalizer in CJK mode, so ASCII spaces between two CJK chars
        // are removed.
        var lang = string.IsNullOrEmpty(request.SourceLang) ? "zh" : request.SourceLang!;
        // For example, "你 好 world" normalizes to "你好 world" and yields the tokens 你 [0,1), 好 [1,2)
        // and world [3,8).
        var normalized = CacheKeyNormalizer.Normalize(request.Text, lang);

        // The normalizer returns empty for null or whitespace-only text, so such input skips
        // segmentation and gets an identity result.
        if (string.IsNullOrEmpty(normalized))
        {
            return TextAnalysisResultFactory.Identity(normalized, lang, normalized, Provider);
        }

        var tokens = BuildTokens(normalized);

        return new TextAnalysisResult(
            normalized,
            lang,
            tokens,
            normalized,
            1.0,
            Provider,
            null,
            Array.Empty<GlossaryMatch>(),
            Array.Empty<DictionaryHint>(),
            0L,
            false,
            Capability,
            Quality,
            IsHeuristic,
            DictionaryLoaded);
    }

    /// <summary>
    /// Build per-script runs (Han / Latin / Digit / Bopomofo / Punctuation /
    /// Space / Other) and emit two token shapes: per-codepoint for Han
    /// (Chinese has no word separators, so word-level dictionary lookup
    /// needs single-hanzi tokens) and per-run for Latin / Digit / Bopomofo
    /// so multi-letter words stay intact.
    /// </summary>
    private static System.Collections.Generic.List<AnalyzedToken> BuildTokens(string text)
    {
        var runs = ChineseScriptSegmenter.Segment(text);
        // The capacity is the text length, since there is at most one token per UTF-16 unit.
        var tokens = new System.Collections.Generic.List<AnalyzedToken>(text.Length);

        foreach (var run in runs)
        {
            // Skipped runs leave gaps between token offsets, such as the space at index 2 in the
            // example above.
            if (!ChineseScriptSegmenter.IsWordScript(run.Script))
                continue;

            if (run.Script == ChineseScript.Han)
            {
                // All Han ranges in ScriptOf lie in the BMP, so each char here is one complete
                // ideograph.
                for (var i = run.Start; i < run.End; i++)
                {
                    tokens.Add(new AnalyzedToken(
                        Surface: text.Substring(i, 1),
                        Start: i,
                        End: i + 1,
                        BaseForm: null,
                        Reading: null,
                        Romanization: null,
                        Pos: "HAN",
                        Confidence: 0.3));
                }

                continue;
            }

            var surface = text.Substring(run.Start, run.End - run.Start);
            tokens.Add(new AnalyzedToken(
                Surface: surface,
                Start: run.Start,
                End: run.End,
                BaseForm: null,
                Reading: null,
                Romanization: null,
                Pos: PosForScript(run.Script),
                Confidence: ConfidenceForScript(run.Script)));
        }

        return tokens;
    }

    /// <summary>
    /// Only Latin, Digit and Bopomofo runs reach this point, because Han is handled above and
    /// non-word runs are skipped.
    /// </summary>
    private static string PosForScript(ChineseScript s) => s switch
    {
        ChineseScript.Latin => "WORD",
        ChineseScript.Digit => "NUM",
        ChineseScript.Bopomofo => "BOPOMOFO",
        _ => "OTHER",
    };

    private static double ConfidenceForScript(ChineseScript s) => s switch
    {
        ChineseScript.Latin => 0.7,
        ChineseScript.Digit => 0.9,
        ChineseScript.Bopomofo => 0.6,
        _ => 0.2,
    };
}
