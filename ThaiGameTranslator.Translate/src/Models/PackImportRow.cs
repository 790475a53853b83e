/*
 * Immutable record for one imported row pairing source and translated text.
 */
namespace ThaiGameTranslator.Translate.Models;

public sealed record PackImportRow(
    string StyleId,
    string SourceText,
    string TranslatedText,
    string SourceType);
