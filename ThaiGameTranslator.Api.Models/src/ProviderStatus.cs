/*
 * Records for reading and writing provider status as JSON. A status object holds an optional entry
 * for "deepl" and one for "gemini", and either may be absent.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>Per-request provider status.</summary>
public sealed record ProviderStatus(
    [property: JsonPropertyName("deepl")] ProviderStatusEntry? Deepl = null,
    [property: JsonPropertyName("gemini")] ProviderStatusEntry? Gemini = null);

/// <summary>
/// Only state is required; retry delay in milliseconds, cooldown end time and key group all default
/// to null.
/// </summary>
public sealed record ProviderStatusEntry(
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("retry_after_ms")] long? RetryAfterMs = null,
    [property: JsonPropertyName("cooldown_until")] DateTimeOffset? CooldownUntil = null,
    [property: JsonPropertyName("key_group")] string? KeyGroup = null);
