using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Translate.Services;

/// <summary>
/// Input to the AI translation engine. TermGlossary holds runtime terms that the post-processor
/// applies before the style profile's own locked terms.
/// </summary>
public sealed record AiTranslationRequest(
    string SourceText,
    StyleProfile Style,
    IReadOnlyList<LockedTerm> TermGlossary,
    string? SourceLang = null,
    string TargetLang = "th",
    IReadOnlyList<AiRubyPair>? RubyPairs = null,  // Pre-extracted furigana pairs
    bool IsPreview = false,  // True for a fast first-pass preview
    bool IsLiveGameRegion = false,  // True when text comes from a live game/app screen capture
    bool IsBrowserDom = false,  // True when from the DOM translator overlay path
    string? DomRequestId = null,  // DOM path request id (opaque round-trip identifier)
    bool IsScreenReader = false  // True for the assistive screen-reader capture path
);

/// <summary>
/// Outcome of a translation call. Error is nullable and is meant to carry the reason when Success
/// is false.
/// </summary>
public sealed record AiTranslationResult(
    string TranslatedText,
    bool Success,
    string? Error
);

/// <summary>A pre-extracted furigana pair: kanji (or base text) with its reading and optional Thai meaning.</summary>
public sealed record AiRubyPair(string Kanji, string Reading, string? Thai = null);
