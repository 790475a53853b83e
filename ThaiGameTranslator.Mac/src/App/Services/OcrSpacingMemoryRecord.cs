using System;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Spacing-memory row: a raw OCR token and its fixed text for a
/// language, with confidence, hit count and status.
/// </summary>
public sealed class OcrSpacingMemoryRecord
{
    /// <summary>
    /// Empty string defaults keep these fields non-null when a row omits them.
    /// </summary>
    public string Id { get; init; } = string.Empty;
    public string Lang { get; init; } = string.Empty;
    public string RawToken { get; init; } = string.Empty;
    public string FixedText { get; init; } = string.Empty;
    public string NormalizedRawToken { get; init; } = string.Empty;
    public string NormalizedFixedText { get; init; } = string.Empty;
    public double? Confidence { get; init; }
    /// <summary>
    /// Rows that do not set a provider get this value by default.
    /// </summary>
    public string SourceProvider { get; init; } = "cloud_vision_alignment";
    /// <summary>
    /// Init-only properties mean any change to the hit count or status requires building a new
    /// instance.
    /// </summary>
    public int HitCount { get; init; }
    public string? SiteOrigin { get; init; }
    public OcrCorrectionContentType ContentType { get; init; }
    public OcrCorrectionStatus Status { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime UpdatedAt { get; init; }
}
