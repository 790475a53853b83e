/*
 * Immutable records for a game patch flow: a scan summary, a cache status, a pricing estimate and
 * a locked quote. Each property is given an explicit camelCase JSON name through JsonPropertyName,
 * so renaming a C# property does not change the wire format. The records hold data only, with no
 * methods or validation.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// The counts are plain ints, and nothing here checks that the cached and missing values match the
/// totals.
/// </summary>
public sealed record GamePatchScanSummaryDto(
    [property: JsonPropertyName("totalFiles")] int TotalFiles,
    [property: JsonPropertyName("totalSegments")] int TotalSegments,
    [property: JsonPropertyName("cachedSegments")] int CachedSegments,
    [property: JsonPropertyName("missingSegments")] int MissingSegments,
    [property: JsonPropertyName("billableChars")] int BillableChars,
    [property: JsonPropertyName("cachedChars")] int CachedChars,
    [property: JsonPropertyName("missingChars")] int MissingChars);

public sealed record GamePatchCacheDto(
    [property: JsonPropertyName("sameStyleCachedSegments")] int SameStyleCachedSegments,
    [property: JsonPropertyName("missingSegments")] int MissingSegments,
    [property: JsonPropertyName("otherStyleAvailable")] bool OtherStyleAvailable,
    [property: JsonPropertyName("bestBaseStyleId")] string BestBaseStyleId,
    [property: JsonPropertyName("rewriteCost")] int RewriteCost);

/// <summary>
/// The last four parameters default to null, so callers can leave them out, and they stay nullable
/// when serialized.
/// </summary>
public sealed record GamePatchPricingDto(
    [property: JsonPropertyName("formula")] string Formula,
    [property: JsonPropertyName("baseCredits")] int BaseCredits,
    [property: JsonPropertyName("multiplier")] double Multiplier,
    [property: JsonPropertyName("estimatedCredits")] int EstimatedCredits,
    [property: JsonPropertyName("platformFeeRate")] double? PlatformFeeRate = null,
    [property: JsonPropertyName("platformFeeCredits")] int? PlatformFeeCredits = null,
    [property: JsonPropertyName("batchCount")] int? BatchCount = null,
    [property: JsonPropertyName("oversizeSegments")] int? OversizeSegments = null);

/// <summary>
/// ExpiresAt is a string rather than a DateTime, so its format depends on whatever code produces
/// the quote.
/// </summary>
public sealed record GamePatchQuoteDto(
    [property: JsonPropertyName("quoteId")] string QuoteId,
    [property: JsonPropertyName("isLocked")] bool IsLocked,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt,
    [property: JsonPropertyName("baseCredits")] int BaseCredits,
    [property: JsonPropertyName("platformFeeRate")] double PlatformFeeRate,
    [property: JsonPropertyName("platformFeeCredits")] int PlatformFeeCredits,
    [property: JsonPropertyName("finalCredits")] int FinalCredits,
    [property: JsonPropertyName("formula")] string? Formula = null);
