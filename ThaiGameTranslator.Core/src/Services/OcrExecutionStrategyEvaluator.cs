using System;
using Models = ThaiGameTranslator.Core.Models;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// OCR Execution Strategy Core.
/// Pure-function evaluator computing whether the host should Fire, Wait,
/// or Skip the next OCR cycle given the current strategy options + a
/// snapshot of the runtime signals. Side-effect free, deterministic,
/// suitable for unit testing.
/// </summary>
/// <remarks>
/// Callers:
///   • The host (WPF / future Avalonia) builds an
///     <see cref="Models.OcrExecutionStrategyOptions"/> from settings
///     (via <see cref="OcrExecutionStrategyDefaults.For"/>) and an
///     <see cref="Models.OcrExecutionInput"/> from current
///     <see cref="System.Diagnostics.Stopwatch"/> ticks + caller-supplied
///     trigger / image-state values, then calls
///     <see cref="Evaluate"/> to select the next action.
///   • The evaluator does NOT poll the clock itself; the caller is
///     responsible for supplying monotonic tick values via
///     <see cref="Models.OcrExecutionInput"/>.
///   • The <see cref="OcrCycleGuard"/> continues to own
///     per-cycle monotonic ids; this evaluator only decides WHEN to
///     stamp the next cycle, never which id to attach.
/// </remarks>
public static class OcrExecutionStrategyEvaluator
{
    /// <summary>
    /// Evaluate the next OCR action for the given strategy + runtime
    /// snapshot. Deterministic: same inputs always produce the same
    /// decision.
    /// </summary>
    /// <param name="options">
    /// Strategy options (use <see cref="OcrExecutionStrategyDefaults.For"/>
    /// to seed values consistent with the recommended defaults).
    /// </param>
    /// <param name="input">
    /// Runtime snapshot. Nullable fields represent "not yet known" — the
    /// evaluator falls back to a deterministic safe action when a strategy
    /// requires data that is still missing.
    /// </param>
    /// <returns>
    /// Selected <see cref="Models.OcrExecutionAction"/> plus a candidate
    /// wait hint and a stable reason code for diagnostic log lines.
    /// </returns>
    public static Models.OcrExecutionDecision Evaluate(
        Models.OcrExecutionStrategyOptions options,
        Models.OcrExecutionInput input)
    {
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        if (input is null)
        {
            throw new ArgumentNullException(nameof(input));
        }

        // An unrecognized strategy value is evaluated as Periodic, not rejected.
        return options.Strategy switch
        {
            Models.OcrExecutionStrategy.Periodic => EvaluatePeriodic(options, input),
            Models.OcrExecutionStrategy.AnalyzeImageUpdate => EvaluateAnalyzeImageUpdate(options, input),
            Models.OcrExecutionStrategy.TriggerWaitStability => EvaluateTriggerWaitStability(options, input),
            Models.OcrExecutionStrategy.ManualOneShot => EvaluateManualOneShot(options, input),
            _ => EvaluatePeriodic(options, input),
        };
    }

    /// <summary>
    /// Format the decision into a single diagnostic log line that the
    /// host can emit through <c>System.Diagnostics.Trace</c> (Core stays
    /// trace-free to keep the assembly dependency-light). Example output:
    /// <c>[ocr-exec] strategy=Periodic action=Wait waitMs=427 reason=periodic_waiting_interval</c>.
    /// </summary>
    public static string FormatDecisionLog(
        Models.OcrExecutionStrategyOptions options,
        Models.OcrExecutionDecision decision)
    {
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }
        if (decision is null)
        {
            throw new ArgumentNullException(nameof(decision));
        }

