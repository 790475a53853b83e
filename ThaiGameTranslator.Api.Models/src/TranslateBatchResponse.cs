/*
 * Describes a batch translation reply serialized by System.Text.Json under snake_case names;
 * provider_status is optional and defaults to null.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record TranslateBatchResponse(
    [property: JsonPropertyName("items")] List<TranslateBatchItemResult> Items,
    [property: JsonPropertyName("usage")] TranslateUsage Usage,
    [property: JsonPropertyName("provider_status")] ProviderStatus? ProviderStatus = null);
