/*
 * Collects the vocabulary the OCR pipeline uses to set itself up and report its decisions: ONNX
 * execution-provider names, reason strings for the acceleration choice, text and image comparison
 * and execution timing, sidecar transport, lifecycle and queue settings, correction kinds, and
 * glossary sources with their priorities. The string constants are the reported values themselves,
 * so editing one changes what any consumer sees. Enums with the string converter serialize by
 * member name. Those without it serialize as numbers under System.Text.Json, which makes their
 * member order part of the format.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Models;

/// <summary>Canonical ONNX execution-provider names.</summary>
public static class OnnxProviderNames
{
    /// <summary>
    /// These match ONNX Runtime's own execution-provider identifiers character for character,
    /// including case; an altered spelling would no longer equal any name the runtime reports.
    /// </summary>
    public const string Cpu = "CPUExecutionProvider";
    public const string Cuda = "CUDAExecutionProvider";
    public const string Dml = "DmlExecutionProvider";
    public const string OpenVINO = "OpenVINOExecutionProvider";
}

/// <summary>Reasons for the chosen OCR acceleration provider.</summary>
public static class OcrAccelerationReason
{
    public const string MatchedExact = "matched_exact";
    public const string AutoPickedBest = "auto_picked_best";
    public const string AutoCpuOnly = "auto_cpu_only";
    public const string FallbackUnavailable = "fallback_unavailable";
    public const string ProbeFailed = "probe_failed";
}

/// <summary>Reasons from the OCR text-similarity comparison.</summary>
public static class OcrTextSimilarityReason
{
    /// <summary>
    /// NoBaseline and EmptyInput reuse the exact strings no_baseline and empty_input that
    /// LastOcrImageComparisonReason and ImageStabilityReason also use, so the reason text alone
    /// does not identify which comparison produced it; read it together with the field that holds
    /// it.
    /// </summary>
    public const string NoBaseline = "no_baseline";
    public const string AboveSimilarityThreshold = "above_similarity_threshold";
    public const string BelowSimilarityThreshold = "below_similarity_threshold";
    public const string ShortTextExactMatch = "short_text_exact_match";
    public const string ShortTextMismatch = "short_text_mismatch";
    public const string EmptyInput = "empty_input";
}

/// <summary>Reasons from comparing against the last OCR image (<c>last_ocr_image_comparison.reason</c>).</summary>
public static class LastOcrImageComparisonReason
{
    public const string NoBaseline = "no_baseline";
    public const string AboveConsistencyThreshold = "above_consistency_threshold";
    public const string BelowConsistencyThreshold = "below_consistency_threshold";
    public const string EmptyInput = "empty_input";
}

/// <summary>Image-similarity gate reasons.</summary>
public static class ImageStabilityReason
{
    public const string FirstFrameSeeded = "first_frame_seeded";
    public const string SimilarityAboveThreshold = "similarity_above_threshold";
    public const string SimilarityBelowThreshold = "similarity_below_threshold";
    public const string StableRequiredMet = "stable_required_met";
    public const string MaxWaitReached = "max_wait_reached";
    public const string EmptyInput = "empty_input";
}

/// <summary>OCR execution-timing reasons (<c>last_ocr_execution_decision.reason</c>).</summary>
public static class OcrExecutionReason
{
    /// <summary>
    /// Every string starts with the strategy it belongs to (periodic_, analyze_, trigger_,
    /// manual_), giving one group per OcrExecutionStrategy member. Several constant names are
    /// shorter than their strings; for example, TriggerNone is trigger_none_pending and
    /// AnalyzeStabilityShort is analyze_stability_window_short, so search logs by the string.
    /// </summary>
    public const string PeriodicFirstFire = "periodic_first_fire";
    public const string PeriodicIntervalElapsed = "periodic_interval_elapsed";
    public const string PeriodicWaitingInterval = "periodic_waiting_interval";
    public const string AnalyzeIntervalWait = "analyze_interval_wait";
    public const string AnalyzeImageNotStable = "analyze_image_not_stable";
    public const string AnalyzeStabilityShort = "analyze_stability_window_short";
    public const string AnalyzeImageUnchanged = "analyze_image_unchanged_since_last_ocr";
    public const string AnalyzeStableAndChanged = "analyze_stable_and_changed";
    public const string TriggerNone = "trigger_none_pending";
    public const string TriggerNotEnabled = "trigger_not_enabled";
    public const string TriggerNotForeground = "trigger_window_not_foreground";
    public const string TriggerPostDelay = "trigger_post_delay";
    public const string TriggerWaitingStability = "trigger_waiting_stability";
    public const string TriggerStable = "trigger_stable_fire";
    public const string ManualWaitingHotkey = "manual_waiting_hotkey";
    public const string ManualHotkeyFire = "manual_hotkey_fire";
}

/// <summary>What an OCR execution decision does.</summary>
public enum OcrExecutionAction
{
    /// <summary>
    /// No values are pinned and there is no string converter, so Skip is 0 and the default, Wait is
    /// 1 and Fire is 2, and System.Text.Json writes these numbers; inserting or reordering a member
    /// changes what each number means.
    /// </summary>
    Skip,
    Wait,
    Fire,
}

/// <summary><c>last_ocr_execution_decision.profile</c> value — Fast/Balanced/Accurate.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OcrPerformanceMode
{
    /// <summary>
    /// Fast is 0 and therefore the default; JSON carries the member names through the converter.
    /// </summary>
    Fast,
    Balanced,
    Accurate,
}

/// <summary>How images are handed to the OCR sidecar.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum OcrSidecarTransport
{
    /// <summary>
    /// TempFile is 0, so a zero-initialized setting hands images over as temporary files.
    /// </summary>
    TempFile = 0,
    Base64Png,
    SharedMemory,
}

/// <summary>Whether the OCR sidecar is started per request or kept running.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SidecarLifecycle
{
    OnDemand = 0,
    Persistent,
}

/// <summary>What happens to a request that arrives while the sidecar is busy.</summary>
public enum SidecarQueuePolicy
{
    /// <summary>
    /// This enum has no string converter, so JSON holds 0 for Drop, 1 for KeepLatest and 2 for
    /// QueueOne, and Drop is the default.
    /// </summary>
    Drop = 0,
    KeepLatest,
    QueueOne,
}

/// <summary>Outcome of one sidecar request.</summary>
public static class SidecarRequestOutcome
{
    public const string Success = "success";
    public const string StaleDropped = "stale_dropped";
    public const string Timeout = "timeout";
    public const string EngineError = "engine_error";
    public const string BusyRefused = "busy_refused";
}

// ---------------------------------------------------------------------------
// Final-text correction layer.
// ---------------------------------------------------------------------------

/// <summary>Kinds of correction applied to OCR text.</summary>
public static class OcrCorrectionKind
{
    public const string DuplicateLineRemoved = "duplicate_line_removed";
    public const string BlankLinesCollapsed = "blank_lines_collapsed";
    public const string WhitespaceNormalized = "whitespace_normalized";
    public const string PunctuationNormalized = "punctuation_normalized";
    public const string GlossarySubstitution = "glossary_substitution";
    public const string OcrConfusionFixed = "ocr_confusion_fixed";
}

/// <summary>Provenance of a glossary entry.</summary>
public static class GlossarySource
{
    /// <summary>
    /// LockedTerm's wire string is locked, not locked_term, so the constant name and its value
    /// differ.
    /// </summary>
    public const string LockedTerm = "locked";
    public const string UserCorrection = "user_correction";
    public const string GamePack = "game_pack";
    public const string OfflineDict = "offline_dict";
}

/// <summary>Priority per glossary source.</summary>
public static class GlossaryPriority
{
    /// <summary>
    /// Each number belongs to the same-named GlossarySource constant and runs from 1 to 4 in that
    /// class's declaration order.
    /// </summary>
    public const int LockedTerm = 1;
    public const int UserCorrection = 2;
    public const int GamePack = 3;
    public const int OfflineDict = 4;
}
