/*
 * Runs a scripted check of the document mode's window shade, or a manual drop-and-capture session,
 * and turns the outcome into a process exit code. Both paths open a MainWindow, read the document
 * view's named controls, and poll their visibility instead of waiting on events. The scripted path
 * sets environment variables before building the window, hit-tests fixed points against the shade,
 * and saves screenshots into the output directory. Each failed expectation adds one to a counter,
 * and any nonzero count gives exit code 1.
 */
using System.Globalization;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Support;

// Checks the document shell's modal shade the way the user drives the app:
//   1. while a load is running, the shade must cover the rail and the status bar,
//      hold through the translate hold, and be gone while another mode
//      (SelectMode("WindowCapture")) is selected;
//   2. while the load summary is up the shade must cover the rail, and a Cancel
//      click must clear it;
//   3. "--manual-ms": no synthetic input — leaves the shell up until a Finder
//      item is dropped on the drop zone, then screenshots the loaded workspace.
// Visual captures are taken with `screencapture -x -o -l <windowNumber>`.
public sealed class DocumentShellUiSupportEntry : ISupportEntry
{
    public string Flag => "--document-ui-shell";

    /// <summary>
    /// The value after the flag is used as the output directory, so an argument list like
    /// "--document-ui-shell --file x" does not match.
    /// </summary>
    public bool Matches(string[] args)
    {
        var value = ISupportEntry.ValueAfter(args, Flag);
        return value is not null && !value.StartsWith("--");
    }

