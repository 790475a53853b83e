/*
 * Immutable records describing a license-status payload. Each property is bound to a fixed JSON
 * key through JsonPropertyName, so serializer naming policies leave keys unchanged, including
 * snake_case evaluated_at alongside the camelCase keys. LicenseStatus nests LicenseSummary,
 * DeviceUsage, AccountLimits and FreeRegionStatus for its structured parts.
 */
using System;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Only the first four parameters are required. System.Text.Json gives any constructor parameter
/// whose key is missing its default value, so the optional ones stay null when the payload omits
/// them. The keys devices, deviceUsage and device are read independently into three separate
/// DeviceUsage values.
/// </summary>
public sealed record LicenseStatus(
    [property: JsonPropertyName("active")] bool Active,
    [property: JsonPropertyName("license")] LicenseSummary? License,
    [property: JsonPropertyName("devices")] DeviceUsage? Devices,
    [property: JsonPropertyName("evaluated_at")] DateTime EvaluatedAt,
    [property: JsonPropertyName("ok")] bool? Ok = null,
    [property: JsonPropertyName("hasActivePaidPlan")] bool? HasActivePaidPlan = null,
    [property: JsonPropertyName("effectivePlanId")] string? EffectivePlanId = null,
    [property: JsonPropertyName("effectivePlanName")] string? EffectivePlanName = null,
    [property: JsonPropertyName("appAccessAllowed")] bool? AppAccessAllowed = null,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("limits")] AccountLimits? Limits = null,
    [property: JsonPropertyName("creditBalance")] double? CreditBalance = null,
    [property: JsonPropertyName("monthlyCreditsRemaining")] double? MonthlyCreditsRemaining = null,
    [property: JsonPropertyName("extraCreditsRemaining")] double? ExtraCreditsRemaining = null,
    [property: JsonPropertyName("usableCredits")] double? UsableCredits = null,
    [property: JsonPropertyName("hasUsableCredits")] bool? HasUsableCredits = null,
    [property: JsonPropertyName("canUsePaidFeatures")] bool? CanUsePaidFeatures = null,
    [property: JsonPropertyName("freeRegionStatus")] FreeRegionStatus? FreeRegionStatus = null,
    [property: JsonPropertyName("deviceUsage")] DeviceUsage? DeviceUsage = null,
    [property: JsonPropertyName("device")] DeviceUsage? Device = null,
    [property: JsonPropertyName("activeDevices")] int? ActiveDevices = null,
    [property: JsonPropertyName("maxDevices")] int? MaxDevices = null);

/// <summary>
/// The counts are non-nullable ints, so a missing key yields 0 rather than null. Only CooldownUntil
/// can be null, and as a DateTimeOffset it keeps the payload's UTC offset.
/// </summary>
public sealed record FreeRegionStatus(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("currentSession")] int CurrentSession,
    [property: JsonPropertyName("maxSessionsPerDay")] int MaxSessionsPerDay,
    [property: JsonPropertyName("remainingActiveMinutes")] int RemainingActiveMinutes,
    [property: JsonPropertyName("cooldownUntil")] DateTimeOffset? CooldownUntil);
