using Avalonia.Controls;
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>Outcome of one hosted-payment → poll flow. <see cref="Error"/> is
/// non-null ONLY for a failed checkout-CREATE call (network/API); every other
/// not-paid ending carries a <see cref="FailureReason"/>.</summary>
public sealed record CheckoutOutcome(
    bool Paid,
    bool Cancelled,
    string Status,
    string? FailureReason = null,
    string? PaidPlanId = null,
    long CreditsGrantedFromSimulate = 0,
    bool OpenedBrowser = false,
    ApiException? Error = null,
    bool QrShown = false);

/// <summary>Outcome of the shared video-editor licence purchase flow used by
/// the Account page and the Video Editor login gate.</summary>
public sealed record VideoLicensePurchase(
    bool Settled,
    bool Owned,
    string Status,
    CheckoutOutcome Checkout);

/// <summary>
/// The shared hosted-payment engine, used for credit checkout and the
/// video-editor licence purchase. Flow: pick a payment method (none picked ⇒
/// cancelled outcome) → create the checkout → create error ⇒ outcome with
/// <c>Error</c> set; a QR code ⇒ in-app PromptPay window; otherwise open the
/// authorize URL in the browser and poll the order.
/// </summary>
public static partial class BillingCheckoutFlow
{
    /// <summary>
    /// A 4000 ms interval over a 180 s timeout allows about 45 polls of the order.
    /// </summary>
    private const int PollIntervalMs = 4000;
    private const int PollTimeoutSec = 180;

    /// <summary>
    /// One hosted checkout → waits for the order to be paid: pick method →
    /// create → QR window / browser + poll.
    /// </summary>
    public static async Task<CheckoutOutcome> RunAsync(
        Window owner, MacAccountService account,
        string type, string id, string? billingCycle, string label,
        Action<string> status, CancellationToken ct = default)
    {
        var log = account.Host.Logger;

        string? paymentMethod = await PaymentMethodPickerWindow.AskAsync(owner, account.Billing, label, log);
        // A null or empty pick from the picker is treated as the user backing out, so the outcome
        // is cancelled and no order is created.
        if (string.IsNullOrEmpty(paymentMethod))
        {
            return new CheckoutOutcome(false, true, "ยกเลิกการเลือกวิธีชำระเงิน");
        }

        status("กำลังเตรียมการชำระเงิน...");
        log.Info($"[mac-account] checkout_start type={type} id={id} cycle={billingCycle ?? "-"} method={paymentMethod}");
        CheckoutResponse checkout;
        try
        {
            // Only ApiException is caught here; it is the only path that sets Error on the
            // outcome, which callers use to test for already-owned.
            checkout = await account.Billing.CreateCheckoutAsync(
                type, id, billingCycle, paymentMethod, "thaigametranslator://billing/return", ct);
        }
        catch (ApiException httpEx)
        {
            log.Info($"[mac-account] checkout_error type={type} id={id} code={httpEx.Code} status={httpEx.StatusCode} message={httpEx.Message}");
            return new CheckoutOutcome(false, false, "ไม่สามารถเริ่มการชำระเงินได้\nกรุณาลองใหม่อีกครั้ง",
                Error: httpEx, FailureReason: httpEx.Code);
        }
        log.Info($"[mac-account] checkout_created orderId={checkout.OrderId} " +
                 $"amountSatang={checkout.Amount} qr={!string.IsNullOrEmpty(checkout.QrCodeUri)} " +
                 $"authorize={!string.IsNullOrEmpty(checkout.AuthorizeUri)} testMode={checkout.TestMode ?? false}");

        // A QR code takes precedence: when both URIs are present the browser is never opened.
        if (!string.IsNullOrEmpty(checkout.QrCodeUri))
        {
            // PromptPay: in-app QR window that polls the order itself.
            var dlg = new PromptPayCheckoutWindow(account, checkout, label);
            bool paid = await dlg.ShowDialog<bool>(owner);
            log.Info($"[mac-account] checkout_done orderId={checkout.OrderId} paid={paid} failure={dlg.FailureMessage ?? "-"}");
            return paid
                ? new CheckoutOutcome(true, false, "ชำระเงินสำเร็จ",
                    PaidPlanId: dlg.PaidPlanId,
                    CreditsGrantedFromSimulate: dlg.CreditsGrantedFromSimulate,
                    QrShown: true)
                : new CheckoutOutcome(false,
                    Cancelled: dlg.FailureMessage == "user_cancelled",
                    Status: string.IsNullOrEmpty(dlg.FailureMessage)
                        ? "ยกเลิกการชำระเงินแล้ว"
                        : "การชำระเงินไม่สำเร็จ (" + dlg.FailureMessage + ")",
                    FailureReason: dlg.FailureMessage,
                    QrShown: true);
        }

        // Card payments: open the hosted authorize URL in the browser, then
        // poll the order.
        if (string.IsNullOrEmpty(checkout.AuthorizeUri))
        {
            // Without a QR code or an authorize URL there is nothing to show, so this ends as a
            // failure rather than a cancel.
            return new CheckoutOutcome(false, false, "ระบบส่ง URL ชำระเงินมาว่าง — กรุณาติดต่อทีมงาน",
                FailureReason: "empty_url");
        }
        // When the browser cannot be opened the URL is put in the status so the user can still
        // reach it by hand.
        if (!await MacSystemInfo.OpenAsync(checkout.AuthorizeUri, log.Info))
        {
            return new CheckoutOutcome(false, false,
                "เปิดหน้าชำระเงินไม่สำเร็จ\n" + checkout.AuthorizeUri,
                FailureReason: "open_failed");
        }
        status("เปิดหน้าชำระเงินแล้ว กรุณาชำระเงินให้เรียบร้อย");
        // Polling starts only after the browser opened; the card result comes from the order
        // status, not from the browser.
        return await PollOrderAsync(account, checkout.OrderId, status, ct);
    }

