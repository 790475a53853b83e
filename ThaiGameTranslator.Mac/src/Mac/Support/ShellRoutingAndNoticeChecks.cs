/*
 * Runs a self-test of the macOS main window's shell and writes one PASS, FAIL or SKIP line per
 * check to the host logger. RunAsync turns off notice and mascot windows and saves a copy of the
 * window's private command list. It then runs the checks in a fixed order through CheckRun and
 * finally re-registers the saved commands. The routing checks install counting commands under real
 * lane ids, and those stay in place until that restore. Each check uses public hooks, test
 * overrides or reflection to drive the window, and restores in its finally block any shared state
 * it changed, such as context services, ShellUpdateNotice, the download manager or mascot
 * settings. The return value is the number of FAIL lines; SKIP lines are not counted.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.TextFormatting;
using Avalonia.Platform;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Account;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Services.Voice;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Mac.Views.Shell;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Shell self-test: drives the real shell methods of a main window and logs one
/// PASS / FAIL / SKIP line per check. <see cref="RunAsync"/> returns the number of
/// failed checks.
/// </summary>
internal static partial class ShellRoutingAndNoticeChecks
{
    /// <summary>
    /// Binding flags for instance members of any visibility. Every reflection lookup in this file
    /// uses them, because the fields and methods it reaches (_commands, _services, LastNotice's
    /// setter, CloseHintModal, ToggleStartStopAsync) are not all public.
    /// </summary>
    private const System.Reflection.BindingFlags Any = System.Reflection.BindingFlags.Instance
        | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

    /// <summary>Modes whose palette rows and Start/Stop routing are checked.</summary>
    private static readonly string[] Tags =
    {
        "WindowCapture", "Audio", "MeetingRecord", "LiveInterpreter",
        "ScreenReader", "DocumentTranslate", "VideoTranslate",
    };

    /// <summary>
    /// Lane nouns used to build the ids "&lt;lane&gt;.start", "&lt;lane&gt;.stop" and
    /// "&lt;lane&gt;.toggle-start-stop" that the routing checks replace with recorders. There are
    /// five lanes for the seven tags, so some tags share a lane.
    /// </summary>
    private static readonly string[] Lanes = { "capture", "voice", "screen-reader", "document", "video" };

    /// <summary>
    /// A raw command id: a lane noun, a dot, then one word ("document.start",
    /// "screen-reader.stop"). A palette hint must never show one.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex RawId =
        new("^[a-z][a-z-]*\\.[a-z][a-z0-9-]*$",
            System.Text.RegularExpressions.RegexOptions.Compiled);

    /// <summary>
    /// The marker must be at least four characters long. Three download checks take
    /// marker.Substring(0, 4) for their version strings, and a shorter marker would throw inside
    /// those checks, which RunCheckAsync then logs as FAIL.
    /// </summary>
    public static async Task<int> RunAsync(MacAppHost host, MainWindow window, string marker)
    {
        // CheckRun carries the logger, the failure counter and the window for every check, so all
        // checks add to one total.
        var run = new CheckRun(host, window, marker);
        // With notice windows and mascot windows suppressed, the checks can read notices, toasts
        // and mascot state without real windows appearing on screen.
        window.SuppressNoticeWindows = true;
        window.Mascot.SuppressWindows = true;
        // Closes any hint modal that is already open, so the first check does not start under a
        // leftover dialog.
        Invoke(window, "CloseHintModal", false);
        // The routing checks swap lane, voice and hook commands for counters; the real ones are
        // put back once the checks are done.
        var real = ((List<(string Id, string Title, Func<Task> Run)>)typeof(MainWindow).GetField("_commands", Any)!.GetValue(window)!).ToList();
        // Order matters. The routing checks leave recorder commands registered under lane ids
        // until the restore below, so any check placed after them runs against those recorders
        // rather than the real lane commands.
        await run.RunCheckAsync("opened-once", run.OpenedOnceAsync);
        await run.RunCheckAsync("palette-lanes", run.PaletteLanesAsync);
        await run.RunCheckAsync("start-routing", run.StartRoutingAsync);
        await run.RunCheckAsync("toggle-notices", run.ToggleNoticesAsync);
        await run.RunCheckAsync("voice-state-fallback", run.VoiceStateFallbackAsync);
        await run.RunCheckAsync("start-missing", run.StartMissingAsync);
        await run.RunCheckAsync("start-toggle-fallback", run.StartToggleFallbackAsync);
        await run.RunCheckAsync("download-strip", run.DownloadStripAsync);
        await run.RunCheckAsync("update-prompt-waits", run.UpdatePromptWaitsAsync);
        await run.RunCheckAsync("download-quick-resume", run.DownloadQuickResumeAsync);
        await run.RunCheckAsync("mascot-brief", run.MascotBriefAsync);
        await run.RunCheckAsync("notice-card", run.NoticeCardAsync);
        await run.RunCheckAsync("app-menu", run.AppMenuAsync);
        await run.RunCheckAsync("ui-font", run.UiFontAsync);
        await run.RunCheckAsync("mascot-sprite", run.MascotSpriteAsync);
        await run.RunCheckAsync("mascot-compact", run.MascotCompactAsync);
        // The checks rely on a second RegisterCommand with the same id replacing the earlier one.
        // Re-registering every saved entry here therefore puts the real delegates back over the
        // counters.
        foreach (var c in real) ((IShell)window).RegisterCommand(c.Id, c.Title, c.Run);
        // Only checks that passed false to Check are counted; skipped checks add nothing.
        return run.failures;
    }

    /// <summary>
    /// A settable voice-session state. Each Set raises Changed, even when the running value stays
    /// the same.
    /// </summary>
    internal sealed class FakeVoiceState : Mac.Shell.IVoiceSessionState
    {
        /// <summary>
        /// Only Set changes the value; it starts out false.
        /// </summary>
        public bool IsRunning { get; private set; }
        public event Action? Changed;
        public void Set(bool running)
        {
            IsRunning = running;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// A capture target whose display name and window title both return Name. Setting Name to null
    /// makes the shell see no picked target, as ToggleNoticesAsync does later. Its Changed event
    /// has empty accessors, so subscribers are never notified.
    /// </summary>
    internal sealed class FakeTarget : Mac.Services.Voice.ICaptureTargetInfo
    {
        public string? Name;
        public string? SelectedDisplayName => Name;
        public string? SelectedWindowTitle => Name;
        /// <summary>
        /// No window id is ever reported; only the name matters to the routing that is checked.
        /// </summary>
        public long? SelectedWindowId => null;
        public event Action? Changed { add { } remove { } }
    }

    /// <summary>
    /// Moves a window's content into a frame on the main shell, renders it to a PNG
    /// and detaches it again. Returns the file, or "-" when the window has no content.
    /// </summary>
    private static string RenderDetached(MainWindow host, Window window, string file, Size size)
    {
        // A window whose Content is not a Control cannot be measured or rendered, so "-" is
        // returned in place of a file path.
        if (window.Content is not Control card) return "-";
        // The card is detached from its window first, because an Avalonia control can have only
        // one parent and the frame below takes it as a child.
        window.Content = null;
        var frame = new Border
        {
            Width = size.Width,
            Height = size.Height,
            Child = card,
            Background = Avalonia.Media.Brushes.Transparent
        };
        // Large row and column spans keep the frame from being squeezed into a single cell of the
        // shell grid.
        Grid.SetColumnSpan(frame, 8);
        Grid.SetRowSpan(frame, 8);
        // Attaching the frame to the live shell puts the card in a visual tree, so it picks up the
        // window's styles and resources before it is rendered.
        host.MainShell.Children.Add(frame);
        try {
            // Renders are taken at full opacity.
            card.Opacity = 1;
            // Measure and Arrange are called explicitly at the requested size, because no layout
            // pass runs between adding the frame and rendering it.
            frame.Measure(size);
            frame.Arrange(new Avalonia.Rect(size));
            // At 96 DPI one device-independent unit is one pixel, so for example a 248×190 size
            // gives a 248×190 PNG.
            using var bitmap = new Avalonia.Media.Imaging.RenderTargetBitmap(
                new Avalonia.PixelSize((int)size.Width, (int)size.Height),
                new Avalonia.Vector(96, 96));
            bitmap.Render(frame);
            bitmap.Save(file);
            return file;
        }
        finally {
            // The frame is removed and the card released even when rendering throws. The source
            // window is left with no content, which callers must allow for.
            host.MainShell.Children.Remove(frame);
            frame.Child = null;
        }
    }

    /// <summary>
    /// Maps a nullable bool for evidence text: true gives "yes", false gives "no", and null gives
    /// "unknown".
    /// </summary>
    private static string Tri(bool? value) => value.HasValue ? value.Value ? "yes" : "no" : "unknown";

    /// <summary>Polls every 50 ms until <paramref name="done"/> holds or the cap runs out.</summary>
    private static async Task<bool> WaitReadyAsync(Func<bool> done, int ms)
    {
        // Example: with ms = 3000 the loop sleeps at most 60 times. It stops early once done()
        // holds, and done() is evaluated once more after the loop, so the final state is returned
        // even when the cap runs out.
        for (var waited = 0; waited < ms && !done(); waited += 50)
            await Task.Delay(50);
        return done();
    }

    /// <summary>Calls a method by name via reflection, matched on argument count.</summary>
    private static object? Invoke(object target, string method, params object[] args)
    {
        // Overloads are told apart only by argument count, never by type. First throws when
        // nothing matches, and RunCheckAsync turns that into a FAIL.
        var m = target.GetType().GetMethods(Any)
            .First(x => x.Name == method && x.GetParameters().Length == args.Length);
        return m.Invoke(target, args);
    }

    /// <summary>Lets queued UI work run once.</summary>
    internal static Task SettleAsync() =>
        Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background).GetTask();

    /// <summary>
    /// A struct, so Step must take it by ref. The Steps list is a shared reference, but a copied Ok
    /// flag would lose its update.
    /// </summary>
    private struct StepLog
    {
        public List<string> Steps;
        public bool Ok;
    }

    private static void Step(bool cond, string what, ref StepLog log)
    {
        // A failed step stays in the list with a "WRONG " prefix. The &= means a single false
        // keeps Ok false from then on.
        log.Steps.Add((cond ? "" : "WRONG ") + what);
        log.Ok &= cond;
    }

    private sealed partial class CheckRun
    {
        /// <summary>
        /// The host's logger; every Check line goes through it.
        /// </summary>
        private readonly AppLogger log;
        /// <summary>
        /// Raised only by a check reported with pass == false.
        /// </summary>
        internal int failures;
        private readonly MainWindow window;
        /// <summary>
        /// The same window seen through its IShell interface, for SelectMode, RegisterCommand,
        /// Commands and ConfirmAsync.
        /// </summary>
        private readonly IShell shell;
        private readonly MacAppHost host;
        private readonly string marker;

        internal CheckRun(MacAppHost host, MainWindow window, string marker)
        {
            this.window = window;
            this.host = host;
            this.marker = marker;
            log = host.Logger;
            failures = 0;
            shell = window;
        }

        /// <summary>
        /// A null pass logs SKIP, true logs PASS and false logs FAIL. The evidence goes through
        /// MacLogPrivacy.Scrub before it is written.
        /// </summary>
        internal void Check(string name, bool? pass, string evidence)
        {
            log.Info($"[mac-shell] check {name}: {(!pass.HasValue ? "SKIP" : pass.Value ? "PASS" : "FAIL")} {MacLogPrivacy.Scrub(evidence)}");
            if (pass == false)
                failures++;
        }

        /// <summary>
        /// Each check reports itself through Check under its own name. The name given here is used
        /// only when the check throws, so a check that returns without calling Check leaves no line
        /// at all.
        /// </summary>
        internal async Task RunCheckAsync(string name, Func<Task> check)
        {
            try
            {
                await check();
            }
            catch (Exception ex)
            {
                // The exception type and message become the evidence of a FAIL line, and the
                // remaining checks still run.
                Check(name, false, "threw " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Start-up work must run once even though Opened is raised again each time the window is
        /// shown again.
        /// </summary>
        internal async Task OpenedOnceAsync()
        {
            var runs = 0;
            // The override counts start-up runs in place of doing the real start-up work.
            window.OpenedStartupOverrideForTest = () => runs++;
            window.OnWindowOpened();
            window.OnWindowOpened();
            window.OnWindowOpened();
            // Settling lets any deferred start-up work run before the counts are read.
            await SettleAsync();
            // Both the local counter and the window's own OpenedStartupRuns must be 1 after three
            // Opened events.
            Check("opened-once", runs == 1 && window.OpenedStartupRuns == 1,
                $"Opened raised 3× (first show + 2 re-shows after a pick) → start-up work ran {runs}× (want 1; tap / tray / permission check / maximise not repeated)");
        }

        /// <summary>
        /// For every mode this checks the command-palette rows: no hint may look like a raw command
        /// id, no row may belong to another lane, no direct run command may be listed, there must
        /// be exactly one Start row and one Stop row, and the debug-capture row must not appear.
        /// </summary>
        internal async Task PaletteLanesAsync()
        {
            var lines = new List<string>();
            var ok = true;
            foreach (var tag in Tags)
            {
                shell.SelectMode(tag);
                var lane = MainWindow.LaneFor(tag);
                var rows = window.BuildShellCommands();
                var raw = rows.Where(r => RawId.IsMatch(r.Hint)).Select(r => r.Title + "/" + r.Hint).ToList();
                // A row counts as foreign when its id belongs to a lane other than the selected
                // mode's lane. The two capture ids named here are allowed in every mode.
                var foreign = rows
                    .Where(r => r.Id is { } id && MainWindow.ModeLaneOf(id) is { } owner && owner != lane
                                && id is not ("capture.restart-hotkeys" or "capture.toggle-mascot"))
                    .Select(r => r.Id).ToList();
                // Lane run ids must not appear as rows; Start and Stop are reached only through
                // the single titled rows counted next.
                var runIds = rows.Where(r => r.Id is { } id && MainWindow.IsRunCommand(id)).Select(r => r.Id).ToList();
                var starts = rows.Count(r => r.Title == "เริ่มแปล");
                var stops = rows.Count(r => r.Title == "หยุด");
                // The check requires this row to be absent whatever the role. The evidence records
                // the signed-in role so a failure can be read against it.
                var debugCapture = rows.Any(r => r.Id == "capture.debug-capture");
                var good = raw.Count == 0 && foreign.Count == 0 && runIds.Count == 0 && starts == 1 && stops == 1 && !debugCapture;
                ok &= good;
                lines.Add($"{tag}:rows={rows.Count} start={starts} stop={stops}"
                          + (raw.Count > 0 ? " RAW=[" + string.Join(",", raw) + "]" : "")
                          + (foreign.Count > 0 ? " FOREIGN=[" + string.Join(",", foreign) + "]" : "")
                          + (runIds.Count > 0 ? " RUNIDS=[" + string.Join(",", runIds) + "]" : "")
                          + (debugCapture ? " DEBUG-CAPTURE" : ""));
            }
            // Returns to capture mode and keeps the first six id→hint pairs as sample evidence.
            shell.SelectMode("WindowCapture");
            var hints = window.BuildShellCommands().Where(r => r.Id != null).Select(r => r.Id + "→" + r.Hint).Take(6);
            await SettleAsync();
            var ceo = string.Equals(host.Session.CurrentUser?.Role, "ceo", StringComparison.OrdinalIgnoreCase);
            Check("palette-lanes", ok, string.Join(" ", lines)
                + $" | capture hints: {string.Join("; ", hints)} | signed-in role={host.Session.CurrentUser?.Role ?? "-"} (debug capture listed only for ceo; ceo now={ceo})");
        }

        /// <summary>
        /// Every lane's start and stop ids are replaced with counters. Pressing the titled Start or
        /// Stop row must then bump exactly one counter, the one for the selected mode's lane and
        /// verb. Example: under DocumentTranslate, Start must move only "document.start" from 0 to
        /// 1.
        /// </summary>
        internal async Task StartRoutingAsync()
        {
            var ran = new Dictionary<string, int>();
            foreach (var lane in Lanes)
            {
                foreach (var verb in new[] { "start", "stop" })
                {
                    var id = lane + "." + verb;
                    // Each counter starts at zero, so the diff below can compare against every id.
                    ran[id] = 0;
                    // The lambda captures id from this iteration's declaration, so each delegate
                    // counts its own id.
                    shell.RegisterCommand(id, id, () =>
                    {
                        ran[id]++;
                        return Task.CompletedTask;
                    });
                }
            }
            var bad = new List<string>();
            var seen = new List<string>();
            foreach (var tag in Tags)
            {
                shell.SelectMode(tag);
                var lane = MainWindow.LaneFor(tag);
                foreach (var verb in new[] { "start", "stop" })
                {
                    // The counters are copied before each press, and the diff after the press
                    // names exactly the ids that ran.
                    var before = ran.ToDictionary(kv => kv.Key, kv => kv.Value);
                    // First throws if the mode shows no Start or Stop row, and RunCheckAsync logs
                    // that as a FAIL.
                    await window.BuildShellCommands().First(r => r.Title == (verb == "start" ? "เริ่มแปล" : "หยุด")).Run();
                    var changed = ran.Where(kv => kv.Value != before[kv.Key]).Select(kv => kv.Key).ToList();
                    seen.Add($"{tag}.{verb}→{string.Join("+", changed)}");
                    // Zero runs, two runs, or a run of another lane's command all count as wrong.
                    if (changed.Count != 1 || changed[0] != lane + "." + verb)
                        bad.Add($"{tag} {verb} ran [{string.Join(",", changed)}]");
                }
            }
            // Closes any hint modal that the presses opened.
            Invoke(window, "CloseHintModal", false);
            await SettleAsync();
            Check("start-routing", bad.Count == 0,
                (bad.Count == 0 ? "" : "WRONG: " + string.Join("; ", bad) + " | ") + string.Join(" ", seen));
        }

        /// <summary>
        /// Drives the hotkey and tray Start/Stop entry with faked running state and checks, for
        /// each case, the chosen route, the notice, the commands that ran and the tray label.
        /// </summary>
        internal async Task ToggleNoticesAsync()
        {
            var evidence = new List<string>();
            var ok = true;
            var ran = new List<string>();
            foreach (var lane in Lanes)
            {
                foreach (var verb in new[] { "start", "stop", "toggle-start-stop" })
                {
                    var id = lane + "." + verb;
                    // Recorders append their id to a list, so the order and number of runs can be
                    // compared as a "+"-joined string.
                    shell.RegisterCommand(id, id, () =>
                    {
                        ran.Add(id);
                        return Task.CompletedTask;
                    });
                }
            }
            shell.RegisterCommand("integrations.hook-text-stop", "integrations.hook-text-stop", () =>
            {
                ran.Add("integrations.hook-text-stop");
                return Task.CompletedTask;
            });
            // With these overrides the window reads lane and hook running state from local
            // variables, not from real sessions. Both are set back to null in the finally block.
            var hookRunning = false;
            window.HookTextRunningOverrideForTest = () => hookRunning;
            var running = new Dictionary<string, bool>();
            window.LaneRunningOverrideForTest = name => running.TryGetValue(name, out var on) && on;

            // Marks at most one lane as running, selects the mode, reads the tray label, presses
            // toggle, and compares the results. The label must read Stop only when capture is the
            // running lane. Example: DocumentTranslate with "document" running still expects
            // start:document.start and a Start label.
            async Task Expect(string tag, string? runningLane, string wantRoute, string wantNotice, string wantRan, string source = "legacy ⌃⇧T")
            {
                running.Clear();
                if (runningLane != null)
                    running[runningLane] = true;
                shell.SelectMode(tag);
                ran.Clear();
                // The label is read before the press, so it reflects the state the user saw when
                // pressing.
                var label = window.StartStopWouldStop() ? "Stop" : "Start";
                var (route, notice) = await ToggleAsync(source);
                var good = route == wantRoute && notice == wantNotice && string.Join("+", ran) == wantRan
                           && label == (runningLane == "capture" ? "Stop" : "Start");
                ok &= good;
                evidence.Add($"{tag}{(runningLane == null ? "" : "[" + runningLane + " running]")}: label={label} → {route} notice={notice ?? "-"} ran=[{string.Join("+", ran)}]{(good ? "" : $" WANT {wantRoute}/{wantNotice}/[{wantRan}]")}");
            }

            // The current target is saved so it can be put back. The fake has a name, so the shell
            // treats a target as picked.
            var targetBefore = window.Context.Get<ICaptureTargetInfo>();
            var target = new FakeTarget { Name = "[อัตโนมัติ] หน้าจอที่กำลังใช้งาน" };
            window.Context.Register<ICaptureTargetInfo>(target);
            try
            {
                // In capture mode the capture lane's own toggle handles both cases; only the
                // notice tells whether it started or stopped.
                await Expect("WindowCapture", null, "capture.toggle-start-stop", "Started", "capture.toggle-start-stop", "legacy ⌃⇧T");
                await Expect("WindowCapture", "capture", "capture.toggle-start-stop", "Stopped", "capture.toggle-start-stop", "tray");
                // When capture runs behind another mode, the press stops capture, through
                // capture.stop, before anything else.
                await Expect("DocumentTranslate", "capture", "stop-capture-behind", "Stopped", "capture.stop", "legacy ⌃⇧T");
                await Expect("DocumentTranslate", null, "start:document.start", "Started", "document.start", "tray");
                await Expect("DocumentTranslate", "document", "start:document.start", "Started", "document.start", "legacy ⌃⇧T");
                await Expect("VideoTranslate", "video", "start:video.start", "Started", "video.start", "legacy ⌃⇧T");
                await Expect("ScreenReader", "screen-reader", "start:screen-reader.start", "Started", "screen-reader.start", "legacy ⌃⇧T");
                await Expect("Audio", "voice", "start:voice.start", "Started", "voice.start", "legacy ⌃⇧T");
                await Expect("MeetingRecord", "voice", "start:voice.start", "Started", "voice.start", "tray");
                await Expect("LiveInterpreter", null, "start:voice.start", "Started", "voice.start", "legacy ⌃⇧T");
                // Screen reader is an exception: with capture running, the press routes to
                // screen-reader.stop.
                await Expect("ScreenReader", "capture", "stop:screen-reader.stop", "Stopped", "screen-reader.stop", "legacy ⌃⇧T");
                // While hook text is running, the press stops the hook in both the document and
                // capture modes. The flag is cleared again after these two cases.
                hookRunning = true;
                await Expect("DocumentTranslate", "capture", "stop:integrations.hook-text-stop", "Stopped", "integrations.hook-text-stop", "legacy ⌃⇧T");
                await Expect("WindowCapture", "capture", "stop:integrations.hook-text-stop", "Stopped", "integrations.hook-text-stop", "tray");
                hookRunning = false;

                // A lane whose start command keeps running: Started must show before it ends.
                foreach (var (tag, id) in new[] { ("DocumentTranslate", "document.start"), ("VideoTranslate", "video.start") })
                {
                    running.Clear();
                    shell.SelectMode(tag);
                    var job = new TaskCompletionSource();
                    shell.RegisterCommand(id, id, async () =>
                    {
                        ran.Add(id);
                        await job.Task;
                    });
                    ran.Clear();
                    // LastNotice is cleared through reflection, so the "Started" read below can
                    // only come from this press.
                    typeof(MainWindow).GetProperty("LastNotice", Any)!.SetValue(window, null);
                    // The toggle is not awaited here. Its task must still be pending when the
                    // notice is read.
                    var toggle = (Task)Invoke(window, "ToggleStartStopAsync", "legacy ⌃⇧T")!;
                    await SettleAsync();
                    var noticeDuring = window.LastNotice;
                    var pending = !toggle.IsCompleted;
                    var flagged = window.StartedNoticeBeforeRunCompleted;
                    // Releasing the job and awaiting the toggle make sure the command has finished
                    // before its recorder is swapped.
                    job.SetResult();
                    await toggle;
                    await SettleAsync();
                    // Puts back the immediate recorder, so later Expect calls run it without
                    // waiting on this job.
                    shell.RegisterCommand(id, id, () =>
                    {
                        ran.Add(id);
                        return Task.CompletedTask;
                    });
                    var good = noticeDuring == "Started" && pending && flagged
                               && string.Join("+", ran) == id && window.LastNotice == "Started";
                    ok &= good;
                    evidence.Add($"{tag}[long job]: notice while the job runs={noticeDuring ?? "-"} job_still_running={pending} ran=[{string.Join("+", ran)}]{(good ? "" : " WANT Started before the job ends")}");
                }

                // With a null name no target is picked. Each mode must then route to no-target,
                // ask the user to pick a window, and run nothing.
                target.Name = null;
                foreach (var tag in new[] { "WindowCapture", "DocumentTranslate", "Audio", "ScreenReader" })
                    await Expect(tag, null, "no-target", "เลือกหน้าต่างก่อนเริ่ม", "", "legacy ⌃⇧T");
                // The status bar must show the exact hotkey message for a missing target.
                var status = window.ShellStatusText.Text;
                ok &= status == "Hotkey: ยังไม่ได้เลือกหน้าต่างเป้าหมาย";
                evidence.Add("no target status=\"" + status + "\"");
                // Stopping needs no target: with capture running behind, the press still reaches
                // capture.stop.
                await Expect("DocumentTranslate", "capture", "stop-capture-behind", "Stopped", "capture.stop", "legacy ⌃⇧T");
            }
            finally
            {
                window.LaneRunningOverrideForTest = null;
                window.HookTextRunningOverrideForTest = null;
                // The saved target is registered again only if there was one. Otherwise the fake
                // stays registered.
                if (targetBefore != null)
                    window.Context.Register<ICaptureTargetInfo>(targetBefore);
                Invoke(window, "CloseHintModal", false);
            }
            Check("toggle-notices", ok, string.Join(" | ", evidence));
        }

        /// <summary>Presses Start/Stop through the hotkey entry point and returns the chosen route and notice.</summary>
        internal async Task<(string? Route, string? Notice)> ToggleAsync(string source = "legacy ⌃⇧T")
        {
            // LastNotice is cleared so a notice from an earlier press cannot satisfy this one.
            typeof(MainWindow).GetProperty("LastNotice", Any)!.SetValue(window, null);
            // The result is awaited only if the invoked method returns a Task.
            if (Invoke(window, "ToggleStartStopAsync", source) is Task toggle)
                await toggle;
            await SettleAsync();
            return (window.LastStartStopRoute, window.LastNotice);
        }

        /// <summary>
        /// With IVoiceSessionState removed from the context, the voice lane's running state must
        /// come from the voice view's Stop button. Even then a press must start voice, not stop it.
        /// </summary>
        internal async Task VoiceStateFallbackAsync()
        {
            // The context's private service dictionary and its gate object are read through
            // reflection, and the entry is removed while holding that gate.
            var services = (Dictionary<Type, object>)typeof(ShellContext).GetField("_services", Any)!.GetValue(window.Context)!;
            var gate = typeof(ShellContext).GetField("_servicesGate", Any)!.GetValue(window.Context)!;
            object? voiceStateBefore;
            lock (gate)
            {
                services.TryGetValue(typeof(IVoiceSessionState), out voiceStateBefore);
                services.Remove(typeof(IVoiceSessionState));
            }
            // Uses the Stop button of the first voice view; its enabled state stands in for a
            // running session.
            var voiceStop = window.Views.OfType<VoiceModeView>().First().FindControl<Button>("StopButton")!;
            var stopEnabledBefore = voiceStop.IsEnabled;
            var ran = new List<string>();
            shell.RegisterCommand("voice.start", "voice.start", () =>
            {
                ran.Add("start");
                return Task.CompletedTask;
            });
            shell.RegisterCommand("voice.stop", "voice.stop", () =>
            {
                ran.Add("stop");
                // The stop recorder disables the button, so a wrong stop also shows up as "session
                // still on" being false.
                voiceStop.IsEnabled = false;
                return Task.CompletedTask;
            });
            shell.RegisterCommand("voice.toggle-start-stop", "voice.toggle-start-stop", () =>
            {
                ran.Add("toggle");
                return Task.CompletedTask;
            });
            var targetBefore = window.Context.Get<ICaptureTargetInfo>();
            window.Context.Register<ICaptureTargetInfo>(new FakeTarget { Name = "[อัตโนมัติ] หน้าจอที่กำลังใช้งาน" });
            try
            {
                shell.SelectMode("Audio");
                await SettleAsync();
                // The button is enabled after the mode switch has settled, so it is on when the
                // running state is read.
                voiceStop.IsEnabled = true;
                // Expected results: voice is seen as running and listed as busy, yet the tray
                // label stays Start.
                var voiceRunning = window.LaneRunning("voice");
                var busy = window.BusyLanes();
                var wouldStop = window.StartStopWouldStop();
                var (route, notice) = await ToggleAsync("legacy ⌃⇧T");
                // Only "start" may have run, and the button must still be enabled after the press.
                Check("voice-state-fallback",
                    voiceRunning == true && busy.Contains("voice") && !wouldStop && route == "start:voice.start"
                    && notice == "Started" && string.Join(",", ran) == "start" && voiceStop.IsEnabled,
                    $"IVoiceSessionState unregistered (was {(voiceStateBefore == null ? "not registered" : "registered — removed for this check")}); voice หยุด on → "
                    + $"voice running={Tri(voiceRunning)} busy lanes=[{string.Join(",", busy)}] tray label={(wouldStop ? "Stop" : "Start")} "
                    + $"⌃⇧T→{route} ran=[{string.Join(",", ran)}] notice={notice ?? "-"} session still on={voiceStop.IsEnabled} "
                    + "(want running + App Nap sees it, Start label, voice.start + Started, never a stop)");
            }
            finally
            {
                voiceStop.IsEnabled = stopEnabledBefore;
                // The voice state is put back only if one was registered before; otherwise the
                // entry stays absent.
                if (voiceStateBefore != null)
                {
                    lock (gate)
                    {
                        services[typeof(IVoiceSessionState)] = voiceStateBefore;
                    }
                }
                if (targetBefore != null)
                    window.Context.Register<ICaptureTargetInfo>(targetBefore);
            }
        }

        /// <summary>
        /// Uses a fresh probe window, which holds only the commands the build registers and none of
        /// the fakes on the main window.
        /// </summary>
        internal async Task StartMissingAsync()
        {
            var fresh = new MainWindow(host) { ProbeMode = true, SuppressNoticeWindows = true };
            try
            {
                fresh.Mascot.SuppressWindows = true;
                IShell freshShell = fresh;
                freshShell.SelectMode("VideoTranslate");
                // Item1 is the command id. If video registers a start or toggle, the
                // missing-command path cannot be reached and the check is skipped.
                var hasVideoStart = freshShell.Commands.Any(c => c.Item1 is "video.start" or "video.toggle-start-stop");
                var route = hasVideoStart
                    ? "(video lane registers its start — missing path not reachable)"
                    : await fresh.StartActiveModeAsync("selftest");
                var status = fresh.ShellStatusText.Text ?? "";
                if (hasVideoStart)
                {
                    Check("start-missing", null, route);
                    return;
                }
                // StartActiveModeAsync must return "missing:video", and the status bar must show
                // the cannot-start message.
                Check("start-missing",
                    route == "missing:video" && status.Contains("ยังเริ่มจากคำสั่งนี้ไม่ได้", StringComparison.Ordinal),
                    $"video with no video.start → route={route} status=\"{status}\" (lane run ids the real lanes registered in this build: "
                    + string.Join(",", freshShell.Commands.Select(c => c.Item1).Where(MainWindow.IsRunCommand)) + ")");
            }
            finally
            {
                // The fresh window's services are released even when the check throws.
                fresh.ReleaseServices();
            }
        }

        /// <summary>
        /// Covers a lane that has only a toggle command. Start must fall back to the toggle, but
        /// Stop with unknown state must not use it.
        /// </summary>
        internal async Task StartToggleFallbackAsync()
        {
            var fresh = new MainWindow(host) { ProbeMode = true, SuppressNoticeWindows = true };
            try
            {
                fresh.Mascot.SuppressWindows = true;
                IShell freshShell = fresh;
                freshShell.SelectMode("VideoTranslate");
                // If video has real start or stop commands, the fallback cannot be reached and the
                // check is skipped.
                if (freshShell.Commands.Any(c => c.Item1 is "video.start" or "video.stop"))
                {
                    Check("start-toggle-fallback", null, "the video lane registers video.start / video.stop in this build — fallback not reachable");
                    return;
                }
                var toggles = 0;
                freshShell.RegisterCommand("video.toggle-start-stop", "video.toggle-start-stop", () =>
                {
                    toggles++;
                    return Task.CompletedTask;
                });
                // Start must return the toggle id and bump the counter to 1. The toggle count must
                // still be 1 after Stop, and Stop must return a different route.
                var start = await fresh.StartActiveModeAsync("selftest");
                var afterStart = toggles;
                var stop = await fresh.StopActiveModeAsync("selftest");
                // Closes any modal that the stop path opened on the fresh window.
                Invoke(fresh, "CloseHintModal", false);
                Check("start-toggle-fallback",
                    start == "video.toggle-start-stop" && afterStart == 1 && toggles == 1 && stop != "video.toggle-start-stop",
                    $"เริ่มแปล→{start} (toggles={afterStart}) หยุด with unknown state→{stop} (toggles={toggles}, want 1)");
            }
            finally
            {
                fresh.ReleaseServices();
            }
        }

        /// <summary>
        /// Leaves any real pending update or download alone. Otherwise it walks the update strip
        /// through downloading, the panel, pause, resume, verify, install prompt, later, dismiss,
        /// and cancel-while-downloading, counting three transfers: the first, the resumed one and
        /// the second download.
        /// </summary>
        internal async Task DownloadStripAsync()
        {
            if (ShellUpdateNotice.Ready != null)
            {
                Check("download-strip", null, "a real downloaded update is waiting (" + ShellUpdateNotice.Ready.Path + ") — left alone");
                return;
            }
            var manager = MacDownloadManager.For(host);
            if (manager.Tasks.Count > 0)
            {
                Check("download-strip", null, "a real download is in flight in this process — left alone");
                return;
            }
            // RunContinuationsAsynchronously keeps TrySetResult from running the transfer's
            // continuation inline on the test's thread.
            var gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var transfers = 0;
            // The lambda reads the captured gate variable each time it runs, so reassigning gate
            // below changes what a later transfer waits on.
            manager.TransferOverride = async (task, progress, ct) =>
            {
                transfers++;
                // A first transfer reports 500 of 1000 bytes, which the strip shows as 50%. A
                // resumed one reports the bytes already read.
                progress.Report((task.BytesRead > 0 ? task.BytesRead : 500L, 1000L));
                // Cancellation from pause or cancel cancels the gate, so the waiting transfer
                // ends.
                using (ct.Register(() => gate.TrySetCanceled()))
                {
                    var verified = await gate.Task;
                    // Once verified, the file is written with no token, so the write cannot be cut
                    // short.
                    await File.WriteAllTextAsync(task.TargetPath, "selftest", CancellationToken.None);
                    progress.Report((1000L, 1000L));
                    return verified;
                }
            };
            window.AttachDownloads();
            string? path = null;
            try
            {
                var version = "9.9.9-selftest" + marker.Substring(0, 4);
                // The ".invalid" host is a reserved name and never resolves. The override supplies
                // every transfer in any case.
                var download = manager.StartUpdate("https://example.invalid/CyvoVik-latest.dmg", version, null, 1000L);
                path = download.TargetPath;
                // The short delay lets the transfer start and report its progress before the strip
                // is read.
                await Task.Delay(80);
                await SettleAsync();
                var downloading = window.ShellUpdateStrip.IsVisible ? window.ShellUpdateStripText.Text : "(hidden)";
                var bar = window.ShellUpdateStripBar.Value;
                // Clicking the strip must open the download panel with pause and cancel rows.
                window.UpdateStripClicked();
                await SettleAsync();
                var panelShown = window.ShellDownloadPanel.IsVisible;
                var rows = string.Join(" ", window.DownloadPanelRows);

                manager.Pause(download);
                await Task.Delay(50);
                await SettleAsync();
                var paused = window.ShellUpdateStripText.Text;
                var pausedRows = string.Join(" ", window.DownloadPanelRows);

                // The pause cancelled the previous gate, so the resumed transfer needs a fresh
                // one.
                gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                manager.Resume(download);
                await Task.Delay(50);
                // Completing the gate with true marks the download as verified, which should raise
                // the install prompt.
                gate.TrySetResult(true);
                await Task.Delay(120);
                await SettleAsync();
                var prompt = window.HintModalHost.IsVisible ? window.HintModalTitle.Text : "(no prompt)";
                // Cancel on the install prompt means "later": the strip must switch to the ready
                // text and keep the path.
                window.HintModalCancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await SettleAsync();
                var later = window.ShellUpdateStrip.IsVisible ? window.ShellUpdateStripText.Text : "(hidden)";
                var readyPath = ShellUpdateNotice.Ready?.Path;
                // Closing the strip must clear the ready update.
                window.ShellUpdateStripClose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await SettleAsync();
                var cleared = !window.ShellUpdateStrip.IsVisible;

                gate = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var second = manager.StartUpdate("https://example.invalid/CyvoVik-latest.dmg", version + "b", null, 1000L);
                await Task.Delay(60);
                // A partial file is written at the second target path so the check can see that
                // cancelling deletes it.
                await File.WriteAllTextAsync(second.TargetPath, "partial");
                // Closing the strip while the second download runs must cancel it, remove the
                // task, delete the file and hide the strip.
                window.ShellUpdateStripClose.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(60);
                await SettleAsync();
                var cancelled = manager.Tasks.Count == 0 && !File.Exists(second.TargetPath) && !window.ShellUpdateStrip.IsVisible;

                // StartsWith lets the downloading text carry more after the percentage. The bar
                // must read 50 within 0.5.
                var pass = (downloading?.StartsWith("⬇ CyvoVik " + version + " — 50%", StringComparison.Ordinal) ?? false)
                           && Math.Abs(bar - 50) < 0.5 && panelShown
                           && rows.Contains("[หยุด]") && rows.Contains("[ยกเลิก]")
                           && paused == "⬇ CyvoVik " + version + " — หยุดชั่วคราว" && pausedRows.Contains("[ต่อ]")
                           && prompt == "พร้อมติดตั้งอัปเดต" && later == "⬇ CyvoVik " + version + " — พร้อมติดตั้ง"
                           && readyPath == path && cleared && cancelled && transfers == 3;
                Check("download-strip", pass,
                    $"downloading=\"{downloading}\" bar={bar:0} click→panel={panelShown} rows=[{rows}] | paused=\"{paused}\" rows=[{pausedRows}] "
                    + $"| resume→verified→prompt=\"{prompt}\" later→strip=\"{later}\" ✕→cleared={cleared} | ✕ while downloading→cancelled+partial deleted={cancelled} transfers={transfers} (want 3)");
            }
            finally
            {
                manager.TransferOverride = null;
                // Cancels every download still listed, then clears the shared notice and removes
                // the file, ignoring delete errors.
                foreach (var leftover in manager.Tasks)
                    manager.Cancel(leftover);
                ShellUpdateNotice.Clear();
                if (path != null)
                {
                    try { File.Delete(path); } catch { }
                }
                Invoke(window, "CloseHintModal", false);
            }
        }

        /// <summary>
        /// An install prompt must not cover a lane's open confirm dialog. It must wait until the
        /// user answers, show a little later, and not ask again once dismissed.
        /// </summary>
        internal async Task UpdatePromptWaitsAsync()
        {
            if (ShellUpdateNotice.Ready != null)
            {
                Check("update-prompt-waits", null, "a real downloaded update is waiting (" + ShellUpdateNotice.Ready.Path + ") — left alone");
                return;
            }
            var manager = MacDownloadManager.For(host);
            if (manager.Tasks.Count > 0)
            {
                Check("update-prompt-waits", null, "a real download is in flight in this process — left alone");
                return;
            }
            window.AttachDownloads();
            Invoke(window, "CloseHintModal", false);
            // This transfer finishes and verifies at once, so the update is ready while the
            // confirm dialog is still open.
            manager.TransferOverride = async (task, progress, ct) =>
            {
                await File.WriteAllTextAsync(task.TargetPath, "selftest", ct);
                progress.Report((1000L, 1000L));
                return true;
            };
            string? path = null;
            try
            {
                // Not awaited: the confirm stays open while the update completes.
                var confirm = shell.ConfirmAsync("ยืนยันการใช้เครดิต", "selftest: แปลเอกสารนี้ใช้ 12 เครดิต", "เริ่มแปล", "ยกเลิก");
                await SettleAsync();
                var download = manager.StartUpdate("https://example.invalid/CyvoVik-latest.dmg", "9.9.9-prompt" + marker.Substring(0, 4), null, 1000L);
                path = download.TargetPath;
                await Task.Delay(150);
                await SettleAsync();
                var modal = window.HintModalTitle.Text;
                var answerPending = !confirm.IsCompleted;
                var strip = window.ShellUpdateStrip.IsVisible ? window.ShellUpdateStripText.Text : "(hidden)";
                // Confirm is pressed only when the lane's dialog is the visible one. Otherwise
                // cancel is pressed, and the check fails on the modal title.
                if (modal == "ยืนยันการใช้เครดิต")
                    window.HintModalConfirmButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                else
                    window.HintModalCancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                // Confirming must return true to the lane.
                var laneGot = await confirm;
                await SettleAsync();
                // Read right after the answer; the install prompt must not be showing yet.
                var promptAtOnce = window.HintModalHost.IsVisible;
                // After the wait the install prompt must be up. Cancelling it must keep it away
                // for the following wait.
                await Task.Delay(650);
                await SettleAsync();
                var prompt = window.HintModalHost.IsVisible ? window.HintModalTitle.Text : "(no prompt)";
                if (window.HintModalHost.IsVisible)
                    window.HintModalCancelButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
                await Task.Delay(550);
                await SettleAsync();
                var notAskedAgain = !window.HintModalHost.IsVisible;
                var pass = modal == "ยืนยันการใช้เครดิต" && answerPending && laneGot
                           && (strip?.EndsWith("พร้อมติดตั้ง", StringComparison.Ordinal) ?? false)
                           && !promptAtOnce && prompt == "พร้อมติดตั้งอัปเดต" && notAskedAgain;
                Check("update-prompt-waits", pass,
                    $"lane confirm open + update verified → modal still \"{modal}\" lane answer pending={answerPending} strip=\"{strip}\" | "
                    + $"user clicks เริ่มแปล → lane got {laneGot} (want True) → prompt at once={promptAtOnce} (want False) → after 400 ms \"{prompt}\" | ภายหลัง → asked again={!notAskedAgain} (want False)");
            }
            finally
            {
                manager.TransferOverride = null;
                foreach (var leftover in manager.Tasks)
                    manager.Cancel(leftover);
                ShellUpdateNotice.Clear();
                if (path != null)
                {
                    try { File.Delete(path); } catch { }
                }
                Invoke(window, "CloseHintModal", false);
            }
        }

        /// <summary>
        /// Uses its own download manager, not the shared one. Transfer #1 blocks until it is
        /// cancelled and then takes 300 ms to unwind. A pause followed by two quick resumes must
        /// queue one resume, start no second writer until #1 ends, and finish with exactly two
        /// transfers and one ready event.
        /// </summary>
        internal async Task DownloadQuickResumeAsync()
        {
            var manager = new MacDownloadManager(new MacUpdateInstaller(host), host.Logger.Info);
            var active = 0;
            var maxActive = 0;
            var transfers = 0;
            var ready = 0;
            manager.ReadyToInstall += _ => ready++;
            manager.TransferOverride = async (task, progress, ct) =>
            {
                // The Interlocked counters track transfers and live writers; maxActive records the
                // highest number of concurrent writers seen.
                var transfer = Interlocked.Increment(ref transfers);
                var now = Interlocked.Increment(ref active);
                maxActive = Math.Max(maxActive, now);
                try
                {
                    // Transfer #1 reports 400 of 1000 bytes. The resumed transfer reports 1000.
                    progress.Report((transfer == 1 ? 400L : 1000L, 1000L));
                    if (transfer == 1)
                    {
                        try
                        {
                            // Waits until the pause cancels the token.
                            await Task.Delay(Timeout.Infinite, ct);
                        }
                        catch (OperationCanceledException)
                        {
                            // The first writer unwinds slowly, so a quick resume overlaps it.
                            await Task.Delay(300, CancellationToken.None);
                            // Rethrowing lets the manager see the cancellation once the slow
                            // unwind ends.
                            throw;
                        }
                    }
                    await File.WriteAllTextAsync(task.TargetPath, "selftest", CancellationToken.None);
                    return true;
                }
                finally
                {
                    Interlocked.Decrement(ref active);
                }
            };
            // The shared ready notice is saved. The finally block clears it only if it points at
            // this download, then restores the saved one.
            var noticeBefore = ShellUpdateNotice.Ready;
            var download = manager.StartUpdate("https://example.invalid/CyvoVik-latest.dmg", "9.9.9-resume" + marker.Substring(0, 4), null, 1000L);
            try
            {
                await Task.Delay(60);
                manager.Pause(download);
                // Read after the pause: the download must report that it can resume.
                var canResume = download.CanResume;
                manager.Resume(download);
                // The second Resume must not start another transfer; the checks require transfers
                // == 2 and ready == 1.
                manager.Resume(download);
                var queued = download.ResumeQueued;
                // At +120 ms transfer #1 is still unwinding, so one transfer and one active writer
                // are expected.
                await Task.Delay(120);
                var midActive = active;
                var midTransfers = transfers;
                // Waits up to 3000 ms for the ready event.
                var done = await WaitReadyAsync(() => ready > 0, 3000);
                await SettleAsync();
                var pass = canResume && queued && midTransfers == 1 && midActive == 1 && done
                           && transfers == 2 && maxActive == 1 && ready == 1 && manager.Tasks.Count == 0;
                Check("download-quick-resume", pass,
                    $"pause→ต่อ (twice) while transfer#1 unwinds: resume queued={queued} transfers at +120ms={midTransfers} (want 1) → "
                    + $"ready={done} transfers={transfers} (want 2) max concurrent writers={maxActive} (want 1) ready events={ready}");
            }
            finally
            {
                foreach (var leftover in manager.Tasks)
                    manager.Cancel(leftover);
                if (ShellUpdateNotice.Ready?.Path == download.TargetPath)
                    ShellUpdateNotice.Clear();
                if (noticeBefore != null)
                    ShellUpdateNotice.SetReady(noticeBefore.Path, noticeBefore.Version);
                try { File.Delete(download.TargetPath); } catch { }
            }
        }

        /// <summary>
        /// Two briefs with the same key 150 ms apart. The second must replace the first in one slot
        /// with the new status, and the first's timer must not hide it. Timeline: brief #1 ends at
        /// 400 ms and brief #2 at about 550 ms, so the count must be 1 at 450 ms and 0 at about
        /// 1300 ms.
        /// </summary>
        internal async Task MascotBriefAsync()
        {
            var mascot = window.Mascot;
            mascot.SuppressWindows = true;
            // The private _enabled flag is forced on through reflection and restored in the
            // finally block.
            var enabledField = typeof(MacMascotService).GetField("_enabled", Any)!;
            var enabledBefore = (bool)enabledField.GetValue(mascot)!;
            try
            {
                enabledField.SetValue(mascot, true);
                // Hiding and then arming starts the mascot from a clean state.
                mascot.ForceHide();
                mascot.ArmForNewWork();
                var region = new Rect(200, 200, 600, 180);
                mascot.ShowBriefly("กำลังเริ่ม OCR Region...", 400, region, null, "RegionOcrBrief");
                var first = (Shown: mascot.IsShown, Count: mascot.ActiveCount, Status: mascot.Status);
                await Task.Delay(150);
                mascot.ShowBriefly("แปลสำเร็จ 3 ข้อความ", 400, region, null, "RegionOcrBrief");
                var second = (Shown: mascot.IsShown, Count: mascot.ActiveCount, Status: mascot.Status);
                await Task.Delay(300);
                var mid = mascot.ActiveCount;
                await Task.Delay(850);
                await SettleAsync();
                var after = (Shown: mascot.IsShown, Count: mascot.ActiveCount);
                var pass = first.Shown && first.Count == 1 && first.Status == "กำลังเริ่ม OCR Region..."
                           && second.Shown && second.Count == 1 && second.Status == "แปลสำเร็จ 3 ข้อความ" && mid == 1
                           && !after.Shown && after.Count == 0;
                Check("mascot-brief", pass,
                    $"brief#1 shown={first.Shown} count={first.Count} \"{first.Status}\" → brief#2 count={second.Count} \"{second.Status}\" "
                    + $"at+450ms count={mid} (want 1) → after both timers shown={after.Shown} count={after.Count} (Windows ShowRegionOcrMascotBriefly)");
            }
            finally
            {
                mascot.ForceHide();
                enabledField.SetValue(mascot, enabledBefore);
            }
        }

        /// <summary>The in-game compact widget follows the gameplay mascot setting: it opens for a
        /// dialogue under Compact, never under Hidden, sits at the target's bottom-right, and the
        /// idle hide takes it down when no work is running.</summary>
        internal async Task MascotCompactAsync()
        {
            var mascot = window.Mascot;
            mascot.SuppressWindows = true;
            var settings = host.Settings;
            var savedMode = settings.GameplayMascotMode;
            try
            {
                mascot.ForceHide();
                settings.GameplayMascotMode = Core.Models.GameplayMascotMode.Hidden;
                mascot.ShowCompactForDialogue("selftest_hidden");
                var hidden = mascot.IsCompactShown;

                settings.GameplayMascotMode = Core.Models.GameplayMascotMode.Compact;
                var target = new Rect(100, 100, 800, 600);
                mascot.ShowCompactForDialogue("selftest_compact", target: target);
                var opened = (Shown: mascot.IsCompactShown, mascot.Mode);
                // Placement on an assumed 1440×900 screen. Example: the target's right edge is 900
                // and its bottom 700, so the frame must end at 900 and 700, each minus
                // ScreenMargin.
                var place = MascotAnchor.ComputeCompact(null, target, new Rect(0, 0, 1440, 900), MacMascotService.BaseCompactCard);
                var corner = place.Frame.Right == target.Right - MascotAnchor.ScreenMargin
                             && place.Frame.Bottom == target.Bottom - MascotAnchor.ScreenMargin;

                // The idle hide clamps to at least one second.
                mascot.ScheduleCompactCharacterHide(0, "selftest_idle");
                // 1400 ms covers the one-second minimum with some slack.
                await Task.Delay(1400);
                await SettleAsync();
                var afterIdle = mascot.IsCompactShown;
                Check("mascot-compact",
                    !hidden && opened.Shown && opened.Mode == MacMascotMode.InGameCompact
                    && place.Mode == "CompactTargetBottomRight" && corner && !afterIdle,
                    $"hidden-setting opened={hidden} → compact opened={opened.Shown} mode={opened.Mode} "
                    + $"placement={place.Mode} {place.Frame} → after idle hide shown={afterIdle}");
            }
            finally
            {
                settings.GameplayMascotMode = savedMode;
                // Resets the mode to Onboarding and hides, so no compact widget stays up after the
                // check.
                mascot.SetMode(MacMascotMode.Onboarding, "selftest_done");
                mascot.ForceHide();
            }
        }

        /// <summary>
        /// Builds the toast card for each body at a fixed 300×68 size and checks that the title and
        /// body fit inside the card's inner child, in both height and width.
        /// </summary>
        internal async Task NoticeCardAsync()
        {
            const double cardWidth = 300;
            const double cardHeight = 68;
            var lines = new List<string>();
            var ok = true;
            foreach (var body in new[] { "Started", "Stopped", "เลือกหน้าต่างก่อนเริ่ม" })
            {
                var card = ShellToastWindow.BuildCard(out var title, out var text);
                title.Text = "ทุกจอไทย";
                text.Text = body;
                card.Width = cardWidth;
                card.Height = cardHeight;
                // The card is attached to the shell so it measures with the window's fonts. It is
                // removed again in the finally block.
                window.MainShell.Children.Add(card);
                try
                {
                    card.Measure(new Size(card.Width, card.Height));
                    card.Arrange(new Rect(0, 0, card.Width, card.Height));
                    var inner = card.Child!;
                    // Height needed: the title's height plus a fixed 2 plus the body's height,
                    // taken from the constrained measure.
                    var needed = title.DesiredSize.Height + 2 + text.DesiredSize.Height;
                    // Measuring again with no limit gives the body's natural one-line width, which
                    // is compared with the width it was given. Half a point is allowed for
                    // rounding.
                    text.Measure(Size.Infinity);
                    var fits = needed <= inner.Bounds.Height + 0.5 && text.DesiredSize.Width <= text.Bounds.Width + 0.5;
                    ok &= fits;
                    lines.Add($"\"{body}\": text {needed:0.#}pt in {inner.Bounds.Height:0.#}pt, body {text.DesiredSize.Width:0.#}/{text.Bounds.Width:0.#}pt{(fits ? "" : " CLIPPED")}");
                }
                finally
                {
                    window.MainShell.Children.Remove(card);
                }
            }
            await SettleAsync();
            Check("notice-card", ok, string.Join(" · ", lines) + $" (card {cardWidth}×{cardHeight}pt, top right, 2 s)");
        }

        /// <summary>
        /// Reads the application's native menu. Each entry becomes its header plus any gesture as
        /// "[modifiers+key]", and entries that are not NativeMenuItem become "—".
        /// </summary>
        internal async Task AppMenuAsync()
        {
            var menu = NativeMenu.GetMenu(Application.Current!);
            var items = menu?.Items.Select(i => i is NativeMenuItem item
                            ? item.Header + (item.Gesture is { } g ? $" [{g.KeyModifiers}+{g.Key}]" : "")
                            : "—").ToList()
                        ?? new List<string>();
            var about = App.AboutText(host);
            var mentionsAvalonia = items.Any(i => i.Contains("Avalonia", StringComparison.OrdinalIgnoreCase));
            await SettleAsync();
            var exported = items.Any(i => i.StartsWith("Quit", StringComparison.Ordinal));
            // Either separator form is accepted as the second item. The Count guard keeps items[2]
            // below from being read on a short menu.
            var head = items.Count >= 3 && items[0] == "เกี่ยวกับทุกจอไทย" && items[1] is "-" or "—";
            // The third item must be the settings entry with Meta+OemComma. No item may mention
            // Avalonia, a Quit item must exist, and the about text must contain the host version.
            Check("app-menu",
                head && items[2].StartsWith("ตั้งค่าเพิ่มเติม…", StringComparison.Ordinal)
                && items[2].EndsWith("[Meta+OemComma]", StringComparison.Ordinal) && !mentionsAvalonia
                && exported && about.Contains(host.Version.Version, StringComparison.Ordinal),
                $"app menu=[{string.Join(" | ", items)}] exported_with_system_items={exported} about=\"{about.Replace('\n', '/')}\" contains_Avalonia={mentionsAvalonia}");
        }

        /// <summary>
        /// Checks that the bundled Thai family is registered under its name, and that the window's
        /// font renders Thai with it, Latin with Helvetica Neue, and at size 15.
        /// </summary>
        internal async Task UiFontAsync()
        {
            const string notoFamily = "CyvoVik Noto Sans Thai";
            var registered = FontManager.Current.TryGetGlyphTypeface(
                new Typeface(notoFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal), out var glyph);
            // Mixed text makes the layout split into runs, each shaped with the typeface that has
            // its glyphs.
            var layout = new TextLayout("↻ Refresh ทุกจอไทย 120",
                new Typeface(window.FontFamily, FontStyle.Normal, FontWeight.Normal, FontStretch.Normal),
                window.FontSize, Brushes.White);
            var runs = layout.TextLines.SelectMany(l => l.TextRuns).OfType<ShapedTextRun>()
                .Select(r => (Text: r.Text.ToString(), Face: r.GlyphRun.GlyphTypeface.FamilyName))
                .ToList();
            // With no matching run, FirstOrDefault returns a default tuple whose Face is null, so
            // the check fails without throwing.
            var thaiFace = runs.FirstOrDefault(r => r.Text.Contains('ท')).Face;
            var latinFace = runs.FirstOrDefault(r => r.Text.Contains("Refresh", StringComparison.Ordinal)).Face;
            await SettleAsync();
            var pass = registered && glyph?.FamilyName == notoFamily && thaiFace == notoFamily
                       && latinFace == "Helvetica Neue" && Math.Abs(window.FontSize - 15) < 0.01;
            Check("ui-font", pass,
                $"{notoFamily} registered={registered} ({glyph?.FamilyName ?? "-"}) main window family=\"{window.FontFamily}\" size={window.FontSize} "
                + $"runs=[{string.Join(" | ", runs.Select(r => "\"" + r.Text + "\"→" + r.Face))}] (Windows MainWindow: Noto Sans Thai 15; Latin must not stay in the symbol fallback)");
        }

        /// <summary>
        /// Renders four sprite frames at twice the scale and checks each is mostly opaque and that
        /// all four differ. It also renders the mascot card and splash to PNGs and checks the
        /// hidden-window and mood behaviour.
        /// </summary>
        internal async Task MascotSpriteAsync()
        {
            var sheet = MascotSpriteSheet.Shared(host.Logger.Info);
            var card = new MacMascotWindow(host.Logger.Info);
            var splash = new MacPreloadWindow();
            try
            {
                var sprite = new MascotSprite { Width = 160, Height = 160 };
                var pngs = new List<string>();
                var opaque = new List<int>();
                var digests = new HashSet<string>();
                var outDir = Path.Combine(Path.GetTempPath(), "tgt-mascot-sprite");
                Directory.CreateDirectory(outDir);

                string Render(Window source, string name, Size size) =>
                    RenderDetached(window, source, Path.Combine(outDir, name), size);

                // Only these four frame indices are rendered and compared.
                foreach (var frame in new[] { 0, 21, 42, 63 })
                {
                    sprite.ShowFrame(frame);
                    sprite.Measure(new Size(160, 160));
                    sprite.Arrange(new Rect(0, 0, 160, 160));
                    // 160 units at 192 DPI give 320×320 pixels.
                    using var render = new RenderTargetBitmap(new PixelSize(320, 320), new Vector(192, 192));
                    render.Render(sprite);
                    var png = Path.Combine(outDir, $"sprite-{frame:000}.png");
                    render.Save(png);
                    pngs.Add(png);
                    using var pixels = new WriteableBitmap(new PixelSize(320, 320), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
                    using (var buffer = pixels.Lock())
                    {
                        // Copies the rendered pixels into a BGRA premultiplied bitmap, so the
                        // alpha is the fourth byte of each pixel.
                        render.CopyPixels(new PixelRect(0, 0, 320, 320), buffer.Address, buffer.RowBytes * 320, buffer.RowBytes);
                    }
                    using (var buffer = pixels.Lock())
                    {
                        var bytes = new byte[buffer.RowBytes * 320];
                        Marshal.Copy(buffer.Address, bytes, 0, bytes.Length);
                        var count = 0;
                        // Starting at 3 and stepping by 4 reads only alpha bytes. Pixels with
                        // alpha above 200 count as opaque; the check wants more than 10240 of the
                        // 102400 pixels, a tenth.
                        for (var i = 3; i < bytes.Length; i += 4)
                        {
                            if (bytes[i] > 200)
                                count++;
                        }
                        opaque.Add(count);
                        // The first 12 hex characters of a SHA-1 over the pixels go into a set, so
                        // four distinct frames give a count of 4.
                        digests.Add(Convert.ToHexString(SHA1.HashData(bytes)).Substring(0, 12));
                    }
                }

                card.SetBubble("กำลังแปล 3 ข้อความ...", null);
                pngs.Add(Render(card, "mascot-card.png", new Size(248, 190)));
                splash.SetMood("scanning");
                splash.SetHeading("กำลังเตรียมพื้นที่แปลของคุณ...");
                pngs.Add(Render(splash, "splash.png", new Size(720, 460)));
                // The render took the splash's content, so a new splash is built for the mood
                // checks, and that one is what the finally block closes.
                splash.Content = null;
                splash = new MacPreloadWindow();

                var hidden = new Window { Content = new MascotSprite() };
                // A sprite in a window that was never shown must not be stepping through frames.
                var hiddenStepping = ((MascotSprite)hidden.Content).IsStepping;
                splash.SetMood("happy");
                // The happy mood must scale the sprite above 1.03, and the sleepy mood must dim
                // the disc below 0.6 opacity.
                var happy = splash.FindControl<MascotSprite>("MascotSprite")?.RenderTransform is ScaleTransform scale && scale.ScaleX > 1.03;
                splash.SetMood("sleepy");
                var sleepyDim = splash.FindControl<Border>("MascotDisc")?.Opacity < 0.6;
                await SettleAsync();

                var pass = sheet != null && sheet.Frames >= 24 && sheet.FrameSize >= 128 && card.ShowsSprite && splash.ShowsSprite
                           && opaque.All(n => n > 10240) && digests.Count == 4 && !hiddenStepping
                           && happy && sleepyDim;
                Check("mascot-sprite", pass,
                    $"sheet={(sheet != null ? $"{sheet.Path} frames={sheet.Frames} {sheet.FrameSize}px every {sheet.FrameInterval.TotalMilliseconds:0} ms" : "MISSING")} "
                    + $"card_draws_3d={card.ShowsSprite} splash_draws_3d={splash.ShowsSprite} opaque_px=[{string.Join(",", opaque)}] distinct_frames={digests.Count}/4 "
                    + $"steps_while_window_hidden={hiddenStepping} splash_mood happy→scale={happy} sleepy→dim={sleepyDim} renders={string.Join(" ", pngs)}");
            }
            finally
            {
                try
                {
                    // KeepAlive is cleared before closing, and close errors are ignored so cleanup
                    // cannot turn into a FAIL.
                    card.KeepAlive = false;
                    card.Close();
                }
                catch { }
                try
                {
                    splash.Close();
                }
                catch { }
            }
        }
    }
}
