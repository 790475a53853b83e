using System;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Pure policy for deciding whether the translator overlay window should be shown or hidden
/// given the current Win32 foreground window state.
///
/// No Win32 calls, no WPF — fully deterministic so it can be unit-tested without a desktop.
/// All inputs are passed explicitly; the monitor that calls this is responsible for reading
/// live Win32 state and tracking elapsed time.
///
/// Decision priority (highest → lowest):
///   1. targetInvalid            → Hide  (always)
///   2. targetMinimized          → Hide  (always)
///   3. manuallySuppressed       → Hide  (always — explicit user request)
///   4. foreground == target     → Show  (always — correct state)
///   5. foreground == overlay    → Show  (overlay itself is the user's active window)
///   6. ForegroundIsSameProcess  → Show  (game overlay / Alt+Tab / menu window)
///   7. ForegroundIsChildOrOwnedByTarget → Show (dialog / tooltip / menu spawned by target)
///   8. ForegroundIsSameBrowserFamily → Show (browser tab/window switching)
///   9. foreground == Zero       → Show  (transient unknown state; do not flicker)
///  10. elapsed &lt; GraceMs         → Show  (don't flicker while process starts)
///  11. otherwise               → Hide  (confirmed mismatch)
///
/// Note: caller is expected to apply <see cref="ApplyForegroundMismatchDebounce"/> on top of the
/// raw outcome to filter short foreground-mismatch flicker.
/// </summary>
public static class OverlayVisibilityPolicy
{
    /// <summary>The result of a raw visibility decision before foreground-mismatch debouncing.
    /// Lets callers tell apart "true decision: Hide because foreground-mismatch" (timer started)
    /// from "decision is Show because mismatch-debounce override" (timer cleared). Without
    /// these fields, both cases would look identical at the call site.</summary>
    public sealed record Result(
        VisibilityDecision Decision,
        HideReason Hide,
        ShowReason Show);

    /// <summary>Why a result hides the overlay; None when it shows.</summary>
    public enum HideReason
    {
        None,
        TargetInvalid,
        TargetMinimized,
        ManuallySuppressed,
        ForegroundMismatch,
    }

    public enum ShowReason
    {
        None,
        TargetActive,
        OverlayActive,
        GraceActive,
        ForegroundUnknown,
        SameProcessForeground,
        SameBrowserFamily,
        ChildOrOwnedByTarget,
        MismatchDebounce,
    }

    public static Result Evaluate(
        IntPtr foregroundHwnd,
        IntPtr targetHwnd,
        IntPtr overlayHwnd,
        bool targetValid,
        bool targetMinimized,
        bool manuallySuppressed,
        long elapsedSinceStartMs,
        int graceMs = DefaultGraceMs,
        bool foregroundIsSameProcess = false,
        bool foregroundIsChildOrOwnedByTarget = false,
        bool foregroundIsSameBrowserFamily = false)
    {
        if (!targetValid)
            return new Result(VisibilityDecision.Hide, HideReason.TargetInvalid, ShowReason.None);

        if (targetMinimized)
            return new Result(VisibilityDecision.Hide, HideReason.TargetMinimized, ShowReason.None);

        if (manuallySuppressed)
            return new Result(VisibilityDecision.Hide, HideReason.ManuallySuppressed, ShowReason.None);

        // This is checked before the zero-handle case, so a zero target handle matches a zero
        // foreground and shows as TargetActive.
        if (foregroundHwnd == targetHwnd)
            return new Result(VisibilityDecision.Show, HideReason.None, ShowReason.TargetActive);

        // The zero check stops an unset overlay handle from matching a zero foreground handle.
        if (overlayHwnd != IntPtr.Zero && foregroundHwnd == overlayHwnd)
            return new Result(VisibilityDecision.Show, HideReason.None, ShowReason.OverlayActive);

        if (foregroundIsSameProcess)
            return new Result(VisibilityDecision.Show, HideReason.None, ShowReason.SameProcessForeground);

        if (foregroundIsChildOrOwnedByTarget)
            return new Result(VisibilityDecision.Show, HideReason.None, ShowReason.ChildOrOwnedByTarget);

        if (foregroundIsSameBrowserFamily)
            return new Result(VisibilityDecision.Show, HideReason.None, ShowReason.SameBrowserFamily);

        // A zero foreground handle shows before the grace check, so an unknown foreground never
        // hides however much time has passed.
        if (foregroundHwnd == IntPtr.Zero)
            return new Result(VisibilityDecision.Show, HideReason.None, ShowReason.ForegroundUnknown);

        // Example: with the default 1500 ms, a mismatch at 1499 ms still shows and at 1500 ms
        // hides.
        if (elapsedSinceStartMs < graceMs)
            return new Result(VisibilityDecision.Show, HideReason.None, ShowReason.GraceActive);

        return new Result(VisibilityDecision.Hide, HideReason.ForegroundMismatch, ShowReason.None);
    }

    /// <summary>
    /// Layers a foreground-mismatch debounce on top of the raw policy result. If raw is
    /// "mismatch hide" (decision=Hide, hide=ForegroundMismatch) AND mismatch has not been
    /// sustained for at least <paramref name="debounceMs"/>, returns Show with
    /// <see cref="ShowReason.MismatchDebounce"/> so the caller suppresses the flicker. Any
    /// other result is returned unchanged.
    /// </summary>
    public static Result ApplyForegroundMismatchDebounce(Result raw, long mismatchElapsedMs, int debounceMs = DefaultMismatchDebounceMs)
    {
        // Only a foreground-mismatch hide is debounced; invalid, minimised and suppressed hides
        // take effect at once.
        if (raw.Decision == VisibilityDecision.Hide
            && raw.Hide == HideReason.ForegroundMismatch
            && mismatchElapsedMs < debounceMs)
        {
            return new Result(VisibilityDecision.Show, HideReason.None, ShowReason.MismatchDebounce);
        }
        return raw;
    }

    /// <summary>Show or hide — the only two outputs.</summary>
    public enum VisibilityDecision { Show, Hide }

    /// <summary>
    /// Grace is measured from start, debounce from when the mismatch began; the caller tracks both
    /// clocks.
    /// </summary>
    public const int DefaultGraceMs            = 1500;
    public const int DefaultMismatchDebounceMs = 700;
}
