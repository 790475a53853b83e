/*
 * Positional record for one stored translation row with snake_case JSON names; the property:
 * target attaches each JsonPropertyName to the generated property, so serialization uses those
 * names.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record TranslationRow(
    [property: JsonPropertyName("style_id")] string StyleId,
    [property: JsonPropertyName("source_lang")] string SourceLang,
    [property: JsonPropertyName("target_lang")] string TargetLang,
    [property: JsonPropertyName("source_hash")] string SourceHash,
    [property: JsonPropertyName("source_text")] string SourceText,
    [property: JsonPropertyName("translated_text")] string TranslatedText,
    [property: JsonPropertyName("provider")] string Provider,
    [property: JsonPropertyName("created_at")] DateTime? CreatedAt,
    [property: JsonPropertyName("updated_at")] DateTime? UpdatedAt);
