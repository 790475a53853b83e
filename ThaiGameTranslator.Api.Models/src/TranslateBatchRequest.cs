/*
 * Defines the JSON body for a batch translation call as an immutable record. Its four required
 * members come first, and every other option defaults to null. JsonPropertyName pins each wire key
 * to snake_case, whatever naming policy the serializer uses. Most optional members are dropped
 * from the output when they are null, so the receiving side can apply its own defaults.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Record equality compares Items, RaceProviders and FallbackProviders by list reference, not by
/// content, so two requests holding equal but separate lists are unequal.
/// </summary>
public sealed record TranslateBatchRequest(
    [property: JsonPropertyName("style_id")] string StyleId,
    [property: JsonPropertyName("target_lang")] string TargetLang,
    [property: JsonPropertyName("device_id")] string DeviceId,
    [property: JsonPropertyName("items")] IReadOnlyList<TranslateBatchItemRequest> Items,
    [property: JsonPropertyName("source_lang")] string? SourceLang = null,
    [property: JsonPropertyName("game_id")] string? GameId = null,
    [property: JsonPropertyName("mode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Mode = null,
    [property: JsonPropertyName("source_kind"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? SourceKind = null,
    [property: JsonPropertyName("capture_method"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? CaptureMethod = null,
    [property: JsonPropertyName("origin"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Origin = null,
    [property: JsonPropertyName("provider_hint"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ProviderHint = null,
    [property: JsonPropertyName("provider_mode"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ProviderMode = null,
    [property: JsonPropertyName("is_preview"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? IsPreview = null,
    [property: JsonPropertyName("save_memory"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? SaveMemory = null,
    [property: JsonPropertyName("allow_thai_polish"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? AllowThaiPolish = null,
    [property: JsonPropertyName("allow_heavy_fallback"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? AllowHeavyFallback = null,
    [property: JsonPropertyName("race_providers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? RaceProviders = null,
    [property: JsonPropertyName("is_game_window"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? IsGameWindow = null,
    [property: JsonPropertyName("is_live_game_translation"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? IsLiveGameTranslation = null,
    [property: JsonPropertyName("dom_request_id"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? DomRequestId = null,
    [property: JsonPropertyName("context_hint"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? ContextHint = null,
    [property: JsonPropertyName("include_unchanged"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? IncludeUnchanged = null,
    [property: JsonPropertyName("use_translation_memory"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? UseTranslationMemory = null,
    [property: JsonPropertyName("persist_server_cache"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? PersistServerCache = null,
    [property: JsonPropertyName("persist_text_records"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? PersistTextRecords = null,
    [property: JsonPropertyName("fallback_providers"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<string>? FallbackProviders = null,
    [property: JsonPropertyName("source_metadata"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? SourceMetadata = null,
    [property: JsonPropertyName("auto_detect_source_language"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? AutoDetectSourceLanguage = null);
