/*
 * Immutable records for analyzed text: tokens, forced glossary translations and dictionary hints,
 * each placed by its Start and End positions.
 */
namespace ThaiGameTranslator.Core.Models;

public sealed record AnalyzedToken(
    string Surface,
    int Start,
    int End,
    string? BaseForm = null,
    string? Reading = null,
    string? Romanization = null,
    string? Pos = null,
    double? Confidence = null);

/// <summary>
/// Unlike AnalyzedToken, this record has no optional fields, so Source and Confidence must always
/// be supplied.
/// </summary>
public sealed record GlossaryMatch(
    string Surface,
    string ForcedTranslation,
    int Start,
    int End,
    string Source,
    double Confidence);

public sealed record DictionaryHint(
    string Surface,
    string BaseForm,
    string Translation,
    string Source,
    int Start,
    int End);