    /// <summary>
    /// True when the server rejected a checkout because the account already
    /// owns the feature: the error code is "FEATURE_ALREADY_OWNED", any detail
    /// value contains it, or a 400 whose message carries one of the Thai
    /// already-owned sentences.
    /// </summary>
    internal static bool IsAlreadyOwned(ApiException ex)
    {
        if (string.Equals(ex.Code, "FEATURE_ALREADY_OWNED", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // The code may be carried inside the details instead of Code, so every detail value is
        // searched as text.
        if (ex.Details is { } details)
        {
            foreach (var value in details.Values)
            {
                if (value.ToString().Contains("FEATURE_ALREADY_OWNED", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
        }

        // Last resort for 400 responses without the code: match the server's Thai already-owned
        // wording exactly.
        if (ex.StatusCode == 400)
        {
            string merged = ex.Message;
            if (merged.Contains("ซื้อไลเซนส์นี้ไปแล้ว", StringComparison.Ordinal)
                || merged.Contains("ใช้ฟีเจอร์นี้ได้อยู่แล้ว", StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Shared video-editor licence purchase flow: checkout type "feature",
    /// id "video_editor", no billing cycle. When paid or already owned the
    /// licence is refreshed and the result is settled; otherwise the status
    /// carries the not-completed wording.</summary>
    public static async Task<VideoLicensePurchase> RunVideoLicenseAsync(
        Window owner, MacAccountService account, Action<string> status)
    {
        const int licenseThb = 299;
        string label = $"ไลเซนส์จัดการวีดีโอ ({licenseThb}฿ จ่ายครั้งเดียว)";
        CheckoutOutcome outcome = await RunAsync(
            owner, account, "feature", "video_editor", billingCycle: null, label, status);

        // An already-owned rejection can only come from a failed create call, so it is checked
        // only when Error is set.
        bool alreadyOwned = outcome.Error is not null && IsAlreadyOwned(outcome.Error);
        if (alreadyOwned || outcome.Paid)
        {
            // Refresh before reading OwnsVideoEditor so Owned reflects the server after a payment
            // or an already-owned reply.
            await account.RefreshLicenseAsync("video_license_purchase");
            account.Host.Logger.Info(
                $"[mac-account] video licence purchase settled paid={outcome.Paid} alreadyOwned={alreadyOwned} owned={account.OwnsVideoEditor}");
            return new VideoLicensePurchase(true, account.OwnsVideoEditor, outcome.Status, outcome);
        }

        // Not completed: create error, cancelled, or failed with a reason.
        string reason = outcome.Error is not null
            ? "เริ่มการชำระเงินไม่สำเร็จ กรุณาลองใหม่อีกครั้ง"
            : string.IsNullOrEmpty(outcome.FailureReason) || outcome.Cancelled
                ? "ยกเลิกการซื้อไลเซนส์"
                : "ซื้อไลเซนส์ไม่สำเร็จ (" + outcome.FailureReason + ")";
        account.Host.Logger.Info("[mac-account] video licence purchase not completed: " + reason);
        return new VideoLicensePurchase(false, account.OwnsVideoEditor, reason, outcome);
    }
}
