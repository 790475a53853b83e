/*
 * Defines the JSON shapes for a game patch quote: a request carrying game identifiers, style and
 * target language plus a scan summary of segment and character counts, and a pricing record of
 * credits, fees and rates. Each positional record parameter is bound to a camelCase JSON name
 * through JsonPropertyName on the generated property, so renaming a C# parameter leaves the wire
 * format unchanged.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Every identifying field is nullable, so a caller may send any subset of them; only Scan is typed
/// as non-nullable, and this record does no validation of its own.
/// </summary>
public sealed record GamePatchQuoteRequest(
    [property: JsonPropertyName("gameFingerprintId")] string? GameFingerprintId,
    [property: JsonPropertyName("engine")] string? Engine,
    [property: JsonPropertyName("runtime")] string? Runtime,
    [property: JsonPropertyName("appAsarHash")] string? AppAsarHash,
    [property: JsonPropertyName("fileListHash")] string? FileListHash,
    [property: JsonPropertyName("styleId")] string? StyleId,
    [property: JsonPropertyName("targetLang")] string? TargetLang,
    [property: JsonPropertyName("detectedTitle")] string? DetectedTitle,
    [property: JsonPropertyName("gameKey")] string? GameKey,
    [property: JsonPropertyName("scan")] GamePatchQuoteScanSummary Scan);

/// <summary>
/// Counts are plain int values with no range checks here. RawFileChars and RemovedScriptChars
/// default to null, so a payload that omits them still deserializes and code can tell an absent
/// value apart from zero.
/// </summary>
public sealed record GamePatchQuoteScanSummary(
    [property: JsonPropertyName("totalFiles")] int TotalFiles,
    [property: JsonPropertyName("totalSegments")] int TotalSegments,
    [property: JsonPropertyName("cachedSegments")] int CachedSegments,
    [property: JsonPropertyName("missingSegments")] int MissingSegments,
    [property: JsonPropertyName("billableChars")] int BillableChars,
    [property: JsonPropertyName("cachedChars")] int CachedChars,
    [property: JsonPropertyName("missingChars")] int MissingChars,
    [property: JsonPropertyName("rawFileChars")] int? RawFileChars = null,
    [property: JsonPropertyName("removedScriptChars")] int? RemovedScriptChars = null);

/// <summary>
/// Rates are doubles while all credit amounts are whole ints; nothing here ties CreditsRequired,
/// the fee parts or the full and ready-patch prices together, so whoever builds this record must
/// keep any relation between them.
/// </summary>
public sealed record GamePatchQuotePricing(
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("creditsRequired")] int CreditsRequired,
    [property: JsonPropertyName("formula")] string Formula,
    [property: JsonPropertyName("baseTranslationCredits")] int BaseTranslationCredits,
    [property: JsonPropertyName("serverProcessingFeeCredits")] int ServerProcessingFeeCredits,
    [property: JsonPropertyName("storageManagementFeeCredits")] int StorageManagementFeeCredits,
    [property: JsonPropertyName("platformFeeRate")] double PlatformFeeRate,
    [property: JsonPropertyName("fullBuildPriceCredits")] int FullBuildPriceCredits,
    [property: JsonPropertyName("readyPatchDiscountRate")] double ReadyPatchDiscountRate,
    [property: JsonPropertyName("readyPatchPriceCredits")] int ReadyPatchPriceCredits,
    [property: JsonPropertyName("cacheSavingsInternalOnly")] bool CacheSavingsInternalOnly,
    [property: JsonPropertyName("batchCount")] int BatchCount,
    [property: JsonPropertyName("oversizeSegments")] int OversizeSegments);
