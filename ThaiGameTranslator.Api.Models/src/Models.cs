/*
 * Defines immutable records for device, heartbeat and local patch job payloads. Each positional
 * parameter is bound to a fixed JSON key through JsonPropertyName on its property, so renaming a
 * C# parameter leaves the wire format unchanged.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Platform and Status are plain strings, and this type does not restrict them to any set of
/// values.
/// </summary>
public sealed record DeviceRecord(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("deviceId")] string DeviceId,
    [property: JsonPropertyName("deviceName")] string DeviceName,
    [property: JsonPropertyName("platform")] string Platform,
    [property: JsonPropertyName("appVersion")] string AppVersion,
    [property: JsonPropertyName("activatedAt")] DateTime ActivatedAt,
    [property: JsonPropertyName("lastSeenAt")] DateTime LastSeenAt,
    [property: JsonPropertyName("status")] string Status);

/// <summary>
/// The timestamp key here is snake_case last_seen_at, unlike the camelCase lastSeenAt in
/// DeviceRecord.
/// </summary>
public sealed record HeartbeatResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("last_seen_at")] DateTime LastSeenAt);

/// <summary>
/// Nullable counts serialize as null rather than 0 when unknown, and the last three parameters
/// default to null, so callers may omit them.
/// </summary>
public sealed record LocalPatchStartRequest(
    [property: JsonPropertyName("engine")] string Engine,
    [property: JsonPropertyName("runtime")] string Runtime,
    [property: JsonPropertyName("gamePath")] string GamePath,
    [property: JsonPropertyName("gameTitle")] string GameTitle,
    [property: JsonPropertyName("estimatedLines")] int EstimatedLines,
    [property: JsonPropertyName("estimatedChars")] int? EstimatedChars,
    [property: JsonPropertyName("targetLang")] string TargetLang,
    [property: JsonPropertyName("styleId")] string StyleId,
    [property: JsonPropertyName("sourceTotalChars")] int? SourceTotalChars = null,
    [property: JsonPropertyName("assetPatchStatus")] string? AssetPatchStatus = null,
    [property: JsonPropertyName("assetPatchSummary")] string? AssetPatchSummary = null);

/// <summary>
/// Credit counts are integers while BalanceAfter is decimal, so the balance can be fractional.
/// </summary>
public sealed record LocalPatchStartResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("estimatedCredits")] int EstimatedCredits,
    [property: JsonPropertyName("reservedCredits")] int ReservedCredits,
    [property: JsonPropertyName("balanceAfter")] decimal BalanceAfter,
    [property: JsonPropertyName("pricedChars")] int PricedChars,
    [property: JsonPropertyName("purchaseMode")] string? PurchaseMode = null,
    [property: JsonPropertyName("pricing")] LocalPatchPricing? Pricing = null);
