using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Pure free-mode gate for DOM / page translation.
///
/// Rules:
/// 1. Free mode supports **only** Region/image/selection translation.
/// 2. **Page, feature-area, and visible-area DOM translation** are BLOCKED in free mode
///    once the free credit is used up.
/// 3. Once a free user's remaining credit reaches **zero**, no new DOM/page translation
///    is allowed. Unknown and negative balances are not blocked.
/// 4. Super User is **never** affected by the block (this layer's caller passes
///    <c>isSuperUser = true</c>).
///
/// This type has no UI dependency, no HTTP, and no reflection on private members.
/// </summary>
public static class FreeModeDomAvailability
{
    /// <summary>Banner title text in Thai.</summary>
    public const string BannerTitle = "เครดิตฟรีหมดแล้ว";

    /// <summary>Banner body text in Thai.</summary>
    public const string BannerBody = "โหมดฟรีรองรับเฉพาะการแปลจากกรอบ Region เท่านั้น";

    /// <summary>Short secondary text in Thai — reminds the user that the page features are paid.</summary>
    public const string BannerSecondary = "ฟีเจอร์แปลทั้งหน้า / DOM Translate ไม่สามารถใช้งานฟรีได้";

    /// <summary>Short toast in Thai used whenever the run button is pressed in free mode.</summary>
    public const string ShortToast = "เครดิตฟรีหมดแล้ว — โหมดฟรีใช้ได้เฉพาะแปลจากกรอบ Region";

    /// <summary>Per-block label in Thai.</summary>
    public const string PerBlockLabel = "ไม่ได้แปล: ฟีเจอร์นี้ไม่รองรับโหมดฟรี";

    /// <summary>Per-block credit-required body in Thai.</summary>
    public const string CreditRequiredBody = "ฟีเจอร์นี้ต้องใช้เครดิต โหมดฟรีรองรับเฉพาะการแปลจากกรอบ Region เท่านั้น";

    /// <summary>
    /// Whether the spending pipeline should hard-block a new DOM/page translation run.
    /// Super User and active paid plans are always exempt; only a zero balance is blocked.
    /// Unknown (null), negative and positive balances pass.
    /// </summary>
    /// <param name="currentBalance">Current credits balance. Null = unknown.</param>
    /// <param name="isSuperUser">When true, the gate is bypassed.</param>
    /// <param name="hasActivePaidPlan">When true, the gate is bypassed.</param>
    /// <returns>True when the call site MUST block the new run.</returns>
    public static bool ShouldBlockDomTranslation(double? currentBalance, bool isSuperUser, bool hasActivePaidPlan)
    {
        // The order only decides which exemption is used; any single exemption is enough to allow
        // the run.
        if (isSuperUser) return false;

        // Active paid plans bypass too.
        if (hasActivePaidPlan) return false;

        // Unknown balance does not block.
        if (currentBalance is null) return false;

        // Exact comparison with zero: a balance like 0.0001 is not blocked.
        var b = currentBalance.Value;
        // Only an exhausted balance blocks; negative and positive balances pass.
        if (b < 0) return false;
        if (b > 0) return false;
        // b == 0: blocked.
        return true;
    }

    /// <summary>
    /// Compose the banner text shown above the run button.
    /// Exposed for tests and for any caller that wants the full banner string.
    /// </summary>
    public static string ComposeBanner()
        => $"{BannerTitle} — {BannerBody}";
}
