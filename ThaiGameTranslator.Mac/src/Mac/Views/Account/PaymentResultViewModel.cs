using ThaiGameTranslator.App.Views;

namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>What the payment result dialog shows: success or failure, the lines, and whether it
/// closes on its own.</summary>
public sealed class PaymentResultViewModel
{
    public PaymentResultType ResultType { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Subtitle { get; init; } = string.Empty;
    public string Detail { get; init; } = string.Empty;
    public long CreditsAdded { get; init; }

    /// <summary>Null or not positive: the dialog stays until the user closes it.</summary>
    public int? AutoCloseMs { get; init; }

    public bool ShowCloseButton { get; init; } = true;

    public static PaymentResultViewModel PackageSuccess(string planLabel) => new()
    {
        ResultType = PaymentResultType.Success,
        Title = "ชำระเงินสำเร็จ",
        Subtitle = planLabel,
        Detail = "แพ็กเกจของคุณพร้อมใช้งานแล้ว",
        AutoCloseMs = 4000,
    };

    public static PaymentResultViewModel AddonSuccess(long credits) => new()
    {
        ResultType = PaymentResultType.Success,
        Title = "เติมเครดิตสำเร็จ",
        Subtitle = $"+{credits:N0} เครดิต",
        Detail = "เครดิตเข้าบัญชีแล้ว",
        CreditsAdded = credits,
        AutoCloseMs = 4000,
    };

    /// <param name="reason">The checkout's failure code; null or empty when the user cancelled.</param>
    /// <param name="includeAutoRenewHint">Adds the line that nothing renews or is charged later.</param>
    public static PaymentResultViewModel Failed(string? reason, bool includeAutoRenewHint) => new()
    {
        ResultType = PaymentResultType.Failed,
        Title = "ชำระเงินไม่สำเร็จ",
        Subtitle = reason switch
        {
            null or "" or "user_cancelled" => "ยกเลิกการชำระเงินแล้ว",
            "expired" or "client_timeout" => "QR หมดอายุ กรุณาเริ่มใหม่อีกครั้ง",
            "charge_failed" => "ธนาคารปฏิเสธรายการ",
            _ => "กรุณาลองใหม่อีกครั้ง",
        },
        Detail = (string.IsNullOrEmpty(reason) ? "ยังไม่มีการตัดเงิน" : $"รหัส: {reason}")
                 + (includeAutoRenewHint ? "\nไม่มีการต่ออายุหรือตัดเงินอัตโนมัติ" : string.Empty),
    };
}
