namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// A glossary entry for forced translation terms.
/// </summary>
public sealed record GlossaryEntry(
    string Surface,
    string ForcedTranslation,
    string Source,
    int Priority,
    string? Note = null);
