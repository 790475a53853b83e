/*
 * Builds display cards for the account screen from plan and add-on catalog data, with Thai labels,
 * prices, credit lines and purchase-button states. BuildPlanCards normalizes the user's plan id
 * once, marks the matching plan as current and hands each plan to BuildCard. BuildCard picks the
 * price for the billing cycle and consults BillingPlanRules for downgrade and upgrade wording.
 * Add-on cards come from AddonPacks, which falls back to a built-in list, and AddonAccessRules
 * decides their buttons. Credits are shown as approximate live voice-translation hours at 80
 * credits per hour.
 */
namespace ThaiGameTranslator.Mac.Services.Account;
using System;

using System.Globalization;
using System.Collections.Generic;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Services;


public static class PlanCatalogPresenter
{
    /// <summary>Fallback when backend add-on pricing is unavailable.</summary>
    public static readonly IReadOnlyList<AddonPackDto> AddonFallback = new List<AddonPackDto>
    {
        new("mini", "Mini", 59m, 100L, 0, "Free", new List<string> { "free", "starter", "standard", "pro", "creator", "business", "ceo", "admin", "permanent" }, "ซื้อได้ตั้งแต่แพ็กฟรี"),
        new("small", "Small", 149m, 400L, 1, "Starter", new List<string> { "starter", "standard", "pro", "creator", "business", "ceo", "admin", "permanent" }, "สำหรับแพ็ก Starter ขึ้นไป"),
        new("medium", "Medium", 299m, 1000L, 2, "Standard", new List<string> { "standard", "pro", "creator", "business", "ceo", "admin", "permanent" }, "สำหรับแพ็ก Standard ขึ้นไป"),
        new("large", "Large", 699m, 3000L, 3, "Pro", new List<string> { "pro", "creator", "business", "ceo", "admin", "permanent" }, "สำหรับแพ็ก Pro ขึ้นไป"),
        new("creator_boost", "Creator Boost", 1690m, 10000L, 4, "Creator", new List<string> { "creator", "business", "ceo", "admin", "permanent" }, "สำหรับแพ็ก Creator ขึ้นไป"),
        new("business_boost", "Business Boost", 2990m, 25000L, 5, "Business", new List<string> { "business", "ceo", "admin", "permanent" }, "สำหรับแพ็ก Business / CEO")
    };

    public static IReadOnlyList<PlanCard> BuildPlanCards(
        IReadOnlyList<PlanDefinitionDto> plans,
        string cycle,
        string? currentPlanId,
        string planSnapshot)
    {
        // The explicit plan id wins, and the snapshot is read only when it is null. For example, a
        // null id with snapshot "monthly" normalizes to "standard", so the Standard card is marked
        // current. An empty string is not null, so it normalizes to null and no card is current.
        var currentId = NormalizeCurrentPlanId(currentPlanId ?? planSnapshot);
        // Sign-in is judged from the raw id alone, so a snapshot can mark a current card while
        // every other button stays in the sign-in state.
        var isAuthenticated = !string.IsNullOrEmpty(currentPlanId);

        var cards = new List<PlanCard>(plans.Count);
        foreach (var plan in plans)
        {
            var isCurrent = currentId is not null
                && string.Equals(plan.Id, currentId, StringComparison.OrdinalIgnoreCase);
            cards.Add(BuildCard(plan, cycle, isCurrent, isAuthenticated, currentPlanId));
        }

        return cards;
    }

    public static PlanCard BuildCard(
        PlanDefinitionDto plan,
        string cycle,
        bool isCurrent,
        bool isAuthenticated,
        string? currentPlanId)
    {
        // Only the exact lowercase "yearly" selects the yearly price; any other cycle falls back
        // to monthly.
        var price = cycle == "yearly" ? plan.Pricing.PriceYearly : plan.Pricing.PriceMonthly;
        // A zero or negative price shows the free label with no period; otherwise N0 adds
        // thousands separators, so 1690 becomes "1,690".
        var priceText = price <= 0 ? "ฟรี" : $"{price.ToString("N0", CultureInfo.InvariantCulture)} บาท";
        var periodText = price <= 0 ? string.Empty : cycle == "yearly" ? "/ ปี" : "/ เดือน";
        var creditLine = BuildCreditCardLine(plan.Id, cycle, plan.MonthlyCredits);

        string actionText;
        bool actionEnabled;

        // The order of checks matters: current beats free, so a free user sees the current-plan
        // label, and the sign-in check runs before the downgrade check.
        if (isCurrent)
        {
            actionText = "แพ็กเกจปัจจุบัน";
            actionEnabled = false;
        }
        else if (string.Equals(plan.Id, "free", StringComparison.OrdinalIgnoreCase))
        {
            actionText = "ฟรีอยู่แล้ว";
            actionEnabled = false;
        }
        else if (!isAuthenticated)
        {
            actionText = "เข้าสู่ระบบเพื่อซื้อ";
            actionEnabled = false;
        }
        else if (BillingPlanRules.WouldBeDowngrade(currentPlanId, plan.Id))
        {
            actionText = "แพ็กเกจต่ำกว่าปัจจุบัน";
            actionEnabled = false;
        }
        else
        {
            // A positive rank for the current plan picks the upgrade wording; otherwise the plain
            // buy wording is used.
            actionText = BillingPlanRules.PlanRank(currentPlanId) > 0 ? "อัปเกรดแพ็กเกจ" : "ซื้อแพ็กเกจ";
            actionEnabled = true;
        }

        return new PlanCard(
            plan.Id,
            ThaiPlanLabel(plan.Id),
            creditLine,
            priceText,
            periodText,
            isCurrent,
            actionEnabled,
            actionText);
    }

