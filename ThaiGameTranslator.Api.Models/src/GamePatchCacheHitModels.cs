/*
 * Immutable records define the JSON bodies for checking a game patch's translation cache,
 * submitting cache hits for a job, and cancelling a job. Every property's wire name is fixed by
 * JsonPropertyName, so renaming a C# property leaves the JSON unchanged.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// SegmentId and TranslatedText default to null, so a hit can be built from the hash, variant and
/// style alone.
/// </summary>
public sealed record GamePatchCacheCheckHit(
    [property: JsonPropertyName("sourceHash")] string SourceHash,
    [property: JsonPropertyName("translationVariantId")] string TranslationVariantId,
    [property: JsonPropertyName("styleId")] string StyleId,
    [property: JsonPropertyName("segmentId")] string? SegmentId = null,
    [property: JsonPropertyName("translatedText")] string? TranslatedText = null);

public sealed record GamePatchCacheCheckResponse(
    [property: JsonPropertyName("hits")] List<GamePatchCacheCheckHit> Hits,
    [property: JsonPropertyName("misses")] List<string> Misses);

/// <summary>
/// Unlike a check hit, SegmentId and TranslatedText are required here and only the variant id may
/// be left null.
/// </summary>
public sealed record GamePatchJobCacheHitItem(
    [property: JsonPropertyName("segmentId")] string SegmentId,
    [property: JsonPropertyName("sourceHash")] string SourceHash,
    [property: JsonPropertyName("translatedText")] string TranslatedText,
    [property: JsonPropertyName("translationVariantId")] string? TranslationVariantId = null);

public sealed record GamePatchJobCacheHitsRequest(
    [property: JsonPropertyName("items")] List<GamePatchJobCacheHitItem> Items);

public sealed record GamePatchJobCacheHitsResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("accepted")] int Accepted,
    [property: JsonPropertyName("duplicated")] int Duplicated,
    [property: JsonPropertyName("cachedUnitsSoFar")] int CachedUnitsSoFar);

public sealed record GamePatchJobCancelResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("refundedCredits")] int RefundedCredits);
