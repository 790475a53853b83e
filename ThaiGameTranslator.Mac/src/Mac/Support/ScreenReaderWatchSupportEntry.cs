using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Document;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.ScreenReader;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Screen reader self-test over the real window and the real <see cref="MacScreenReaderController"/>.
/// It never grabs the screen: Capture serves copies of a saved PNG and OCR is a fixture.
/// <list type="number">
/// <item><b>run-state</b>: the mode and its lane report running only while a region watch runs, and the
/// tray's start/stop never switches to stop for it.</item>
/// <item><b>debug-capture-ceo-only</b>: the Debug Capture button is visible only for the ceo role.</item>
/// <item><b>repick-focus</b>: a re-pick activates the remembered app before the picker opens, and the picker
/// records that app to return to without hiding the main window.</item>
/// <item><b>ballot-pipeline</b>: the speaker name vote reads two ballots, a padded 2× gray one and a colour
/// one, and every gray ballot's pixels have equal channels.</item>
/// <item><b>clip-player-stop-race</b>: 120 clips stopped from another thread mid-poll without a crash.</item>
/// </list>
/// </summary>
public sealed class ScreenReaderWatchSupportEntry : ISupportEntry
{
    private int _failures;
    private MacAppHost? _host;
    private string _prefix = "";

    public string Flag => "--screen-reader-p5-selftest";

    private void Log(string line) => _host!.Logger.Info(_prefix + line);

    private void Check(string name, bool ok, string evidence)
    {
        if (!ok) _failures++;
        Log($"{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
    }

    private void Skip(string name, string reason) => Log($"SKIP {name}: {reason}");

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? "s" + DateTime.Now.ToString("HHmmss");
        _prefix = $"[mac-screen-reader] p5-selftest {marker} ";
        var dir = Path.Combine(Path.GetTempPath(), "tgt-sr-p5", marker);
        Directory.CreateDirectory(dir);
        Log($"start out={dir}");

        // Restore the saved session before building the window, because the debug-capture check
        // compares the button against the current session's role.
        await VoiceSelfTestLog.RestoreSessionAsync(host, Log);

        MainWindow? window = null;
        try
        {
            window = new MainWindow(host) { ProbeMode = true };
            var view = window.Views.OfType<ScreenReaderModeView>().Single();
            var steps = new Func<Task>[]
            {
                () => RunStateAsync(window, view, dir),
                () => { DebugCaptureRole(view); return Task.CompletedTask; },
                () => RepickFocusAsync(view),
                () => BallotPipelineAsync(dir),
                () => ClipPlayerStressAsync(),
            };
            // Each step catches its own exception, so one crashing step is counted as a failure
            // and the remaining steps still run.
            foreach (var step in steps)
            {
                try { await step(); }
                catch (Exception ex) { Check("step-crashed", false, ex.ToString()); }
            }
        }
        finally
        {
            // Runs even when building the window or finding the view throws, so the window's
            // services are always released.
            window?.ReleaseServices();
        }
        Log($"done failures={_failures}");
        // Best-effort cleanup. A failed delete is ignored and does not change the result.
        try { Directory.Delete(dir, true); } catch { }
        // The exit code is the number of failed checks, so 0 means every check passed. Skips are
        // not counted.
        return _failures;
    }

    /// <summary>
    /// Also used by the frame-purge and video self-tests. With colour false the frame is one flat fill; with colour
    /// true two extra rectangles give it distinct hues.
    /// </summary>
    internal static string Png(string path, int w, int h, bool colour)
    {
        using var bitmap = CgBitmap.Create(w, h, true);
        bitmap.FillAll(0.05, 0.08, 0.2);
        if (colour)
        {
            bitmap.Fill(10, 10, w / 3.0, h / 3.0, 0.9, 0.2, 0.1);
            bitmap.Fill(w / 2.0, h / 2.0, w / 4.0, h / 4.0, 0.1, 0.8, 0.3);
        }
        File.WriteAllBytes(path, bitmap.EncodePng());
        return path;
    }