    /// <summary>
    /// A null catalog, a null list or an empty list all yield AddonFallback.
    /// </summary>
    public static IReadOnlyList<AddonPackDto> AddonPacks(PlanCatalogResponseDto? catalog) =>
        catalog?.AddonPacks is { Count: > 0 } packs
            ? packs
            : AddonFallback;

    public static IReadOnlyList<AddonCard> BuildAddonCards(
        IReadOnlyList<AddonPackDto> packs,
        string? currentPlan)
    {
        var cards = new List<AddonCard>(packs.Count);

        foreach (var pack in packs)
        {
            // Ids that AddonAccessRules does not know get a disabled button pointing to the
            // website instead of a rule-based decision.
            var button = AddonAccessRules.IsKnownAddon(pack.Id)
                ? AddonAccessRules.DecideButton(currentPlan, pack.Id)
                : new AddonButtonState(AddonButtonKind.PlanTooLow, "ซื้อผ่านเว็บไซต์", false, null);
            // Negative credit counts are clamped to zero before the long is cast to int for the
            // hours estimate.
            var voiceHours = CalculateVoiceHours((int)Math.Max(0, pack.Credits));

            cards.Add(new AddonCard(
                pack.Id,
                pack.Name,
                $"{pack.Credits.ToString("N0", CultureInfo.InvariantCulture)} เครดิต  •  แปลเสียงสดได้ประมาณ {FormatVoiceHours(voiceHours)}",
                pack.DisplayLine,
                pack.PriceThb.ToString("N0", CultureInfo.InvariantCulture),
                button.Text,
                button.IsEnabled));
        }

        return cards;
    }

    public static string? NormalizeCurrentPlanId(string? raw)
    {
        // A dash is treated the same as no plan.
        if (string.IsNullOrWhiteSpace(raw) || raw == "-")
            return null;

        // Cycle-style names map onto tiers after trimming and lowercasing, so " Lifetime " becomes
        // "creator". Unknown values give null, which leaves every card not current.
        return raw.Trim().ToLowerInvariant() switch
        {
            "free" => "free",
            "starter" => "starter",
            "standard" => "standard",
            "pro" => "pro",
            "creator" => "creator",
            "business" => "business",
            "weekly" => "starter",
            "monthly" => "standard",
            "yearly" => "pro",
            "lifetime" => "creator",
            "admin_test" => "business",
            _ => null
        };
    }

    /// <summary>
    /// Unknown ids are shown unchanged.
    /// </summary>
    public static string ThaiPlanLabel(string id) => id.ToLowerInvariant() switch
    {
        "free" => "ฟรี",
        "starter" => "Starter",
        "standard" => "Standard",
        "pro" => "Pro",
        "creator" => "Creator",
        "business" => "Business",
        _ => id
    };

    public static string BuildCreditCardLine(string planId, string cycle, long? backendMonthlyCredits = null)
    {
        // A backend value always wins, even zero, and the fixed table is used only when it is
        // absent.
        var baseCredits = backendMonthlyCredits.HasValue
            ? (int)backendMonthlyCredits.Value
            : planId.ToLowerInvariant() switch
            {
                "free" => 100,
                "starter" => 500,
                "standard" => 1400,
                "pro" => 3800,
                "creator" => 10000,
                "business" => 50000,
                _ => 0
            };

        // A zero or negative total, for example an unknown plan with no backend value, returns a
        // generic credit note with no amount.
        if (baseCredits <= 0)
            return "เครดิตไม่มีวันหมดอายุ และจะถูกใช้เมื่อมีการแปลหรือใช้ฟีเจอร์ AI";
        // The free plan shows a one-time starting amount that is never scaled by the cycle.
        if (string.Equals(planId, "free", StringComparison.OrdinalIgnoreCase))
            return $"{baseCredits.ToString("N0", CultureInfo.InvariantCulture)} เครดิตเริ่มต้น  •  แปลเสียงสดได้ประมาณ {FormatVoiceHours(CalculateVoiceHours(baseCredits))}";

        var isYearly = string.Equals(cycle, "yearly", StringComparison.OrdinalIgnoreCase);
        // Standard yearly gives 1400 × 12 = 16800, shown as "16,800 เครดิต / ปี" with 16800 / 80 =
        // 210 hours.
        var credits = isYearly ? baseCredits * 12 : baseCredits;
        var suffix = isYearly ? "/ ปี" : "/ เดือน";
        return $"{credits.ToString("N0", CultureInfo.InvariantCulture)} เครดิต {suffix}  •  แปลเสียงสดได้ประมาณ {FormatVoiceHours(CalculateVoiceHours(credits))}";
    }

    /// <summary>80 เครดิต ≈ 1 ชม.</summary>
    public static double CalculateVoiceHours(int credits) => credits / 80.0;

    /// <summary>
    /// Whole hours print with no decimals. Under 10 hours up to two decimals are kept, so 500 / 80
    /// = 6.25 prints "6.25 ชม.". From 10 hours up one decimal is kept, so 1000 / 80 = 12.5 prints
    /// "12.5 ชม.".
    /// </summary>
    public static string FormatVoiceHours(double hours)
    {
        var ci = CultureInfo.InvariantCulture;
        if (hours % 1 == 0)
            return $"{hours.ToString("0", ci)} ชม.";
        if (hours < 10)
            return $"{hours.ToString("0.##", ci)} ชม.";
        return $"{hours.ToString("0.#", ci)} ชม.";
    }
}
