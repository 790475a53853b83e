/*
 * Carries a corrected translation of one source text, tied to a style and target language, as a
 * JSON body with snake_case property names.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Only the first four values are required; the others default to null when a caller or an incoming
/// JSON payload leaves them out.
/// </summary>
public sealed record TranslateFeedbackRequest(
    [property: JsonPropertyName("style_id")] string StyleId,
    [property: JsonPropertyName("target_lang")] string TargetLang,
    [property: JsonPropertyName("source_text")] string SourceText,
    [property: JsonPropertyName("corrected_translation")] string CorrectedTranslation,
    [property: JsonPropertyName("source_lang")] string? SourceLang = null,
    [property: JsonPropertyName("game_id")] string? GameId = null,
    [property: JsonPropertyName("machine_translation")] string? MachineTranslation = null,
    [property: JsonPropertyName("device_id")] string? DeviceId = null,
    [property: JsonPropertyName("reason")] string? Reason = null);
