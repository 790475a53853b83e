/*
 * Fallback text analyzer. It accepts every source language and reports itself as always available.
 * It returns the input text, normalized, as an identity analysis result.
 */
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

public sealed class NullTextAnalyzer : ITextAnalyzer
{
    public string Provider => "null";
    public AnalyzerCapability Capability => AnalyzerCapability.BuiltInLightweight;
    public string Quality => "fallback";
    public bool IsHeuristic => true;
    public bool DictionaryLoaded => false;
    public bool IsAvailable => true;

    public bool CanHandle(string? sourceLang) => true;

    public TextAnalysisResult Analyze(TextAnalysisRequest request)
    {
        // An empty or null source language is replaced by "und" before normalization, so the
        // result always carries a language code.
        var src = string.IsNullOrEmpty(request.SourceLang) ? "und" : request.SourceLang;
        var normalized = CacheKeyNormalizer.Normalize(request.Text, src);
        return TextAnalysisResultFactory.Identity(normalized, src, normalized, Provider);
    }
}
