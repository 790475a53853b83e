/*
 * Time budget for an OCR pass, measured in Environment.TickCount64 milliseconds. The total is
 * clamped when the budget is built, and the deadline is derived from the start tick. Each query
 * accepts an optional "now" tick, which makes the checks deterministic when one is supplied.
 */
using System;

namespace ThaiGameTranslator.Core.Services;

public sealed class OcrBudget
{
    public const int DefaultTotalMs = 5000;
    public const int RealtimeFloorMs = 1000;
    public const int RealtimeCeilingMs = 10000;

    public long StartedAtTickMs { get; }
    public int TotalMs { get; }
    public long DeadlineTickMs => StartedAtTickMs + TotalMs;

    public OcrBudget(int totalMs, long startedAtTickMs)
    {
        // Out-of-range totals are clamped rather than rejected. StartNew(500) gives 1000 ms, and
        // 20000 gives 10000 ms.
        if (totalMs < RealtimeFloorMs) totalMs = RealtimeFloorMs;
        if (totalMs > RealtimeCeilingMs) totalMs = RealtimeCeilingMs;
        TotalMs = totalMs;
        StartedAtTickMs = startedAtTickMs;
    }

    public static OcrBudget StartNew(int totalMs = DefaultTotalMs)
        => new(totalMs, Environment.TickCount64);

    public int RemainingMs(long? nowTickMs = null)
    {
        var now = nowTickMs ?? Environment.TickCount64;
        // The remaining time is held as a long and then clamped to the range 0 to int.MaxValue. A
        // passed deadline therefore reads as 0, which is what IsExpired tests.
        var left = DeadlineTickMs - now;
        if (left < 0) return 0;
        if (left > int.MaxValue) return int.MaxValue;
        return (int)left;
    }

    public bool IsExpired(long? nowTickMs = null) => RemainingMs(nowTickMs) <= 0;

    public bool CanRunStep(int stepEstimatedMs, long? nowTickMs = null)
    {
        if (stepEstimatedMs < 0) stepEstimatedMs = 0;
        // The safety margin is the larger of 50 ms and a tenth of the estimate. An estimate of
        // 2000 needs 2200 ms left, 300 needs 350 ms, and a negative estimate is treated as 0, so
        // it needs 50 ms.
        var safety = Math.Max(50, stepEstimatedMs / 10);
        return RemainingMs(nowTickMs) >= stepEstimatedMs + safety;
    }

    public string ToBriefString(long? nowTickMs = null)
        => $"total={TotalMs}ms remaining={RemainingMs(nowTickMs)}ms";

    public override string ToString() => ToBriefString();
}
