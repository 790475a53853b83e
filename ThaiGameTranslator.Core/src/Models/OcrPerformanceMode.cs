/*
 * Maps each OcrPerformanceMode to fixed OCR tuning values, a display label, a log key and a
 * sidecar queue policy. The values cover capture and rescan timing, candidate and batch limits,
 * sidecar timeout, cloud vision use, and the stability and similarity thresholds. Each method is a
 * pure switch with no shared state. Every method sends a mode value outside Fast, Balanced and
 * Accurate to the Balanced entry, so callers can pass any enum value without checking it first.
 * Fast shortens intervals and timeouts and loosens thresholds, while Accurate lengthens them,
 * raises OcrScale to 3 and tightens the thresholds.
 */
namespace ThaiGameTranslator.Core.Models;

/// <summary>
/// Immutable positional record that this code builds only through OcrPerformanceModeMap.For, where
/// Mode always echoes the mode the profile was built for.
/// </summary>
public sealed record OcrPerformanceProfile(
    OcrPerformanceMode Mode,
    int CaptureIntervalMs,
    int OcrScale,
    int RescanIntervalMs,
    int MaxCandidates,
    int MaxBatchSize,
    int SidecarTimeoutMs,
    CloudVisionMode CloudVisionMode,
    int FrameDiffMaxIdleSkips,
    int OverlayHoldMs,
    int CloudCallLimitPerCycle,
    OcrAccelerationMode AccelerationMode,
    OcrExecutionStrategy ExecutionStrategy,
    ImageStabilitySettings ImageStability,
    double ImageConsistencyThreshold,
    double TextSimilarityThreshold,
    TextAnalysisBudget TextAnalysisBudget);

public static class OcrPerformanceModeMap
{
    /// <summary>
    /// Builds a new profile on each call. A value outside the three named modes recurses once into
    /// the Balanced arm, which is matched directly, so the default arm cannot loop.
    /// </summary>
    public static OcrPerformanceProfile For(OcrPerformanceMode mode) => mode switch
    {
        OcrPerformanceMode.Fast => new OcrPerformanceProfile(
            OcrPerformanceMode.Fast,
            CaptureIntervalMs: 600,
            OcrScale: 2,
            RescanIntervalMs: 5000,
            MaxCandidates: 2,
            MaxBatchSize: 4,
            SidecarTimeoutMs: 3000,
            CloudVisionMode: CloudVisionMode.ManualOnly,
            FrameDiffMaxIdleSkips: 30,
            OverlayHoldMs: 2500,
            CloudCallLimitPerCycle: 50,
            AccelerationMode: OcrAccelerationMode.Auto,
            ExecutionStrategy: OcrExecutionStrategy.AnalyzeImageUpdate,
            ImageStability: new ImageStabilitySettings { Threshold = 0.9, RequiredStableFrames = 2, MaxWaitMs = 800 },
            ImageConsistencyThreshold: 0.85,
            TextSimilarityThreshold: 0.85,
            TextAnalysisBudget: TextAnalysisBudget.Minimal),

        OcrPerformanceMode.Balanced => new OcrPerformanceProfile(
            OcrPerformanceMode.Balanced,
            CaptureIntervalMs: 1000,
            OcrScale: 2,
            RescanIntervalMs: 8000,
            MaxCandidates: 3,
            MaxBatchSize: 5,
            SidecarTimeoutMs: 5000,
            CloudVisionMode: CloudVisionMode.ManualOnly,
            FrameDiffMaxIdleSkips: 20,
            OverlayHoldMs: 3000,
            CloudCallLimitPerCycle: 100,
            AccelerationMode: OcrAccelerationMode.Auto,
            ExecutionStrategy: OcrExecutionStrategy.AnalyzeImageUpdate,
            ImageStability: new ImageStabilitySettings(),
            ImageConsistencyThreshold: 0.95,
            TextSimilarityThreshold: 0.92,
            TextAnalysisBudget: TextAnalysisBudget.Full),

        OcrPerformanceMode.Accurate => new OcrPerformanceProfile(
            OcrPerformanceMode.Accurate,
            CaptureIntervalMs: 2000,
            OcrScale: 3,
            RescanIntervalMs: 12000,
            MaxCandidates: 4,
            MaxBatchSize: 5,
            SidecarTimeoutMs: 8000,
            CloudVisionMode: CloudVisionMode.AutoOnLocalFail,
            FrameDiffMaxIdleSkips: 10,
            OverlayHoldMs: 4000,
            CloudCallLimitPerCycle: 200,
            AccelerationMode: OcrAccelerationMode.Auto,
            ExecutionStrategy: OcrExecutionStrategy.TriggerWaitStability,
            ImageStability: new ImageStabilitySettings { Threshold = 0.98, RequiredStableFrames = 4, MaxWaitMs = 3000 },
            ImageConsistencyThreshold: 0.99,
            TextSimilarityThreshold: 0.97,
            TextAnalysisBudget: TextAnalysisBudget.Full),

        _ => For(OcrPerformanceMode.Balanced)
    };

    /// <summary>
    /// Thai label for display. An unrecognised mode gets the same label as Balanced.
    /// </summary>
    public static string DisplayNameThai(OcrPerformanceMode mode) => mode switch
    {
        OcrPerformanceMode.Fast => "เร็ว",
        OcrPerformanceMode.Balanced => "สมดุล",
        OcrPerformanceMode.Accurate => "แม่นยำ",
        _ => "สมดุล"
    };

    /// <summary>
    /// Lowercase key for log output, falling back to "balanced" in the same way as the other maps.
    /// </summary>
    public static string LogKey(OcrPerformanceMode mode) => mode switch
    {
        OcrPerformanceMode.Fast => "fast",
        OcrPerformanceMode.Balanced => "balanced",
        OcrPerformanceMode.Accurate => "accurate",
        _ => "balanced"
    };

    /// <summary>
    /// The queue policy is not part of OcrPerformanceProfile, so callers that need it look it up
    /// here by mode. Unknown modes get KeepLatest, the same policy as Balanced.
    /// </summary>
    public static SidecarQueuePolicy QueuePolicyFor(OcrPerformanceMode mode) => mode switch
    {
        OcrPerformanceMode.Fast => SidecarQueuePolicy.Drop,
        OcrPerformanceMode.Balanced => SidecarQueuePolicy.KeepLatest,
        OcrPerformanceMode.Accurate => SidecarQueuePolicy.QueueOne,
        _ => SidecarQueuePolicy.KeepLatest
    };

    /// <summary>
    /// Returns the same numbers that For stores in ImageConsistencyThreshold (0.85, 0.95, 0.99), so
    /// a change to one must be copied to the other to keep them in step.
    /// </summary>
    public static double ImageConsistencyThresholdFor(OcrPerformanceMode mode) => mode switch
    {
        OcrPerformanceMode.Fast => 0.85,
        OcrPerformanceMode.Balanced => 0.95,
        OcrPerformanceMode.Accurate => 0.99,
        _ => 0.95
    };
}
