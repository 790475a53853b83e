/*
 * Defines the JSON shapes for reporting that a local patch job has finished or been cancelled, and
 * for reading a batch translation job's progress. Each record maps its properties to fixed
 * camelCase JSON names through System.Text.Json attributes. BatchTranslateJobStatus also accepts
 * either of two progress field pairs and merges them into single counts and status flags.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>โครงคำขอ (ใช้เมื่อโปรแกรม Local เสร็จงาน)</summary>
public sealed record LocalPatchCompleteRequest(
    [property: JsonPropertyName("translatedLines")] int TranslatedLines,
    [property: JsonPropertyName("translatedChars")] int? TranslatedChars,
    [property: JsonPropertyName("durationMs")] int? DurationMs,
    [property: JsonPropertyName("resultSummary")] string? ResultSummary,
    [property: JsonPropertyName("sourceTotalChars")] int? SourceTotalChars = null,
    [property: JsonPropertyName("assetPatchStatus")] string? AssetPatchStatus = null,
    [property: JsonPropertyName("assetPatchSummary")] string? AssetPatchSummary = null,
    [property: JsonPropertyName("cachedChars")] int? CachedChars = null);

/// <summary>
/// Reply to a completion report, carrying the credits charged and refunded and the balance that
/// results.
/// </summary>
public sealed record LocalPatchCompleteResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("usedCredits")] int UsedCredits,
    [property: JsonPropertyName("refundedCredits")] int RefundedCredits,
    [property: JsonPropertyName("balanceAfter")] decimal BalanceAfter);

/// <summary>
/// Reason may be left out, in which case it stays null.
/// </summary>
public sealed record LocalPatchCancelRequest(
    [property: JsonPropertyName("reason")] string? Reason = null);

public sealed record LocalPatchCancelResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("jobId")] string JobId,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("refundedCredits")] int RefundedCredits,
    [property: JsonPropertyName("balanceAfter")] decimal BalanceAfter);

/// <summary>
/// Progress can arrive either as completed/total or as completedBlocks/totalBlocks, and the
/// computed properties below accept both.
/// </summary>
public sealed record BatchTranslateJobStatus(
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("completedBlocks")] int? CompletedBlocks,
    [property: JsonPropertyName("totalBlocks")] int? TotalBlocks,
    [property: JsonPropertyName("completed")] int? Completed = null,
    [property: JsonPropertyName("total")] int? Total = null)
{
    /// <summary>
    /// "completed" wins over "completedBlocks": with Completed null and CompletedBlocks 7 this
    /// gives 7, and with both null it gives 0.
    /// </summary>
    public int DoneCount => Completed ?? CompletedBlocks ?? 0;
    /// <summary>
    /// Uses the same precedence and is 0 when neither field is sent, so a caller that divides by it
    /// must handle zero.
    /// </summary>
    public int TotalCount => Total ?? TotalBlocks ?? 0;
    public bool IsCompleted => string.Equals(Status, "completed", StringComparison.OrdinalIgnoreCase);
    public bool IsFailed => string.Equals(Status, "failed", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Matches both spellings, ignoring case.
    /// </summary>
    public bool IsCancelled => string.Equals(Status, "cancelled", StringComparison.OrdinalIgnoreCase)
                            || string.Equals(Status, "canceled", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A null or unrecognised status counts as not terminal, so a caller that polls keeps waiting.
    /// </summary>
    public bool IsTerminal => IsCompleted || IsFailed || IsCancelled;
}