        // A decision without a wait hint is logged as "-" so the waitMs key stays present in every
        // line.
        var waitText = decision.WaitHintMs?.ToString() ?? "-";
        return $"[ocr-exec] strategy={options.Strategy} "
            + $"action={decision.Action} "
            + $"waitMs={waitText} "
            + $"reason={decision.Reason}";
    }

    private static Models.OcrExecutionDecision EvaluatePeriodic(
        Models.OcrExecutionStrategyOptions options,
        Models.OcrExecutionInput input)
    {
        // With no previous fire the first evaluation always fires, whatever the interval is.
        if (input.LastFireMs is null)
        {
            return new Models.OcrExecutionDecision(
                Models.OcrExecutionAction.Fire,
                "periodic_first_fire");
        }

        // Ticks must be monotonic; if NowMs goes backwards, elapsed is negative and the decision
        // stays Wait until the interval has passed.
        var elapsed = input.NowMs - input.LastFireMs.Value;
        if (elapsed >= options.IntervalMs)
        {
            return new Models.OcrExecutionDecision(
                Models.OcrExecutionAction.Fire,
                "periodic_interval_elapsed");
        }

        // The cast to int assumes IntervalMs - elapsed fits in int. Example: interval 1000 and
        // elapsed 573 give a 427 ms wait.
        var remaining = (int)Math.Max(0L, options.IntervalMs - elapsed);
        return new Models.OcrExecutionDecision(
            Models.OcrExecutionAction.Wait,
            "periodic_waiting_interval",
            remaining);
    }

    private static Models.OcrExecutionDecision EvaluateAnalyzeImageUpdate(
        Models.OcrExecutionStrategyOptions options,
        Models.OcrExecutionInput input)
    {
        // Hard floor against flooding when the image-update signal is noisy.
        if (input.LastFireMs is long lastFire)
        {
            // The interval check runs before any image signal, so even a stable, changed image
            // waits. Example: interval 200 and 150 ms since the last fire give a 50 ms wait.
            var sinceLast = input.NowMs - lastFire;
            if (sinceLast < options.IntervalMs)
            {
                var wait = (int)Math.Max(0L, options.IntervalMs - sinceLast);
                return new Models.OcrExecutionDecision(
                    Models.OcrExecutionAction.Wait,
                    "analyze_interval_wait",
                    wait);
            }
        }

        if (!input.IsImageStable)
        {
            // While the image is unstable the full stability window is suggested, since the time
            // it stabilizes is not known yet.
            var waitForStability = options.StabilityWaitMs;
            return new Models.OcrExecutionDecision(
                Models.OcrExecutionAction.Wait,
                "analyze_image_not_stable",
                waitForStability);
        }

        // A stable image with no ImageStableSinceMs skips this window check and moves on to the
        // change test.
        if (input.ImageStableSinceMs is long stableSince)
        {
            var stableElapsed = input.NowMs - stableSince;
            if (stableElapsed < options.StabilityWaitMs)
            {
                var wait = (int)Math.Max(0L, options.StabilityWaitMs - stableElapsed);
                return new Models.OcrExecutionDecision(
                    Models.OcrExecutionAction.Wait,
                    "analyze_stability_window_short",
                    wait);
            }
        }

        // Skip, not Wait: a stable image that is the same as the one last recognized gives no
        // reason to run another pass.
        if (!input.IsImageDifferentFromLastOcr)
        {
            return new Models.OcrExecutionDecision(
                Models.OcrExecutionAction.Skip,
                "analyze_image_unchanged_since_last_ocr");
        }

        return new Models.OcrExecutionDecision(
            Models.OcrExecutionAction.Fire,
            "analyze_stable_and_changed");
    }

    private static Models.OcrExecutionDecision EvaluateTriggerWaitStability(
        Models.OcrExecutionStrategyOptions options,
        Models.OcrExecutionInput input)
    {
        // A null trigger and None are treated alike and lead to Skip, never to Wait.
        if (input.PendingTrigger is null
            || input.PendingTrigger == Models.OcrTriggerEvent.None)
        {
            return new Models.OcrExecutionDecision(
                Models.OcrExecutionAction.Skip,
                "trigger_none_pending");
        }

        // Triggers are flags, so a pending value that has any enabled bit passes this check.
        if ((options.EnabledTriggers & input.PendingTrigger.Value) == 0)
        {
            return new Models.OcrExecutionDecision(
                Models.OcrExecutionAction.Skip,
                "trigger_not_enabled");
        }

        // This check comes before the delays, so a background target skips at once instead of
        // waiting for stability first.
        if (options.RequireForegroundWindow && !input.IsTargetWindowForeground)
        {
            return new Models.OcrExecutionDecision(
                Models.OcrExecutionAction.Skip,
                "trigger_window_not_foreground");
        }

        if (input.PendingTriggerAtMs is long triggeredAt)
        {
            var sinceTrigger = input.NowMs - triggeredAt;
            // Example: a PostTriggerDelayMs of 150 with a trigger 40 ms ago gives a 110 ms wait.
            if (sinceTrigger < options.PostTriggerDelayMs)
            {
                var wait = (int)Math.Max(0L, options.PostTriggerDelayMs - sinceTrigger);
                return new Models.OcrExecutionDecision(
                    Models.OcrExecutionAction.Wait,
                    "trigger_post_delay",
                    wait);
            }
        }

        // This reuses the same reason code as the short-window case below; only the wait hint
        // tells the two apart.
        if (!input.IsImageStable)
        {
            return new Models.OcrExecutionDecision(
                Models.OcrExecutionAction.Wait,
                "trigger_waiting_stability",
                options.StabilityWaitMs);
        }

        if (input.ImageStableSinceMs is long stableSince)
        {
            var sinceStable = input.NowMs - stableSince;
            if (sinceStable < options.StabilityWaitMs)
            {
                var wait = (int)Math.Max(0L, options.StabilityWaitMs - sinceStable);
                return new Models.OcrExecutionDecision(
                    Models.OcrExecutionAction.Wait,
                    "trigger_waiting_stability",
                    wait);
            }
        }

        return new Models.OcrExecutionDecision(
            Models.OcrExecutionAction.Fire,
            "trigger_stable_fire");
    }

    private static Models.OcrExecutionDecision EvaluateManualOneShot(
        Models.OcrExecutionStrategyOptions options,
        Models.OcrExecutionInput input)
    {
        // ManualOneShot bypasses boot config (EnabledTriggers / RequireForegroundWindow
        // / PostTriggerDelayMs) because the explicit key press IS the intent signal.
        var pending = input.PendingTrigger ?? Models.OcrTriggerEvent.None;
        // Only UserHotkey fires; any other pending trigger, even an enabled one, leads to Skip.
        if (pending == Models.OcrTriggerEvent.UserHotkey)
        {
            return new Models.OcrExecutionDecision(
                Models.OcrExecutionAction.Fire,
                "manual_hotkey_fire");
        }
        return new Models.OcrExecutionDecision(
            Models.OcrExecutionAction.Skip,
            "manual_waiting_hotkey");
    }
}

