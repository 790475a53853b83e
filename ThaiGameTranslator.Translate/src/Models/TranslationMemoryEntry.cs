/*
 * Record for one stored translation-memory row, with source and translated text, style, source
 * type and timestamps.
 */
namespace ThaiGameTranslator.Translate.Models;

public sealed record TranslationMemoryEntry(
    long Id,
    string StyleId,
    string SourceHash,
    string SourceText,
    string TranslatedText,
    string SourceType,
    DateTime CreatedAt,
    DateTime UpdatedAt);
