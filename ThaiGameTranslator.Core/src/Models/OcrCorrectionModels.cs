/*
 * Immutable positional records holding OCR correction output (corrected text, per-fragment
 * reasons, glossary hints), plus the options, input and decision records for when OCR runs.
 */
namespace ThaiGameTranslator.Core.Models;

public sealed record OcrCorrectionResult(
    string OriginalText,
    string CorrectedText,
    IReadOnlyList<OcrCorrectionReason> Reasons,
    IReadOnlyList<GlossaryMatch> GlossaryHints);

public sealed record OcrCorrectionReason(
    string Kind,
    string OriginalFragment,
    string CorrectedFragment,
    double Confidence,
    string? Note = null);

/// <summary>
/// Only Strategy is required; every other member falls back to the shown default.
/// </summary>
public sealed record OcrExecutionStrategyOptions(
    OcrExecutionStrategy Strategy,
    int IntervalMs = 1_000,
    int StabilityWaitMs = 300,
    int PostTriggerDelayMs = 150,
    OcrTriggerEvent EnabledTriggers = OcrTriggerEvent.AllBriefDefaults,
    bool RequireForegroundWindow = true,
    bool KeepOverlayUntilDismissed = true);

/// <summary>
/// Nullable members let callers mark absent values, such as no prior fire or no pending trigger.
/// </summary>
public sealed record OcrExecutionInput(
    long NowMs,
    long? LastFireMs,
    bool IsImageStable,
    bool IsImageDifferentFromLastOcr,
    long? ImageStableSinceMs,
    OcrTriggerEvent? PendingTrigger,
    long? PendingTriggerAtMs,
    bool IsTargetWindowForeground);

/// <summary>
/// WaitHintMs stays null unless a caller supplies one.
/// </summary>
public sealed record OcrExecutionDecision(
    OcrExecutionAction Action,
    string Reason,
    int? WaitHintMs = null);
