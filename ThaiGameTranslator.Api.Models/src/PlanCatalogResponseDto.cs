/*
 * Holds a plan catalog for JSON. The constructor takes the first five members, while add-on packs,
 * plan ranks and add-on access are optional init properties that stay null when the payload leaves
 * them out.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record PlanCatalogResponseDto(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("currency")] string Currency,
    [property: JsonPropertyName("billingCycles")] List<string> BillingCycles,
    [property: JsonPropertyName("plans")] List<PlanDefinitionDto> Plans,
    [property: JsonPropertyName("creditPacks")] List<CreditPackDto> CreditPacks)
{
    [JsonPropertyName("addonPacks")]
    public List<AddonPackDto> AddonPacks { get; init; }

    /// <summary>
    /// Keyed by string with int values; the record puts no ordering or range rule on these numbers.
    /// </summary>
    [JsonPropertyName("planRanks")]
    public Dictionary<string, int> PlanRanks { get; init; }

    [JsonPropertyName("addonAccess")]
    public Dictionary<string, List<string>> AddonAccess { get; init; }
}
