/*
 * Immutable records that carry billing data as JSON: a simulated payment result, the
 * payment-method list, and plan prices and usage limits. Each property is bound to a fixed JSON
 * name, so renaming a C# property leaves the wire format unchanged. Payment records use snake_case
 * names, while plan records use camelCase.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record SimulatePaidResponseDto(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("credits_granted")] long CreditsGranted,
    [property: JsonPropertyName("order_id")] string OrderId);

public sealed record PaymentMethodDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("recommended")] bool Recommended,
    [property: JsonPropertyName("description")] string Description)
{
    /// <summary>
    /// This is an init property outside the positional parameters, so it is optional when
    /// constructing and stays null unless set in an object initializer.
    /// </summary>
    [JsonPropertyName("disabled_reason")]
    public string? DisabledReason { get; init; }
}

public sealed record PaymentMethodsResponseDto(
    [property: JsonPropertyName("methods")] List<PaymentMethodDto> Methods);

/// <summary>
/// Prices are decimal so money amounts stay exact. The monthly and yearly prices are separate
/// values and are not derived from each other here.
/// </summary>
public sealed record PlanPricingDto(
    [property: JsonPropertyName("priceMonthly")] decimal PriceMonthly,
    [property: JsonPropertyName("priceYearly")] decimal PriceYearly);

/// <summary>
/// Monthly character and OCR counts are long, while device, job, rate and block counts are int.
/// </summary>
public sealed record PlanLimitsDto(
    [property: JsonPropertyName("draftCharsMonthly")] long DraftCharsMonthly,
    [property: JsonPropertyName("polishCharsMonthly")] long PolishCharsMonthly,
    [property: JsonPropertyName("cloudOcrMonthly")] long CloudOcrMonthly,
    [property: JsonPropertyName("devices")] int Devices,
    [property: JsonPropertyName("concurrentJobs")] int ConcurrentJobs,
    [property: JsonPropertyName("rateLimitPerMinute")] int RateLimitPerMinute,
    [property: JsonPropertyName("maxBlocksPerJob")] int MaxBlocksPerJob,
    [property: JsonPropertyName("maxCharsPerJob")] long MaxCharsPerJob);
