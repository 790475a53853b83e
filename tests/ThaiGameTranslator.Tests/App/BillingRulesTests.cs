/*
 * Pins the plan and add-on rules behind the billing screen with plain calls that do no I/O: which
 * button a plan card or add-on gets, plan ranking, and how a licence status maps to an account
 * plan.
 */
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Services;

namespace ThaiGameTranslator.Tests.App;

public class BillingRulesTests
{
    [Fact]
    public void Plan_cards_offer_upgrade_above_and_defer_everything_else()
    {
        // With the same cycle, a card for a plan above the current one gives Upgrade and a card
        // for one below gives ScheduleChange.
        Assert.Equal(PlanCardActionKind.Upgrade,
            BillingPlanRules.DecideButtonLabel("starter", "monthly", null, null, "pro", "monthly").Kind);
        Assert.Equal(PlanCardActionKind.ScheduleChange,
            BillingPlanRules.DecideButtonLabel("pro", "monthly", null, null, "starter", "monthly").Kind);
        // Plan and cycle match ignoring case, so "PRO"/"Monthly" is the current plan. The current
        // card is shown as current and disabled.
        var current = BillingPlanRules.DecideButtonLabel("pro", "monthly", null, null, "PRO", "Monthly");
        Assert.True(current.IsCurrent);
        Assert.False(current.IsEnabled);

        // An identical pair counts as a downgrade; the business/free pair, in this argument order,
        // does not.
        Assert.True(BillingPlanRules.WouldBeDowngrade("pro", "pro"));
        Assert.False(BillingPlanRules.WouldBeDowngrade("business", "free"));
        // An unknown plan id ranks 0 rather than throwing.
        Assert.Equal(0, BillingPlanRules.PlanRank("no-such-plan"));
    }

    [Fact]
    public void Addons_need_their_minimum_plan()
    {
        Assert.Equal(AddonButtonKind.Buy, AddonAccessRules.DecideButton("free", "mini").Kind);
        // A null plan gives UpgradeFirst, a different result from the free plan's Buy.
        Assert.Equal(AddonButtonKind.UpgradeFirst, AddonAccessRules.DecideButton(null, "small").Kind);
        var tooLow = AddonAccessRules.DecideButton("starter", "large");
        Assert.Equal(AddonButtonKind.PlanTooLow, tooLow.Kind);
        // The required plan comes back as a display name, "Pro", not as the id.
        Assert.Equal("Pro", tooLow.RequiredPlanName);
        Assert.False(AddonAccessRules.CanBuy("pro", "Mini"));
        // An unknown add-on id throws ArgumentException, unlike an unknown plan.
        Assert.Throws<ArgumentException>(() => AddonAccessRules.DecideButton("pro", "giant"));
    }

    [Fact]
    public void An_inactive_licence_maps_to_the_free_plan()
    {
        // A missing status maps to the free plan.
        Assert.Equal("free", AccountPlanMapper.FromLicenseStatus(null).PlanId);
        var inactive = new LicenseStatus(false, null, null, DateTime.UtcNow);
        var plan = AccountPlanMapper.FromLicenseStatus(inactive);
        Assert.Equal("free", plan.PlanId);
        Assert.False(plan.IsPaid);

        // These fields take over from the first three: the plan id is lower-cased from
        // EffectivePlanId even though the licence is inactive.
        var denied = AccountPlanMapper.FromLicenseStatus(new LicenseStatus(false, null, null, DateTime.UtcNow,
            EffectivePlanId: "PRO", AppAccessAllowed: false, HasActivePaidPlan: true, Reason: "expired"));
        Assert.Equal("pro", denied.PlanId);
        // AppAccessAllowed false makes the plan unusable even with HasActivePaidPlan set.
        Assert.False(denied.IsUsable);
        // Source is "account_status_v3:" followed by Reason.
        Assert.Equal("account_status_v3:expired", denied.Source);
    }
}
