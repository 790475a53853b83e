/*
 * Character usage counters for a translate request: fresh provider, cache hit and dictionary
 * characters, the limit and what remains, plus an optional unlimited flag.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record TranslateUsage(
    [property: JsonPropertyName("fresh_provider_chars")] long FreshProviderChars,
    [property: JsonPropertyName("cache_hit_chars")] long CacheHitChars,
    [property: JsonPropertyName("dictionary_chars")] long DictionaryChars,
    [property: JsonPropertyName("limit_chars")] long LimitChars,
    [property: JsonPropertyName("remaining_fresh_chars")] long RemainingFreshChars,
    [property: JsonPropertyName("unlimited")] bool? Unlimited = null);
