/*
 * Carries the JSON reply describing one user's subscription: plan, billing cycle, status, period
 * dates, cancellation state, any pending change and credit balance.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Dates stay plain strings and are not parsed here. StartedAt, RenewedAt, CancelledAt and
/// PendingChange may be null, PaidUntil is non-nullable, and CreditsBalance is a 64-bit long.
/// </summary>
public sealed record SubscriptionMeResponse(
    [property: JsonPropertyName("user_id")] string UserId,
    [property: JsonPropertyName("current_plan_id")] string CurrentPlanId,
    [property: JsonPropertyName("current_billing_cycle")] string CurrentBillingCycle,
    [property: JsonPropertyName("status")] string Status,
    [property: JsonPropertyName("paid_until")] string PaidUntil,
    [property: JsonPropertyName("started_at")] string? StartedAt,
    [property: JsonPropertyName("renewed_at")] string? RenewedAt,
    [property: JsonPropertyName("cancel_at_period_end")] bool CancelAtPeriodEnd,
    [property: JsonPropertyName("cancelled_at")] string? CancelledAt,
    [property: JsonPropertyName("pending_change")] PendingChangeDto? PendingChange,
    [property: JsonPropertyName("credits_balance")] long CreditsBalance);
