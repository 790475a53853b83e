namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Pure rule helpers for the Upgrade Plans window so both
/// <c>UpgradePlansWindow.axaml.cs</c> and unit tests can reuse the same
/// thresholds without instantiating an Avalonia window.
///
/// The numbers MUST stay in sync with
/// <c>PLAN_DEFS</c> in
/// <c>thaigametranslator-backend/src/shared/tjtTypes.ts</c>. The backend
/// is the source of truth; this ladder is only a UX hint to avoid a
/// round-trip to confirm the obvious.
///
/// 🐯 All plan ids the desktop client renders today (Free, Starter,
/// Standard, Pro, Creator, Business) appear here. The PAID backend rejects
/// any request whose body's <c>plan_id</c> is one of <c>ceo</c>, <c>Admin</c>,
/// or <c>Permanent</c>, so they have no card on the screen and the buttons
/// must not map into them.
/// </summary>
public static class BillingPlanRules
{
    /// <summary>
    /// Comparable rank for a plan id. Higher = privileged tier. Unknown
    /// ids return 0 (treated as "below Starter") so an unrecognised plan
    /// list can never accidentally collapse every card to the current
    /// state.
    /// </summary>
    public static int PlanRank(string? planId)
        => (planId ?? string.Empty).Trim().ToLowerInvariant() switch
        {
            // Internal-only plans — still rankable in case the backend
            // surfaces one on the current-plan side of the comparison
            // for a comped account. They never appear as a card's
            // PlanId in the paid catalog.
            "ceo"        => 999,
            "admin"      => 999,
            "permanent"  => 999,

            // Paid catalog (sorted high → low).
            "business"   => 5,
            "creator"    => 4,
            "pro"        => 3,
            "standard"   => 2,
            "starter"    => 1,
            "free"       => 0,
            ""           => 0,
            _            => 0,
        };

    /// <summary>
    /// True when activating <paramref name="targetPlanId"/> would put the
    /// user on a plan of the same or a LOWER rank than they are currently on.
    /// When this is true the desktop UI MUST defer the change until the
    /// current subscription period ends — backend enforces the same rule and
    /// returns <c>400 downgrade_not_allowed_mid_period</c> if a downgrade
    /// is attempted mid-period.
    /// </summary>
    public static bool WouldBeDowngrade(string? currentPlanId, string? targetPlanId)
    {
        // `free` is the backend's universal downgrade target — paid renewals
        // naturally land on free at expiry, so every other paid plan must be
        // able to schedule a downgrade to free.
        if (string.Equals(targetPlanId, "free", StringComparison.OrdinalIgnoreCase))
        {
            // A move to free is never a downgrade here, even from a higher rank, so it is never
            // blocked as mid-period.
            return false;
        }
        // Equal rank also counts as a downgrade. Two unknown ids both rank 0, so this returns
        // true.
        return PlanRank(targetPlanId) <= PlanRank(currentPlanId);
    }

