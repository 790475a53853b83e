using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// The signed-in user's plan and usage; every part is nullable, so an answer without the usage
/// blocks still deserializes.
/// </summary>
public sealed record UsageMeResponseDto(
    [property: JsonPropertyName("planId")] string? PlanId,
    [property: JsonPropertyName("monthly")] UsageMeMonthlyDto? Monthly = null,
    [property: JsonPropertyName("purchased")] UsageMePurchasedDto? Purchased = null,
    [property: JsonPropertyName("limits")] UsageMeLimitsDto? Limits = null);
