/*
 * Immutable records for the JSON bodies of post-processing, quota and QA feedback upload
 * responses. JsonPropertyName pins each camelCase wire name whatever naming policy the serializer
 * uses.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

public sealed record PostProcessApiUsage
{
    [JsonPropertyName("inputTokens")]
    public int InputTokens { get; init; }

    [JsonPropertyName("outputTokens")]
    public int OutputTokens { get; init; }
}

/// <summary>
/// Reference members missing from the JSON deserialize to null, so Blocks and Usage may be absent.
/// </summary>
public sealed record PostProcessApiResponse
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("provider")]
    public string? Provider { get; init; }

    [JsonPropertyName("model")]
    public string? Model { get; init; }

    [JsonPropertyName("styleMode")]
    public string? StyleMode { get; init; }

    [JsonPropertyName("blocks")]
    public IReadOnlyList<PostProcessApiResponseBlock>? Blocks { get; init; }

    [JsonPropertyName("usage")]
    public PostProcessApiUsage? Usage { get; init; }

    [JsonPropertyName("errorCode")]
    public string? ErrorCode { get; init; }

    [JsonPropertyName("fallback")]
    public string? Fallback { get; init; }
}

public sealed record PostProcessQuotaApiResponse
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("remainingBlocks")]
    public int RemainingBlocks { get; init; }

    [JsonPropertyName("dailyLimit")]
    public int DailyLimit { get; init; }

    [JsonPropertyName("used")]
    public int Used { get; init; }

    [JsonPropertyName("resetAt")]
    public DateTimeOffset? ResetAt { get; init; }

    /// <summary>
    /// Plan is an empty string, not null, when the field is missing.
    /// </summary>
    [JsonPropertyName("plan")]
    public string Plan { get; init; } = string.Empty;

    /// <summary>
    /// Nullable, so a missing field stays distinct from false.
    /// </summary>
    [JsonPropertyName("unlimited")]
    public bool? Unlimited { get; init; }
}

/// <summary>
/// Positional record with no JsonPropertyName attributes, so its JSON names follow the serializer's
/// naming policy; CreatedAt stays an unparsed string.
/// </summary>
public sealed record QaFeedbackUploadResponse(
    string Id,
    string StorageKey,
    string Engine,
    string Verdict,
    int Surfaces,
    int Screenshots,
    string CreatedAt);