    private async Task RunStateAsync(MainWindow window, ScreenReaderModeView view, string dir)
    {
        ((IShell)window).SelectMode("ScreenReader");
        var controller = view.ControllerForTest;
        var frame = Png(Path.Combine(dir, "watch.png"), 600, 120, colour: false);
        // Every poll copies the same PNG and reports the same digest, so the watch always sees an
        // unchanged frame.
        controller.Capture = (rect, outPath, _) =>
        {
            File.Copy(frame, outPath, true);
            return Task.FromResult(new ScreenReaderFrame(outPath, "static-digest", 600, 120, 1.0, rect, 0));
        };
        // OCR finds nothing, so this step only exercises run state, not translation.
        controller.Ocr = (_, _, _) =>
            Task.FromResult<IReadOnlyList<NativeOcrRegion>>(Array.Empty<NativeOcrRegion>());

        // Item1 is negated here, so true means not running. The log line negates it back.
        var idle = (!((IModeRunState)view).IsRunning("ScreenReader"), window.LaneRunning("screen-reader"), window.StartStopWouldStop());
        controller.StartRegionWatch(new NativeRect(100, 100, 600, 120), null);
        // Gives the watch time to start before the running state is sampled.
        await Task.Delay(300);
        var watching = (((IModeRunState)view).IsRunning("ScreenReader"), window.LaneRunning("screen-reader"), window.StartStopWouldStop());
        controller.StopRegionWatch();
        var stopped = (((IModeRunState)view).IsRunning("ScreenReader"), window.LaneRunning("screen-reader"), window.StartStopWouldStop());
        // While watching, the mode and lane report running but the tray's start/stop must stay
        // false.
        Check("run-state",
            idle is { Item1: true, Item2: false, Item3: false } && watching is { Item1: true, Item2: true, Item3: false } && stopped is { Item1: false, Item2: false, Item3: false },
            $"idle: IsRunning={!idle.Item1} lane={idle.Item2} tray_stop={idle.Item3}; " +
            $"watching: IsRunning={watching.Item1} lane={watching.Item2} tray_stop={watching.Item3} (Windows: tray follows the capture run only); " +
            $"stopped: IsRunning={stopped.Item1} lane={stopped.Item2} tray_stop={stopped.Item3}");
    }

    /// <summary>
    /// The Debug Capture button follows the current session's role: shown for ceo, hidden for user and for
    /// no session.
    /// </summary>
    private void DebugCaptureRole(ScreenReaderModeView view)
    {
        view.OnActivated("ScreenReader");
        var button = view.FindControl<Button>("DebugCaptureButton")!;
        var role = _host!.Session.CurrentUser?.Role;
        // The button is compared to whatever role is in session. The fixed calls after it pin the
        // rule itself, even when no one is signed in.
        var expected = VoiceModeView.IsDebugCaptureVisible(role);
        Check("debug-capture-ceo-only", button.IsVisible == expected && VoiceModeView.IsDebugCaptureVisible("ceo")
            && !VoiceModeView.IsDebugCaptureVisible("user") && !VoiceModeView.IsDebugCaptureVisible(null),
            $"session role the view reads={role ?? "(none)"} button_visible={button.IsVisible} expected={expected}; " +
            "rule: ceo→shown, user/none→hidden (Windows shows it to the CEO role only)");
    }

    /// <summary>
    /// A re-pick activates the remembered app first, then opens the picker, which records that app as the one
    /// to return to; the main window is neither hidden nor re-shown.
    /// </summary>
    private async Task RepickFocusAsync(ScreenReaderModeView view)
    {
        // Without Screen Recording the picker path opens the permission guide instead, so the
        // focus order cannot be observed.
        if (MacPermissions.ScreenRecordingState() != MacPermissionState.Granted)
        {
            Skip("repick-focus", "Screen Recording not granted to this build (the picker path would open the permission guide)");
            return;
        }
        var events = new List<string>();
        int front = 0;
        // Activating a pid makes it the fake frontmost app, so the picker event records which app
        // was in front when it opened.
        view.ActivatePidForTest = pid => { events.Add($"activate:{pid}"); front = pid; };
        view.FrontmostPidForTest = () => front;
        view.PickerForTest = options =>
        {
            events.Add($"picker(front={front},hide={options.HideWhileSelecting?.Count.ToString() ?? "none"},restorePrev={options.RestorePreviousApp})");
            // A null selection acts as a cancelled pick, so no region is changed.
            return Task.FromResult<RegionSelection?>(null);
        };
        try
        {
            await view.RepickAsync(424242);
            var options = view.LastPickOptions;
            Check("repick-focus",
                events.Count == 2 && events[0] == $"activate:{424242}" && events[1].StartsWith($"picker(front={424242},hide=none", StringComparison.Ordinal)
                    && options is { RestorePreviousApp: true, HideWhileSelecting: null },
                $"order=[{string.Join(" → ", events)}] (the game is in front when the picker records the " +
                "app to return to; the main window is neither hidden nor re-shown)");
        }
        finally
        {
            view.ActivatePidForTest = null;
            view.FrontmostPidForTest = null;
            view.PickerForTest = null;
        }
    }

