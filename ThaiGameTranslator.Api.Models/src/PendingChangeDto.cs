using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// The plan and cycle a subscription switches to at the end of the paid period.
/// </summary>
public sealed record PendingChangeDto(
    [property: JsonPropertyName("plan_id")] string PlanId,
    [property: JsonPropertyName("billing_cycle")] string BillingCycle);
