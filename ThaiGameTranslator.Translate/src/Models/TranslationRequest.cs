/*
 * Carries a single text to translate, with its style profile, ruby pairs, source and target
 * languages, and flags for preview and browser-DOM origin.
 */
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Translate.Models;

public sealed class TranslationRequest
{
    public string SourceText { get; init; } = string.Empty;
    /// <summary>
    /// StyleProfile, RubyPairs, SourceLang and TargetLang have no initializer, so they stay null
    /// unless set when the object is built.
    /// </summary>
    public StyleProfile StyleProfile { get; init; }
    public IReadOnlyList<AiRubyPair> RubyPairs { get; init; }
    public string SourceLang { get; init; }
    public string TargetLang { get; init; }
    public bool IsPreview { get; init; }
    public bool IsBrowserDom { get; init; }
    public string? DomRequestId { get; init; }
}
