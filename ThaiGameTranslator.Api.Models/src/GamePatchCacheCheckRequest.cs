/*
 * Defines the JSON request body for a cache check. It carries a game fingerprint, target language,
 * style id and a list of items, and each item pairs a source hash with a character count.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Type and SegmentId default to null, so the JSON may omit them and the deserialized item still
/// carries both required fields.
/// </summary>
public sealed record GamePatchCacheCheckItem(
    [property: JsonPropertyName("sourceHash")] string SourceHash,
    [property: JsonPropertyName("charCount")] int CharCount,
    [property: JsonPropertyName("type")] string? Type = null,
    [property: JsonPropertyName("segmentId")] string? SegmentId = null);

public sealed record GamePatchCacheCheckRequest(
    [property: JsonPropertyName("gameFingerprintId")] string GameFingerprintId,
    [property: JsonPropertyName("targetLang")] string TargetLang,
    [property: JsonPropertyName("styleId")] string StyleId,
    [property: JsonPropertyName("items")] List<GamePatchCacheCheckItem> Items);
