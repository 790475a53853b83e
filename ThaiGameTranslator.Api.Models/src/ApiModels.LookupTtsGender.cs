/*
 * Defines the JSON shapes for translation lookup results, text-to-speech requests and character
 * gender detection. System.Text.Json attributes map each PascalCase property to a snake_case key,
 * and optional constructor parameters default to null when the caller leaves them out.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Only ClientId, Hit and SourceLang are required, so a miss can be built from those three alone;
/// the translation details and SkipReason default to null.
/// </summary>
public sealed record TranslateLookupItemResult(
    [property: JsonPropertyName("client_id")] string ClientId,
    [property: JsonPropertyName("hit")] bool Hit,
    [property: JsonPropertyName("source_lang")] string SourceLang,
    [property: JsonPropertyName("translated_text")] string? TranslatedText = null,
    [property: JsonPropertyName("hit_source")] string? HitSource = null,
    [property: JsonPropertyName("provider")] string? Provider = null,
    [property: JsonPropertyName("normalized_text")] string? NormalizedText = null,
    [property: JsonPropertyName("quality")] double? Quality = null,
    [property: JsonPropertyName("skip_reason")] string? SkipReason = null);

/// <summary>
/// Serializes as an object whose "items" key holds the array of per-item results.
/// </summary>
public sealed record TranslateLookupResponse([property: JsonPropertyName("items")] List<TranslateLookupItemResult> Items);

/// <summary>
/// Text, Voice and Model are required; Provider, Gender and Language default to null.
/// </summary>
public sealed record TtsSynthesizeRequest(
    [property: JsonPropertyName("text")] string Text,
    [property: JsonPropertyName("voice")] string Voice,
    [property: JsonPropertyName("model")] string Model,
    [property: JsonPropertyName("provider")] string? Provider = null,
    [property: JsonPropertyName("gender")] string? Gender = null,
    [property: JsonPropertyName("language")] string? Language = null);

/// <summary>
/// The image travels as a base64 string, and Mime falls back to "image/png" when not given.
/// </summary>
public sealed record CharacterGenderRequest(
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("image_base64")] string ImageBase64,
    [property: JsonPropertyName("mime")] string Mime = "image/png");

/// <summary>
/// Billing figures are doubles, so credit amounts can be fractional.
/// </summary>
public sealed record CharacterGenderResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("gender")] string Gender,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("credits_charged")] double CreditsCharged,
    [property: JsonPropertyName("balance_after")] double BalanceAfter);
