/*
 * Self-test checks that report through the entry's Result, Check and Log helpers, each driving a
 * live integration end to end rather than testing pieces in isolation. Process matching copies a
 * helper binary into a fake .app bundle and runs it next to a shell process that only names the
 * bundle in its argv. The loopback check sends raw HTTP with different Host headers to the browser
 * bridge, and the crop check pairs a FakeExtension that answers the bridge's polls. The asar,
 * dialog and Ren'Py checks build throwaway bundles or drive a real game. Methods that create temp
 * folders under the per-run _marker remove them in finally blocks and swallow cleanup errors, so a
 * failed delete never hides the reported result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Mac.Views.Integrations;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Checks that are awkward inside larger result lines: cross-scan artifact placement, crop dpr, argv match,
/// process spawn as a bundle.
/// </summary>
public sealed partial class IntegrationsSupportEntry : ISupportEntry
{
    /// <summary>
    /// Verifies that FindGameProcess matches a game by its executable path inside the bundle and
    /// not by argv text, and that MacProcesses.Terminate ends the matched process.
    /// </summary>
    private async Task ProcessMatchAsync()
    {
        var helper = Path.Combine(AppContext.BaseDirectory, "tgt-helper");
        // SKIP rather than FAIL, because outside the .app there is no helper binary to copy.
        if (!File.Exists(helper)) { Result("SKIP", "process.match-by-executable", $"no tgt-helper at {helper} (run from the .app)"); return; }

        // _marker keeps each run's temp root separate, so fixtures from different runs don't mix.
        var root = Path.Combine(Path.GetTempPath(), "tgt-proc-" + _marker);
        var fakeApp = Path.Combine(root, "Fake Game.app");
        var exe = Path.Combine(fakeApp, "Contents", "MacOS", "Fake Game");
        Directory.CreateDirectory(Path.GetDirectoryName(exe)!);
        // A leftover executable from an earlier run with the same marker would make File.Copy
        // throw, because Copy does not overwrite by default.
        if (File.Exists(exe)) File.Delete(exe);
        File.Copy(helper, exe);

        var info = new MacGameInfo(fakeApp, "Fake Game", "Ren'Py", Path.Combine(fakeApp, "Contents", "Resources"),
            fakeApp, null, false, false, null, null, string.Empty, Array.Empty<string>());

        System.Diagnostics.Process? bystander = null;
        System.Diagnostics.Process? game = null;
        try
        {
            // Negative: a process that merely MENTIONS the watched path in its argv, standing outside the bundle
            // → never a match.
            bystander = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh",
                ["-c", $"sleep 30 # {fakeApp}"]) { UseShellExecute = false })!;
            // The 300 ms pause lets the shell appear in the process table before the lookup runs.
            await Task.Delay(300);
            // Expected to be null, because the sh process names the bundle path only inside a
            // shell comment in its argv.
            var notFound = MacRenPyHookService.FindGameProcess(info);

            // Positive: the bundle's own executable.
            game = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, ["serve", "--parent-pid", Environment.ProcessId.ToString()])
            { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true })!;
            // Gives the copied helper 500 ms to start before the lookup. Its standard streams are
            // redirected, so it runs without a terminal.
            await Task.Delay(500);
            var found = MacRenPyHookService.FindGameProcess(info);
            // sent records only whether the signal was delivered. Whether the process really ended
            // is checked separately below.
            var sent = MacProcesses.Terminate(game.Id);
            // Polls up to 20 times at 100 ms (about 2 s) while the pid is alive. Refresh and
            // reading HasExited let the Process object see the exit, and exceptions are ignored
            // because the process may already be gone.
            for (var i = 0; i < 20 && MacProcesses.IsAlive(game.Id); i++) { await Task.Delay(100); try { game.Refresh(); _ = game.HasExited; } catch { } }
            // A further wait of up to 2 s. exited is true only if the helper ended within it.
            var exited = game.WaitForExit(2000);
            // PASS needs all four conditions. The detail string reports each one separately, and
            // prints "(gone)" when no executable path can be read for the pid any more.
            Check(notFound is null && found == game.Id && sent && exited, "process.match-by-executable",
                $"argvMentionMatched={(notFound?.ToString() ?? "no")} found={found} gamePid={game.Id} sigterm={sent} exited={exited} exe={MacProcesses.ExecutablePath(game.Id) ?? "(gone)"}");
        }
        finally
        {
            // Kills the helper only if it is still running. Exceptions are swallowed so the next
            // cleanup step still runs.
            try { if (game is { HasExited: false }) game.Kill(); } catch { }
            // entireProcessTree also ends the sleep child started by sh, not just the shell.
            try { if (bystander is { HasExited: false }) bystander.Kill(entireProcessTree: true); } catch { }
            try { Directory.Delete(root, true); } catch { }
        }
    }

    private async Task LoopbackAsync(MacBrowserBridgeService bridge)
    {
        // A raw socket is needed here because HttpClient would derive the Host header from the
        // request URI.
        var evil = await HttpGetRawAsync(bridge.Server.Port, "127.0.0.1", $"GET /health HTTP/1.1\r\nHost: evil.example:{bridge.Server.Port}\r\nConnection: close\r\n\r\n");
        var local = await HttpGetRawAsync(bridge.Server.Port, "127.0.0.1", $"GET /health HTTP/1.1\r\nHost: localhost:{bridge.Server.Port}\r\nConnection: close\r\n\r\n");
        var ip = await HttpGetRawAsync(bridge.Server.Port, "127.0.0.1", $"GET /health HTTP/1.1\r\nHost: 127.0.0.1:{bridge.Server.Port}\r\nConnection: close\r\n\r\n");
        // The Windows shim class must exist and stay internal.
        var shimType = typeof(MacBrowserBridgeService).Assembly.GetType("ThaiGameTranslator.App.Services.HttpListener");
        // StartsWith on the status line works because a raw response begins with it. A null
        // shimType fails the check, so a missing or renamed type is caught as well as a public
        // one.
        var ok = evil.StartsWith("HTTP/1.1 400", StringComparison.Ordinal) && local.StartsWith("HTTP/1.1 200", StringComparison.Ordinal)
                 && ip.StartsWith("HTTP/1.1 200", StringComparison.Ordinal) && shimType is not null && shimType.IsPublic == false;
        // Split("\r\n")[0] keeps only the status line for the log. An empty response logs as an
        // empty string.
        Check(ok, "loopback.host-check-and-internal",
            $"evil={evil.Split("\r\n")[0]} localhost={local.Split("\r\n")[0]} ip={ip.Split("\r\n")[0]} shimPublic={shimType?.IsPublic}");
    }

    // ───────────── SelectCropRegion: reply parsing, DPR threading, browser-specific no-box reason ─────────────
    private async Task CropDprAsync(MacBrowserBridgeService bridge)
    {
        // (1) the pure pieces, and a browser that never announces, so the divisor comes from the reply.
        var parsed = MacBrowserBridgeService.TryParseCropDpr("{\"command_id\":\"crop-x\",\"payload\":{\"ok\":true,\"dpr\":1.25}}");
        // The tuple's first item is the command id and the second is the dpr taken from the
        // payload.
        var parsedOk = parsed is { Item1: "crop-x", Item2: 1.25 };
        // For a browser id the bridge has never heard from, the check expects the divisor to be
        // the model ratio 2.0, not primaryScale 1.0.
        var fallback = MacBrowserBridgeService.CropDivisor("never-seen", modelRatio: 2.0, primaryScale: 1.0);
        Check(parsedOk && fallback == 2.0, "crop.parse", $"parsed={parsed} fallback={fallback}");

        // (2) a Chromium-capable browser, with a FakeExtension standing in for the real one.
        using var ext = new FakeExtension();
        // A pairing failure reports FAIL and returns, skipping both the Brave and the Safari
        // cases.
        if (!await ext.PairAsync(bridge.Server.Port)) { Result("FAIL", "crop.pair", "could not pair"); return; }
        await ext.SendAsync(HttpMethod.Post, "poll", "{\"type\":\"poll\"}");  // become the current extension

        // The 20 s token bounds both the fake extension loop and the SelectCropRegionAsync call,
        // so a bridge that never sends the command ends the test instead of hanging it.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        // Acts as the extension. It polls until a select_crop_region command arrives, answers it
        // once, then exits.
        var loop = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                (HttpStatusCode Status, string Body) resp;
                // A send failure ends the loop instead of letting it spin.
                try { resp = await ext.SendAsync(HttpMethod.Post, "poll", "{\"type\":\"poll\"}"); }
                catch { break; }
                // A non-200 poll backs off 100 ms. Other command types are skipped with an
                // immediate re-poll.
                if (resp.Status != HttpStatusCode.OK) { await Task.Delay(100); continue; }
                var cmd = JsonNode.Parse(resp.Body);
                if (cmd?["type"]?.GetValue<string>() != "select_crop_region") continue;
                // The reply echoes commandId back as command_id. With dpr 1.0 the rect should come
                // out unchanged: 1800/1.0 = 1800, 400/1.0 = 400.
                await ext.SendAsync(HttpMethod.Post, "result", System.Text.Json.JsonSerializer.Serialize(new
                {
                    command_id = cmd["commandId"]!.GetValue<string>(),
                    payload = new { ok = true, dpr = 1.0, selected_screen_rect = new { X = 1800, Y = 300, Width = 400, Height = 120 },
                           preview = new { x = 10, y = 20, width = 400, height = 120 } },
                }));
                // Only one command is answered, then the loop stops.
                break;
            }
        });
        // Brave is used so the request goes to the paired extension as a Chromium browser.
        var rect = await ((IBrowserBridge)bridge).SelectCropRegionAsync(new BrowserWindowInfo("Brave Browser", ""), cts.Token);
        // Cancel stops the loop if it is still polling. The catch-all absorbs any fault from
        // awaiting it.
        cts.Cancel(); try { await loop; } catch { }
        // The frame arrives in physical pixels; every consumer wants CSS points — the primary display's
        // backing scale (2.0 here) would give 900,150,200,60 instead.
        Check(rect is { X: 1800, Y: 300, Width: 400, Height: 120 } && ((IBrowserBridge)bridge).LastCropStatus is null,
            "crop.reply-dpr-used", $"rect={rect} lastCropStatus={((IBrowserBridge)bridge).LastCropStatus ?? "(none)"} (primary-scale fallback would give {1800/2.0},{300/2.0} {400/2.0}x{120/2.0})");

        // (3) a WebKit browser: the extension never sees a request, so the no-box must explain WHY.
        var noBox = await ((IBrowserBridge)bridge).SelectCropRegionAsync(
            new BrowserWindowInfo("Safari", ""), CancellationToken.None);
        // LastCropStatus holds the reason left by the most recent SelectCropRegionAsync call. The
        // check below compares it with the exact user-facing text.
        var reason = ((IBrowserBridge)bridge).LastCropStatus;
        Check(noBox is null && reason == "Extension ไม่รองรับเบราว์เซอร์นี้ — กรุณาใช้ Chrome, Brave หรือ Edge",
            "crop.no-box-reason", $"safari → rect={noBox?.ToString() ?? "(none)"} lastCropStatus=\"{reason}\"");
    }

    // ───────────── Vision language hints ───────────
    private void OcrLangs()
    {
        var unknown = MacBrowserRelayHandlers.VisionLanguagesFor(null);
        var ja = MacBrowserRelayHandlers.VisionLanguagesFor("ja");
        var thWithRu = MacBrowserRelayHandlers.VisionLanguagesFor("ru");  // no ru in the candidate table
        // Null and a code missing from the table must both give empty lists, which means Vision
        // auto-detects the language. "ja" must give exactly ja-JP followed by en-US, in that
        // order.
        Check(unknown.Count == 0 && thWithRu.Count == 0 && ja.SequenceEqual(["ja-JP", "en-US"]),
            "ocr.unknown-language-autodetect",
            $"unknown=[{string.Join(',', unknown)}] ru=[{string.Join(',', thWithRu)}] ja=[{string.Join(',', ja)}] (empty = Vision auto-detect)");
    }

    // ───────── patching an app.asar BUNDLE leaves its artifacts outside the bundle ─────────
    private async Task AsarShimAsync()
    {
        // A freshly written asar bundle, flowed through the same ScanAndQuoteAsync a user's
        // "สแกนเกมเพื่อเทรน…" drives.
        var root = Path.Combine(Path.GetTempPath(), "tgt-shim-" + _marker);
        // Builds a minimal bundle: Resources holds app.asar, and an Electron Framework folder
        // holds an icudtl.dat whose contents are three arbitrary bytes.
        var contents = Path.Combine(root, "Shim Tale.app", "Contents");
        Directory.CreateDirectory(Path.Combine(contents, "Resources"));
        Directory.CreateDirectory(Path.Combine(contents, "Frameworks", "Electron Framework.framework", "Resources"));
        File.WriteAllBytes(Path.Combine(contents, "Frameworks", "Electron Framework.framework", "Resources", "icudtl.dat"), [1, 2, 3]);
        var asarPath = Path.Combine(contents, "Resources", "app.asar");
        // The archive packs a package.json, an HTML page, a tyrano script and one .ks scenario
        // with a single dialogue line, so the scan has text to find.
        AsarWriter.WriteToFile(
        [
            new AsarWriter.FileToPack("package.json", Encoding.UTF8.GetBytes("{\"name\":\"shim-tale\",\"main\":\"index.js\"}")),
            new("index.html", Encoding.UTF8.GetBytes("<html><title>Shim Tale</title></html>")),
            new("tyrano/tyrano.js", Encoding.UTF8.GetBytes("// tyrano stub")),
            new("data/scenario/first.ks", Encoding.UTF8.GetBytes("*start\n[cm]\nThe sea is calm tonight.[p]\n[s]\n")),
        ], asarPath);

        // Declared outside the try so the finally block can find the scan output and delete it.
        string? artifacts = null;
        try
        {
            var flow = new MacAsarPatchFlow(_host, _host.Logger.Info);
            await flow.ScanAndQuoteAsync(contents, "general", CancellationToken.None);
            artifacts = flow.ScanFolder;

            // LastShimRoot must be set, and its directory must already be deleted by the time
            // ScanAndQuoteAsync returns.
            var shimGone = flow.LastShimRoot is not null && !Directory.Exists(flow.LastShimRoot);
            // Ordinal prefix checks: the scan folder must sit under DataDirectory/game-patch and
            // not under the temp root holding the bundle.
            var artifactsOutsideBundle = artifacts is not null && !artifacts.StartsWith(root, StringComparison.Ordinal)
                                         && artifacts.StartsWith(Path.Combine(_host.DataDirectory, "game-patch"), StringComparison.Ordinal);
            var bundleUntouched = !Directory.Exists(Path.Combine(contents, ".thaigamepatch")); // .thaigamepatch left the bundle
            // IsBusy being false confirms the flow finished and is not still running.
            var ok = shimGone && artifactsOutsideBundle && bundleUntouched && !flow.IsBusy;
            Check(ok, "asar.shim-deleted-artifacts-outside-bundle",
                $"shim={flow.LastShimRoot} shimGone={shimGone} scanFolder={artifacts} bundleUntouched={bundleUntouched} last=\"{flow.LastStatus?.Title}\"");
        }
        finally
        {
            try { Directory.Delete(root, true); } catch { }
            if (artifacts is not null)
            {
                // Goes two levels up from ScanFolder to the per-original directory named in the
                // inline note, and its parent is the base folder.
                var originalRoot = Path.GetDirectoryName(Path.GetDirectoryName(artifacts))!;  // <base>/<ORIGINAL-HASH>
                try { Directory.Delete(originalRoot, true); } catch { }
                try
                {
                    var macBase = Path.GetDirectoryName(originalRoot)!;
                    // The base folder is removed only when empty, so artifacts from other games
                    // survive.
                    if (Directory.Exists(macBase) && !Directory.EnumerateFileSystemEntries(macBase).Any()) Directory.Delete(macBase);
                }
                catch { }
            }
        }
    }

    // ───── patch jobs: the active job, and cancelling a job the server does not know ─────
    private async Task PatchJobsAsync()
    {
        // Both calls go to the server, so without a session the check is skipped.
        if (!_host.Session.IsAuthenticated) { Result("SKIP", "patch-jobs", "not signed in"); return; }

        // The active job is only logged, not checked, because whether one exists depends on the
        // account.
        var active = await MacPatchJobs.GetActiveAsync(_host, _host.Logger.Info, CancellationToken.None);
        Log($"patch-jobs active={active?.JobId ?? "(none)"} status={active?.Status}");

        // A job the server has never heard of counts as already cleared.
        var (notFoundOk, notFoundMessage) = await MacPatchJobs.CancelAsync(_host, "selftest-missing-" + _marker, _host.Logger.Info);
        // Cancelling a marker-based id the server has no record of must still report ok.
        Check(notFoundOk, "patch-jobs.cancel-404-cleared", $"ok={notFoundOk} message={notFoundMessage}");
    }

    // ──────────────────────── live Avalonia dialog path: confirm + error both reach the screen ────────────────────────
    private async Task DialogUiAsync(string? renpyGame)
    {
        // A window the user is actually looking at: the dialog must attach to IT (Owner).
        var main = new MainWindow(_host);
        // All fixtures for this test live under this root, which the finally block removes.
        var root = Path.Combine(Path.GetTempPath(), "tgt-dialog-" + _marker);
        try
        {
            var inspector = new MacGameInspector(_host.Logger.Info);
            var controller = new MacRenPyHookService(_host, _host.Logger.Info);
            // A minimal Ren'Py layout when no game is given.
            var info = !string.IsNullOrEmpty(renpyGame) ? inspector.Inspect(renpyGame) : null;
            // Also reached when a game path was given but Inspect returned null.
            if (info is null)
            {
                var rpyApp = Path.Combine(root, "Dialog Test.app");
                Directory.CreateDirectory(Path.Combine(rpyApp, "Contents", "Resources", "autorun", "game"));
                Directory.CreateDirectory(Path.Combine(rpyApp, "Contents", "Resources", "autorun", "renpy"));
                File.WriteAllText(Path.Combine(rpyApp, "Contents", "Resources", "autorun", "game", "script.rpyc"), "x");
                // The null-forgiving Inspect assumes this autorun layout, with a game folder
                // holding script.rpyc and a renpy folder, is recognised.
                info = inspector.Inspect(Path.Combine(root, "Dialog Test.app"))!;
            }

            // Opened through the main window's Context. The delays give Avalonia time to open and
            // lay out windows before they are inspected.
            var window = GameIntegrationWindow.Show(main.Context, inspector, controller, info);
            await Task.Delay(800);
            window.ClickForTest("uninstall");            // with nothing installed: asks, then errors — both dialogs get exercised
            await Task.Delay(700);
            // Searches every window in the desktop lifetime. If none is an IntegrationDialog,
            // dialog stays null and the owner check fails.
            var dialog = OpenWindows().OfType<IntegrationDialog>().FirstOrDefault();
            // Owner is the game integration window and the dialog is visible.
            var ownerOk = dialog is not null && dialog.Owner == window && dialog.IsVisible;
            Check(ownerOk, "dialog.owned-by-game-window",
                $"dialog={(dialog is null ? "none" : dialog.Title)} ownerIsGameWindow={dialog?.Owner == window} visible={dialog?.IsVisible}");
            Log("dialog-ui confirm on screen — holding 6 s for a screenshot");
            // Holds the confirm dialog on screen for 6 s, then closes it.
            await Task.Delay(6000);
            dialog?.Close();
            await Task.Delay(400);

            // The active-job card for a job waiting for its upload.
            var job = new ThaiGameTranslator.Api.Models.GamePatchActiveJobSummary(
                "job_selftest", "Tiny Quest", "RPGMakerMZ", "general", "waiting_for_upload",
                0, 0, 0, 0, 12, 0, null, null, null, null, null, null, null, null, null, null);
            // The pause after this lets the card render before its state is read.
            window.ShowActiveJobForTest(job);
            await Task.Delay(300);
            // The card is shown with cancel available and resume off.
            var (cardVisible, cardTitle, resumeOn, resumeText, cancelOn) = window.ActiveJobCardState;
            // Cancel must be available and resume must be off for a job stuck waiting for upload.
            Check(cardVisible && cancelOn && !resumeOn, "dialog.active-job-card-upload-stuck",
                $"visible={cardVisible} title=\"{cardTitle}\" resume={resumeOn} cancel={cancelOn}");
            Log("dialog-ui active-job card on screen — holding 6 s for a screenshot");
            await Task.Delay(6000);
            window.Close();
        }
        finally
        {
            // Closes any IntegrationDialog still open, such as one left by the uninstall flow,
            // before the main window goes.
            foreach (var d in OpenWindows().OfType<IntegrationDialog>().ToList()) d.Close();
            // Services are released before the main window closes.
            main.ReleaseServices();
            main.Close();
            try { Directory.Delete(root, true); } catch { }
        }

        // Outside a classic desktop lifetime there are no windows to list, so the dialog checks
        // fail instead of throwing.
        static IEnumerable<Window> OpenWindows() =>
            Application.Current?.ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop
                ? desktop.Windows
                : Array.Empty<Window>();
    }

    // ──────────────────────── live Ren'Py path: start → bootstrap → heartbeat → translate → overlay ────────────────────────
    private async Task RenPyLiveAsync(string? gamePath)
    {
        // Needs a game path from the command line. Without one the whole live check is skipped.
        if (string.IsNullOrEmpty(gamePath)) { Result("SKIP", "renpy-live", "no game=… argument"); return; }
        var inspector = new MacGameInspector(_host.Logger.Info);
        var info = inspector.Inspect(gamePath);
        // A game whose inspection reports no HookText support fails detection, and the log shows
        // its engine.
        if (info is null || !info.HookText) { Result("FAIL", "renpy-live.detect", "engine=" + info?.Engine); return; }

        var svc = new MacRenPyHookService(_host, _host.Logger.Info);
        var lines = new List<(string Source, string? Translated)>();
        // The handler and every reader lock lines, because the event may be raised off this
        // thread.
        svc.LineTranslated += (s, t) => { lock (lines) lines.Add((s, t)); };
        var started = await svc.StartAsync(info, true);
        Log($"renpy-live started={started} state={svc.State} status=\"{svc.StatusText}\" hook={svc.HookPath} port={svc.Port}");
        // The "restart" argument also exercises RestartGameAsync right after start.
        if (Environment.GetCommandLineArgs().Contains("restart")) { await svc.RestartGameAsync(); }

        // Wait for the game to boot and its first dialogue lines to be translated. A signed-out run with
        // showtest stops as soon as a line has arrived.
        var showTest = Environment.GetCommandLineArgs().Contains("showtest");
        // Waits up to 240 × 500 ms = 120 s for two translated lines.
        for (var i = 0; i < 240; i++)
        {
            await Task.Delay(500);
            lock (lines) { if (lines.Count >= 2) break; }
            if (showTest && !_host.Translator.IsConfigured && svc.LinesReceived >= 1) break;  // got the game's line; skip the wait
        }
        Log($"renpy-live linesReceived={svc.LinesReceived} translated={svc.LinesTranslated} signedIn={_host.Session.IsAuthenticated}");
        (string Source, string? Translated)[] snapshot;
        // Copies the lines under the lock so the checks below see a fixed set.
        lock (lines) snapshot = lines.ToArray();
        var heartbeat = svc.IsHeartbeatReceived;
        // The heartbeat is checked whether or not the translator is configured.
        Check(heartbeat, "renpy-live.heartbeat", $"state={svc.State}");
        if (!_host.Translator.IsConfigured)
        {
            Check(svc.LinesReceived > 0, "renpy-live.lines-received", $"received={svc.LinesReceived} (signed out: translation skipped like Windows cloud_not_configured)");
        }
        else
        {
            // Every line needs a translation containing at least one character in the Thai block
            // U+0E00–U+0E7F. A null translation fails, and so does an empty snapshot.
            Check(snapshot.Length > 0 && snapshot.All(l => l.Translated is not null && l.Translated.Any(c => c is >= '\u0E00' and <= '\u0E7F')),
                "renpy-live.lines", string.Join(" | ", snapshot.Select(l => $"{l.Source} → {l.Translated}")));
        }
        // Billing figures are logged only and not checked.
        Log($"renpy-live billing credits={svc.Billing.CreditsCharged} chars={svc.Billing.TotalBillableChars}");

        // With no game line (signed out), surface a test subtitle, then hold so the overlay and its chrome
        // can be screenshotted.
        if (snapshot.Length == 0 && Environment.GetCommandLineArgs().Contains("showtest"))
        {
            // Shown only when no line arrived and showtest was given, so the overlay has text to
            // screenshot.
            svc.ShowTestLine("ทดสอบ Overlay ของ Hook Text — บทพูดจากเกมจะแสดงตรงนี้");
            await Task.Delay(800);
        }
        // Recorded so a click on the overlay's pin chrome during the hold can be detected.
        var pinnedBefore = _host.Settings.HookOverlayPinned;
        Log($"renpy-live overlay visible={svc.Overlay?.IsSubtitleVisible} chrome={svc.Overlay?.ChromeVisible} strip={svc.Overlay?.ChromeStripGlobalBounds} pinned={pinnedBefore} — holding 15 s for a screenshot / chrome click");
        await Task.Delay(TimeSpan.FromSeconds(15));
        Log($"renpy-live after-hold pinned={_host.Settings.HookOverlayPinned} autoHide={_host.Settings.HookOverlayAutoHideEnabled} visible={svc.Overlay?.IsSubtitleVisible}");
        // A change reports PASS. No change reports nothing, since the hold may pass without anyone
        // clicking.
        if (_host.Settings.HookOverlayPinned != pinnedBefore)
        {
            Result("PASS", "renpy-live.chrome-pin", $"pinned {pinnedBefore} -> {_host.Settings.HookOverlayPinned} (saved to settings)");
            // Put the setting back.
            _host.Settings.HookOverlayPinned = pinnedBefore; _host.SaveSettings();
        }

        // Stops the service with a reason string once the checks are done.
        svc.Stop("selftest_done");
    }

    /// <summary>Sends a raw HTTP request over a plain socket, so the Host header can be anything,
    /// and returns the whole response once the server closes the connection.</summary>
    private static async Task<string> HttpGetRawAsync(int port, string address, string request)
    {
        // There is no timeout here. ReadToEndAsync completes only when the server closes the
        // connection, which is why each request sends Connection: close.
        using var tcp = new System.Net.Sockets.TcpClient();
        await tcp.ConnectAsync(IPAddress.Parse(address), port);
        var stream = tcp.GetStream();
        // ASCII is enough because the request holds only a request line and headers.
        await stream.WriteAsync(Encoding.ASCII.GetBytes(request));
        return await new StreamReader(stream).ReadToEndAsync();
    }
}
