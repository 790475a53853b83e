using System;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Decides what the overlay should do with previously shown items when a cycle completes,
/// including when it completes with no new items or while the next cycle is still pending.
/// A user suppression or a target change always clears the overlay.
/// </summary>
public static class OverlayKeepPreviousPolicy
{
    /// <summary>The action returned by <see cref="Decide"/>.</summary>
    public enum Action
    {
        /// <summary>New items are present and ready — replace the display.</summary>
        Replace,
        /// <summary>No new items but previous items still apply.</summary>
        KeepPrevious,
        /// <summary>User suppressed the overlay or the target changed — clear the overlay.</summary>
        Clear,
    }

    /// <summary>
    /// Decides overlay action:
    /// - userSuppressed or targetChanged → Clear.
    /// - cyclePending=false and incoming items present → Replace.
    /// - cyclePending=true with previous items → KeepPrevious (no flicker).
    /// - cyclePending=false, incoming empty, previous items present → KeepPrevious.
    /// - otherwise → Replace.
    /// </summary>
    public static Decision Decide(
        int previousItemCount,
        int incomingItemCount,
        bool cyclePending,
        bool targetChanged,
        bool userSuppressed)
    {
        // Suppression is checked first so it wins even when new items are ready.
        if (userSuppressed)
            return new Decision(Action.Clear, Reason: "user_suppressed");

        if (targetChanged)
            return new Decision(Action.Clear, Reason: "target_changed");

        // Ready items replace the display whatever the previous count, including when it was 0.
        if (!cyclePending && incomingItemCount > 0)
            return new Decision(Action.Replace, Reason: "new_items_ready");

        // While pending, incoming items are ignored; with nothing shown yet, control falls through
        // to default_replace.
        if (cyclePending && previousItemCount > 0)
            return new Decision(Action.KeepPrevious, Reason: "cycle_pending");

        // An empty finished cycle keeps old lines instead of blanking them; with no previous items
        // it falls through to a replace with nothing.
        if (!cyclePending && incomingItemCount == 0 && previousItemCount > 0)
            return new Decision(Action.KeepPrevious, Reason: "no_new_items_keep_prev");

        return new Decision(Action.Replace, Reason: "default_replace");
    }

    /// <summary>Log line for the action taken.</summary>
    public static string FormatLogLine(Decision d, int previous, int incoming) => d.Action switch
    {
        Action.Replace => $"OverlayWindow: replace items old={previous} new={incoming}",
        Action.KeepPrevious => $"OverlayPipeline: keepPreviousItems reason={d.Reason}",
        Action.Clear => $"OverlayWindow: clear reason={d.Reason}",
        _ => string.Empty,
    };

    public sealed record Decision(Action Action, string Reason);
}
