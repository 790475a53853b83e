using System.Runtime.CompilerServices;
using System.Text;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// English analyzer for v2.4.0-beta.5.
///
/// Pipeline:
/// 1. normalize via <see cref="CacheKeyNormalizer"/>
/// 2. word-tokenize with a hand-rolled scanner that handles straight +
///    curly apostrophes, hyphens and digits inside words
/// 3. lemmatize each token via <see cref="EnglishLemmatizer"/> (irregulars
///    first, then suffix heuristics)
/// 4. assemble a sentence-level <c>cacheKey</c> / lemma that downstream
///    callers can use as a stable index across surface variations
///    (e.g. "goes" and "went" share a lemma of "go")
///
/// The analyzer emits one token per word with its <c>BaseForm</c>
/// populated; this lets the v2.4.0-beta.3 glossary + dictionary
/// matchers match against the canonical form even if the glossary
/// only stores the base form. Callers can still request the original
/// surface forms via <see cref="AnalyzedToken.Surface"/>.
/// </summary>
public sealed class EnglishTextAnalyzer : ITextAnalyzer
{
    public string Provider => "en.lemma.builtin";

    public AnalyzerCapability Capability => AnalyzerCapability.BuiltInLightweight;

    public string Quality => "heuristic";

    public bool IsHeuristic => true;

    public bool DictionaryLoaded => false;

    public bool IsAvailable => true;

    public bool CanHandle(string sourceLang)
    {
        // Any tag that starts with "en" matches, case-insensitively, including "en-US" and "EN".
        return !string.IsNullOrEmpty(sourceLang) && sourceLang.StartsWith("en", StringComparison.OrdinalIgnoreCase);
    }

    public TextAnalysisResult Analyze(TextAnalysisRequest request)
    {
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        var src = string.IsNullOrEmpty(request.SourceLang) ? "en" : request.SourceLang;
        var normalized = CacheKeyNormalizer.Normalize(request.Text, src);
        if (string.IsNullOrEmpty(normalized))
        {
            // Empty normalized text short-circuits to an identity result, so Tokenize never sees
            // an empty string.
            return TextAnalysisResultFactory.Identity(normalized, src, normalized, Provider);
        }

        var tokens = Tokenize(normalized);
        // The cache key is built from lemmas, so "he goes" and "he went" give the same key "he
        // go".
        var cacheKey = BuildLemmaCacheKey(tokens, normalized);

        return new TextAnalysisResult(
            NormalizedText: normalized,
            DetectedLang: src,
            Tokens: tokens,
            CacheKeyText: cacheKey,
            Confidence: 1.0,
            AnalyzerProvider: Provider,
            CorrectedText: null,
            GlossaryMatches: System.Array.Empty<GlossaryMatch>(),
            DictionaryHints: System.Array.Empty<DictionaryHint>(),
            AnalysisMs: 0,
            false,
            Capability,
            Quality,
            IsHeuristic,
            DictionaryLoaded);
    }

    /// <summary>
    /// Word-level scanner that accepts:
    /// * a letter or digit to start a word
    /// * letters + digits + apostrophes + hyphens to continue it
    ///   ("don't", "co-op")
    /// * trailing apostrophes / hyphens are trimmed off the surface
    /// The pattern is a small hand-rolled FSM rather than \b…\b since
    /// a hand pattern keeps us independent of locale quirks.
    /// </summary>
    private static List<AnalyzedToken> Tokenize(string text)
    {
        // The capacity is only a size hint from an average of one word per four characters; the
        // list grows as needed.
        var tokens = new List<AnalyzedToken>(text.Length / 4);
        int i = 0;
        while (i < text.Length)
        {
            if (!IsWordStartChar(text[i]))
            {
                i++;
                continue;
            }

            int start = i;
            // The first character is already known to start a word, so continuation checks begin
            // after it.
            i++;
            while (i < text.Length && IsWordContinueChar(text[i]))
            {
                i++;
            }

            // Trim trailing apostrophe / hyphen. A trailing apostrophe
            // is a contraction or quote residue, not a word char.
            int end = i;
            // Trimming trailing apostrophes and hyphens means "dogs'" is stored as "dogs" and
            // "co-" as "co", while interior marks such as in "don't" stay.
            while (end > start && IsTrailingTrimChar(text[end - 1]))
            {
                end--;
            }

            // A token that is all trim characters is dropped, though a start char always remains,
            // so this is a guard.
            if (end > start)
            {
                var surface = text.Substring(start, end - start);
                var (baseForm, confidence) = EnglishLemmatizer.LemmaWithConfidence(surface);
                tokens.Add(new AnalyzedToken(
                    Surface: surface,
                    Start: start,
                    End: end,
                    BaseForm: baseForm,
                    Reading: null,
                    Romanization: null,
                    Pos: "WORD",
                    Confidence: confidence));
            }
        }
        return tokens;
    }

    private static bool IsWordStartChar(char c)
    {
        return char.IsLetter(c) || char.IsDigit(c);
    }

    private static bool IsWordContinueChar(char c)
    {
        return char.IsLetter(c)
               || char.IsDigit(c)
               || c == '\'' || c == '’' || c == 'ʼ' || c == '-';
    }

    private static bool IsTrailingTrimChar(char c)
    {
        return c == '\'' || c == '’' || c == 'ʼ' || c == '-';
    }

    private static string BuildLemmaCacheKey(IReadOnlyList<AnalyzedToken> tokens, string fallback)
    {
        if (tokens.Count == 0)
        {
            return fallback;
        }

        var sb = new StringBuilder(fallback.Length);
        for (int i = 0; i < tokens.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }
            // Tokens are joined with single spaces, so punctuation and spacing in the source do
            // not affect the key.
            sb.Append(tokens[i].BaseForm ?? tokens[i].Surface);
        }
        return sb.ToString();
    }
}
