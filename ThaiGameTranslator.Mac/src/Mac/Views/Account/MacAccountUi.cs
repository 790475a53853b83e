using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Views.Account;

/// <summary>
/// The Mac host's <see cref="IAccountUi"/> — opens the plan modal and the redeem modal, and runs the
/// video-license purchase. Only one account window is open at a time; asking again brings the open
/// one forward. Status messages are reported through the shell once a window closes.
/// </summary>
public sealed class MacAccountUi : IAccountUi
{
    private readonly ShellContext _ctx;
    private readonly MacAccountService _account;
    private Window? _open;

    public MacAccountUi(ShellContext ctx, MacAccountService account)
    {
        _ctx = ctx;
        _account = account;
    }

    /// <summary>Opens on the monthly tab. Video context flags the now-paid-only export blocker.</summary>
    public Task ShowUpgradeAsync()
    {
        // Only the video mode flags the export blocker, and only for a signed-in user who lacks
        // the licence; a signed-out user gets the plain monthly view.
        bool videoBlocked = string.Equals(_ctx.Shell.ActiveModeTag, "VideoTranslate", StringComparison.Ordinal)
            && _account.IsAuthenticated
            && !_account.OwnsVideoEditor;
        return ShowPlansAsync("monthly", videoBlocked);
    }

    /// <summary>Opens the plans window on the credit top-ups.</summary>
    public Task ShowTopUpAsync() => ShowPlansAsync("addons", highlightVideoLicense: false);

    /// <summary>Redeem a license code / coupon.</summary>
    public async Task ShowRedeemAsync()
    {
        // A visible account window, plans or redeem, is brought forward instead, so this call
        // returns without opening anything or reporting a status.
        if (FocusExisting()) return;

        var win = new RedeemCodeWindow(_account);
        // Set before the await so a second request made while this dialog is up finds it; the
        // finally clears it however the dialog ends.
        _open = win;
        try
        {
            _ctx.Host.Logger.Info("[mac-account] redeem window opened");
            await win.ShowDialog(_ctx.Owner);
            if (win.Redeemed)
                _ctx.Shell.SetStatus("ใช้คูปองสำเร็จ — อัปเดตเครดิตแล้ว");
        }
        finally { _open = null; }
    }

    /// <summary>
    /// Shared by upgrade and top-up; the tab string is handed to the plans window unchanged.
    /// </summary>
    private async Task ShowPlansAsync(string tab, bool highlightVideoLicense)
    {
        if (FocusExisting()) return;

        var win = new UpgradePlansWindow(_account, tab, highlightVideoLicense);
        _open = win;
        try
        {
            await win.ShowDialog(_ctx.Owner);

            // A completed upgrade flips the plan — refresh the license so the change shows at once.
            if (!string.IsNullOrEmpty(win.UpgradedPlanId))
            {
                // Refreshed before the status is set, so the message shows only after the new
                // licence has loaded.
                await _account.RefreshLicenseAsync("upgrade_done");
                _ctx.Shell.SetStatus($"อัปเกรดเป็นแพ็กเกจ {win.UpgradedPlanId} เรียบร้อย");
            }
            else if (win.VideoLicensePurchased)
            {
                _ctx.Shell.SetStatus("ซื้อไลเซนส์สำเร็จ — ปลดล็อกการส่งออกวีดีโอแล้ว");
            }
        }
        finally { _open = null; }
    }

    /// <summary>Brings an already-open account window forward rather than stacking a duplicate.</summary>
    private bool FocusExisting()
    {
        var open = _open;
        // An instance that is no longer visible counts as nothing open, so a window that is
        // closing does not block a new one.
        if (open is null || !open.IsVisible) return false;
        open.Activate();
        return true;
    }

    /// <summary>Buys the one-time Video License, asking the user to confirm first.</summary>
    public Task BuyVideoLicenseAsync() => BuyVideoLicenseAsync(confirm: true);

    /// <param name="confirm"><c>false</c> once the caller already asked, so a buyer is asked once.</param>
    public async Task BuyVideoLicenseAsync(bool confirm)
    {
        // Both checks come before the confirmation, so a signed-out user or an existing owner is
        // never asked to pay.
        if (!_account.IsAuthenticated)
        {
            await _ctx.Shell.ShowMessageAsync("ไลเซนส์จัดการวีดีโอ",
                "ยังไม่ได้เข้าสู่ระบบ — กรุณาเข้าสู่ระบบก่อนซื้อไลเซนส์");
            return;
        }
        if (_account.OwnsVideoEditor)
        {
            await _ctx.Shell.ShowMessageAsync("ไลเซนส์จัดการวีดีโอ",
                "ซื้อแล้ว — ส่งออกวีดีโอได้เต็มความยาว ความละเอียดเต็ม และไม่ติดลายน้ำ");
            return;
        }

        // Confirm before a paid action, stating what the buyer gets and what stays limited
        // until the licence is bought (40-second preview, 720p, watermarked).
        if (confirm && !await _ctx.Shell.ConfirmAsync(
                "ไลเซนส์จัดการวีดีโอ",
                "ไลเซนส์จัดการวีดีโอ 299 บาท (จ่ายครั้งเดียว ใช้ถาวร)\n\n"
                + "ยังไม่ซื้อ ตอนนี้ใช้ได้แบบจำกัด:\n"
                + "• ส่งออกได้แค่ 40 วินาทีแรกของคลิป\n"
                + "• ความละเอียดสูงสุด 720p\n"
                + "• วีดีโอที่ส่งออกติดลายน้ำ\n\n"
                + "ซื้อแล้วปลดล็อกทั้งหมด (แก้ซับ ถอดเสียง แปลภาษา ใช้ได้ตามปกติอยู่แล้ว)",
                "ซื้อ 299 บาท",
                "ยกเลิก"))
        {
            return;
        }

        // The checkout reports progress through the status bar while it runs.
        var buy = await BillingCheckoutFlow.RunVideoLicenseAsync(_ctx.Owner, _account, _ctx.Shell.SetStatus);
        // An unsettled checkout, such as a cancellation or a failure, only surfaces its own status
        // text, with no dialog.
        if (!buy.Settled)
        {
            _ctx.Shell.SetStatus(buy.Status);
            return;
        }
        // A settled payment can still lack the entitlement in the account state; that case is
        // reported as pending rather than as a failure.
        if (buy.Owned)
        {
            await _ctx.Shell.ShowMessageAsync("ซื้อไลเซนส์สำเร็จ",
                "ปลดล็อกแล้ว — ส่งออกวีดีโอได้เต็มความยาว ความละเอียดเต็ม และไม่มีลายน้ำ");
        }
        else
        {
            _ctx.Shell.SetStatus("ชำระเงินแล้วแต่ยังไม่เห็นสิทธิ์ — รอสักครู่แล้วกดชิป \"ไลเซนส์วีดีโอ\" เพื่อตรวจอีกครั้ง");
        }
    }
}
