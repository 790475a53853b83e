/*
 * Three JSON records describing usage: the monthly limits and amounts used with a reset time, the
 * purchased amounts still remaining, and the per-job and account limits together with current
 * active jobs. Each property maps to a fixed camelCase JSON key.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// ResetAt stays a plain string, so deserializing does not check its date format. Character counts
/// use long.
/// </summary>
public sealed record UsageMeMonthlyDto(
    [property: JsonPropertyName("draftCharsLimit")] long DraftCharsLimit,
    [property: JsonPropertyName("draftCharsUsed")] long DraftCharsUsed,
    [property: JsonPropertyName("polishCharsLimit")] long PolishCharsLimit,
    [property: JsonPropertyName("polishCharsUsed")] long PolishCharsUsed,
    [property: JsonPropertyName("cloudOcrLimit")] long CloudOcrLimit,
    [property: JsonPropertyName("cloudOcrUsed")] long CloudOcrUsed,
    [property: JsonPropertyName("resetAt")] string ResetAt);

/// <summary>
/// Holds only remaining balances, with no used or limit pair as in the monthly record.
/// </summary>
public sealed record UsageMePurchasedDto(
    [property: JsonPropertyName("draftCharsRemaining")] long DraftCharsRemaining,
    [property: JsonPropertyName("polishCharsRemaining")] long PolishCharsRemaining,
    [property: JsonPropertyName("cloudOcrRemaining")] long CloudOcrRemaining);

/// <summary>
/// ActiveJobs arrives next to MaxActiveJobs, and nothing in this record requires ActiveJobs to be
/// at most MaxActiveJobs.
/// </summary>
public sealed record UsageMeLimitsDto(
    [property: JsonPropertyName("maxBlocksPerJob")] int MaxBlocksPerJob,
    [property: JsonPropertyName("maxCharsPerJob")] long MaxCharsPerJob,
    [property: JsonPropertyName("maxActiveJobs")] int MaxActiveJobs,
    [property: JsonPropertyName("activeJobs")] int ActiveJobs,
    [property: JsonPropertyName("rateLimitPerMinute")] int RateLimitPerMinute,
    [property: JsonPropertyName("devices")] int Devices);
