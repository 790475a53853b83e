/*
 * Runs native capture self-checks and reports the outcome both in a log file and as a process exit
 * code of 0 or 1. RunAsync reads the argument after the flag and picks one path: a separate review
 * run, unit tests plus screen checks written to a directory, unit tests plus wiring checks, or a
 * hand-off to the window-title overload. The mode-check and card-render helpers report results
 * through the log or check callbacks they are given. Each one restores the shared host settings or
 * window state it changes. The reflection helpers reach MainWindow members by name and do nothing
 * when a member is absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Presenters;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac.Support;

// Native-capture self-checks for builds where stdout cannot be captured but native windows can.
//   --capture-selftest            unit tests + wiring checks
//   --capture-selftest <dir>      unit tests + overlay verification, with logs and renders written to <dir>
//                                 (an existing directory or an absolute path)
//   --capture-selftest <title>|list|units|modecheck|wiring|p4|p5|hold=…  the window-title run (CaptureSupportEntry.TitleRun.cs)
public sealed partial class CaptureSupportEntry : ISupportEntry
{
    public string Flag => "--capture-selftest";

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        var idx = Array.IndexOf(args, Flag);
        // Example: "--capture-selftest /tmp/out" gives runDir "/tmp/out", while
        // "--capture-selftest --x" or a bare flag gives null. When IsCaptureA7Scenario matches,
        // the next argument is never read as a directory.
        var runDir = idx >= 0 && IsCaptureA7Scenario(args)
            ? null
            : (idx >= 0 && args.Length > idx + 1 && !args[idx + 1].StartsWith("--") ? args[idx + 1] : null);
        // Any other value is a window title or one of the title run's selectors.
        if (runDir != null && !Directory.Exists(runDir) && !Path.IsPathRooted(runDir)) return await RunAsync(host, args);
        // Without runDir the log is written to the temp folder's
        // "captureselftest/capture-selftest.log". With a runDir it is
        // "<runDir>/capture-verify.log". The review branch also logs to the temp file.
        var logPath = Path.Combine(runDir ?? Path.Combine(Path.GetTempPath(), "captureselftest"), runDir == null ? "capture-selftest.log" : "capture-verify.log");
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        // Each log line is flushed at once, so the file holds every line written before a crash or
        // a killed process.
        using var writer = new StreamWriter(logPath, false) { AutoFlush = true };
        void Log(string s) { writer.WriteLine(s); }

        if (idx >= 0 && IsCaptureA7Scenario(args))
        {
            try
            {
                // The review run owns the exit code, and the unit tests below are skipped. An
                // exception still ends as exit code 1 with the failure logged.
                return await CaptureA7Review.RunIfRequestedAsync(host, args, Log);
            }
            catch (Exception ex)
            {
                Log($"FAIL captureA7 {ex.GetType().Name}: {ex.Message}");
                return 1;
            }
        }

        int failures;
        try
        {
            // An unset TGT_BROWSE_PATH is passed on as an empty string, never null.
            failures = await RunUnitsAsync(host, Environment.GetEnvironmentVariable("TGT_BROWSE_PATH") ?? "", Log);

            if (runDir != null)
            {
                new MacAppMaintenance().RunStartupMaintenance();
                // The headless audio flag is turned on only for the screen checks. The finally
                // block turns it off again even if they throw.
                host.Settings.HeadlessAudioProofEnabled = true;
                try
                {
                    failures += await ScreenChecksAsync(host, runDir, Log);
                }
                finally
                {
                    host.Settings.HeadlessAudioProofEnabled = false;
                }
            }
            else
            {
                failures += await WiringAsync(host, Log);
            }
        }
        catch (Exception ex)
        {
            Log($"FAIL self-test crashed: {ex}");
            // A crash replaces any failure count gathered so far with 1, so the run still exits
            // with 1.
            failures = 1;
        }
        Log($"=== self-test finished failures={failures} ===");
        writer.Flush();
        return failures == 0 ? 0 : 1;
    }

    // The capture card shows the mode it bills for, follows only capture modes, a free preview
    // costs no credits and a font-size change does not translate again.
    private static async Task<int> ModeCheckAsync(MacAppHost host, Action<string> log)
    {
        var failures = 0;
        // Report counts each failed check and writes one PASS or FAIL line with its detail.
        void Report(string name, bool ok, string detail)
        {
            if (!ok) failures++;
            log((ok ? "PASS " : "FAIL ") + name + ": " + detail);
        }

        // Session restore gets at most 20 seconds. Checks that need a signed-in user are skipped
        // later if restore fails.
        using (var restore = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        {
            var restored = await host.Session.TryRestoreAsync(restore.Token);
            log($"session restored={restored} role={host.Session.CurrentUser?.Role ?? "-"}");
        }

        // The global mode is saved here and put back in the finally block, because the checks
        // below overwrite it several times.
        var saved = host.Settings.TranslationMode;
        MainWindow? window = null;
        try
        {
            host.Settings.TranslationMode = TranslationMode.HookText;
            window = new MainWindow(host);
            var view = window.Views.OfType<CaptureModeView>().Single();
            // With the global mode set to hook text, the card is expected to fall back to the free
            // general mode, with backend "general" and that mode's Thai label.
            Report("card-shows-what-it-bills",
                view.CaptureMode == TranslationMode.GeneralFree && view.CaptureBackendMode == "general"
                    && view.CaptureModeLabel == TranslationModeMap.For(TranslationMode.GeneralFree).DisplayNameThai,
                $"global=hook_text → card \"{view.CaptureModeLabel}\" mode={TranslationModeMap.For(view.CaptureMode).Id} backend={view.CaptureBackendMode}");

            // Sequence: global smart must switch the card to smart/"balanced". A following global
            // hook text must leave it on smart. Global general free must switch it back to free.
            host.Settings.TranslationMode = TranslationMode.Smart;
            view.OnActivated("WindowCapture");
            var smart = view.CaptureMode == TranslationMode.Smart && view.CaptureBackendMode == "balanced";
            host.Settings.TranslationMode = TranslationMode.HookText;
            view.OnActivated("WindowCapture");
            var staysSmart = view.CaptureMode == TranslationMode.Smart;
            host.Settings.TranslationMode = TranslationMode.GeneralFree;
            view.OnActivated("WindowCapture");
            var free = view.CaptureMode == TranslationMode.GeneralFree
                       && view.CaptureModeLabel == TranslationModeMap.For(TranslationMode.GeneralFree).DisplayNameThai;
            host.Settings.TranslationMode = TranslationMode.HookText;
            Report("card-follows-capture-modes-only", smart && staysSmart && free,
                $"global smart → card smart={smart}; global hook_text → card stays smart={staysSmart}; global general_free → card free={free}");

            if (host.Session.IsAuthenticated)
            {
                var before = await host.TryGetCreditBalanceAsync(CancellationToken.None);
                // The time stamp makes the preview text differ from one run to the next.
                var text = $"Open the {DateTime.UtcNow:HHmmss} gate";
                var result = await view.PreviewForTestAsync(text);
                var requestsBefore = view.PreviewRequestCount;
                view.ChangeFontSizeForTest(2);
                view.ChangeFontSizeForTest(-2);
                // Allows 1.2 s for any request set off by the font-size changes before the request
                // count is read.
                await Task.Delay(1200);
                var sizeRequests = view.PreviewRequestCount - requestsBefore;
                var after = await host.TryGetCreditBalanceAsync(CancellationToken.None);
                // The check passes only if a result came back, the balance was readable before,
                // and the later balance is equal to it. An unreadable later balance counts as a
                // change.
                Report("free-preview-costs-nothing", !string.IsNullOrWhiteSpace(result) && before.HasValue && after == before,
                    $"\"{text}\" → \"{result}\" credits before={before?.ToString("0.##") ?? "?"} after={after?.ToString("0.##") ?? "?"}");
                Report("font-size-no-retranslate", sizeRequests == 0, $"requests after −/+ = {sizeRequests}");
            }
            else
            {
                log("SKIP free-preview-costs-nothing: not signed in");
            }
        }
        catch (Exception ex)
        {
            failures++;
            log("FAIL modecheck " + ex.GetType().Name + ": " + ex.Message);
        }
        finally
        {
            host.Settings.TranslationMode = saved;
            window?.ReleaseServices();
        }
        log($"modecheck finished failures={failures}");
        // The caller gets 1 for any number of failures, not the count.
        return failures != 0 ? 1 : 0;
    }

    // Every extension-chip state must fit inside the capture card at window widths 1120/1280/1440 —
    // no clipped chip or button text. The card is rendered to PNG at 1120 and 1440.
    private static void RenderCard(MainWindow window, CaptureModeView view, string dir, Action<string, bool, string> check, Action<string> log)
    {
        Directory.CreateDirectory(dir);
        // Forces the view visible, fully opaque and without transitions, so that measuring and
        // rendering see its final state.
        view.IsVisible = true;
        view.Opacity = 1.0;
        view.Transitions = null;
        var cropRow = view.FindControl<WrapPanel>("CropRow")!;
        var chip = view.FindControl<ExtensionChip>("ExtensionChipView")!;
        // The card is the nearest ancestor Border with the "card" class. Failing that, it is the
        // crop row's parent. If neither exists, the card-width comparison is skipped.
        var card = cropRow.GetVisualAncestors().OfType<Border>().FirstOrDefault(b => b.Classes.Contains("card")) as Control
                   ?? cropRow.Parent as Control;
        void Layout(double cardWidth)
        {
            // Every descendant is invalidated, deepest-last in reverse order, so the new width
            // reaches nested controls and not just the view. The height is fixed at 790.
            foreach (var d in view.GetVisualDescendants().OfType<Layoutable>().Reverse())
            {
                d.InvalidateMeasure();
                d.InvalidateArrange();
            }
            view.InvalidateMeasure();
            view.Measure(new Size(cardWidth, 790));
            view.Arrange(new Rect(0, 0, cardWidth, 790));
        }
        var offenders = new List<string>();
        var allSizes = new List<string>();

        var states = Enum.GetValues<ExtensionUiState>();
        // The template is applied and content presenters are updated so the chip's visual tree
        // exists before the first measure.
        window.ApplyTemplate();
        foreach (var presenter in window.GetVisualDescendants().OfType<ContentPresenter>().ToList())
            presenter.UpdateChild();
        // 1052 is the card width for the smallest window, 1120 − 68.
        Layout(1052);
        foreach (var w in new[] { 1120, 1280, 1440 })
        {
            // The card is 68 px narrower than the window. Example: 1280 → 1212.
            var cardWidth = w - 68;
            foreach (var state in states)
            {
                chip.RenderForTest(state);
                Layout(cardWidth);
                // If the chip cannot be mapped into the crop row, X is NaN, which makes laidOut
                // false and records the state as an offender.
                var local = chip.TranslatePoint(new Point(0, 0), cropRow) ?? new Point(double.NaN, double.NaN);
                // right is the chip's trailing edge in the row. clip is the width the chip asked
                // for in measure, without its horizontal margins.
                double right = local.X + chip.Bounds.Width, clip = chip.DesiredSize.Width - chip.Margin.Left - chip.Margin.Right;
                bool laidOut = chip.Bounds.Width > 1 && cropRow.Bounds.Width > 1 && !double.IsNaN(local.X);
                foreach (var button in chip.GetVisualDescendants().OfType<Button>().Where(b => b.IsVisible))
                {
                    var text = button.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault();
                    var layout = text?.TextLayout;
                    // The text's natural width is the larger of its width with and without
                    // trailing whitespace.
                    double width = layout == null ? 0 : Math.Max(layout.Width, layout.WidthIncludingTrailingWhitespace);
                    var trailing = button.TranslatePoint(new Point(button.Bounds.Width, 0), chip);
                    bool buttonInside = trailing is { } p && p.X <= chip.Bounds.Width + 0.5;
                    // A button is flagged if it has no TextBlock, if its text is shown narrower
                    // than its layout needs (0.5 px tolerance), or if its right edge passes the
                    // chip's.
                    if (text == null || text.Bounds.Width + 0.5 < width || !buttonInside)
                        offenders.Add($"w={w} state={state} button \"{button.Content}\" text={width:0.0} shown={text?.Bounds.Width:0.0} insideChip={buttonInside}");
                }
                // The chip is flagged if it was not laid out, if it got less than its measured
                // width, if it runs past the row, or if the row is wider than the card.
                if (!laidOut || chip.Bounds.Width + 0.5 < clip || right > cropRow.Bounds.Width + 0.5 || card != null && cropRow.Bounds.Width > card.Bounds.Width + 0.5)
                    offenders.Add($"w={w} state={state} laidOut={laidOut} chip={chip.Bounds.Width:0}/{clip:0} right={right:0} row={cropRow.Bounds.Width:0} card={card?.Bounds.Width:0} view={view.Bounds.Width:0}");
                // Sizes are kept only for InstalledNotConnected and the last enum value, so the
                // summary stays short.
                if (state == ExtensionUiState.InstalledNotConnected || state == states[states.Length - 1])
                    allSizes.Add($"w={w} {state}: chip {chip.Bounds.Width:0}px at x={local.X:0},y={local.Y:0} row={cropRow.Bounds.Width:0}x{cropRow.Bounds.Height:0} card={card?.Bounds.Width:0}");
            }
            // InstalledNotConnected is set again before rendering, so the PNGs always show that
            // state.
            chip.RenderForTest(ExtensionUiState.InstalledNotConnected);
            Layout(cardWidth);
            if (w == 1120 || w == 1440)
            {
                var shot = Path.Combine(dir, $"capture-card-{w}.png");
                // 2× pixels at 192 DPI. Example: window 1120 → card 1052 → 2104×1580 image, 1580
                // being 2 × 790.
                using var bitmap = new RenderTargetBitmap(new PixelSize((int)cardWidth * 2, 1580), new Vector(192, 192));
                bitmap.Render(view);
                bitmap.Save(shot);
                log($"render {shot} view={view.Bounds.Width:0}x{view.Bounds.Height:0}");
            }
        }
        check("chip-not-clipped", offenders.Count == 0, (offenders.Count == 0 ? $"every chip state fits at 1120/1280/1440 — " : "clipped: " + string.Join(" | ", offenders) + " — ") + string.Join(" | ", allSizes));
    }

    private static async Task<string?> ToggleViaShellAsync(MainWindow window, string source)
    {
        // Looks up ToggleStartStopAsync(string), public or private, by name.
        var toggle = typeof(MainWindow).GetMethod("ToggleStartStopAsync",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, [typeof(string)]);
        if (toggle == null) return null; // this checkout predates the shell toggle.
        // A Task result is awaited. A non-Task return is not waited on.
        if (toggle.Invoke(window, [source]) is Task task) await task;
        var route = typeof(MainWindow).GetProperty("LastStartStopRoute", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)?.GetValue(window);
        // Returns null when the toggle method is missing, and "(no route)" when the route property
        // is missing or not a string.
        return route as string ?? "(no route)";
    }

    // Helpers that tolerate a checkout without the member.
    private static object? InvokeIfPresent(object target, string method, params object[] args)
    {
        // The overload is chosen from the runtime types of args, so every argument must be
        // non-null. The result is null when no method matches or when the method returns void.
        var m = target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, args.Select(a => a.GetType()).ToArray());
        return m?.Invoke(target, args);
    }

    private static void SetIfPresent(object target, string property, object? value)
    {
        var p = target.GetType().GetProperty(property, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
        // A missing or read-only property is silently left alone.
        if (p is { CanWrite: true }) p.SetValue(target, value);
    }
}
