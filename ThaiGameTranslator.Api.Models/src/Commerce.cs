/*
 * Immutable records for plan and pack data that go to and from JSON, each property pinned to a
 * fixed camelCase JSON name by attribute. A plan definition bundles pricing, limits and the
 * feature-flag record, while credit packs and add-on packs stand alone.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Nine independent on/off flags; all are required constructor arguments, so a missing value must
/// be supplied explicitly.
/// </summary>
public sealed record PlanFeaturesDto(
    [property: JsonPropertyName("domTranslate")] bool DomTranslate,
    [property: JsonPropertyName("ocrLocal")] bool OcrLocal,
    [property: JsonPropertyName("cloudVisionRetry")] bool CloudVisionRetry,
    [property: JsonPropertyName("gptPolish")] bool GptPolish,
    [property: JsonPropertyName("lazyDomTranslateMore")] bool LazyDomTranslateMore,
    [property: JsonPropertyName("browserOcrBox")] bool BrowserOcrBox,
    [property: JsonPropertyName("priorityQueue")] bool PriorityQueue,
    [property: JsonPropertyName("teamManagement")] bool TeamManagement,
    [property: JsonPropertyName("commercialUse")] bool CommercialUse)
{
}

/// <summary>
/// Id, pricing, limits and features are required; the five trailing display and credit fields
/// default to null, so callers may set only some of them.
/// </summary>
public sealed record PlanDefinitionDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("pricing")] PlanPricingDto Pricing,
    [property: JsonPropertyName("limits")] PlanLimitsDto Limits,
    [property: JsonPropertyName("features")] PlanFeaturesDto Features,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("monthlyCredits")] long? MonthlyCredits = null,
    [property: JsonPropertyName("priceThb")] decimal? PriceThb = null,
    [property: JsonPropertyName("displayPrice")] string? DisplayPrice = null,
    [property: JsonPropertyName("displayCredits")] string? DisplayCredits = null)
{
}

/// <summary>
/// Amount is a 64-bit count, and Price uses decimal so money values avoid binary rounding.
/// </summary>
public sealed record CreditPackDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("type")] string Type,
    [property: JsonPropertyName("amount")] long Amount,
    [property: JsonPropertyName("price")] decimal Price)
{
}

/// <summary>
/// An add-on states eligibility two ways, a minimum plan rank with its name and an explicit list of
/// allowed plans.
/// </summary>
public sealed record AddonPackDto(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("priceThb")] decimal PriceThb,
    [property: JsonPropertyName("credits")] long Credits,
    [property: JsonPropertyName("minPlanRank")] int MinPlanRank,
    [property: JsonPropertyName("minPlanName")] string MinPlanName,
    [property: JsonPropertyName("allowedPlans")] List<string> AllowedPlans,
    [property: JsonPropertyName("displayLine")] string DisplayLine)
{
}
