/*
 * Immutable records describing a local patch price quote in JSON form; the quote response nests an
 * optional pricing breakdown and optional repack details.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// The "property:" target puts each JSON name on the generated property instead of the constructor
/// parameter, and the trailing parameters default to null, so a quote can be built from the first
/// four values alone.
/// </summary>
public sealed record LocalPatchQuoteResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("estimatedCredits")] int EstimatedCredits,
    [property: JsonPropertyName("balanceAfter")] decimal BalanceAfter,
    [property: JsonPropertyName("pricedChars")] int PricedChars,
    [property: JsonPropertyName("purchaseMode")] string? PurchaseMode = null,
    [property: JsonPropertyName("pricing")] LocalPatchPricing? Pricing = null,
    [property: JsonPropertyName("knownSourceTotalChars")] int? KnownSourceTotalChars = null,
    [property: JsonPropertyName("sameVersion")] bool? SameVersion = null,
    [property: JsonPropertyName("gameKey")] string? GameKey = null,
    [property: JsonPropertyName("repack")] LocalPatchRepackInfo? Repack = null);

/// <summary>
/// Nested under the quote's repack field; it only carries a flag, a count and a message.
/// </summary>
public sealed record LocalPatchRepackInfo(
    [property: JsonPropertyName("applied")] bool Applied,
    [property: JsonPropertyName("completionCount")] int CompletionCount,
    [property: JsonPropertyName("message")] string Message);

/// <summary>
/// Credit amounts are integers while the fee and discount rates are doubles; the record holds no
/// arithmetic linking them.
/// </summary>
public sealed record LocalPatchPricing(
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
    [property: JsonPropertyName("cacheSavingsInternalOnly")] bool CacheSavingsInternalOnly);
