using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>Script classes used for Japanese text analysis.</summary>
public enum JapaneseScript
{
    /// <summary>
    /// Other is 0 and covers any character not in a listed class.
    /// </summary>
    Other = 0,
    Space,
    Punctuation,
    Hiragana,
    Katakana,
    Kanji,
    Latin,
    Digit,
}

/// <summary>Script classes used for Chinese text analysis.</summary>
public enum ChineseScript
{
    /// <summary>
    /// Other is 0 and covers any character not in a listed class.
    /// </summary>
    Other = 0,
    Space,
    Punctuation,
    Han,
    Latin,
    Digit,
    Bopomofo,
}

/// <summary>A text analyzer for one or more source languages.</summary>
public interface ITextAnalyzer
{
    /// <summary>
    /// Quality takes one of the AnalyzerQuality strings.
    /// </summary>
    string Provider { get; }
    AnalyzerCapability Capability { get; }
    string Quality { get; }
    bool IsHeuristic { get; }
    bool DictionaryLoaded { get; }
    bool IsAvailable { get; }

    /// <summary>
    /// Call Analyze only for a language this returns true for.
    /// </summary>
    bool CanHandle(string sourceLang);

    TextAnalysisResult Analyze(TextAnalysisRequest request);
}
