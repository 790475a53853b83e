/*
 * Identifies an OCR request by a generation and cycle pair, and turns three millisecond timestamps
 * into queue, processing and total durations for a sidecar request.
 */
namespace ThaiGameTranslator.Core.Models;

public readonly record struct OcrRequestId(long GenerationId, long CycleId)
{
    public static OcrRequestId Empty => new(0, 0);
    /// <summary>
    /// True only when both parts are zero, which matches Empty.
    /// </summary>
    public bool IsEmpty => GenerationId == 0 && CycleId == 0;
    public string Format() => $"gen={GenerationId},cycle={CycleId}";
}

public sealed record SidecarRequestTiming(
    long EnqueuedAtMs,
    long DequeuedAtMs,
    long CompletedAtMs,
    int QueueMs,
    int ProcessMs,
    int TotalMs)
{
    public static SidecarRequestTiming Compute(long enqueuedAtMs, long dequeuedAtMs, long completedAtMs)
    {
        // Each span is clamped at zero, so out-of-order timestamps give 0 instead of a negative.
        // For example, 1000, 1200 and 1700 yield 200, 500 and 700.
        var queueMs = (int)Math.Max(0, dequeuedAtMs - enqueuedAtMs);
        var processMs = (int)Math.Max(0, completedAtMs - dequeuedAtMs);
        var totalMs = (int)Math.Max(0, completedAtMs - enqueuedAtMs);
        return new SidecarRequestTiming(enqueuedAtMs, dequeuedAtMs, completedAtMs, queueMs, processMs, totalMs);
    }
}
