/*
 * Runs a support self-test that exercises manga bubble grouping, the real capture loop with native
 * capture and OCR replaced by fixed rows, manga page injection through a recording browser bridge,
 * stop-hotkey routing across tabs, permission and hotkey status text, and the write checks on
 * patch folders. RunAsync keeps the raw bytes of the settings and capture-prefs files, runs each
 * case through Step so that a throw counts as one failure and later cases still run, and then
 * restores those files and deletes a per-run temp folder. Check counts failures and logs PASS,
 * FAIL or SKIP lines tagged with a random marker, and the exit code is 0 only when no check
 * failed. MangaLoopAsync stores its overlay and geometry in fields that MangaInjectAsync reads
 * later, so the two must run in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Ocr.Models;
using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.Mac.Support;

// Self-test for the capture loop, manga injection, stop-hotkey
// routing, permissions and the patch-folder write checks. Runs with
// `--p7a-selftest`; settings and capture prefs are restored afterwards.
public sealed class CaptureMangaAndRoutingSupportEntry : ISupportEntry
{
    public string Flag => "--p7a-selftest";
    /// <summary>
    /// Set at the start of RunAsync; Log and every case read it, so no helper may run before
    /// RunAsync assigns it.
    /// </summary>
    private MacAppHost _host = null!;
    /// <summary>
    /// Eight hex characters that prefix every check line and name the temp folder, so one run's
    /// lines can be picked out of a shared log.
    /// </summary>
    private string _marker = "";
    /// <summary>
    /// Counts only checks that report false; a null (SKIP) result leaves it unchanged.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Every synthetic OCR row is 30 high, so a two-row bubble whose rows start at Y 40 and Y 76
    /// ends at 106, which gives a height of 66.
    /// </summary>
    private const int RowHeight = 30;
    /// <summary>
    /// Filled by MangaLoopAsync and read by MangaInjectAsync; it stays null if the loop case threw,
    /// and the inject case then fails at once.
    /// </summary>
    private IReadOnlyList<TranslatedRegion>? _mangaOverlay;
    private CaptureCycleGeometry? _mangaGeometry;

    public async Task<int> RunAsync(MacAppHost host, string[] args, Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        // The "N" format gives 32 hex digits with no hyphens; the range keeps the first eight.
        _marker = Guid.NewGuid().ToString("N")[..8];
        Log($"start marker={_marker} accessibility={MacPermissions.AccessibilityState()} signedIn={host.Session.IsAuthenticated}");

        // Raw bytes are kept so the restore writes back exactly what was there; null means the
        // file did not exist.
        var settingsBytes = File.Exists(host.SettingsPath) ? await File.ReadAllBytesAsync(host.SettingsPath) : null;
        var prefsPath = Path.Combine(host.DataDirectory, "capture_prefs.json");
        var prefsBytes = File.Exists(prefsPath) ? await File.ReadAllBytesAsync(prefsPath) : null;
        // A fresh folder under the system temp path, named after the marker so parallel or
        // leftover runs don't share folders.
        var root = Path.Combine(Path.GetTempPath(), "tgt-p7a-" + _marker);
        Directory.CreateDirectory(root);
        MainWindow? window = null;
        try
        {
            // MangaPure is synchronous, so it is wrapped in a completed task to go through the
            // same Step failure handling.
            await Step("manga-pure", () => { MangaPure(); return Task.CompletedTask; });
            await Step("manga-loop", MangaLoopAsync);
            await Step("manga-next-page", MangaNextPageAsync);
            // The window is built only after the three loop cases, which don't need it; the
            // suppress flags keep notice and mascot windows from opening during the test.
            window = new MainWindow(host) { SuppressNoticeWindows = true };
            window.Context.Mascot.SuppressWindows = true;
            // Gives the new window's startup work time to finish on the UI thread before the cases
            // that drive it.
            await Idle(200);
            // Depends on _mangaOverlay and _mangaGeometry, which manga-loop set earlier.
            await Step("manga-inject", () => MangaInjectAsync(window));
            await Step("hotkey-route", () => HotkeyRouteAsync(window));
            await Step("permissions", () => PermissionsAsync(window));
            await Step("asar", () => AsarAsync(root));
        }
        finally
        {
            // A failure while releasing the window's services is ignored so that the file restore
            // below still runs.
            try { window?.ReleaseServices(); } catch { }
            try
            {
                if (settingsBytes is not null) await File.WriteAllBytesAsync(host.SettingsPath, settingsBytes);
                // When there were no prefs before the run, any prefs file the run created is
                // deleted, so the test leaves nothing behind.
                if (prefsBytes is not null) await File.WriteAllBytesAsync(prefsPath, prefsBytes);
                else if (File.Exists(prefsPath)) File.Delete(prefsPath);
            }
            catch (Exception e) { Log("restore failed: " + e.Message); }
            // Runs after the restore and unlocks the temp tree before deleting it.
            CleanTemp(root);
        }
        Log($"finished marker={_marker} failures={_failures}");
        // A single failed check makes the whole run exit with 1.
        return _failures == 0 ? 0 : 1;
    }

    private void Log(string line) => _host.Logger.Info($"[mac-capture] p7a {line}");
    /// <summary>
    /// Three-way result: null logs SKIP without counting, false logs FAIL and counts, true logs
    /// PASS.
    /// </summary>
    private void Check(string name, bool? ok, string evidence)
    {
        if (ok == false) _failures++;
        Log($"{_marker} {(ok is null ? "SKIP" : ok.Value ? "PASS" : "FAIL")} {name}: {evidence}");
    }
    /// <summary>
    /// A thrown exception becomes one failing check named after the step plus "-threw", with the
    /// full exception text as evidence, and the next step still runs.
    /// </summary>
    private async Task Step(string name, Func<Task> run)
    {
        try { await run(); }
        catch (Exception ex) { Check(name + "-threw", false, ex.ToString()); }
    }

    /// <summary>
    /// Awaiting an empty Background-priority invoke returns only after the UI work queued at higher
    /// priority has run, so pending layout and binding work is flushed both before and after the
    /// optional delay.
    /// </summary>
    private static async Task Idle(int ms = 0)
    {
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
        if (ms > 0) await Task.Delay(ms);
        await Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(() => { }, Avalonia.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Three bubbles of two rows each, as text, X, Y and width: each second row sits 36 below the
    /// first (a 30-high row plus a 6 gap), and the bubbles start at Y 40, 330 and 760, far enough
    /// apart to stay separate groups.
    /// </summary>
    private static readonly (string Text, int X, int Y, int W)[] BubbleRows =
    [
        ("Where do you think", 60, 40, 300),
        ("you are going tonight?", 50, 76, 330),
        ("I already told you that", 420, 330, 320),
        ("the gate closes at nine.", 410, 366, 340),
        ("We leave at dawn whether", 90, 760, 360),
        ("you like it or not!", 120, 796, 280),
    ];

    /// <summary>Six OCR rows in three bubbles: the manga compose step must
    /// join each bubble's rows into one unit, top to bottom.</summary>
    private void MangaPure()
    {
        // Each row becomes an OCR region with the fixed row height and 0.95 confidence, paired
        // with a cache key of "k:" plus the text and the text itself.
        var rows = BubbleRows.Select(r => (region: new OcrTextRegion { Text = r.Text, X = r.X, Y = r.Y, Width = r.W, Height = RowHeight, Confidence = 0.95 },
            key: "k:" + r.Text, text: r.Text)).ToList();
        // Starts empty; the check then expects the compose step to have added one entry keyed by
        // each unit's joined text.
        var langs = new Dictionary<string, LanguageDetectionResult>(StringComparer.Ordinal);
        List<(OcrTextRegion group, string cacheKey, string text)> output = MacCaptureLoop.ComposeMangaBubbles(rows, langs, "general", "th", out var groupCount, out var sourceRows);
        // ElementAtOrDefault avoids a throw when the output is empty; the default tuple then fails
        // the text comparison instead.
        var first = output.ElementAtOrDefault(0);
        // Worked bounds for the first bubble: rows (60,40,w300) and (50,76,w330) give left 50, top
        // 40, right max(360,380)=380 so width 330, and bottom 76+30=106 so height 66.
        Check("manga-compose-bubbles",
            output.Count == 3 && groupCount == 3 && sourceRows == 6
                // The first group is bounded by its two rows, top to bottom.
                && first.text == "Where do you think you are going tonight?"
                && first.group.Text == first.text
                && first.group.X == 50 && first.group.Y == 40 && first.group.Width == 330 && first.group.Height == 66
                && output[1].text == "I already told you that the gate closes at nine."
                && output[2].text == "We leave at dawn whether you like it or not!"
                && output.All(u => u.cacheKey.Length > 0 && langs.ContainsKey(u.text)),
            $"6 rows → groups={groupCount} units={output.Count} sourceRows={sourceRows} " +
            $"[{string.Join(" | ", output.Select(u => $"\"{u.text}\"@({u.group.X},{u.group.Y} {u.group.Width}x{u.group.Height})"))}]");
        // A manga box in a browser window runs as "manga_ocr" and never gets
        // the slow-round hint.
        Check("manga-path-mode",
            MacCaptureLoop.SelectedRegionPathMode(true, WindowCategory.Browser, true) == "manga_ocr"
                && MacCaptureLoop.SelectedRegionPathMode(true, WindowCategory.Browser, false) == "browser_selected_ocr"
                && !MacCaptureLoop.ShouldRecommendCloudVisionForSlowRound(60000, "manga_ocr"),
            "manga box → manga_ocr (no slow-round hint, like Windows' game-only rule)");
        // Only a browser window whose title names a manga page is a manga run.
        var mangaTitle = CaptureRunController.IsMangaPageRun(MangaRunSpec(WindowCategory.Browser, "The Ultimate Shut-In - Chapter 77 - Mangaclash - Google Chrome"));
        // A browser window whose title names a novel site, not a manga one, must not count as a
        // manga run.
        var novelTitle = CaptureRunController.IsMangaPageRun(MangaRunSpec(WindowCategory.Browser, "Chapter 12: The storm arrives - Royal Road - Google Chrome"));
        // A game window is never a manga run, even with a manga-like title.
        var gameTitle = CaptureRunController.IsMangaPageRun(MangaRunSpec(WindowCategory.Game, "Mangaclash Adventure"));
        Check("manga-run-predicate",
            mangaTitle && !novelTitle && !gameTitle,
            $"browser + manga title={mangaTitle} browser + novel title={novelTitle} game window={gameTitle} (one rule: no DOM pre-route, per-bubble, page injection)");
        // The per-page title re-check keeps the run's manga flag live across
        // a tab that changes while the run is alive.
        long clock = 0;
        // The readTitle lambda captures this variable, so changing it between calls simulates the
        // tab switching pages.
        string? liveTitle = "Chapter 12: The storm arrives - Royal Road - Google Chrome";
        var reads = 0;
        var flips = new List<bool>();
        // atStart false means the run begins as non-manga; every title read is counted, and the
        // clock is driven by hand so throttling is deterministic.
        var provider = CaptureRunController.LiveMangaProvider(
            MangaRunSpec(WindowCategory.Browser, "Chapter 12: The storm arrives - Royal Road - Google Chrome"),
            atStart: false, onChange: flips.Add,
            readTitle: _ => { reads++; return liveTitle; }, clockMs: () => clock);
        // Five calls follow at clock 0, 1500, 1600, 2700 and 3800; the check expects only three
        // title reads, so two of the calls must answer from the last known state.
        var step0 = provider();
        liveTitle = "The Ultimate Shut-In - Chapter 77 - Mangaclash - Google Chrome";
        clock = 1500; var step1 = provider();
        clock = 1600; var step2 = provider();
        // A null title read must leave the answer unchanged, so this call is still expected to
        // answer true.
        liveTitle = null; clock = 2700; var step3 = provider();
        liveTitle = "Chapter 12: The storm arrives - Royal Road - Google Chrome";
        clock = 3800; var step4 = provider();
        // The provider is invoked once straight away; a game window must answer false even though
        // the title read names a manga page.
        var gameWindow = CaptureRunController.LiveMangaProvider(
            MangaRunSpec(WindowCategory.Game, "The Ultimate Shut-In - Chapter 77 - Mangaclash - Google Chrome"),
            atStart: false, onChange: null, readTitle: _ => "The Ultimate Shut-In - Chapter 77 - Mangaclash - Google Chrome", clockMs: () => 5000)();
        // The flips list must record exactly one change to true and one back to false, so calls
        // that don't change the answer must not fire onChange.
        Check("manga-live-title",
            step0 == false && step1 == true && step2 == true && step3 == true && step4 == false
                && reads == 3 && flips.SequenceEqual([true, false])
                && gameWindow == false,
            $"answers=[{step0},{step1},{step2},{step3},{step4}] title reads={reads} (throttled) changes=[{string.Join(",", flips)}] game window={gameWindow}");
    }

    /// <summary>
    /// Builds a window capture target with the given category and title; the same window id goes
    /// into the target and the spec, and the other positional values are fixed.
    /// </summary>
    private static CaptureRunSpec MangaRunSpec(WindowCategory category, string title, long windowId = 77) =>
        new(new CaptureTarget
        {
            Kind = CaptureTargetKind.Window,
            DisplayName = title,
            Category = category,
            Window = new NativeWindow(windowId, 1, "com.google.Chrome", "Google Chrome", title,
                new NativeRect(0, 0, 800, 600), 0, 1.0, true, false),
        }, windowId, new Avalonia.Rect(0, 0, 400, 300), null, null, false, 1, title);

    /// <summary>Runs the real capture loop with the native capture+OCR
    /// replaced by the bubble rows above, until an overlay arrives after at
    /// least <paramref name="minCycles"/> cycles.</summary>
    private async Task<(List<IReadOnlyList<CloudTranslationItem>> Batches, List<IReadOnlyList<TranslatedRegion>> Overlays, CaptureCycleGeometry? Geometry, int Cycles)> RunLoopAsync(bool manga, int minCycles)
    {
        var batches = new List<IReadOnlyList<CloudTranslationItem>>();
        var overlays = new List<IReadOnlyList<TranslatedRegion>>();
        CaptureCycleGeometry? geometry = null;
        // Test overrides make the translation count as configured and replace the cloud batch call
        // with a recorder that returns each item's source text behind a fixed prefix, which the
        // checks later look for.
        var translation = new MacCaptureTranslation(_host, () => TranslationMode.GeneralFree, _host.Logger.Info)
        {
            ConfiguredOverrideForTest = () => true,
            BatchForTest = (items, _, _, _) =>
            {
                // Locked because the loop calls the batch stub from its own thread.
                lock (batches) batches.Add(items.ToList());
                return Task.FromResult<IReadOnlyList<CloudTranslationResult>>(items.Select(i =>
                    new CloudTranslationResult(i.ClientId, i.SourceText, "แปลแล้ว: " + i.SourceText,
                        "openai", "none", false)).ToList());
            },
        };
        // A fresh cache for each run, so translations from an earlier run can't stand in for a
        // real batch.
        var loop = new MacCaptureLoop(_host, translation, new TranslationLruCache(), _host.Logger.Info);
        var cycles = 0;
        var box = new Avalonia.Rect(300, 200, 400, 600);
        // Stands in for native capture and OCR: every cycle returns the same six rows but a new
        // digest ending in the cycle number, so no frame ever matches the previous one.
        loop.CaptureOcrForTest = (request, _, _, _) =>
        {
            var cycle = Interlocked.Increment(ref cycles);
            var rows = BubbleRows
                .Select((r, i) => new NativeOcrRegion(r.Text, 1.0,
                    new NativeRect(r.X, r.Y, r.W, RowHeight)) { Line = i }).ToList();
            // An 800x1200 pixel image at scale 2.0 covers the 400x600 box exactly: 400 times 2 is
            // 800 and 600 times 2 is 1200.
            var capture = new NativeCaptureResult(null, 800, 1200, 2.0, 2.0,
                new NativeRect(box.X, box.Y, box.Width, box.Height),
                $"p7a-digest-{cycle}", "0", false, null, request.WindowId, 1.0, 0, 1.0);
            var ocr = new NativeOcrResult(rows, 5.0, "fast", null,
                new[] { "en-US" }, Array.Empty<string>(), 800, 1200);
            // The leading false marks the frame as changed, so the loop goes on to OCR handling.
            return Task.FromResult(new NativeCaptureOcrResult(false, capture.Digest, capture, ocr, 6.0));
        };
        // An upper bound for the loop itself; the polling below gives up earlier, at 15 seconds.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // The request, category, selected region, mode and interval are fixed; only the manga flag
        // comes from the argument.
        var inputs = new MacCaptureLoopInputs
        {
            RequestProvider = () => new NativeCaptureRequest
            {
                WindowId = 999999,
                Rect = new NativeRect(box.X, box.Y, box.Width, box.Height),
            },
            StyleProvider = () => null,
            TargetLangProvider = () => "th",
            IntervalProvider = () => 300,
            CategoryProvider = () => WindowCategory.Browser,
            SelectedRegionProvider = () => new SelectedFrameRect
            {
                IsEnabled = true, X = 0, Y = 0, Width = 400, Height = 600,
            },
            ModeProvider = () => TranslationMode.GeneralFree,
            UseAppTextProvider = () => false,
            UseClipboardProvider = () => false,
            BackingScale = 2.0,
            MangaRegionProvider = () => manga,
        };
        var callbacks = new MacCaptureLoopCallbacks
        {
            OnStatus = _ => { },
            OnRegions = (regions, cycleGeometry) =>
            {
                // Empty region lists are dropped, so only a real overlay ends the wait, and the
                // geometry kept is that of the latest overlay.
                if (regions.Count == 0) return;
                lock (overlays)
                {
                    overlays.Add(regions.ToList());
                    geometry = cycleGeometry;
                }
            },
        };
        // Runs the loop on the thread pool so it doesn't share the caller's context with the
        // polling below.
        var run = Task.Run(() => loop.RunAsync(inputs, callbacks, cts.Token));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 100 ms until an overlay exists and enough cycles have passed; on a timeout
        // the results are still returned, so the check fails with evidence instead of throwing.
        while (sw.ElapsedMilliseconds < 15000)
        {
            lock (overlays)
            {
                // cycles is incremented with Interlocked on the loop's thread, so it is read with
                // Volatile here.
                if (overlays.Count > 0 && Volatile.Read(ref cycles) >= minCycles) break;
            }
            await Task.Delay(100);
        }
        cts.Cancel();
        // Waits up to 5 seconds for the loop to stop; cancellation and timeout exceptions are
        // ignored.
        try { await run.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        return (batches, overlays, geometry, cycles);
    }

    /// <summary>ONE manga round through the real loop with the native
    /// capture+OCR replaced: 6 OCR rows in the 3 bubbles above → one
    /// translation unit per bubble (contextHint "manga_dialogue_bubble")
    /// → one overlay row per translated bubble.</summary>
    private async Task MangaLoopAsync()
    {
        // Two cycles are needed because, as the evidence text states, a manga frame is only
        // translated on its second sighting.
        var (mangaBatches, manga, mangaGeometry, mangaCycles) = await RunLoopAsync(manga: true, minCycles: 2);
        var mangaUnits = mangaBatches.SelectMany(b => b).ToList();
        // An empty overlay when none arrived, so the count checks fail instead of throwing.
        var mangaOverlay = manga.FirstOrDefault() ?? [];
        // Kept for the inject case, which runs after this one.
        _mangaOverlay = mangaOverlay;
        _mangaGeometry = mangaGeometry;
        // The expected overlay rows are the bubble bounds: the first at Y 40 with height 66, the
        // second at X = min(420,410) = 410, the third at Y 760.
        Check("manga-loop-per-bubble",
            mangaUnits.Count == 3
                && mangaUnits.All(u => u.ContextHint == "manga_dialogue_bubble" && u.TextSourceType == "ocr")
                && mangaUnits[0].SourceText.StartsWith("Where do you think you are going", StringComparison.Ordinal)
                && mangaUnits[1].SourceText.StartsWith("I already told you that the gate", StringComparison.Ordinal)
                && mangaUnits[2].SourceText.StartsWith("We leave at dawn whether you", StringComparison.Ordinal)
                && mangaUnits[2].SourceText.EndsWith("it or not!", StringComparison.Ordinal)
                && mangaOverlay.Count == 3
                && mangaOverlay.All(r => r.TranslatedText.StartsWith("แปลแล้ว: ", StringComparison.Ordinal))
                && mangaOverlay[0].Region.Y == 40 && mangaOverlay[0].Region.Height == 66
                && mangaOverlay[1].Region.X == 410
                && mangaOverlay[2].Region.Y == 760,
            $"cycles={mangaCycles} (manga keeps the stability filter: nothing before the 2nd sighting) 6 OCR rows → translation units={mangaUnits.Count} " +
            $"[{string.Join(" | ", mangaUnits.Select(u => $"{u.ClientId}:{u.ContextHint}:\"{u.SourceText}\""))}] → overlay rows={mangaOverlay.Count} " +
            $"[{string.Join(" | ", mangaOverlay.Select(r => $"({r.Region.X},{r.Region.Y} {r.Region.Width}x{r.Region.Height})"))}]");

        // The same fixed rows with the manga flag off; one cycle is enough here.
        var (nonMangaBatches, nonManga, _, nonMangaCycles) = await RunLoopAsync(manga: false, minCycles: 1);
        var nonUnits = nonMangaBatches.SelectMany(b => b).ToList();
        // Falls back to an empty overlay, as above, when no overlay arrived.
        var nonOverlay = nonManga.FirstOrDefault() ?? [];
        Check("non-manga-box-one-paragraph",
            // The same rows with manga translation off: the whole drawn box
            // is ONE paragraph.
            nonUnits.Count == 1 && nonOverlay.Count == 1
                && nonUnits[0].ContextHint != "manga_dialogue_bubble"
                && nonUnits[0].SourceText.Contains("tonight?", StringComparison.Ordinal)
                && nonUnits[0].SourceText.Contains("or not!", StringComparison.Ordinal),
            $"cycles={nonMangaCycles} same rows, not a manga page → units={nonUnits.Count} overlay={nonOverlay.Count} " +
            $"(the drawn box still translates as ONE paragraph, Windows non-manga path) text=\"{nonUnits.FirstOrDefault()?.SourceText}\"");
    }

    /// <summary>A page switch: once page 1's overlay lands the frame turns to
    /// page 2, which must be translated within a few cycles without any
    /// frame-gate skip.</summary>
    private async Task MangaNextPageAsync()
    {
        (string Text, int X, int Y, int W)[] page2 =
        [
            ("The storm is coming", 70, 60, 300),
            ("from the northern sea.", 60, 96, 320),
            ("Then we sail tomorrow", 400, 620, 330),
            ("before the sun rises.", 410, 656, 310),
        ];
        // Read and written through Volatile, because the capture stub and the overlay callback run
        // on the loop's thread while this method polls.
        var page = 1; // turns to 2 on page 1's overlay
        var cycles = 0;
        // Both cycle marks stay -1 until the matching event happens, which the delta below treats
        // as not reached.
        var cyclesAtSwitch = -1;
        var cyclesAtPage2 = -1;
        // Counts frames the stub reported as unchanged; the check expects zero.
        var skips = 0;
        var batches = new List<IReadOnlyList<CloudTranslationItem>>();
        var translation = new MacCaptureTranslation(_host, () => TranslationMode.GeneralFree, _host.Logger.Info)
        {
            ConfiguredOverrideForTest = () => true,
            BatchForTest = (items, _, _, _) =>
            {
                lock (batches) batches.Add(items.ToList());
                return Task.FromResult<IReadOnlyList<CloudTranslationResult>>(items.Select(i =>
                    new CloudTranslationResult(i.ClientId, i.SourceText, "แปลแล้ว: " + i.SourceText,
                        "openai", "none", false)).ToList());
            },
        };
        var loop = new MacCaptureLoop(_host, translation, new TranslationLruCache(), _host.Logger.Info);
        var box = new Avalonia.Rect(300, 200, 400, 600);
        // The third argument is the digest the loop asks to skip; because the digest here changes
        // only with the page, any request to skip the current page's digest is answered as
        // unchanged and counted.
        loop.CaptureOcrForTest = (request, _, skipIfDigest, _) =>
        {
            Interlocked.Increment(ref cycles);
            var current = Volatile.Read(ref page);
            var digest = $"p7a-page-{current}";
            if (skipIfDigest == digest)
            {
                Interlocked.Increment(ref skips);
                return Task.FromResult(new NativeCaptureOcrResult(
                    Unchanged: true, Digest: digest, Capture: null, Ocr: null, TotalMs: 1.0));
            }
            // Page 1 serves the six bubble rows and page 2 the four rows above; row indexes become
            // line numbers.
            var rows = (current == 1 ? BubbleRows : page2)
                .Select((r, i) => new NativeOcrRegion(r.Text, 1.0,
                    new NativeRect(r.X, r.Y, r.W, RowHeight)) { Line = i }).ToList();
            var capture = new NativeCaptureResult(null, 800, 1200, 2.0, 2.0,
                new NativeRect(box.X, box.Y, box.Width, box.Height),
                digest, "0", false, null, request.WindowId, 1.0, 0, 1.0);
            var ocr = new NativeOcrResult(rows, 5.0, "fast", null,
                new[] { "en-US" }, Array.Empty<string>(), 800, 1200);
            return Task.FromResult(new NativeCaptureOcrResult(false, capture.Digest, capture, ocr, 6.0));
        };
        // Longer than the 20-second wait below, so the wait ends first.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        var inputs = new MacCaptureLoopInputs
        {
            RequestProvider = () => new NativeCaptureRequest
            {
                WindowId = 999998,
                Rect = new NativeRect(box.X, box.Y, box.Width, box.Height),
            },
            StyleProvider = () => null,
            TargetLangProvider = () => "th",
            IntervalProvider = () => 300,
            CategoryProvider = () => WindowCategory.Browser,
            SelectedRegionProvider = () => new SelectedFrameRect
            {
                IsEnabled = true, X = 0, Y = 0, Width = 400, Height = 600,
            },
            ModeProvider = () => TranslationMode.GeneralFree,
            UseAppTextProvider = () => false,
            UseClipboardProvider = () => false,
            BackingScale = 2.0,
            MangaRegionProvider = () => true,
        };
        var callbacks = new MacCaptureLoopCallbacks
        {
            OnStatus = _ => { },
            OnRegions = (regions, _) =>
            {
                if (regions.Count == 0) return;
                // The first non-empty overlay while on page 1 records the cycle count and turns
                // the frame to page 2; after that, an overlay with a row starting "The storm"
                // marks page 2 as translated, and only the first such overlay is recorded.
                if (Volatile.Read(ref page) == 1)
                {
                    cyclesAtSwitch = Volatile.Read(ref cycles);
                    Volatile.Write(ref page, 2);
                }
                else if (cyclesAtPage2 < 0 && regions.Any(r => r.Region.Text.StartsWith("The storm", StringComparison.Ordinal)))
                {
                    cyclesAtPage2 = Volatile.Read(ref cycles);
                }
            },
        };
        var run = Task.Run(() => loop.RunAsync(inputs, callbacks, cts.Token));
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Stops waiting once page 2 is seen or after 20 seconds.
        while (cyclesAtPage2 < 0 && sw.ElapsedMilliseconds < 20000)
            await Task.Delay(100);
        cts.Cancel();
        try { await run.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        // Every translated unit after the first batch.
        var translatedGroups = batches.Skip(1).SelectMany(b => b).ToList();
        // For example, a switch at cycle 2 and page 2 seen at cycle 4 gives 2, inside the accepted
        // range of 1 to 3; -1 if page 2 never arrived.
        var perSwitch = cyclesAtPage2 < 0 ? -1 : cyclesAtPage2 - cyclesAtSwitch;
        Check("manga-next-page-no-stall",
            cyclesAtSwitch > 0 && perSwitch > 0 && perSwitch <= 3
                && translatedGroups.Count == 2
                && skips == 0,
            $"page 1 translated at cycle {cyclesAtSwitch}; page 2 (2 bubbles) translated {perSwitch} cycle(s) later " +
            $"(1st sighting, 2nd sighting → translate; frame-gate skips before it={skips}; the old stall was up to 20) " +
            $"units=[{string.Join(" | ", translatedGroups.Select(u => u.SourceText))}]");
    }

    /// <summary>The real manga page-injection path (MainWindow →
    /// CaptureRunController → IBrowserBridge): the overlays must reach the
    /// bridge as ONE call with one row per bubble, in overlay order. A
    /// page-injection run is simulated with SetRunningForTest.</summary>
    private async Task MangaInjectAsync(MainWindow window)
    {
        var overlay = _mangaOverlay;
        var geometry = _mangaGeometry;
        // Fails at once when the loop case gave no rows or no geometry, since there is nothing to
        // inject.
        if (overlay is not { Count: > 0 } || geometry is null)
        {
            Check("manga-inject-per-bubble", false, "no overlay from manga-loop");
            return;
        }
        var ctx = window.Context;
        // Single throws unless exactly one capture view exists; Step then reports the throw as a
        // failure.
        var capture = window.Views.OfType<CaptureModeView>().Single();
        var run = capture.RunForTest;
        var bridge = new RecordingBridge();
        // Registered in the window's context so the injection path reaches this recorder instead
        // of a real browser connection.
        ctx.Register<IBrowserBridge>(bridge);
        // Marks the capture run as running so the controller accepts the page-injection request.
        run.SetRunningForTest(true);
        try
        {
            run.InjectMangaForTest(overlay, geometry, mangaRun: true);
            // Pump the UI thread until the injected flag lands, then read the call.
            for (var i = 0; i < 40 && !run.MangaInjectedForTest; i++) await Idle(50);
            // An empty list when the bridge was never called, so the index checks below fail
            // instead of throwing.
            var calls = bridge.LastRows ?? [];
            // The first row is mapped through the same box the capture drew.
            var firstGlobal = geometry.ToGlobal(overlay[0].Region.X, overlay[0].Region.Y,
                overlay[0].Region.Width, overlay[0].Region.Height);
            Check("manga-inject-per-bubble",
                bridge.Calls == 1 && calls.Count == 3
                && run.MangaInjectedForTest
                && calls[0].Global == firstGlobal
                && calls.Select(r => r.SourceText).SequenceEqual(
                    overlay.Select(r => r.Region.Text)),
                $"calls={bridge.Calls} rows={calls.Count} (one grouped_bubble row per bubble; MacBrowserBridgeService tags " +
                $"them manga_bubble_NN) [{string.Join(" | ", calls.Select(r => $"\"{r.SourceText}\"@{r.Global}"))}] " +
                $"injectedComplete={run.MangaInjectedForTest}");
        }
        finally
        {
            run.SetRunningForTest(false);
            // Swaps in a disconnected recorder so this one no longer receives calls after the case
            // ends.
            ctx.Register<IBrowserBridge>(new RecordingBridge { Connected = false });
        }
    }

    /// <summary>The stop hotkey goes through the active view: on a voice tab
    /// it silences voice first and then stops a running capture; a page
    /// translation without a capture run is left alone off the capture tab.</summary>
    private async Task HotkeyRouteAsync(MainWindow window)
    {
        var ctx = window.Context;
        var capture = window.Views.OfType<CaptureModeView>().Single();
        var voice = window.Views.OfType<VoiceModeView>().Single();
        var run = capture.RunForTest;
        var bridge = new RecordingBridge();
        ctx.Register<IBrowserBridge>(bridge);
        var stops = new List<string>();
        // Records each stop reason instead of stopping a real run, so the check can count capture
        // stops.
        capture.StopRunOverrideForTest = reason => stops.Add(reason);
        try
        {
            // 1. MainWindow has no StopGoesToCaptureFirst, so ⌃⌥S goes through
            //    the active view. On an idle voice tab with a capture run
            //    going, voice silences TTS and the capture run is stopped.
            Check("stop-shortcut-removed",
                typeof(MainWindow).GetMethod("StopGoesToCaptureFirst",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance) is null,
                "MainWindow.StopGoesToCaptureFirst is gone — the active view (voice) always gets ⌃⌥S first");
            // Both voice-style tabs must follow the same order: silence voice first, then stop the
            // capture run.
            foreach (var tag in new[] { "Audio", "LiveInterpreter" })
            {
                window.SelectMode(tag); await Idle(50);
                // Marks the voice view as not starting up, so the stop goes to its idle branch.
                voice.TestVoiceState.ViewStarting = false;
                run.SetRunningForTest(true);
                stops.Clear();
                // The log is the only observable of the TTS silence — read
                // what this route wrote.
                var logPath = _host.Logger.FilePath;
                // The log length before the route, so ReadFrom returns only the lines this press
                // wrote; 0 when there is no log file.
                var before = logPath is not null && File.Exists(logPath) ? new FileInfo(logPath).Length : 0;
                var handled = CaptureHotkeysAndLoopSupportEntry.RouteStop(window);
                await Idle(20);
                run.SetRunningForTest(false);
                var logged = ReadFrom(logPath, before);
                // Both searches give -1 when the line is missing; captureStop > silence proves
                // that the voice line came first.
                var silence = logged.IndexOf("[mac-voice] GlobalHotkey: triggered action=Stop op=NoVoiceSession", StringComparison.Ordinal);
                var captureStop = logged.IndexOf("[mac-capture] GlobalHotkey: triggered action=Stop op=StopRun", StringComparison.Ordinal);
                Check("idle-voice-silences-then-capture-stops-" + tag,
                    handled && stops.SequenceEqual(["hotkey"]) && silence >= 0 && captureStop > silence,
                    $"{tag} tab idle, capture run going: handled={handled} captureStops=[{string.Join(",", stops)}] " +
                    $"log order: voice TTS-silence@{silence} → capture StopRun@{captureStop} (Windows: voice first, then the run)");
            }

            // 2. An extension page translation without a capture run is not
            //    stopped off the capture tab, and the press is not handled.
            foreach (var tag in new[] { "Audio", "ScreenReader", "DocumentTranslate" })
            {
                // With a page translation active and no capture run, none of these tabs may stop
                // it or report the press as handled.
                window.SelectMode(tag); await Idle(50);
                bridge.SetActive(true);
                var stopsBefore = bridge.Stops.Count;
                var handled = CaptureHotkeysAndLoopSupportEntry.RouteStop(window);
                await Idle(80);
                var pageKept = bridge.Stops.Count == stopsBefore && bridge.HasActivePageTranslation;
                bridge.SetActive(false);
                // stops is cleared at the start of each voice-tab round, so after part 1 it holds
                // the single "hotkey" stop; a count of 1 here means no further capture stop
                // happened.
                Check("page-translation-kept-off-capture-" + tag, !handled && pageKept && stops.Count == 1,
                    $"{tag} tab, extension page translation running, no capture run: handled={handled} pageKept={pageKept} " +
                    $"bridgeStops={bridge.Stops.Count - stopsBefore} (Windows OnHotkeyStop acts only when _isRunning)");
            }

            // 3. The stop button still stops the page translation.
            window.SelectMode("DocumentTranslate"); await Idle(50);
            bridge.SetActive(true);
            var buttonStopsBefore = bridge.Stops.Count;
            // The stop-button route, unlike the hotkey, is expected to end the page translation on
            // the document tab.
            var buttonRoute = await window.StopActiveModeAsync("p7a");
            await Idle(80);
            Check("stop-button-still-stops-page-translation",
                bridge.Stops.Count == buttonStopsBefore + 1 && !bridge.HasActivePageTranslation && stops.Count == 1,
                $"document tab ⌘K หยุด → route={buttonRoute} bridgeStops={bridge.Stops.Count - buttonStopsBefore} (Windows StopButton_Click ≠ OnHotkeyStop)");
            bridge.SetActive(false);

            // 4. On the capture tab the hotkey stops a running page translation.
            window.SelectMode("WindowCapture"); await Idle(50);
            bridge.SetActive(true);
            // On the capture tab the hotkey must stop the page translation with the reason
            // "user_stop_desktop".
            var onCapture = CaptureHotkeysAndLoopSupportEntry.RouteStop(window);
            await Idle(80);
            Check("page-translation-stopped-on-capture-tab",
                onCapture && bridge.Stops.LastOrDefault() == "user_stop_desktop" && !bridge.HasActivePageTranslation,
                $"capture tab: handled={onCapture} stops=[{string.Join(",", bridge.Stops)}]");
        }
        finally
        {
            // Resets the bridge, the stop override and the running flag, and returns to the
            // capture tab so later cases start from a known state.
            bridge.SetActive(false);
            capture.StopRunOverrideForTest = null;
            run.SetRunningForTest(false);
            window.SelectMode("WindowCapture");
            await Idle(20);
            ctx.Register<IBrowserBridge>(new RecordingBridge { Connected = false });
        }
    }

    /// <summary>
    /// Reads the log from a byte offset to the end; the share flags let the logger keep writing, a
    /// file shorter than the offset is read from its start, and any IO error gives an empty string.
    /// </summary>
    private static string ReadFrom(string? path, long offset)
    {
        if (path is null || !File.Exists(path)) return "";
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (offset > stream.Length) offset = 0;
            stream.Seek(offset, SeekOrigin.Begin);
            using var reader = new StreamReader(stream);
            return reader.ReadToEnd();
        }
        catch { return ""; }
    }

    private async Task PermissionsAsync(MainWindow window)
    {
        // This delegate is static and process-wide, so it is saved here and restored in the
        // finally block.
        var original = MacPermissions.HotkeyTapNeedsAccessibility;
        try
        {
            // The ⌘K palette item for the permission checklist shows the
            // same subtitle line.
            var rows = MacPermissions.ReadAll();
            // The palette subtitle must list four permissions and leave out speech recognition.
            var subtitle = MainWindow.PermissionsPaletteSubtitle(rows);
            // The palette command is found by its Thai title; a missing command makes the Hint
            // comparison fail.
            var paletteCommand = window.BuildShellCommands().FirstOrDefault(c => c.Title == "สิทธิ์ macOS");
            Check("palette-permissions-subtitle",
                subtitle == "Screen Recording · Accessibility · ไมโครโฟน · Input Monitoring"
                    && paletteCommand?.Hint == subtitle
                    && !subtitle.Contains("การรู้จำเสียง", StringComparison.Ordinal) && !subtitle.Contains("Speech", StringComparison.Ordinal),
                $"rows=[{string.Join(",", rows.Select(r => r.Id))}] ⌘K subtitle=\"{paletteCommand?.Hint}\"");

            // The hotkey state line names the bindings that need the tap.
            var paletteLine = MainWindow.HotkeyStateLineFor(MacHotkeyState.PermissionMissing, null, 9, ["⌃⌥S"]);
            var drawerLine = MainWindow.HotkeyStateLineFor(MacHotkeyState.PermissionMissing, null, 0,
                ["⌃⌥T", "⌃⌥S"]);
            var failedLine = MainWindow.HotkeyStateLineFor(MacHotkeyState.Failed, "tap refused", 9, ["⌃⌥S"]);
            Check("drawer-hotkey-line-per-binding",
                paletteLine.StartsWith("ทำงานอยู่ ยกเว้น ⌃⌥S ที่ต้องใช้ทางสำรอง", StringComparison.Ordinal)
                    && paletteLine.Contains("Accessibility", StringComparison.Ordinal)
                    && drawerLine.StartsWith("ยังไม่ทำงาน — ต้องอนุญาต Accessibility", StringComparison.Ordinal)
                    && failedLine.StartsWith("ทำงานอยู่ ยกเว้น ⌃⌥S — tap refused", StringComparison.Ordinal)
                    && MainWindow.HotkeyStateLineFor(MacHotkeyState.Running, null, 10, Array.Empty<string>()) == "ทำงานอยู่ — กดได้จากทุกแอป รวมถึงเกมเต็มจอ",
                $"carbon 9 + ⌃⌥S on the tap without Accessibility → \"{paletteLine}\" | all on the tap → \"{drawerLine}\" | failed tap → \"{failedLine}\"");

            // A binding held by another instance falls back to the tap while
            // a free one registers on Carbon.
            using (var holder = new MacGlobalHotkeys(Post, _host.Logger.Info))
            {
                holder.Bind("p7a-holder", "holder", "F9",
                    MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => { });
                holder.Start();
                // Second instance binding the same F9 combination the holder already owns, plus a
                // free F10.
                using var probe = new MacGlobalHotkeys(Post, _host.Logger.Info) { ConsumeMatchedKeys = false };
                probe.Bind("p7a-second", "second", "F9",
                    MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => { });
                probe.Bind("p7a-free", "free", "F10",
                    MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => { });
                probe.Start();
                // Maps binding ids to display text so the tap-fallback ids can be shown by name.
                var byId = probe.Bindings.ToDictionary(b => b.Id, b => b.Display);
                var tapDisplayNames = probe.TapFallbackIds.Select(id => byId[id]).ToList();
                var line = MainWindow.HotkeyStateLineFor(probe.State, probe.Error, probe.CarbonRegisteredCount, tapDisplayNames);
                Check("drawer-hotkey-line-live-mixed",
                    // probe's F10 claims Carbon, F9 stays on the tap (held by
                    // holder) — the line must never be the nothing-works one.
                    probe.CarbonRegisteredCount == 1 && tapDisplayNames.Count == 1
                        && (probe.State == MacHotkeyState.Running
                            ? line == "ทำงานอยู่ — กดได้จากทุกแอป รวมถึงเกมเต็มจอ"
                            : line.StartsWith("ทำงานอยู่ ยกเว้น " + tapDisplayNames[0], StringComparison.Ordinal))
                        && !line.StartsWith("ยังไม่ทำงาน", StringComparison.Ordinal),
                    $"state={probe.State} mechanism={probe.Mechanism} carbon={probe.CarbonRegisteredCount} tapFallback=[{string.Join(",", tapDisplayNames)}] " +
                    $"accessibility={MacPermissions.AccessibilityState()} → \"{line}\"");
            }

            // The drawer's own line is HotkeyStateLine() in the shell —
            // it must match the same rule against the shell's hotkeys.
            var shellLine = typeof(MainWindow)
                .GetMethod("HotkeyStateLine", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                ?.Invoke(window, null) as string;
            var shellHotkeys = window.Context.Hotkeys;
            // Falls back to the raw id when no binding matches a tap-fallback id.
            var shellRows = shellHotkeys.TapFallbackIds.Select(id => shellHotkeys.Bindings.FirstOrDefault(b => b.Id == id)?.Display ?? id).ToList();
            Check("drawer-hotkey-line-shell", shellLine == MainWindow.HotkeyStateLineFor(shellHotkeys.State,
                    shellHotkeys.Error, shellHotkeys.CarbonRegisteredCount, shellRows),
                $"the drawer reads the shell's own tap ({shellHotkeys.Mechanism}, state={shellHotkeys.State}): \"{shellLine}\"");

            // The checklist window intro and rows, with and without the
            // hotkey tap needing Accessibility.
            MacPermissions.HotkeyTapNeedsAccessibility = null;
            var carbonOnly = new PermissionGuideWindow();
            var introOnly = carbonOnly.IntroForTest;
            // With no tap in use, the accessibility row is expected to be optional.
            var needsActionOnlyOnOptional = MacPermissions.ReadAll()
                .First(r => r.Id == "accessibility").Optional;
            carbonOnly.Close();

            MacPermissions.HotkeyTapNeedsAccessibility = () => true;
            var tapFallback = new PermissionGuideWindow();
            var introWithFallback = tapFallback.IntroForTest;
            var tapRows = MacPermissions.ReadAll();
            tapFallback.Close();
            // With the tap in use, both the accessibility and input-monitoring rows must be
            // required and carry the required-now detail prefix.
            var rowsNeedActionOnlyWhenRequired = tapRows
                .Where(r => r.Id is "accessibility" or "input-monitoring")
                .All(r => !r.Optional && r.Detail.StartsWith("จำเป็นตอนนี้", StringComparison.Ordinal));

            Check("permission-window-header",
                needsActionOnlyOnOptional
                    && introOnly == "กด “ขออนุญาตที่จำเป็น” แล้ว macOS จะเด้งคำขอให้กดอนุญาต — สิทธิ์จะไม่ถูกเปิดแทนคุณ · " +
                       "ที่จำเป็นคือบันทึกหน้าจอ ส่วนคีย์ลัดทั่วระบบใช้ได้ทันทีโดยไม่ต้องขอสิทธิ์ · ข้ออื่นไม่บังคับ: macOS จะถามไมโครโฟนเองตอนเริ่มล่ามสด / บันทึกการประชุมครั้งแรก"
                    && rowsNeedActionOnlyWhenRequired
                    && introWithFallback == "กด “ขออนุญาตที่จำเป็น” แล้ว macOS จะเด้งคำขอให้กดอนุญาต — สิทธิ์จะไม่ถูกเปิดแทนคุณ · " +
                       "ที่จำเป็นคือบันทึกหน้าจอ และตอนนี้ต้องใช้ Accessibility ด้วย เพราะคีย์ลัดบางปุ่มต้องใช้ทางสำรองที่ต้องขอสิทธิ์ (แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน) " +
                       "(คีย์ลัดอื่นใช้ได้ทันทีโดยไม่ต้องขอสิทธิ์) · ข้ออื่นไม่บังคับ: macOS จะถามไมโครโฟนเองตอนเริ่มล่ามสด / บันทึกการประชุมครั้งแรก"
                    && !introWithFallback.Contains("ใช้ได้ทันทีโดยไม่ต้องขอสิทธิ์ ·", StringComparison.Ordinal)
                    && introWithFallback.Contains("Accessibility", StringComparison.Ordinal),
                $"Carbon only → \"{introOnly}\" | tap fallback (rows 'จำเป็นตอนนี้'={rowsNeedActionOnlyWhenRequired}) → \"{introWithFallback}\"");

            // The Dashboard capability card for the global hotkey.
            var bridge = new MacPlatformBridge();
            MacPermissions.HotkeyTapNeedsAccessibility = null;
            var onCarbon = bridge.GetCapabilities().First(c => c.Id == "global-hotkey");
            MacPermissions.HotkeyTapNeedsAccessibility = () => true;
            var onTap = bridge.GetCapabilities().First(c => c.Id == "global-hotkey");
            var accessibility = MacPermissions.AccessibilityState();
            // With the tap in use, the card follows the real Accessibility state of this machine:
            // granted is Available, restricted is Unsupported, anything else PermissionRequired.
            var expectedTapState = accessibility switch
            {
                MacPermissionState.Granted => MacCapabilityState.Available,
                MacPermissionState.Restricted => MacCapabilityState.Unsupported,
                _ => MacCapabilityState.PermissionRequired,
            };
            Check("capability-global-hotkey",
                onCarbon.State == MacCapabilityState.Available
                    && onCarbon.Hint == "ใช้ได้ทันทีโดยไม่ต้องขอสิทธิ์ — ต้องใช้ Accessibility เฉพาะคีย์ลัดที่แอปอื่นจองปุ่มไว้ หรือเป็นปุ่ม ⌥ ล้วน"
                    && onTap.State == expectedTapState
                    && onTap.Hint.Contains("Accessibility", StringComparison.Ordinal),
                $"Carbon only → {onCarbon.State} \"{onCarbon.Hint}\" | tap fallback (Accessibility={accessibility}) → {onTap.State} \"{onTap.Hint}\"");
        }
        finally
        {
            MacPermissions.HotkeyTapNeedsAccessibility = original;
            await Idle();
        }
    }

    /// <summary>
    /// Hotkey callbacks are posted to the UI thread.
    /// </summary>
    private static void Post(Action action) => Avalonia.Threading.Dispatcher.UIThread.Post(action);

    /// <summary>The write checks in front of the patch install, on real
    /// folders: writable, immutable (uchg), read-only (chmod), a read-only
    /// volume, and a folder a running process lives in.</summary>
    private async Task AsarAsync(string root)
    {
        // 1. Writable: the probe leaves nothing behind.
        var okRoot = MakeApp(root, "Open Tale", bundle: true);
        var okAsar = MacAsarPatchFlow.FindAppAsar(okRoot)!;
        var ok = MacAsarWriteCheck.Check(okAsar, okRoot, checkInUse: true);
        // Any file other than app.asar left in the folder after the check counts as a probe
        // leftover.
        var leftovers = Directory.GetFiles(Path.GetDirectoryName(okAsar)!).Select(Path.GetFileName)
            .Where(n => n != "app.asar").ToList();
        Check("asar-write-ok", ok.Ok && leftovers.Count == 0,
            $"problem={ok.Problem} {ok.Detail} leftovers=[{string.Join(",", leftovers)}]");

        // 2. Locked with uchg: reported as an App Management problem, never
        //    as the close-the-game notice.
        var lockedRoot = MakeApp(root, "Locked Tale", bundle: true);
        var lockedResources = Path.Combine(lockedRoot, "Resources");
        // Makes the Resources folder immutable; the finally block clears the flag, or the cleanup
        // could not delete it.
        Chflags("uchg", lockedResources);
        try
        {
            var lockedAsar = MacAsarPatchFlow.FindAppAsar(lockedRoot)!;
            var uchg = MacAsarWriteCheck.Check(lockedAsar, lockedRoot, checkInUse: false);
            Check("asar-eperm-app-management",
                uchg.Problem == AsarWriteProblem.AppManagement
                    && uchg.Body.StartsWith("macOS อาจไม่อนุญาตให้เขียนไฟล์ในแอปเกม: เปิด System Settings ▸ " +
                        "Privacy & Security ▸ App Management แล้วอนุญาต CyvoVik", StringComparison.Ordinal)
                    && uchg.Title != "กรุณาปิดเกมก่อนติดตั้งแพตช์"
                    && !uchg.Body.Contains("ถูกใช้งาน", StringComparison.Ordinal),
                $"problem={uchg.Problem} title=\"{uchg.Title}\" body=\"{uchg.Body}\" {uchg.Detail}");

            // The install run must refuse the locked folder before
            // POST /jobs/start.
            var runFlow = new MacAsarPatchFlow(_host, _host.Logger.Info);
            // A true result is treated as the check passing on the locked folder, which fails the
            // case; only false leads on to the full install run.
            var prePaymentRefused = runFlow.PrePaymentCheckForTest(lockedRoot);
            PatchFlowStatus? last = null;
            // Keeps the last status the flow reports, which the check then inspects.
            runFlow.StatusChanged += st => last = st;
            if (!prePaymentRefused)
            {
                // Objects created without running constructors give the flow non-null scan and
                // quote state, so the install run can reach its write check.
                SetField(runFlow, "_scan", System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(ThaiGameTranslator.Core.Services.GamePatch.Models.GameScanResult)));
                SetField(runFlow, "_quote", System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(ThaiGameTranslator.Api.Models.GamePatchQuoteResponse)));
                // Expected to return false with an error status and no job id, showing the job
                // start was never reached.
                var installed = await runFlow.TranslateAndInstallAsync("general");
                Check("asar-refused-before-payment",
                    !installed && last?.IsError == true && last.Title == "ติดตั้งแพตช์ในตำแหน่งนี้ไม่ได้"
                        && last.Body.StartsWith("macOS อาจไม่อนุญาตให้เขียนไฟล์ในแอปเกม: เปิด System Settings ▸ " +
                            "Privacy & Security ▸ App Management แล้วอนุญาต CyvoVik", StringComparison.Ordinal)
                        && runFlow.ActiveJobId is null,
                    $"TranslateAndInstall → {installed}, status \"{last?.Title}\" / \"{last?.Body}\", job={runFlow.ActiveJobId ?? "(none — /jobs/start never called)"}");
            }
            else
            {
                Check("asar-refused-before-payment", false, "the pre-payment check passed on a locked folder — not calling /jobs/start");
            }
        }
        finally { Chflags("nouchg", lockedResources); }

        // 3. Read-only folder (chmod): a plain permission notice that never
        //    mentions App Management.
        var readOnlyRoot = MakeApp(root, "Shared Tale", bundle: false);
        // The non-bundle layout with a lower-case resources folder.
        var readOnlyResources = Path.Combine(readOnlyRoot, "resources");
        // Removes write access from the folder; the finally block restores 755 so cleanup can
        // delete it.
        Chmod("555", readOnlyResources);
        try
        {
            var readOnlyAsar = MacAsarPatchFlow.FindAppAsar(readOnlyRoot)!;
            var plain = MacAsarWriteCheck.Check(readOnlyAsar, readOnlyRoot, checkInUse: false);
            Check("asar-eacces-permission",
                plain.Problem == AsarWriteProblem.NoPermission
                    && plain.Title == "ติดตั้งแพตช์ในตำแหน่งนี้ไม่ได้"
                    && !plain.Body.Contains("App Management", StringComparison.Ordinal),
                $"problem={plain.Problem} body=\"{plain.Body}\" {plain.Detail}");
        }
        finally { Chmod("755", readOnlyResources); }

        // 4. A read-only volume (/usr/share/dict on the system volume).
        var volumeCheck = MacAsarWriteCheck.Check("/usr/share/dict/words", "/usr/share/dict", checkInUse: false);
        Check("asar-read-only-volume",
            volumeCheck.Problem == AsarWriteProblem.ReadOnlyVolume
                && volumeCheck.Body.Contains("อ่านได้อย่างเดียว", StringComparison.Ordinal),
            $"problem={volumeCheck.Problem} body=\"{volumeCheck.Body}\" {volumeCheck.Detail}");

        // 5. The running-game case on a real process: Finder (or the Dock)
        //    stands in for the game through an injected folder→process step.
        var runningRoot = MakeApp(root, "Running Tale", bundle: true);
        // The first of two system app Contents folders that exists on this machine.
        var stand = new[] { "/System/Library/CoreServices/Finder.app/Contents",
            "/System/Library/CoreServices/Dock.app/Contents" }.FirstOrDefault(Directory.Exists);
        if (stand is null)
        {
            // A null result logs SKIP and doesn't count as a failure.
            Check("asar-in-use-real-process", null, "neither Finder nor the Dock runs — no real process to stand in for the game");
        }
        else
        {
            var real = MacAsarWriteCheck.ProcessUnder;
            // Replaces the static folder-to-process lookup: the fake game folder maps to processes
            // running under the chosen system app, and every other folder goes to the saved
            // lookup, which the finally block puts back.
            MacAsarWriteCheck.ProcessUnder = folder => string.Equals(folder, runningRoot, StringComparison.Ordinal) ? MacProcesses.FindUnder(stand) : real(folder);
            try
            {
                var runningAsar = MacAsarPatchFlow.FindAppAsar(runningRoot)!;
                // With checkInUse true the running process must be reported; with it false only
                // writability is checked, and the unchanged folder from case 1 must still pass
                // with nothing running from it.
                var inUse = MacAsarWriteCheck.Check(runningAsar, runningRoot, checkInUse: true);
                var prePayment = MacAsarWriteCheck.Check(runningAsar, runningRoot, checkInUse: false);
                var closedGame = MacAsarWriteCheck.Check(okAsar, okRoot, checkInUse: true); // nothing runs out of it
                Check("asar-in-use-real-process",
                    inUse.Problem == AsarWriteProblem.InUse
                        && inUse.Title == "กรุณาปิดเกมก่อนติดตั้งแพตช์"
                        && inUse.Body == "ไฟล์ app.asar ถูกใช้งานโดยกระบวนการอื่นอยู่"
                        && prePayment.Ok && closedGame.Ok,
                    $"{Path.GetFileName(Path.GetDirectoryName(stand))} running → {inUse.Problem} \"{inUse.Title} / {inUse.Body}\" ({inUse.Detail}); " +
                    $"pre-payment (write only, Windows asks to close at install) → {prePayment.Problem}; a closed game's folder → {closedGame.Problem}");
            }
            finally { MacAsarWriteCheck.ProcessUnder = real; }
        }
        await Task.CompletedTask;
    }

    /// <summary>Sets a private instance field by name.</summary>
    private static void SetField(object target, string name, object value)
    {
        // Throws when the field doesn't exist, because of the null-forgiving access; Step turns
        // that into a failure.
        var field = target.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        field!.SetValue(target, value);
    }

    private static string MakeApp(string parent, string name, bool bundle)
    {
        // Bundle apps get Name.app/Contents as root and a Resources folder; others get Name as
        // root and a lower-case resources folder.
        var gameRoot = bundle ? Path.Combine(parent, name + ".app", "Contents") : Path.Combine(parent, name);
        var resources = Path.Combine(gameRoot, bundle ? "Resources" : "resources");
        Directory.CreateDirectory(resources);
        // A short fixed byte payload written as app.asar, which the write checks and FindAppAsar
        // then work on.
        File.WriteAllBytes(Path.Combine(resources, "app.asar"), new byte[] { 0x04, 0x00, 0x00, 0x00, 1, 2, 3, 4 });
        return gameRoot;
    }

    private static void Chflags(string flag, string path)
    {
        RunTool("/usr/bin/chflags", flag, path);
    }

    private static void Chmod(string mode, string path)
    {
        RunTool("/bin/chmod", mode, path);
    }

    /// <summary>
    /// Starts the tool directly without a shell, passing two arguments, and waits up to 5 seconds;
    /// start errors are ignored and the exit code isn't checked.
    /// </summary>
    private static void RunTool(string tool, string a, string b)
    {
        try
        {
            using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tool, [a, b]) { UseShellExecute = false });
            process?.WaitForExit(5000);
        }
        catch { }
    }

    /// <summary>
    /// Clears immutable flags and adds owner write access across the tree first, so folders a case
    /// left locked don't block the recursive delete; every error is ignored.
    /// </summary>
    private static void CleanTemp(string root)
    {
        if (!Directory.Exists(root)) return;
        try
        {
            using (var clear = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/usr/bin/chflags", ["-R", "nouchg", root]) { UseShellExecute = false })) clear?.WaitForExit(5000);
            using (var clear = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/chmod", ["-R", "u+w", root]) { UseShellExecute = false })) clear?.WaitForExit(5000);
        }
        catch { }
        try { Directory.Delete(root, recursive: true); } catch { }
    }

    /// <summary>
    /// Fake browser bridge that records manga overlay calls and page-translation stops instead of
    /// talking to a browser.
    /// </summary>
    private sealed class RecordingBridge : IBrowserBridge
    {
        /// <summary>
        /// Mirrors Connected; the cases register a disconnected instance on cleanup.
        /// </summary>
        public bool IsConnected => Connected;
        public bool Connected { get; set; } = true;
        public event Action? StateChanged;
        /// <summary>
        /// Incremented with Interlocked; LastRows keeps only the rows of the most recent call.
        /// </summary>
        public int Calls;
        public IReadOnlyList<BrowserMangaOverlayRow>? LastRows;
        /// <summary>The reasons of every stop that ended an active page
        /// translation, in order.</summary>
        public List<string> Stops { get; } = [];
        private bool _active;

        /// <summary>
        /// Tab translation is never started by this fake.
        /// </summary>
        public Task<bool> TryTranslateTabAsync(object target, CancellationToken ct) => Task.FromResult(false);
        public bool HasActivePageTranslation => _active;
        /// <summary>
        /// Raises StateChanged so listeners re-read the active state after every change.
        /// </summary>
        public void SetActive(bool active) { _active = active; StateChanged?.Invoke(); }
        public Task<bool> StopPageTranslationAsync(string reason)
        {
            // When no page translation is active, nothing is recorded and false is returned, so
            // only real stops show up in Stops.
            if (!_active) return Task.FromResult(false);
            Stops.Add(reason);
            SetActive(false);
            return Task.FromResult(true);
        }
        public Task<bool> ApplyMangaOverlaysAsync(string groupId, Avalonia.Rect boxGlobal, double backingScale,
            IReadOnlyList<BrowserMangaOverlayRow> rows, CancellationToken ct)
        {
            Interlocked.Increment(ref Calls);
            LastRows = rows;
            return Task.FromResult(true);
        }
    }
}
