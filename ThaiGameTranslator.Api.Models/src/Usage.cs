/*
 * Records that describe a user's translation usage as JSON, with each property's snake_case key
 * fixed by a JsonPropertyName attribute. UsageCurrent nests the other three, holding plan data, a
 * limit block, counters per window and per-minute rate limits.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace ThaiGameTranslator.Api.Models;
/// <summary>
/// Character counters for one window, each stored as a long.
/// </summary>
public sealed record UsageWindow([property: JsonPropertyName("period")] string Period,
  [property: JsonPropertyName("period_key")] string PeriodKey,
  [property: JsonPropertyName("chars_used")] long CharsUsed,
  [property: JsonPropertyName("provider_chars")] long ProviderChars,
  [property: JsonPropertyName("cloud_miss_chars")] long CloudMissChars,
  [property: JsonPropertyName("cache_hit_chars")] long CacheHitChars);
/// <summary>
/// The three values are stored independently, and nothing here checks that remaining equals fresh
/// minus used.
/// </summary>
public sealed record UsageLimit([property: JsonPropertyName("fresh_chars")] long FreshChars,
  [property: JsonPropertyName("used_fresh_chars")] long UsedFreshChars,
  [property: JsonPropertyName("remaining_fresh_chars")] long RemainingFreshChars);
public sealed record UsageRateLimits([property: JsonPropertyName("user_per_minute")] int UserPerMinute,
  [property: JsonPropertyName("device_per_minute")] int DevicePerMinute);
/// <summary>
/// Windows serializes as a JSON object whose keys are the dictionary's strings.
/// </summary>
public sealed record UsageCurrent([property: JsonPropertyName("user_id")] string UserId,
  [property: JsonPropertyName("plan")] string Plan,
  [property: JsonPropertyName("limit_window")] string LimitWindow,
  [property: JsonPropertyName("limit")] UsageLimit Limit,
  [property: JsonPropertyName("windows")] Dictionary<string, UsageWindow> Windows,
  [property: JsonPropertyName("rate_limits")] UsageRateLimits RateLimits);
