/*
 * Decides whether a plan may buy each credit add-on and what the add-on button shows, and maps
 * plan ids to badge display data. The user's rank comes from BillingPlanRules.PlanRank, so a null,
 * empty or unrecognised current plan ranks 0, like Free. DecideButton turns the rank comparison
 * into one of three button states. PlanBadgeMetadata.Resolve does a trimmed, case-insensitive
 * lookup that falls back to the shared Unknown badge.
 */
namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Add-on purchase gating — mirrors `thaigametranslator-backend/src/lib/add-on-usage-access.ts`.
/// </summary>
public sealed record AddonButtonState(
    AddonButtonKind Kind,
    string Text,
    bool IsEnabled,
    string? RequiredPlanName);

public static class AddonAccessRules
{
    /// <summary>
    /// Listed in the same ascending order as the ranks in MinPlanRank.
    /// </summary>
    public static readonly string[] AllAddons =
    {
        "mini",
        "small",
        "medium",
        "large",
        "creator_boost",
        "business_boost",
    };

    /// <summary>Minimum plan rank — aligned with the backend and BillingPlanRules.</summary>
    public static readonly IReadOnlyDictionary<string, int> MinPlanRank = new Dictionary<string, int>
    {
        ["mini"] = 0,
        ["small"] = 1,
        ["medium"] = 2,
        ["large"] = 3,
        ["creator_boost"] = 4,
        ["business_boost"] = 5,
    };

    /// <summary>
    /// Supplies the plan name shown in the PlanTooLow button text.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> MinPlanName = new Dictionary<string, string>
    {
        ["mini"] = "Free",
        ["small"] = "Starter",
        ["medium"] = "Standard",
        ["large"] = "Pro",
        ["creator_boost"] = "Creator",
        ["business_boost"] = "Business",
    };

    /// <summary>
    /// Each value is a plan id whose PlanRank equals the add-on's MinPlanRank; for example, medium
    /// maps to standard, which ranks 2.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> AvailableFromPlan = new Dictionary<string, string>
    {
        ["mini"] = "free",
        ["small"] = "starter",
        ["medium"] = "standard",
        ["large"] = "pro",
        ["creator_boost"] = "creator",
        ["business_boost"] = "business",
    };

    /// <summary>
    /// The dictionary uses the default comparer, so the check is case-sensitive, unlike PlanRank;
    /// "Mini" is unknown.
    /// </summary>
    public static bool IsKnownAddon(string? id)
        => !string.IsNullOrWhiteSpace(id) && MinPlanRank.ContainsKey(id);

    /// <summary>
    /// Returns false for unknown ids instead of throwing. A "pro" user (rank 3) can buy "large" (3)
    /// but not "creator_boost" (4).
    /// </summary>
    public static bool CanBuy(string? currentPlanId, string addonId)
    {
        if (!IsKnownAddon(addonId)) return false;
        return BillingPlanRules.PlanRank(currentPlanId) >= MinPlanRank[addonId];
    }

    public static AddonButtonState DecideButton(string? currentPlanId, string addonId)
    {
        if (!IsKnownAddon(addonId))
            throw new ArgumentException("unknown addon id " + addonId, nameof(addonId));

        var userRank = BillingPlanRules.PlanRank(currentPlanId);
        var requiredRank = MinPlanRank[addonId];

        // The internal plans rank 999, so they always reach Buy.
        if (userRank >= requiredRank)
        {
            return new AddonButtonState(AddonButtonKind.Buy, "ซื้อเครดิต", IsEnabled: true, RequiredPlanName: null);
        }

        // Rank 0 covers free, null and unrecognised plans, which get a disabled upgrade-first
        // button with no plan name. A paid plan below the minimum gets PlanTooLow instead: starter
        // (1) asking for medium (2) yields the text naming Standard.
        if (userRank == 0)
        {
            return new AddonButtonState(
                AddonButtonKind.UpgradeFirst,
                "อัปเกรดก่อนเติมเครดิต",
                IsEnabled: false,
                RequiredPlanName: null);
        }

        var requiredName = MinPlanName[addonId];
        return new AddonButtonState(
            AddonButtonKind.PlanTooLow,
            "ต้องใช้แพ็ก " + requiredName + " ขึ้นไป",
            IsEnabled: false,
            RequiredPlanName: requiredName);
    }
}

/// <summary>
/// Display metadata for plan badges + the per-plan accent colour the UI paints
/// on chips and the sticky-bottom action button. Mapping is keyed by the same
/// <c>planId</c> the backend emits (see <c>PLAN_DEFS</c> in
/// <c>src/shared/tjtTypes.ts</c>).
/// </summary>
public static class PlanBadgeMetadata
{
    public sealed record Badge(
        string PlanId,
        string Label,
        string DisplayName,
        string AccentHex)
    {
        /// <summary>
        /// Because this compares PlanId, the Unknown fallback reports true.
        /// </summary>
        public bool IsUnknown => PlanId == UnknownPlanId;
    }

    public const string UnknownPlanId = "unknown";

    /// <summary>
    /// Keys are matched case-insensitively after Resolve trims the input, so " PRO " resolves to
    /// the pro badge.
    /// </summary>
    private static readonly Dictionary<string, Badge> Table =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["free"]       = new("free",       "FREE",       "Free",      "#94A3B8"),
            ["starter"]    = new("starter",    "STARTER",    "Starter",   "#22D3EE"),
            ["standard"]   = new("standard",   "STANDARD",   "Standard",  "#10B981"),
            ["pro"]        = new("pro",        "PRO",        "Pro",       "#8B5CF6"),
            ["creator"]    = new("creator",    "CREATOR",    "Creator",   "#EC4899"),
            ["business"]   = new("business",   "BUSINESS",   "Business",  "#F59E0B"),
            ["ceo"]        = new("ceo",        "CEO",        "CEO",       "#FACC15"),
        };

    public static readonly Badge Unknown = new(
        PlanId:      UnknownPlanId,
        Label:       "UNKNOWN",
        DisplayName: "Unknown",
        AccentHex:   "#94A3B8");

    public static Badge Resolve(string? planId)
    {
        if (string.IsNullOrWhiteSpace(planId)) return Unknown;
        return Table.TryGetValue(planId.Trim(), out var b) ? b : Unknown;
    }

    /// <summary>
    /// Holds only table entries and never the Unknown badge.
    /// </summary>
    public static IReadOnlyCollection<Badge> All => Table.Values;
}
