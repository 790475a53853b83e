/*
 * Immutable records that System.Text.Json maps to and from snake_case license payloads; a license
 * summary nests its feature flags, while device usage and account limits are separate shapes.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// VideoEditor is nullable with a null default, so a payload without video_editor yields null
/// rather than false.
/// </summary>
public sealed record LicenseFeatures(
    [property: JsonPropertyName("ocr_overlay")] bool OcrOverlay,
    [property: JsonPropertyName("browser_source_replace")] bool BrowserSourceReplace,
    [property: JsonPropertyName("cloud_translate")] bool CloudTranslate,
    [property: JsonPropertyName("translation_pack_update")] bool TranslationPackUpdate,
    [property: JsonPropertyName("video_editor")] bool? VideoEditor = null);

/// <summary>
/// Only ExpiresAt is nullable among the dates, so expires_at may be null while a null starts_at
/// fails to deserialize.
/// </summary>
public sealed record LicenseSummary(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("plan")] string Plan,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("lifetime")] bool Lifetime,
    [property: JsonPropertyName("starts_at")] DateTime StartsAt,
    [property: JsonPropertyName("expires_at")] DateTime? ExpiresAt,
    [property: JsonPropertyName("device_limit")] int DeviceLimit,
    [property: JsonPropertyName("features")] LicenseFeatures Features);

public sealed record DeviceUsage(
    [property: JsonPropertyName("used")] int Used,
    [property: JsonPropertyName("limit")] int Limit);

/// <summary>
/// Uses the same JSON names as LicenseFeatures but a different declaration order, which changes
/// property order when serialized.
/// </summary>
public sealed record AccountLimits(
    [property: JsonPropertyName("ocr_overlay")] bool OcrOverlay,
    [property: JsonPropertyName("cloud_translate")] bool CloudTranslate,
    [property: JsonPropertyName("browser_source_replace")] bool BrowserSourceReplace,
    [property: JsonPropertyName("translation_pack_update")] bool TranslationPackUpdate,
    [property: JsonPropertyName("video_editor")] bool? VideoEditor = null);