    /// <summary>
    /// Decide which CTA label, action kind, and disabled state to render on
    /// a single plan card:
    ///
    ///  1. If this card is the active plan → "แพ็กเกจปัจจุบัน"
    ///     (revert wins over pending, since the user explicitly chose to keep
    ///     the plan they already have).
    ///  2. If a deferred downgrade is pending and this card is the pending
    ///     target → "รอเปลี่ยนรอบถัดไป" (disabled — PromptPay has no pre-auth,
    ///     so we cannot actually hold the payment until the period ends).
    ///  3. If the card sits ABOVE the current plan rank → "อัปเกรดแพ็กเกจ"
    ///     (in-place upgrade, charge prorated difference today).
    ///  4. Otherwise → "เปลี่ยนรอบถัดไป" (downgrade, deferred to next cycle).
    /// </summary>
    public static PlanCardLabel DecideButtonLabel(
        string? currentPlanId,
        string? currentBillingCycle,
        string? pendingPlanId,
        string? pendingBillingCycle,
        string cardPlanId,
        string? cardBillingCycle)
    {
        // A blank card id is a caller error; every other id may be null or unknown and is ranked
        // 0.
        if (string.IsNullOrWhiteSpace(cardPlanId))
            throw new ArgumentException("cardPlanId required", nameof(cardPlanId));

        // A whitespace-only pending id counts as no pending change.
        var hasPending = !string.IsNullOrWhiteSpace(pendingPlanId);

        // The current-plan check runs before the pending check, so a card that matches both is
        // labelled current or revert.
        if (IsSamePlan(currentPlanId, currentBillingCycle, cardPlanId, cardBillingCycle))
        {
            // Revert intent — only meaningful when a downgrade is pending
            // and this card IS the active (still-current) plan.
            if (!hasPending)
            {
                return new PlanCardLabel(
                    Text: "แพ็กเกจปัจจุบัน",
                    Kind: PlanCardActionKind.None,
                    IsCurrent: true,
                    IsEnabled: false);
            }

            return new PlanCardLabel(
                Text: "แพ็กเกจปัจจุบัน · ยกเลิกการเปลี่ยน",
                Kind: PlanCardActionKind.RevertPendingChange,
                IsCurrent: true,
                IsEnabled: true);
        }

        // If the pending target matches the card by id and cycle, the card is disabled.
        if (hasPending &&
            IsSamePlan(pendingPlanId, pendingBillingCycle, cardPlanId, cardBillingCycle))
        {
            // Already scheduled for next cycle — disabled to prevent
            // double-checkout.
            return new PlanCardLabel(
                Text: "รอเปลี่ยนรอบถัดไป",
                Kind: PlanCardActionKind.None,
                IsCurrent: false,
                IsEnabled: false);
        }

        // Ranks are compared only after both same-plan checks. Same tier with a different cycle
        // gives equal ranks and so falls through to ScheduleChange.
        var currentRank = PlanRank(currentPlanId);
        var cardRank = PlanRank(cardPlanId);

        // Strictly higher rank is needed. For example, current "pro" (3) against a "creator" card
        // (4) gives Upgrade, while against a "starter" card (1) it gives ScheduleChange.
        if (cardRank > currentRank)
        {
            return new PlanCardLabel(
                Text: "อัปเกรดแพ็กเกจ",
                Kind: PlanCardActionKind.Upgrade,
                IsCurrent: false,
                IsEnabled: true);
        }

        // Any card at or below the current rank, including an unknown card id ranked 0, is offered
        // as a next-cycle change.
        return new PlanCardLabel(
            Text: "เปลี่ยนรอบถัดไป",
            Kind: PlanCardActionKind.ScheduleChange,
            IsCurrent: false,
            IsEnabled: true);
    }

    /// <summary>
    /// Two plans are the "same plan" when their planIds match and their
    /// billing cycles match (a Yearly Standard banner is NOT the same
    /// as the Monthly Standard card sitting next to it). A missing cycle
    /// compares as empty.
    /// </summary>
    internal static bool IsSamePlan(
        string? a,
        string? aCycle,
        string? b,
        string? bCycle)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase)
           && string.Equals(aCycle ?? string.Empty, bCycle ?? string.Empty, StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// High-level action a plan card button will dispatch when clicked.
/// The UI checks this enum first; the actual label text and enabled
/// state are derived alongside it so tests can verify behaviour
/// without instantiating an Avalonia window.
/// </summary>
public enum PlanCardActionKind
{
    /// <summary>
    /// No actionable state — either the active plan (label = "แพ็กเกจปัจจุบัน")
    /// or the already-pending downgrade. Either way, clicking is rejected.
    /// </summary>
    None,

    /// <summary>
    /// Higher plan tier — charge prorated difference today and switch
    /// immediately on payment success.
    /// </summary>
    Upgrade,

    /// <summary>
    /// Same-tier different cycle or strictly lower tier. Both are deferred
    /// to the next-cycle boundary.
    /// </summary>
    ScheduleChange,

    /// <summary>
    /// Undo a pending deferred downgrade — flips the user back to the
    /// plan they currently hold.
    /// </summary>
    RevertPendingChange,
}

/// <summary>
/// Pure data carrier — no Avalonia control references. The XAML layer
/// turns this into a <c>Button.Content</c>, an enabled flag, and a
/// background brush; tests can assert the resolved label without
/// instantiating a window.
/// </summary>
public sealed record PlanCardLabel(
    string Text,
    PlanCardActionKind Kind,
    bool IsCurrent,
    bool IsEnabled);
