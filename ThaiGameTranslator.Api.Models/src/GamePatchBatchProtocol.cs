/*
 * Defines the JSON wire shapes for sending a job's items in numbered batches and for reporting on
 * that job. Each record is positional, and its JsonPropertyName attributes pin the camelCase field
 * names, so renaming a C# property leaves the JSON unchanged. A batch request carries its index,
 * its items and an optional total batch count. The batch response reports how many items were
 * accepted or rejected and a running segment total.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

// ---- Batch protocol -----------------------------------------------------

/// <summary>One batch of items for a job.</summary>
public sealed record GamePatchJobBatchRequest(
    [property: JsonPropertyName("batchIndex")] int BatchIndex,
    [property: JsonPropertyName("items")] List<GamePatchJobBatchItem> Items,
    [property: JsonPropertyName("totalBatches")] int? TotalBatches = null);

/// <summary>
/// Accepted and Rejected count items within this one batch, while TotalSegmentsSoFar is a running
/// count across batches. RejectedReasons is optional and defaults to null.
/// </summary>
public sealed record GamePatchJobBatchResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("batchIndex")] int BatchIndex,
    [property: JsonPropertyName("accepted")] int Accepted,
    [property: JsonPropertyName("rejected")] int Rejected,
    [property: JsonPropertyName("totalSegmentsSoFar")] int TotalSegmentsSoFar,
    [property: JsonPropertyName("rejectedReasons")] List<string>? RejectedReasons = null);

/// <summary>
/// Progress is given both as batch counts and as segment counts, with an integer percentage and an
/// ETA in seconds. The trailing parameters, from PatchManifestId on, default to null, so a summary
/// can be built from the required fields alone.
/// </summary>
public sealed record GamePatchActiveJobSummary(
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("gameTitle")] string GameTitle,
    [property: JsonPropertyName("engine")] string Engine,
    [property: JsonPropertyName("styleId")] string StyleId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("overallProgressPercent")] int OverallProgressPercent,
    [property: JsonPropertyName("translatedBatches")] int TranslatedBatches,
    [property: JsonPropertyName("totalBatches")] int TotalBatches,
    [property: JsonPropertyName("translatedSegments")] int TranslatedSegments,
    [property: JsonPropertyName("totalSegments")] int TotalSegments,
    [property: JsonPropertyName("etaSeconds")] int EtaSeconds,
    [property: JsonPropertyName("message")] string Message,
    [property: JsonPropertyName("patchManifestId")] string? PatchManifestId = null,
    [property: JsonPropertyName("tjpAvailable")] bool? TjpAvailable = null,
    [property: JsonPropertyName("requiresInstallConfirmation")] bool? RequiresInstallConfirmation = null,
    [property: JsonPropertyName("errorMessage")] string? ErrorMessage = null,
    [property: JsonPropertyName("errorCode")] string? ErrorCode = null,
    [property: JsonPropertyName("refundedCredits")] int? RefundedCredits = null,
    [property: JsonPropertyName("dataReadiness")] GamePatchJobDataReadiness? DataReadiness = null,
    [property: JsonPropertyName("nextAction")] string? NextAction = null,
    [property: JsonPropertyName("jobType")] string? JobType = null);
