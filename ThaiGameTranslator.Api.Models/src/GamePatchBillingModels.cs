/*
 * Immutable records for the JSON used in game-patch billing: a credit quote, a request that starts
 * a job from a quote id, the replies to the job start and to batch completion, and one patch-map
 * segment entry. Each positional parameter's JsonPropertyName attribute targets the generated
 * property, so System.Text.Json reads and writes the camelCase names shown whatever the C# names
 * are.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Credit amounts are ints and the fee rate is a double. ExpiresAt stays a string, so no date
/// parsing happens here.
/// </summary>
public sealed record GamePatchQuoteResponse(
    [property: JsonPropertyName("quoteId")] string QuoteId,
    [property: JsonPropertyName("isLocked")] bool IsLocked,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt,
    [property: JsonPropertyName("baseCredits")] int BaseCredits,
    [property: JsonPropertyName("platformFeeRate")] double PlatformFeeRate,
    [property: JsonPropertyName("platformFeeCredits")] int PlatformFeeCredits,
    [property: JsonPropertyName("finalCredits")] int FinalCredits,
    [property: JsonPropertyName("formula")] string Formula,
    [property: JsonPropertyName("missingChars")] int MissingChars,
    [property: JsonPropertyName("cachedChars")] int CachedChars,
    [property: JsonPropertyName("pricing")] GamePatchQuotePricing? Pricing = null);

public sealed record GamePatchJobStartRequest(
    [property: JsonPropertyName("quoteId")] string QuoteId);

/// <summary>
/// Status and RequiresBatchUpload default to null, so a reply without them still deserializes, and
/// callers must handle null.
/// </summary>
public sealed record GamePatchJobStartResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("reservedCredits")] int ReservedCredits,
    [property: JsonPropertyName("balanceAfter")] int BalanceAfter,
    [property: JsonPropertyName("status")] string? Status = null,
    [property: JsonPropertyName("requiresBatchUpload")] bool? RequiresBatchUpload = null);

public sealed record GamePatchJobBatchesCompleteResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("totalSegments")] int TotalSegments,
    [property: JsonPropertyName("totalBatches")] int TotalBatches);

/// <summary>
/// Only SegmentId and SourceHash are required. The replace mode and both anchor hashes default to
/// null.
/// </summary>
public sealed record GamePatchJobPatchMapSegment(
    [property: JsonPropertyName("segmentId")] string SegmentId,
    [property: JsonPropertyName("sourceHash")] string SourceHash,
    [property: JsonPropertyName("replaceMode")] string? ReplaceMode = null,
    [property: JsonPropertyName("anchorBeforeHash")] string? AnchorBeforeHash = null,
    [property: JsonPropertyName("anchorAfterHash")] string? AnchorAfterHash = null);
