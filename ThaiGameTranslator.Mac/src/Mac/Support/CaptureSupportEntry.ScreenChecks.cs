/*
 * Runs a fixed sequence of named checks against a live capture-mode main window, then puts back
 * the settings, settings file, prefs file and temp folder it may have changed. Each check runs
 * through the local TestStep wrapper, which logs the step name and turns any exception into a
 * counted failure so later steps still run. The shared ScreenCheckContext holds the host, the
 * settings snapshot, the marker and the temp root, and it keeps its own failure count. That count
 * is added to the step failures to give the returned total.
 */
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class CaptureSupportEntry : ISupportEntry
{
    private static async Task<int> ScreenChecksAsync(MacAppHost host, string? renderDir, Action<string> log)
    {
        int failures = 0;
        // The "N" format gives 32 hex digits with no hyphens; the first 6 of them mark this run's
        // temp folder name.
        string marker = Guid.NewGuid().ToString("N")[..6];
        // When no settings file exists this stays null and nothing is written back for it at the
        // end.
        byte[]? originalSettings = File.Exists(host.SettingsPath) ? await File.ReadAllBytesAsync(host.SettingsPath) : null;
        string prefsPath = Path.Combine(host.DataDirectory, "capture_prefs.json");
        byte[]? originalPrefs = File.Exists(prefsPath) ? await File.ReadAllBytesAsync(prefsPath) : null;
        // The tuple below is a snapshot of twelve settings values that the finally block writes
        // back field by field.
        AppSettings s = host.Settings;
        (CloudVisionMode, bool, string, string, TranslationQuality, PostProcessMode, int, bool, string, string, TranslationMode, bool) saved = (s.CloudVisionMode, s.CloudVisionSlowHintDismissed, s.Hotkeys.SelectRegion, s.Hotkeys.Stop, s.TranslationQuality, s.PostProcessMode, s.Debug.OcrScale, s.Debug.IgnoreBrowserToolbar, s.LastWindowTitle, s.LastProcessName, s.TranslationMode, s.HasManuallySelectedGameMode);
        bool showDebug = CaptureModeView.TestShowDebugCapture;
        string root = Path.Combine(Path.GetTempPath(), $"tgt-p4cap-{marker}");
        MainWindow? window = null;
        // The null-forgiving operator means renderDir may still be null here.
        var w = new ScreenCheckContext { log = log, host = host, s = s, saved = saved, showDebug = showDebug, marker = marker, tempRoot = root, renderDir = renderDir! };
        try
        {
            window = new MainWindow(host) { Mascot = { SuppressWindows = true } };
            ShellContext ctx = window.Context;
            IShell shell = ctx.Shell;
            // Single throws unless exactly one CaptureModeView exists; this happens outside
            // TestStep, so the exception leaves the method after the finally block has run, and no
            // count is returned.
            CaptureModeView view = window.Views.OfType<CaptureModeView>().Single();
            CaptureRunController run = view.RunForTest;
            w.window = window;
            var c = new ScreenProbes { context = w, shell = shell, view = view, ctx = ctx, run = run };
            await FlushUiAsync();
            await TestStep("commands", c.CommandsAsync);
            await TestStep("debug-capture-refused", c.DebugCaptureRefusedAsync);
            await TestStep("debug-capture-gated", c.DebugCaptureGatedAsync);
            await TestStep("debug-capture-palette", c.DebugCapturePaletteAsync);
            await TestStep("hint-hotkeys-follow-rebinding", c.HintHotkeysFollowRebindingAsync);
            await TestStep("text-source-defaults", c.TextSourceDefaultsAsync);
            await TestStep("mascot-brief", c.MascotBriefAsync);
            await TestStep("translator-gate", c.TranslatorGateAsync);
            await TestStep("slow-round-modal", c.SlowRoundModalAsync);
            await TestStep("cloudfast-card-mode", w.CloudFastCardModeAsync);
            // The fake hook and voice services are registered only at this point, so the steps
            // above run without them and the steps below see them.
            FakeHookSession hook = new();
            ctx.Register<IHookTextSession>(hook);
            ctx.Register<IVoiceSessionState>(new FakeVoiceState());
            await TestStep("dom-stop", c.DomStopAsync);
            await TestStep("toggle-behind-dom", c.ToggleBehindDomAsync);
            await TestStep("prefs-legacy-clipboard-ignored", w.PrefsLegacyClipboardIgnoredAsync);
            await TestStep("window-game-modes", c.WindowGameModesAsync);
            await TestStep("advanced-rows", c.AdvancedRowsAsync);
            // The clipping check runs only when a render directory was given.
            if (!string.IsNullOrWhiteSpace(renderDir))
            {
                await TestStep("chip-not-clipped", c.ChipNotClippedAsync);
            }
        }
        finally
        {
            CaptureModeView.TestShowDebugCapture = showDebug;
            s.CloudVisionMode = saved.Item1;
            s.CloudVisionSlowHintDismissed = saved.Item2;
            s.Hotkeys.SelectRegion = saved.Item3;
            s.Hotkeys.Stop = saved.Item4;
            s.TranslationQuality = saved.Item5;
            s.PostProcessMode = saved.Item6;
            s.Debug.OcrScale = saved.Item7;
            // A value tuple with more than seven elements nests the remainder in Rest, so the 8th
            // to 12th values are Rest.Item1 to Rest.Item5.
            s.Debug.IgnoreBrowserToolbar = saved.Rest.Item1;
            s.LastWindowTitle = saved.Rest.Item2;
            s.LastProcessName = saved.Rest.Item3;
            s.TranslationMode = saved.Rest.Item4;
            s.HasManuallySelectedGameMode = saved.Rest.Item5;
            try
            {
                window?.ReleaseServices();
            }
            catch (Exception ex)
            {
                log($"release failed {ex.Message}");
            }
            // The files are restored only after this delay, so the saved bytes are written after
            // anything written before then.
            await Task.Delay(300);
            if (originalSettings is not null)
            {
                await File.WriteAllBytesAsync(host.SettingsPath, originalSettings);
            }
            if (originalPrefs is not null)
            {
                await File.WriteAllBytesAsync(prefsPath, originalPrefs);
            }
            else if (File.Exists(prefsPath))
            {
                File.Delete(prefsPath);
            }
            // Delete errors, such as a missing folder, are ignored.
            try { Directory.Delete(root, true); } catch { }
        }
        failures += w.failures;
        log($"p4 done failures={failures}");
        return failures;

        // Catching per step counts each thrown step as one failure and lets the remaining steps
        // continue.
        async Task TestStep(string name, Func<Task> body)
        {
            log($"STEP {name}");
            try
            {
                await body();
            }
            catch (Exception ex)
            {
                failures++;
                log($"p4: EXC {name}: {ex.Message}");
            }
        }
    }
}
