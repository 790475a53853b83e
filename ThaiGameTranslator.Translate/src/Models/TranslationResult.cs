/*
 * Describes one translation outcome: the source and output text, the style used, which path
 * produced it, and the locked terms that matched.
 */
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Translate.Models;

public enum TranslationSource
{
    Memory,
    ExactLockedTerm,
    TermReplacement,
    Ai,
    AiMock,
    LocalDictionary,
    InvalidIdentity,
    Error,
    SkipGlossaryTerm,
    SkipCodeOrPath,
    Fallback,
    Untranslated,
    PTA,
    YijuPTA,
    // Capture-loop rows: a cache hit, the source shown as it is, a line not sent.
    Cache,
    SourceFallback,
    Skipped
}

public sealed class TranslationResult
{
    public string SourceText { get; init; } = string.Empty;
    public string TranslatedText { get; init; } = string.Empty;
    public string StyleId { get; init; } = string.Empty;
    /// <summary>
    /// When Source is not set it takes the first member, Memory, since enum defaults are zero.
    /// </summary>
    public TranslationSource Source { get; init; }
    /// <summary>
    /// Defaults to an empty array, so readers get an empty list rather than null unless null is
    /// assigned.
    /// </summary>
    public IReadOnlyList<LockedTerm> MatchedTerms { get; init; } = Array.Empty<LockedTerm>();
    /// <summary>
    /// Stamped with UTC time when the object is constructed, not when it is read.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
}
