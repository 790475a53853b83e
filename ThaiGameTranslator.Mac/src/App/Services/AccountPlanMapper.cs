/*
 * Turns a possibly null LicenseStatus into an AccountPlan the app can display and gate on. It
 * tries the newer account-status fields first, then an active license's plan string, and otherwise
 * falls back to Free(); PrettyPlanName fills in a name when only an id is present.
 */
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// The defaults equal Free(), so a record built with no initializers is the free fallback plan.
/// </summary>
public sealed record AccountPlan
{
    public string PlanId { get; init; } = "free";
    public string PlanName { get; init; } = "ฟรี";
    public bool IsUsable { get; init; } = true;
    public bool IsPaid { get; init; }
    public string Source { get; init; } = "free_fallback";
}

public static class AccountPlanMapper
{
    /// <summary>
    /// The newer shape applies only when AppAccessAllowed has a value and both EffectivePlanId and
    /// Reason are non-blank; missing any one falls through to the license check.
    /// </summary>
    public static AccountPlan FromLicenseStatus(LicenseStatus? status)
    {
        if (status is null)
            return Free();

        if (status.AppAccessAllowed.HasValue &&
            !string.IsNullOrWhiteSpace(status.EffectivePlanId) &&
            !string.IsNullOrWhiteSpace(status.Reason))
        {
            // Example: id "PRO", blank name, access true, reason "paid" gives PlanId "pro",
            // PlanName "Pro", Source "account_status_v3:paid"; a null HasActivePaidPlan counts as
            // unpaid.
            return new AccountPlan
            {
                PlanId = status.EffectivePlanId!.ToLowerInvariant(),
                PlanName = string.IsNullOrWhiteSpace(status.EffectivePlanName)
                    ? PrettyPlanName(status.EffectivePlanId!)
                    : status.EffectivePlanName!,
                IsUsable = status.AppAccessAllowed == true,
                IsPaid = status.HasActivePaidPlan == true,
                Source = "account_status_v3:" + status.Reason
            };
        }

        // An active status with a non-blank plan is paid and usable, shown upper-cased ("gold"
        // becomes "GOLD"); active without a plan gets Free().
        if (status.Active)
        {
            if (!string.IsNullOrWhiteSpace(status.License?.Plan))
            {
                var raw = status.License!.Plan!;
                return new AccountPlan
                {
                    PlanId = raw.ToLowerInvariant(),
                    PlanName = raw.ToUpperInvariant(),
                    IsUsable = true,
                    IsPaid = true,
                    Source = "license_status"
                };
            }
        }

        return Free();
    }

    public static AccountPlan Free() => new()
    {
        PlanId = "free",
        PlanName = "ฟรี",
        IsUsable = true,
        IsPaid = false,
        Source = "free_fallback"
    };

    /// <summary>
    /// Ids match case-insensitively; unknown ids are shown upper-cased and blank ids get the free
    /// label.
    /// </summary>
    public static string PrettyPlanName(string planId)
    {
        if (string.IsNullOrWhiteSpace(planId)) return "ฟรี";
        return planId.ToLowerInvariant() switch
        {
            "free" => "ฟรี",
            "starter" => "Starter",
            "standard" => "Standard",
            "pro" => "Pro",
            "creator" => "Creator",
            "business" => "Business",
            "weekly" => "Weekly",
            "monthly" => "Monthly",
            "yearly" => "Yearly",
            "lifetime" => "Lifetime",
            "admin_test" => "Admin",
            "ceo" => "CEO",
            "none" => "—",
            _ => planId.ToUpperInvariant()
        };
    }
}
