namespace ThaiGameTranslator.Mac.Services.Document;

using ThaiGameTranslator.Core.Services.Documents;

/// <summary>
/// Per-scan rendering choices for the document studio (OCR / header-footer trim / reading mode),
/// as a value that can be compared for changes.
/// </summary>
public sealed record DocScanSettings
{
    /// <summary>
    /// Each setting is init-only, so record equality flags any change between scans.
    /// </summary>
    public bool UseCloudOcr { get; init; }

    public bool SkipOcr { get; init; }

    public bool TrimHeaderFooter { get; init; }

    /// <summary>
    /// Trim margins are whole percentages, read alongside TrimHeaderFooter.
    /// </summary>
    public int TopPct { get; init; }

    public int BottomPct { get; init; }

    public DocReadingMode ReadingMode { get; init; }

    /// <summary>A card's known language; null leaves the form's own default.</summary>
    public string? KnownLang { get; init; }
}