    /// <summary>
    /// The speaker name vote over <see cref="ScreenReaderNameVote.Variants"/>: two ballots are read, the gray
    /// one at the padded 2× size with equal channels, the colour one at the captured width.
    /// </summary>
    private async Task BallotPipelineAsync(string dir)
    {
        // A separate controller with its own cache under the temp directory, disposed below, so
        // the window's controller is untouched.
        var controller = new MacScreenReaderController(new MacSpeechService(), Path.Combine(dir, "cache"), _host!.Logger.Info);
        try
        {
            var reads = new List<(string file, int w, int h, bool rowColumn)>();
            var captured = new List<(double w, double h)>();
            controller.Capture = (rect, outPath, _) =>
            {
                var w = (int)Math.Round(rect.Width);
                var h = (int)Math.Round(rect.Height);
                // Sizes are locked because the ballots may capture concurrently.
                lock (captured) captured.Add((w, h));
                Png(outPath, w, h, colour: true);
                return Task.FromResult(new ScreenReaderFrame(outPath, "ballot", w, h, 1.0, rect, 0));
            };
            controller.Ocr = (path, _, _) =>
            {
                using var read = MacImageIO.Redraw(File.ReadAllBytes(path), true, 1.0);
                var (bytes, row) = read.CopyPixels();
                var equal = true;
                // Samples every third pixel on both axes with a per-channel tolerance of 2. This
                // assumes 4 bytes per pixel and a row stride of `row`. The outer condition stops
                // scanning once `break` has left the inner loop.
                for (var y = 0; y < read.Height && equal; y += 3)
                    for (var x = 0; x < read.Width; x += 3)
                    {
                        var p = y * row + x * 4;
                        if (Math.Abs(bytes[p] - bytes[p + 1]) > 2 || Math.Abs(bytes[p + 1] - bytes[p + 2]) > 2)
                        {
                            equal = false;
                            break;
                        }
                    }
                // The tuple field named rowColumn holds the equal-channels result, which is how
                // the gray ballot is told from the colour one below.
                lock (reads) reads.Add((Path.GetFileName(path), read.Width, read.Height, equal));
                return Task.FromResult<IReadOnlyList<NativeOcrRegion>>(
                [
                    new NativeOcrRegion("Lin Yuan", 0.97, new NativeRect(8, 4, 120, 30)) { Line = 0 },
                    new NativeOcrRegion("We should leave before the storm reaches the pass.", 0.97, new NativeRect(8, 50, 560, 30)) { Line = 1 },
                ]);
            };

            var region = new NativeRect(200, 300, 600, 120);
            var result = await controller.VoteSpeakerNameForTestAsync(region, null, "en", CancellationToken.None);
            var gray = reads.FirstOrDefault(r => r.rowColumn);
            var colour = reads.FirstOrDefault(r => !r.rowColumn);
            // The narrowest capture is taken as the colour ballot's expected width.
            var localSize = captured.OrderBy(c => c.w).FirstOrDefault();
            var variants = ScreenReaderNameVote.Variants;
            // Pads each side by Pad on both ends, rounds, then doubles. With a Pad of 0.04, 600
            // gives 648 and then 1296, and 120 gives 129.6, then 130, then 260.
            static int Local(ScreenReaderNameVote.BallotVariant v, int side) => (int)Math.Round(Math.Round(side + 2.0 * side * v.Pad) * 2.0);
            // Variants[1] is taken as the gray ballot's variant. The check allows ±2 pixels around
            // it.
            var expectedGray = (Local(variants[1], 600), Local(variants[1], 120));
            Check("ballot-pipeline",
                reads.Count == 2 && controller.BallotsPrepared == 2
                && gray.w > 0 && colour.w > 0
                && Math.Abs(gray.w - expectedGray.Item1) <= 2 && Math.Abs(gray.h - expectedGray.Item2) <= 2
                && Math.Abs(colour.w - localSize.w) <= 1
                && result.Winner != null,
                $"captured=[{string.Join(", ", captured.Select(c => $"{c.w}x{c.h}"))}] " +
                $"OCR read=[{string.Join(", ", reads.Select(r => $"{r.Item2}x{r.Item3} gray={r.Item4}"))}] " +
                $"expected gray_pad ≈{expectedGray.Item1}x{expectedGray.Item2} (4% pad, 2×, Gray8) + colour_pad 1× · " +
                $"vote={result.Winner ?? "-"} ({result.Votes}/{result.Ballots}, {result.Reason})");
        }
        finally
        {
            controller.Dispose();
        }
    }

    /// <summary>
    /// 120 silent clips, each stopped from another thread a random moment after it starts; every play must
    /// either finish or be cancelled.
    /// </summary>
    private async Task ClipPlayerStressAsync()
    {
        // 24000 bytes is 12000 16-bit samples, which is 0.5 s at the 24000 Hz rate named in the
        // MIME type.
        var pcm = new byte[24000]; // 0.5 s of mono 16-bit silence
        using var player = new MacAudioClipPlayer();
        // A fixed seed makes the stop delays repeat from run to run.
        var rnd = new Random(7);
        var sw = Stopwatch.StartNew();
        var finished = 0;
        var cancelled = 0;
        for (var i = 0; i < 120; i++)
        {
            var play = player.PlayAsync(pcm, "audio/L16;rate=24000", CancellationToken.None);
            // The upper bound is exclusive, so each stop comes 0–49 ms after the play starts.
            await Task.Delay(rnd.Next(0, 50));
            // Stop runs on a pool thread so it races the player's own polling.
            await Task.Run(player.Stop);
            // A play may either finish or be cancelled. Any other exception escapes to the
            // step-crashed failure.
            try { await play; finished++; } catch (OperationCanceledException) { cancelled++; }
        }
        Check("clip-player-stop-race", finished + cancelled == 120,
            $"{finished + cancelled}/120 silent clips stopped mid-poll from another thread without a crash in {sw.ElapsedMilliseconds} ms " +
            "(isPlaying and the generation check share the lock with Stop's -release)");
    }
}
