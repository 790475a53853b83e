/*
 * Polls a browser card checkout's order until it settles and turns a settled order, a vanished
 * order, cancellation during the wait or the deadline into a CheckoutOutcome; every outcome it
 * returns sets OpenedBrowser.
 */
using ThaiGameTranslator.Api.Exceptions;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Mac.Services.Account;

namespace ThaiGameTranslator.Mac.Views.Account;

public static partial class BillingCheckoutFlow
{
    /// <summary>
    /// Card checkout in the browser: reads the order every <see cref="PollIntervalMs"/> until it
    /// is paid, failed or expired, or <see cref="PollTimeoutSec"/> pass. A paid order refreshes
    /// the licence first, so the outcome names the plan it settled on.
    /// </summary>
    private static async Task<CheckoutOutcome> PollOrderAsync(
        MacAccountService account, string orderId, Action<string> status, CancellationToken ct)
    {
        var log = account.Host.Logger;
        // The deadline is fixed once, so slow reads and retried errors use up the same
        // PollTimeoutSec window instead of extending it.
        var deadline = DateTime.UtcNow.AddSeconds(PollTimeoutSec);
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before the first read, so the order is first checked one interval
            // after the call; cancelling during this wait returns a user-cancelled outcome instead
            // of throwing.
            try { await Task.Delay(PollIntervalMs, ct); }
            catch (OperationCanceledException)
            {
                return new CheckoutOutcome(false, true, "ยกเลิกการชำระเงินแล้ว", FailureReason: "user_cancelled", OpenedBrowser: true);
            }

            BillingOrderStatus order;
            // A 404 or 410 ends polling as an expired order with the server's error code; other
            // failures are logged and retried next interval, while cancellation raised during this
            // read propagates to the caller.
            try { order = await account.Billing.GetOrderAsync(orderId, ct); }
            catch (ApiException ex) when (ex.StatusCode is 404 or 410)
            {
                return new CheckoutOutcome(false, false, "ออเดอร์หมดอายุ", FailureReason: ex.Code, OpenedBrowser: true);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.Warn($"[mac-account] order poll error orderId={orderId}: {ex.Message}");
                status("ตรวจสอบสถานะไม่สำเร็จ — กำลังลองอีกครั้ง");
                continue;
            }

            // Any other status falls through the switch, and the loop polls again.
            switch (order.Status)
            {
                case "paid":
                case "fulfilled":
                    string? plan = null;
                    // The licence refresh is best effort: if it throws, plan stays null and the
                    // order is still reported as paid.
                    try { plan = (await account.Host.License.RefreshStatusAsync("payment_paid", ct))?.License?.Plan; }
                    catch (Exception ex) { log.Warn("[mac-account] license refresh after paid failed: " + ex.Message); }
                    log.Info($"[mac-account] order paid orderId={orderId} plan={plan ?? "-"}");
                    return new CheckoutOutcome(true, false, "ชำระเงินสำเร็จ", PaidPlanId: plan, OpenedBrowser: true);
                case "failed":
                    return new CheckoutOutcome(false, false, "ชำระเงินไม่สำเร็จ", FailureReason: "charge_failed", OpenedBrowser: true);
                case "expired":
                    return new CheckoutOutcome(false, false, "ออเดอร์หมดอายุ", FailureReason: "expired", OpenedBrowser: true);
            }
        }
        return new CheckoutOutcome(false, false, "หมดเวลา รอการชำระเงิน", FailureReason: "client_timeout", OpenedBrowser: true);
    }
}
