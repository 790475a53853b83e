/*
 * Previews one account or startup screen with canned data, chosen by the value after the
 * --account-ui flag. RunAsync first settles session handling (a read-only keychain session without
 * "live", or a restored session for live account windows). It then tries the window table; if that
 * yields nothing, it shows a preload splash and tries the dialog table, owned by that splash.
 * Either way the UI stays up for the hold time before the run returns an exit code. BuildSplash,
 * BuildVerify, NoAutoClose and FakeUpdate build the canned windows and view models used by the two
 * tables.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ThaiGameTranslator.App.Views;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Mac.Views.Account;
namespace ThaiGameTranslator.Mac.Support;

/// <summary>--account-ui PREVIEW: render an account/startup sheet standalone with canned
/// data. Runs AFTER the host is built, so the real AppHost is live. "live" keeps the real
/// session writable and restores it first for the account windows; otherwise the keychain
/// session is read-only. The window or dialog stays up for the hold time (default 9s).
/// Exits 0, or 2 for an unknown screen.</summary>
public sealed class AccountUiPreviewSupportEntry : ISupportEntry
{
    public string Flag => "--account-ui";

    /// <summary>
    /// Accepts the arguments only when ValueAfter gives a non-empty value, so RunAsync can rely on
    /// a screen name being present.
    /// </summary>
    public bool Matches(string[] args)
    {
        var v = ISupportEntry.ValueAfter(args, Flag);
        return v is { Length: > 0 };
    }

    public async Task<int> RunAsync(MacAppHost host, string[] args, Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        // The null-forgiving operator relies on Matches having already rejected arguments without
        // a value.
        var screen = ISupportEntry.ValueAfter(args, Flag)!;
        // Optional hold override in milliseconds.
        var holdArg = args.FirstOrDefault(a => a.StartsWith("hold=", StringComparison.OrdinalIgnoreCase));
        // Strips the five-character "hold=" prefix; "hold=3000" gives 3000 ms, while a missing or
        // non-numeric value falls back to 9000.
        var hold = int.TryParse(holdArg?[5..], out var h) ? h : 9000;
        var account = MacAccountService.For(host);

        // Without "live" the keychain session is only read, never written.
        if (!args.Any(a => a.Equals("live", StringComparison.OrdinalIgnoreCase))
            && host.ApiClient.TokenStore is MacKeychainTokenStore keychainTokens)
        {
            // Set before any window is built, so nothing rendered during the preview can write to
            // the keychain session.
            keychainTokens.ReadOnlySession = true;
        }

        // Live account windows need the session restored before they render.
        if (args.Any(a => a.Equals("live", StringComparison.OrdinalIgnoreCase))
            && screen is "upgrade" or "upgrade-video" or "topup" or "picker" or "redeem")
        {
            // Only the billing-related windows restore the session; splash, login, result and
            // update screens render without it.
            await MacSessionRestore.RunAsync(host, MacStartupCoordinator.SessionRestoreTimeout,
                host.Logger.Info);
        }

        // An unknown name maps to null here and falls through to the dialog table below rather
        // than failing at once.
        Avalonia.Controls.Window? window = screen switch
        {
            "splash" => BuildSplash(host),
            "login" => new LoginWindow(host),
            "verify" => BuildVerify(host),
            "upgrade" => new UpgradePlansWindow(account, "monthly", false),
            "upgrade-video" => new UpgradePlansWindow(account, "monthly", highlightVideoLicense: true),
            "topup" => new UpgradePlansWindow(account, "addons", false),
            "redeem" => new RedeemCodeWindow(account),
            "picker" => new PaymentMethodPickerWindow(account.Billing, "เครดิตเสริม Mini (100 เครดิต)", host.Logger),
            "result-success" => new PaymentResultDialog(NoAutoClose(PaymentResultViewModel.PackageSuccess("Pro"))),
            "result-addon" => new PaymentResultDialog(NoAutoClose(PaymentResultViewModel.AddonSuccess(100))),
            "result-failed" => new PaymentResultDialog(PaymentResultViewModel.Failed("expired", true)),
            "update-optional" => new UpdateWindow(FakeUpdate(forced: false), null, host.Logger),
            "update-forced" => new UpdateWindow(FakeUpdate(forced: true), null, host.Logger),
            _ => null
        };
        if (window is not null)
        {
            window.WindowStartupLocation = Avalonia.Controls.WindowStartupLocation.CenterScreen;
            // Logged on Opened rather than after Show, so the line marks when the window actually
            // appears.
            window.Opened += (_, _) => host.Logger.Info($"[mac-account] ui-preview {screen} on-screen");
            window.Show();
            // The window is closed after the hold however the user interacts with it, and the run
            // always returns 0 on this path.
            await Task.Delay(hold);
            window.Close();
            return 0;
        }

        // Gate-panel scenes render as dialogs owned by the preload window.
        var splash = BuildSplash(host);
        splash.Show();
        // Gives the splash a moment to open before a dialog is attached to it as owner.
        await Task.Delay(400);
        Task<bool?>? dialog = screen switch
        {
            "api-unavailable" => MacModalDialog.ChooseAsync(splash, "เชื่อมต่อเซิร์ฟเวอร์ไม่ได้",
                "ไม่สามารถเชื่อมต่อเซิร์ฟเวอร์ได้ในขณะนี้",
                "ลองอีกครั้ง", "เปิดแอปก่อน (ออฟไลน์)", "ปิดแอป"),
            "device-limit" => MacModalDialog.ChooseAsync(splash, "อุปกรณ์ครบสิทธิ์แล้ว",
                "บัญชีนี้ใช้ครบจำนวนอุปกรณ์แล้ว (3/3)\n\nลองใหม่ = กดหลังออกจากระบบในอุปกรณ์อื่นแล้ว\nออกจากระบบ = เข้าด้วยบัญชีอื่น",
                "ลองใหม่", "ออกจากระบบ", "ปิดแอป"),
            "license-offline" => MacModalDialog.ConfirmAsync(splash, "ตรวจสิทธิ์ใช้งานไม่ได้",
                "เชื่อมต่อเซิร์ฟเวอร์ตรวจสิทธิ์ไม่ได้:\nConnection refused",
                "ใช้ต่อแบบออฟไลน์", "ปิดแอป")
                .ContinueWith(t => (bool?)t.Result),
            _ => null
        };
        if (dialog is null)
        {
            host.Logger.Info($"[mac-account] ui-preview unknown screen \"{screen}\"");
            splash.Close();
            // Exit code 2 is reached only when the name matched neither the window table nor the
            // dialog table.
            return 2;
        }
        host.Logger.Info($"[mac-account] ui-preview {screen} on-screen");
        // Races the user's answer against the hold; whichever finishes first decides what gets
        // logged.
        var winner = await Task.WhenAny(dialog, Task.Delay(hold));
        // A dialog that completes with null logs "null", and a hold that expires first logs
        // "(timeout)".
        host.Logger.Info($"[mac-account] ui-preview {screen} answered={(winner == dialog ? (dialog.Result?.ToString() ?? "null") : "(timeout)")}");
        splash.Close();
        return 0;
    }

    /// <summary>
    /// Copies every shown field but clears AutoCloseMs, so a success dialog stays on screen for the
    /// whole hold instead of closing itself.
    /// </summary>
    private static PaymentResultViewModel NoAutoClose(PaymentResultViewModel vm) => new()
    {
        ResultType = vm.ResultType,
        Title = vm.Title,
        Subtitle = vm.Subtitle,
        Detail = vm.Detail,
        CreditsAdded = vm.CreditsAdded,
        AutoCloseMs = null,
        ShowCloseButton = vm.ShowCloseButton
    };

    /// <summary>
    /// Builds the preload window with a fixed set of step results, from all-success rows through an
    /// error row to a running final step.
    /// </summary>
    private static MacPreloadWindow BuildSplash(MacAppHost host)
    {
        var splash = new MacPreloadWindow();
        splash.SetVersion(host.Version.Version, host.Version.Channel);

        // Canned answers drive the real coordinator, so the splash shows the
        // same rows as in production.
        var preview = new MacStartupCoordinator(null);
        // Subscribed before the first Report so every canned step reaches ApplyProgress.
        preview.StepReported += splash.ApplyProgress;
        preview.Report("app_init", StartupStepState.Success);
        preview.Report("account", StartupStepState.Success, "session restored");
        preview.Report("license", StartupStepState.Success, "license ok");
        preview.Report("credits", StartupStepState.Success);
        preview.Report("ocr_engine", StartupStepState.Success, "OCR Engine พร้อมใช้งาน (Apple Vision · ไทย)");
        preview.Report("browser_bridge", StartupStepState.Error, "ยังไม่ได้ติดตั้ง Browser Extension");
        preview.Report("open_app", StartupStepState.Running);
        return splash;
    }

    private static Avalonia.Controls.Window BuildVerify(MacAppHost host)
    {
        var login = new LoginWindow(host);
        // Verify mode is switched on in Opened, after the window exists, with a masked sample
        // address.
        login.Opened += (_, _) => login.PreviewVerifyMode("n***@example.com");
        return login;
    }

    /// <summary>
    /// One flag drives the forced and optional variants: forced gives status force_update_required,
    /// CanContinue false and no download URL, while not forced gives update_available, CanContinue
    /// true and a URL.
    /// </summary>
    private static Api.Models.VersionCheckResponse FakeUpdate(bool forced) => new(
        Ok: true,
        Platform: "mac",
        Channel: "stable",
        CurrentVersion: "1.5.3",
        LatestVersion: "1.5.4",
        Status: forced ? "force_update_required" : "update_available",
        UpdateAvailable: true,
        ForceUpdate: forced,
        CanContinue: !forced,
        DownloadUrl: forced ? null : "https://api.downloads.example:3001/download/desktop/latest?platform=mac",
        InstallerFileName: "CyvoVik-1.5.4.dmg",
        InstallerSha256: null,
        InstallerSizeBytes: 90_000_000,
        ReleaseNotes: ["แก้ปัญหาเข้าสู่ระบบไม่ได้เมื่อเปิดแอปตอนออฟไลน์", "เพิ่มหน้าต่างอัปเกรดแพ็กเกจบน macOS"],
        Message: "มีอัปเดตใหม่");
}