    public async Task<int> RunAsync(
        MacAppHost host,
        string[] args,
        IClassicDesktopStyleApplicationLifetime desktop)
    {
        await Task.Yield();
        // The ! relies on Matches having accepted these args.
        var outDir = ISupportEntry.ValueAfter(args, Flag)!;
        Directory.CreateDirectory(outDir);
        // Manual mode is taken only for a positive integer; "--manual-ms 0" or a non-number falls
        // through to the scripted path, which then needs --file.
        if (int.TryParse(ISupportEntry.ValueAfter(args, "--manual-ms"), out var manualMs) && manualMs > 0)
        {
            return await ManualDropAsync(host, outDir, manualMs, message => host.Logger.Info("[mac-doc] ui-shell " + message));
        }
        var extra = ISupportEntry.ValueAfter(args, "--file");
        if (extra is null)
        {
            host.Logger.Info("[mac-doc] ui-shell FAIL --file missing");
            // Exit code 2 marks a missing argument, separate from the 1 returned for failed
            // checks.
            return 2;
        }
        var holdMs = int.TryParse(ISupportEntry.ValueAfter(args, "--hold-ms"), out var hold) ? hold : 4_000;
        // These are set before MainWindow is constructed, so anything that reads them while the
        // window is built sees them; without --actions the list is "format=pdf,manage".
        Environment.SetEnvironmentVariable("TGT_DOC_QA_FILE", extra);
        Environment.SetEnvironmentVariable("TGT_DOC_QA_ACTIONS", ISupportEntry.ValueAfter(args, "--actions") ?? "format=pdf,manage");

        var failures = 0;
        var window = new MainWindow(host);
        void Log(string line) => host.Logger.Info("[mac-doc] ui-shell " + line);
        // Callers compare the result only with "shade"; any other visual is reported as its type
        // plus the nearest named ancestor, for example "TextBlock(-)" when no ancestor has a name.
        string Hit(Avalonia.Point p)
        {
            if (window.InputHitTest(p) is not Avalonia.Visual visual) return "none";
            if (visual.GetSelfAndVisualAncestors().OfType<Canvas>().Any(c => c.Name == "DocWindowShade"))
                return "shade";
            var named = visual.GetSelfAndVisualAncestors().OfType<Control>()
                .FirstOrDefault(c => !string.IsNullOrEmpty(c.Name));
            return $"{visual.GetType().Name}({named?.Name ?? "-"})";
        }
        // For a 1200x800 client area this gives (34, 360) for the rail and (600, 788) for the
        // status bar.
        Avalonia.Point RailPoint() => new(34, window.ClientSize.Height * 0.45);
        Avalonia.Point StatusPoint() => new(window.ClientSize.Width * 0.5, window.ClientSize.Height - 12);
        // Returns "(none)" when no file appears within the 10 s wait, so a failed capture shows up
        // only in the log and never as a failure.
        string Shot(string name)
        {
            var path = Path.Combine(outDir, $"{name}.png");
            var id = MacWindowStyler.WindowNumber(window);
            using var proc = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("/usr/sbin/screencapture", new[] { "-x", "-o", "-l", id.ToString(CultureInfo.InvariantCulture), path }));
            proc?.WaitForExit(10_000);
            return File.Exists(path) ? path : "(none)";
        }
        try
        {
            window.Show();
            var view = window.Views.OfType<ThaiGameTranslator.Mac.Views.Modes.DocumentModeView>().Single();
            var loading = view.FindControl<Control>("DocLoadingOverlay")!;
            var confirm = view.FindControl<Control>("DocConfirmOverlay")!;
            await Task.Delay(900);
            Log($"window id={MacWindowStyler.WindowNumber(window)} client={window.ClientSize.Width:0}x{window.ClientSize.Height:0}");
            // The idle sample is logged only and does not count toward failures.
            Log($"idle mode={window.Context.Shell.ActiveModeTag} shade={view.WindowShadeVisible} rail={Hit(RailPoint())} status={Hit(StatusPoint())}");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            var loadingChecked = false;
            var confirmChecked = false;
            // Polls every 150 ms for up to three minutes; the two flags let each check run at most
            // once, and the loop ends early only at the break after the summary check.
            while (clock.Elapsed < TimeSpan.FromMinutes(3))
            {
                await Task.Delay(150);
                // while loading, the shade must cover both the rail and the status bar
                if (loading.IsVisible && !loadingChecked && clock.Elapsed > TimeSpan.FromSeconds(4))
                {
                    loadingChecked = true;
                    var railAt = Hit(RailPoint());
                    var statusAt = Hit(StatusPoint());
                    Log($"loading shade={view.WindowShadeVisible} rail={railAt} status={statusAt} mode={window.Context.Shell.ActiveModeTag} shot={Shot("shade-loading")} — click the rail now (holding {holdMs} ms)");
                    if (!view.WindowShadeVisible || railAt != "shade" || statusAt != "shade") failures++;
                    await Task.Delay(holdMs);
                    Log($"after-hold mode={window.Context.Shell.ActiveModeTag}");
                    // The mode must still be DocumentTranslate after the hold, so a rail click
                    // made during the hold must not have switched modes.
                    if (window.Context.Shell.ActiveModeTag != "DocumentTranslate") failures++;
                    // switch away while the shade is still up; coming back while the
                    // load is still running must restore the shade.
                    window.Context.Shell.SelectMode("WindowCapture");
                    await Task.Delay(300);
                    var shadeAway = view.WindowShadeVisible;
                    var railAway = Hit(RailPoint());
                    window.Context.Shell.SelectMode("DocumentTranslate");
                    await Task.Delay(300);
                    Log($"switch-away shade={shadeAway} rail={railAway} · back shade={view.WindowShadeVisible} loading={loading.IsVisible}");
                    // Away from the mode, neither the flag nor a hit test may report the shade; on
                    // return the shade is required only if the load is still showing.
                    if (shadeAway || railAway == "shade") failures++;
                    if (loading.IsVisible && !view.WindowShadeVisible) failures++;
                }
                // Until the summary is visible this skips to the next poll, and a loading check
                // earlier in the same pass has already run.
                if (!confirm.IsVisible || confirmChecked) continue;
                // while the summary modal is up the shade must be up too — and a
                // Cancel click must clear it.
                confirmChecked = true;
                await Task.Delay(500);
                var railNow = Hit(RailPoint());
                // The centre hit is logged for reference but not compared.
                var center = Hit(new(window.ClientSize.Width * 0.5, window.ClientSize.Height * 0.5));
                Log($"confirm shade={view.WindowShadeVisible} rail={railNow} centre={center} shot={Shot("shade-confirm")}");
                if (!view.WindowShadeVisible || railNow != "shade") failures++;
                // Raising Click directly runs the button's click handlers without pointer input or
                // hit testing.
                view.FindControl<Button>("DocConfirmCancelButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(700);
                var railAfter = Hit(RailPoint());
                Log($"cancelled shade={view.WindowShadeVisible} rail={railAfter} status={Hit(StatusPoint())} shot={Shot("shade-gone")}");
                if (view.WindowShadeVisible || railAfter == "shade") failures++;
                break;
            }
            // If the summary appears before the four-second mark, the loop breaks with the loading
            // check unrun and that counts as a failure here.
            if (!confirmChecked) { Log("FAIL the summary modal never appeared"); failures++; }
            if (!loadingChecked) { Log("FAIL the loading overlay was never seen"); failures++; }
        }
        catch (Exception error) { Log("FAIL " + error); failures++; }
        finally { window.Close(); }
        Log($"done failures={failures}");
        // Any single failure, including an exception caught above, makes the exit code 1.
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// Selects DocumentTranslate itself and waits for the selected-item view to become visible,
    /// which is taken as the sign that something was dropped. No environment variables are set on
    /// this path.
    /// </summary>
    private static async Task<int> ManualDropAsync(
        MacAppHost host, string outDir, int manualMs, Action<string> log)
    {
        var window = new MainWindow(host);
        try
        {
            window.Show();
            window.Context.Shell.SelectMode("DocumentTranslate");
            var view = window.Views.OfType<ThaiGameTranslator.Mac.Views.Modes.DocumentModeView>().Single();
            var selected = view.FindControl<Control>("DocSelectedScroll")!;
            var pathText = view.FindControl<TextBlock>("DocSelectedPathText")!;
            var folderPanel = view.FindControl<Control>("DocFolderListPanel")!;
            var info = view.FindControl<TextBlock>("DocPreviewInfoText")!;
            var loading = view.FindControl<Control>("DocLoadingOverlay")!;
            await Task.Delay(800);
            log($"manual ready window id={MacWindowStyler.WindowNumber(window)} — drop a Finder item on the drop zone within {manualMs} ms");
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < manualMs && !selected.IsVisible) await Task.Delay(200);
            if (!selected.IsVisible) { log("manual FAIL nothing was dropped"); return 1; }
            // Waits at most 100 × 200 ms = 20 s for the loading overlay to clear, then continues
            // whether it has or not.
            for (var wait = 0; wait < 100 && loading.IsVisible; wait++) await Task.Delay(200);
            await Task.Delay(600);
            var path = Path.Combine(outDir, "manual-drop.png");
            var id = MacWindowStyler.WindowNumber(window);
            // Unlike Shot, the saved path is logged whether or not the file was written.
            using (var proc = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("/usr/sbin/screencapture", new[] { "-x", "-o", "-l", id.ToString(CultureInfo.InvariantCulture), path })))
                proc?.WaitForExit(10_000);
            var folderMode = folderPanel.IsVisible;
            log($"manual dropped path=\"{pathText.Text}\" folderMode={folderMode} info=\"{info.Text}\" shot={path}");
            // A drop that leaves the folder list panel visible returns 1, as does a session with
            // no drop.
            return folderMode ? 1 : 0;
        }
        finally { window.Close(); }
    }
}
