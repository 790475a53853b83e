/*
 * Shapes a lookup of several source texts that share one style and target language, with optional
 * game, device and source language on the outer record.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record TranslateLookupRequest(
    [property: JsonPropertyName("style_id")] string StyleId,
    [property: JsonPropertyName("target_lang")] string TargetLang,
    [property: JsonPropertyName("items")] IReadOnlyList<TranslateLookupItemRequest> Items,
    [property: JsonPropertyName("source_lang")] string? SourceLang = null,
    [property: JsonPropertyName("game_id")] string? GameId = null,
    [property: JsonPropertyName("device_id")] string? DeviceId = null);

/// <summary>
/// Besides the required client_id and source_text, an item may carry its own source_lang beside the
/// request-level one, and all its extras default to null.
/// </summary>
public sealed record TranslateLookupItemRequest(
    [property: JsonPropertyName("client_id")] string ClientId,
    [property: JsonPropertyName("source_text")] string SourceText,
    [property: JsonPropertyName("source_lang")] string? SourceLang = null,
    [property: JsonPropertyName("normalized_source_text")] string? NormalizedSourceText = null,
    [property: JsonPropertyName("context_hint")] string? ContextHint = null);
