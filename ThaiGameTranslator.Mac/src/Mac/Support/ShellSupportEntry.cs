/*
 * Runs a command-line self-test of the main window. It switches the window through a fixed list of
 * seven modes and checks that each mode's active view reports a non-blank idle status and hint. It
 * then passes the same window and one random marker to four check groups in turn, adding up the
 * failure counts they return. Optional layout, shots and translate arguments add more checks, and
 * the window's services are released before the renders and the network probe. A thrown exception
 * counts as one failure, and the exit code is 0 only when the total is zero.
 */
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>`--shell-selftest` — exercises the macOS shell (main window, activity, palette).</summary>
public sealed class ShellSupportEntry : ISupportEntry
{
    public string Flag => "--shell-selftest";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        var log = host.Logger;
        var failures = 0;
        try
        {
            log.Info("[mac-shell] support entries: " + string.Join(" ",
                App.DiscoverSupportEntries().Select(e => e.Flag)));
            var window = new MainWindow(host);
            IShell shell = window;
            // 1) Mode navigation swaps each mode's dedicated view.
            foreach (var mode in new[] { "WindowCapture", "Audio", "MeetingRecord", "LiveInterpreter", "ScreenReader", "DocumentTranslate", "VideoTranslate" })
            {
                shell.SelectMode(mode);
                // On a mismatch the view checks for that mode are skipped through continue, so a
                // mode that fails to switch adds exactly one failure.
                if (shell.ActiveModeTag != mode) { failures++; log.Info("[mac-shell] FAIL select " + mode + " -> " + shell.ActiveModeTag); continue; }
                var v = window.ActiveView;
                var idle = v.IdleStatusFor(mode);
                var hint = v.HintBodyFor(mode);
                log.Info($"[mac-shell] mode {mode}: view={v.GetType().Name} title={v.TitleFor(mode)} " +
                         $"idle=\"{idle}\" hint_lines={hint.Split('\n').Length} palette={v.PaletteCommands.Count()}");
                // A mode whose idle status and hint are both blank still adds only one failure.
                if (string.IsNullOrWhiteSpace(idle) || string.IsNullOrWhiteSpace(hint)) failures++;
            }
            // 2) Activity + output checks.
            var marker = Guid.NewGuid().ToString("N")[..8];
            // The marker is the first 8 hex characters of a dash-free GUID, such as "3f2a9c1b",
            // and all four check groups below receive the same value.
            log.Info("[mac-shell] checks start marker=" + marker);
            failures += await ShellSelfTestChecks.RunAsync(host, window, marker);
            // 3) Chrome checks.
            failures += await ShellChromeChecks.RunAsync(host, window, marker);
            // 4) Routing and notice checks.
            failures += await ShellRoutingAndNoticeChecks.RunAsync(host, window, marker);
            // 5) Alert and guard checks.
            failures += await ShellAlertAndGuardChecks.RunAsync(host, window, marker);
            // Only the first argument starting with "layout=" (any case) is used, and the text
            // after the prefix is passed on; "layout=compact" gives "compact".
            if (args.FirstOrDefault(a => a.StartsWith("layout=", StringComparison.OrdinalIgnoreCase)) is { } layoutArg)
                failures += await ShellSelfTestChecks.LayoutAsync(host, window, layoutArg["layout=".Length..]);
            // This runs after every check that takes the window; the render and probe steps after
            // it receive only the host.
            window.ReleaseServices();
            // 6) Renders for the screenshot gate.
            if (args.FirstOrDefault(a => a.StartsWith("shots=", StringComparison.OrdinalIgnoreCase)) is { } shotArg)
                failures += await ShellChromeChecks.RenderAsync(host, shotArg["shots=".Length..]);
            // 7) Opt-in live path: session-restore with this machine's credential store -> GeneralFree
            //    translation.
            if (args.Any(a => a.Equals("translate", StringComparison.OrdinalIgnoreCase)))
                failures += await TranslateProbeAsync(host);
            log.Info($"[mac-shell] self-test finished failures={failures}");
        }
        catch (Exception ex) { failures++; log.Info($"[mac-shell] self-test failed: {ex}"); }
        // Any nonzero failure count collapses to exit code 1.
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// `--shell-selftest=translate` — the one check here that needs the live network. Restores the
    /// signed-in session from the machine credential store, then runs a cheap GeneralFree translation
    /// and prints the credit balance before/after. Skips without failing when there is no saved session.
    /// </summary>
    private static async Task<int> TranslateProbeAsync(MacAppHost host)
    {
        var log = host.Logger;
        // Restoring the session has its own 20-second limit, separate from the 60-second budget
        // the balance and translation calls share below.
        using (var restoreTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            var restored = await host.Session.TryRestoreAsync(restoreTimeout.Token);
            log.Info($"[mac-shell] translate probe session restored={restored} user={MacLogPrivacy.User(host.Session.CurrentUser?.Email)}");
            // A machine with no saved session returns 0, so the probe adds no failure there.
            if (!restored) { log.Info("[mac-shell] translate probe skipped: no signed-in session on this machine"); return 0; }
        }
        using var budget = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        // A balance that can't be read comes back null and is logged as "?".
        var before = await host.TryGetCreditBalanceAsync(budget.Token);
        log.Info($"[mac-shell] translate probe mode={MacAppHost.BackendModeFor(TranslationMode.GeneralFree)} " +
                 $"settings_mode={host.Settings.TranslationMode} balance_before={before?.ToString("0.000") ?? "?"}");
        var failures = 0;
        // The cheap translation: LivePreview + a short utterance + General mode.
        try
        {
            // If this call throws, one failure is counted and the probe goes on to the next step.
            var translated = await host.TranslateAsync("Hello", MacTranslationOptions.LivePreview(TranslationMode.GeneralFree, "general", "th"), budget.Token);
            log.Info($"[mac-shell] host.TranslateAsync(LivePreview general) -> \"{translated}\"");
        }
        catch (Exception ex) { failures++; log.Info($"[mac-shell] host.TranslateAsync failed: {ex.GetType().Name}: {ex.Message}"); }
        // The direct translator path; skipped when not in General mode.
        if (host.Settings.TranslationMode == TranslationMode.GeneralFree)
        {
            // This call only runs when the settings mode is GeneralFree. An unsuccessful result
            // counts one failure, but an exception here is not caught locally and reaches
            // RunAsync's catch instead.
            var result = await host.Translator.TranslateAsync(
                new AiTranslationRequest("Good morning", null, Array.Empty<LockedTerm>(), null, "th", null, true, false, false, null, false),
                budget.Token);
            log.Info($"[mac-shell] Host.Translator (CloudTranslator, IsPreview) ok={result.Success} error={result.Error ?? "-"} -> \"{result.TranslatedText}\"");
            if (!result.Success) failures++;
        }
        else log.Info("[mac-shell] Host.Translator probe skipped: settings mode is not GeneralFree (would spend credits)");
        var after = await host.TryGetCreditBalanceAsync(budget.Token);
        // The delta is printed only when both balances are known; 12.500 before and 12.480 after
        // logs -0.020.
        log.Info($"[mac-shell] translate probe balance_after={after?.ToString("0.000") ?? "?"} " +
                 $"delta={(before.HasValue && after.HasValue ? (after.Value - before.Value).ToString("0.000") : "?")}");
        // The result is 0, 1 or 2, depending on how many of the two translation steps failed.
        return failures;
    }
}