/// <summary>
/// Convenience factory for the per-strategy default tuning recommended
/// for each strategy. Hosts seed the registry once at boot with the value
/// returned by <see cref="For"/> for the plan-active strategy, and
/// overwrite individual fields if they want a non-default interval.
/// </summary>
public static class OcrExecutionStrategyDefaults
{
    /// <summary>
    /// Return the recommended defaults for the given strategy. The
    /// caller is free to start from this baseline and tweak fields.
    /// </summary>
    public static Models.OcrExecutionStrategyOptions For(Models.OcrExecutionStrategy strategy)
    {
        // Periodic baseline parity: 1000ms matches the classic GdiOcrService timer
        // so a wholesale Periodic migration stays tick-for-tick equivalent.
        return strategy switch
        {
            Models.OcrExecutionStrategy.Periodic => new Models.OcrExecutionStrategyOptions(
                Strategy: Models.OcrExecutionStrategy.Periodic,
                IntervalMs: 1000,
                StabilityWaitMs: 300,
                PostTriggerDelayMs: 150,
                EnabledTriggers: Models.OcrTriggerEvent.AllBriefDefaults,
                RequireForegroundWindow: true,
                KeepOverlayUntilDismissed: true),

            Models.OcrExecutionStrategy.AnalyzeImageUpdate => new Models.OcrExecutionStrategyOptions(
                Strategy: Models.OcrExecutionStrategy.AnalyzeImageUpdate,
                IntervalMs: 200,
                StabilityWaitMs: 400,
                PostTriggerDelayMs: 150,
                EnabledTriggers: Models.OcrTriggerEvent.AllBriefDefaults,
                RequireForegroundWindow: true,
                KeepOverlayUntilDismissed: true),

            Models.OcrExecutionStrategy.TriggerWaitStability => new Models.OcrExecutionStrategyOptions(
                Strategy: Models.OcrExecutionStrategy.TriggerWaitStability,
                IntervalMs: 1000,
                StabilityWaitMs: 300,
                PostTriggerDelayMs: 150,
                EnabledTriggers: Models.OcrTriggerEvent.AllBriefDefaults,
                RequireForegroundWindow: true,
                KeepOverlayUntilDismissed: true),

            Models.OcrExecutionStrategy.ManualOneShot => new Models.OcrExecutionStrategyOptions(
                Strategy: Models.OcrExecutionStrategy.ManualOneShot,
                IntervalMs: 1000,
                StabilityWaitMs: 300,
                PostTriggerDelayMs: 150,
                EnabledTriggers: Models.OcrTriggerEvent.AllBriefDefaults,
                RequireForegroundWindow: true,
                KeepOverlayUntilDismissed: true),

            _ => For(Models.OcrExecutionStrategy.Periodic),
        };
    }
}
