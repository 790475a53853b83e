using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>
/// Computed credit-pill text: a label, the value, a tone for the view, a
/// tooltip and the value shown on the rail (null when there is none).
/// </summary>
public readonly record struct CreditDisplay(
    string Label,
    string Value,
    CreditTone Tone,
    string Tip,
    string? RailValue)
{
    /// <summary>Default pill title.</summary>
    public const string DefaultLabel = "เครดิตคงเหลือ";

    /// <summary>Line shown when signed out.</summary>
    public const string SignedOutLine = "ยังไม่เข้าสู่ระบบ";

    /// <summary>
    /// Label and value joined for single-line use, e.g. the default label with "—" when signed out.
    /// </summary>
    public string Line => Label + ": " + Value;

    /// <summary>Builds the pill for the current account state: signed out,
    /// offline without a balance, loading (balance &lt; 0), or the formatted
    /// balance with a tooltip listing the balance, lifetime granted and
    /// lifetime spent credits. Fewer than 10 credits uses the low label and
    /// tone.</summary>
    public static CreditDisplay Compute(
        bool signedIn,
        double balance,
        bool offline,
        double lifetimeGranted,
        double lifetimeSpent)
    {
        // Signed out wins over every balance and offline state; the rail gets null so nothing
        // shows there.
        if (!signedIn)
        {
            return new CreditDisplay(DefaultLabel, "—", CreditTone.Muted,
                "ยังไม่ได้เข้าสู่ระบบ", null);
        }

        // A negative balance means no figure has arrived yet; offline is only reported when there
        // is also no balance, so a known balance keeps showing while offline.
        if (balance < 0 && offline)
        {
            return new CreditDisplay("ออฟไลน์", "—", CreditTone.Muted,
                "ติดต่อเซิร์ฟเวอร์ไม่ได้ — ระบบจะลองใหม่อัตโนมัติ", null);
        }

        // Still loading: the rail shows the loading text instead of null, unlike the signed-out
        // and offline states.
        if (balance < 0)
        {
            return new CreditDisplay(DefaultLabel, "กำลังโหลด...", CreditTone.Muted,
                "กำลังโหลดยอดเครดิต...", "กำลังโหลด...");
        }

        string value = MacCreditBalance.FormatCredits(balance);
        string tip =
            $"เครดิตคงเหลือ: {value}\n" +
            $"ได้รับสะสม: {MacCreditBalance.FormatCredits(lifetimeGranted)}\n" +
            $"ใช้ไปทั้งหมด: {MacCreditBalance.FormatCredits(lifetimeSpent)}\n\n" +
            "เครดิตไม่มีวันหมดอายุ";
        // The low threshold is strict, so exactly 10 credits is Accent and 9.5 is Low; a zero
        // balance also takes the low label.
        return balance < 10
            ? new CreditDisplay("เครดิตใกล้หมด", value, CreditTone.Low, tip, value)
            : new CreditDisplay(DefaultLabel, value, CreditTone.Accent, tip, value);
    }
}
