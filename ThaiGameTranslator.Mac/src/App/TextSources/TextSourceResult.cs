using System.Collections.Generic;

namespace ThaiGameTranslator.App.TextSources;

/// <summary>
/// A 2D bounding box in screen coordinates.
/// </summary>
public readonly record struct TextBounds(int X, int Y, int Width, int Height);

/// <summary>
/// Output from a single <see cref="ITextSource.ProvideAsync"/> call.
///
/// **Routing contract**: sources are CHOSEN by priority, not competed
/// by confidence.
/// </summary>
public sealed class TextSourceResult
{
    /// <summary>
    /// Which concrete backend produced this result.
    /// </summary>
    public TextSourceType SourceType { get; init; }

    /// <summary>
    /// The extracted text, pre-translation.
    /// </summary>
    public string Text { get; init; } = string.Empty;

    /// <summary>
    /// Screen-space location for overlay placement. <c>null</c> for
    /// sources that don't know their screen location.
    /// </summary>
    public TextBounds? BoundingBox { get; init; }

    /// <summary>
    /// Confidence in the 0..1 range.
    /// </summary>
    public double Confidence { get; init; }

    /// <summary>
    /// <c>true</c> when the overlay should be allowed to draw this
    /// result.
    /// </summary>
    public bool CanOverlay { get; init; }

    /// <summary>
    /// <c>true</c> when the source can replace the text directly; the
    /// router stops at such a result.
    /// </summary>
    public bool CanReplaceDirectly { get; init; }

    /// <summary>
    /// Language code of the source text, when known.
    /// </summary>
    public string? SourceLanguage { get; init; }

    /// <summary>
    /// Optional source-specific tags.
    /// </summary>
    public IReadOnlyDictionary<string, object?>? Metadata { get; init; }
}
