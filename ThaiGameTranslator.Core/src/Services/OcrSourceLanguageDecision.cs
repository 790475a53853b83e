using System.Collections.Concurrent;
using ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Immutable view of an OCR-source-language decision: the decision kind, the new and
/// previous source keys and the resulting <see cref="ActiveSourceLanguageState"/>.
/// </summary>
public sealed record OcrSourceLanguageDecision(
    OcrSourceLanguageDecider.DecisionKind Kind,
    string NewSourceKey,
    string PreviousSourceKey,
    ActiveSourceLanguageState State)
{
    /// <summary>
    /// Only a cache hit counts as a hit; every other decision kind, whatever it is, reads as a
    /// miss.
    /// </summary>
    public bool IsHit => Kind == OcrSourceLanguageDecider.DecisionKind.CacheHit;
    public bool IsMiss => !IsHit;
}
