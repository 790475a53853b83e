/*
 * Defines the JSON shapes for game patch jobs: a readiness report on a job's data, a reply saying
 * whether an active job exists, and the reply to starting a job with its credit figures. Explicit
 * JsonPropertyName attributes fix the camelCase wire names whatever naming policy the serializer
 * uses.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Every member is nullable and defaults to null, so a caller sets only the facts it knows and the
/// rest stay null rather than false or zero.
/// </summary>
public sealed record GamePatchJobDataReadiness(
    [property: JsonPropertyName("hasPatchMap")] bool? HasPatchMap = null,
    [property: JsonPropertyName("hasScenarioPlan")] bool? HasScenarioPlan = null,
    [property: JsonPropertyName("hasUploadedBatches")] bool? HasUploadedBatches = null,
    [property: JsonPropertyName("hasTranslationUnits")] bool? HasTranslationUnits = null,
    [property: JsonPropertyName("scenarioPlanFileCount")] int? ScenarioPlanFileCount = null,
    [property: JsonPropertyName("scenarioPlanSegmentCount")] int? ScenarioPlanSegmentCount = null,
    [property: JsonPropertyName("uploadedBatches")] int? UploadedBatches = null,
    [property: JsonPropertyName("totalBatches")] int? TotalBatches = null,
    [property: JsonPropertyName("translationUnitCount")] int? TranslationUnitCount = null,
    [property: JsonPropertyName("canStartWorker")] bool? CanStartWorker = null,
    [property: JsonPropertyName("missing")] string[]? Missing = null);

/// <summary>
/// Job defaults to null, so this can be built from HasActiveJob alone.
/// </summary>
public sealed record GamePatchActiveJobResponse(
    [property: JsonPropertyName("hasActiveJob")] bool HasActiveJob,
    [property: JsonPropertyName("job")] GamePatchActiveJobSummary? Job = null);

/// <summary>
/// QuoteId is the only optional member, and every other value must be supplied when the record is
/// constructed.
/// </summary>
public sealed record GamePatchStartResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("reservedCredits")] int ReservedCredits,
    [property: JsonPropertyName("estimatedCredits")] int EstimatedCredits,
    [property: JsonPropertyName("balanceAfter")] int BalanceAfter,
    [property: JsonPropertyName("quoteId")] string? QuoteId = null);
