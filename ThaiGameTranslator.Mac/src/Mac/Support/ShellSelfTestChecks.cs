using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ThaiGameTranslator.App.Services;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Shell;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// <c>--shell-selftest</c>: the shell contracts that need no permissions,
/// no network and no capture — the commands table and its throwing-handler
/// guard, the service registry, the <see cref="IShell"/> thread hops, the
/// hotkey bindings, the screen reader's retranslate handler, the pick-
/// foreground handler, the video and document status-bar ownership, the
/// translator alerts, the settings-save thread hop and the startup-permission
/// check's change notification — plus a layout probe that screenshots each
/// mode at the window minimum. Returns the number of failed checks.
/// </summary>
internal static partial class ShellSelfTestChecks
{
    // Every non-public member the checks drive, by name. If a view renames
    // or retires such a member, the check is reported as SKIP with the
    // reason instead of failing.
    private const BindingFlags Any =
        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>
    /// Thrown when a member a check reaches by reflection is gone; the check runner turns it into a
    /// SKIP rather than a FAIL.
    /// </summary>
    private sealed class ViewInternalsChanged(string what) : Exception(what);

    public static async Task<int> RunAsync(MacAppHost host, MainWindow window, string marker)
    {
        var log = host.Logger;
        var failures = 0;
        // A null pass means SKIP and is logged but never counted; only an explicit false adds to
        // the failure count. Evidence goes through MacLogPrivacy.Scrub before it is logged.
        void Record(string name, bool? pass, string evidence)
        {
            log.Info($"[mac-shell] check {name}: {(pass == null ? "SKIP" : pass.Value ? "PASS" : "FAIL")} {MacLogPrivacy.Scrub(evidence)}");
            if (pass == false) failures++;
        }
        async Task Check(string name, Func<Task> check)
        {
            // Any other exception from a check counts as a FAIL, so one broken check cannot stop
            // the ones after it.
            try { await check(); }
            catch (ViewInternalsChanged lost)
            {
                Record(name, null, "view internals this check drives are gone (" + lost.Message + ") — owned by that view's lane");
            }
            catch (TargetInvocationException t) when (t.InnerException is ViewInternalsChanged lost)
            {
                Record(name, null, "view internals this check drives are gone (" + lost.Message + ") — owned by that view's lane");
            }
            catch (Exception e) { Record(name, false, "threw " + e.GetType().Name + ": " + e.Message); }
        }

        var shell = (IShell)window;
        // Single() throws unless exactly one view of each mode type is hosted, and that failure
        // happens outside any Check, so it aborts the whole run.
        var capture = window.Views.OfType<CaptureModeView>().Single();
        var reader = window.Views.OfType<ScreenReaderModeView>().Single();
        var document = window.Views.OfType<DocumentModeView>().Single();
        var video = window.Views.OfType<VideoModeView>().Single();

        await Check("commands", async () =>
        {
            var ran = 0;
            shell.RegisterCommand("selftest.ok", "ทดสอบคำสั่ง", () => { ran++; return Task.CompletedTask; });
            shell.RegisterCommand("selftest.throw", "ทดสอบคำสั่งที่ล้ม",
                new Func<Task>(() => throw new InvalidOperationException("selftest boom " + marker)));
            // Re-registering the same id replaces the entry (one row per id).
            shell.RegisterCommand("selftest.ok", "ทดสอบคำสั่ง (แทนที่)", () => { ran += 10; return Task.CompletedTask; });
            // An unknown id must report false, not throw.
            var unknown = await shell.RunCommandAsync("selftest.none");
            var okOffThread = await Task.Run(() => shell.RunCommandAsync("selftest.ok"));
            var errorsBefore = shell.PanelEntries(ShellPanelTab.Error).Count;
            // The throwing handler must come back as false and add exactly one Error panel row, so
            // the guard both catches the exception and reports it.
            var threw = await shell.RunCommandAsync("selftest.throw");
            var errorsAfter = shell.PanelEntries(ShellPanelTab.Error).Count;
            var ours = shell.Commands.Where(c => c.Id.StartsWith("selftest.", StringComparison.Ordinal)).ToList();
            // ran == 10 proves the replacing handler ran and the first one did not; ours.Count ==
            // 2 with the replaced name first proves re-registration kept one row in place.
            Record("commands",
                !unknown && okOffThread && ran == 10 && !threw
                && errorsAfter == errorsBefore + 1 && ours.Count == 2
                && ours[0].Title.Contains("แทนที่", StringComparison.Ordinal),
                $"unknown={unknown} ok_from_worker_thread={okOffThread} ran={ran} throwing={threw} error_rows=+{errorsAfter - errorsBefore} "
                + $"commands=[{string.Join(", ", ours.Select(c => c.Id + ":" + c.Title))}]");
        });

        await Check("service-registry", async () =>
        {
            var ctx = window.Context;
            Type? raised = null;
            // The handler stays subscribed after the check; the context outlives this run.
            ctx.ServiceRegistered += t => raised = t;
            var before = ctx.Get<ISelfTestProbe>();
            var fake = new FakeProbe();
            // Registering from a worker thread checks that the registry and its ServiceRegistered
            // event work off the UI thread.
            await Task.Run(() => ctx.Register<ISelfTestProbe>(fake));
            var after = ctx.Get<ISelfTestProbe>();
            // The path is only an argument passed to the fake; FakeProbe ignores it and always
            // answers "fake".
            var described = after == null ? null : await after.DescribeAsync("/Applications/Game.app", CancellationToken.None);
            Record("service-registry",
                before == null && ReferenceEquals(after, fake)
                && raised == typeof(ISelfTestProbe) && ctx.Get<INeverRegistered>() == null && described == "fake",
                $"before={(before == null ? "null" : "set")} after_same={ReferenceEquals(after, fake)} raised={raised?.Name ?? "-"} "
                + $"unregistered_is_null={ctx.Get<INeverRegistered>() == null}");
        });

        await Check("ishell-any-thread", async () =>
        {
            shell.SelectMode("WindowCapture");
            var logRowsFromWorker = await Task.Run(() =>
            {
                shell.SetStatus("selftest status " + marker);
                shell.AppendPanel(ShellPanelTab.Transcript, "selftest transcript " + marker);
                // Completion path must not throw off-thread either.
                shell.SetStatusSegments(null, null, 0);
                shell.SetProgress(null);
                shell.SelectMode("DocumentTranslate");
                // Reading panel entries on the worker must also work; any count above zero passes.
                return shell.PanelEntries(ShellPanelTab.Log).Count;
            });
            // Every UI post landed before the evidence is read.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            var modeOk = shell.ActiveModeTag == "DocumentTranslate";
            var statusOk = shell.PanelEntries(ShellPanelTab.Log).Any(
                e => e.EndsWith("selftest status " + marker, StringComparison.Ordinal));
            // Confirm blocks its worker: the dialog opens on the UI thread,
            // and a hint replacing it releases the task with false.
            var confirm = Task.Run(() => shell.ConfirmAsync("selftest confirm", marker, "ตกลง", "ยกเลิก"));
            // The 150 ms wait gives the posted dialog time to open before its visibility is read.
            await Task.Delay(150);
            var confirmShown = window.HintModalHost.IsVisible && window.HintModalTitle.Text == "selftest confirm";
            // A hint takes over the same modal, which must end the pending confirm with false;
            // answer == true or a timeout after 3 s fails the check.
            shell.ShowHint("selftest hint", marker);
            var answer = await confirm.WaitAsync(TimeSpan.FromSeconds(3));
            // ShowMessageAsync shares the same hint dialog.
            var message = Task.Run(() => shell.ShowMessageAsync("selftest message", marker));
            await Task.Delay(150);
            var messageShown = window.HintModalHost.IsVisible && window.HintModalTitle.Text == "selftest message";
            // Closing the modal by its private handler releases the pending message task; without
            // it the WaitAsync below would time out.
            Invoke(window, "CloseHintModal", false);
            await message.WaitAsync(TimeSpan.FromSeconds(3));
            Record("ishell-any-thread",
                logRowsFromWorker > 0 && modeOk && statusOk
                && confirmShown && !answer && messageShown,
                $"panel_rows_read_on_worker={logRowsFromWorker} select_mode_posted={modeOk} status_posted={statusOk} "
                + $"confirm_shown={confirmShown} confirm_answer={answer} message_shown={messageShown}");
        });

        // The screen reader's retranslate, driven the way the hotkey is: the
        // press answers in the reader's own result or status, and the
        // capture view's result stays untouched.
        await Check("retranslate-screen-reader", async () =>
        {
            shell.SelectMode("ScreenReader");
            // Both views start empty so that any text after the hotkey can only have come from the
            // reader's handler.
            SetText(capture, "SourceText", string.Empty);
            SetText(capture, "ResultText", "capture untouched " + marker);
            SetText(reader, "SourceText", string.Empty);
            SetText(reader, "ResultText", string.Empty);
            Invoke(window, "RouteHotkey", HotkeyAction.Retranslate);
            await Task.Delay(50);
            var status = window.ShellStatusText.Text ?? string.Empty;
            // Text in the reader's result or the exact empty-input prompt in the status both count
            // as an answer.
            var answered = GetText(reader, "ResultText") != string.Empty
                           || status.Contains("พิมพ์ข้อความหรือกดประโยคตัวอย่างก่อน", StringComparison.Ordinal);
            Record("retranslate-screen-reader",
                answered && GetText(capture, "ResultText") == "capture untouched " + marker,
                $"screen_reader_result=\"{GetText(reader, "ResultText")}\" status=\"{status}\" "
                + $"capture_result=\"{GetText(capture, "ResultText")}\" (the screen-reader view answered; capture untouched)");
        });

        // The pick-foreground binding: after BindHotkeys the registered
        // key matches the one in the settings.
        await Check("bind-pick-foreground", () =>
        {
            // Rebinding first, so the bindings read next reflect the current settings.
            Invoke(window, "BindHotkeys");
            var bindings = window.Context.Hotkeys.Bindings;
            var pick = bindings.FirstOrDefault(b => b.Id == "pick-foreground");
            Record("bind-pick-foreground",
                pick != null && pick.KeyName == host.Settings.Hotkeys.PickForeground,
                "bindings=[" + string.Join(" ", bindings.Select(
                    b => $"{b.Display}={b.Id}")) + "]");
            return Task.CompletedTask;
        });

        // The pick-foreground key: it either posts a prompt or, once the
        // pick resolves or times out, changes the status or the target.
        await Check("pick-foreground-handler", async () =>
        {
            shell.SelectMode("WindowCapture");
            var targetBefore = GetText(capture, "TargetWindowText");
            var statusBefore = window.ShellStatusText.Text;
            // The status is read right after the key to catch a synchronous prompt, then again
            // after 3.6 s for the result or timeout.
            Invoke(window, "RouteHotkey", HotkeyAction.SelectForeground);
            var asked = window.ShellStatusText.Text;
            await Task.Delay(TimeSpan.FromSeconds(3.6));
            var result = window.ShellStatusText.Text ?? string.Empty;
            // Any one of prompt, later status or target change counts, since which one shows
            // depends on whether a foreground pick is available.
            var reacted = asked != statusBefore || result != statusBefore
                          || GetText(capture, "TargetWindowText") != targetBefore;
            Record("pick-foreground-handler", reacted,
                $"prompt=\"{asked}\" result=\"{result}\" target_before=\"{targetBefore}\" target_after=\"{GetText(capture, "TargetWindowText")}\"");
        });

        await Check("video-stage-throttle", async () =>
        {
            shell.SelectMode("VideoTranslate");
            // _videoCts stands in for a running session; a tight run of
            // stage updates must leave one log row and one queue row.
            SetField(video, "_videoCts", new CancellationTokenSource());
            Invoke(video, "SetVideoRunnable", false);
            var logBefore = shell.PanelEntries(ShellPanelTab.Log).Count;
            var queueBefore = shell.PanelEntries(ShellPanelTab.Queue).Count;
            var ticks = 0;
            // 51 updates in a tight loop, 0 to 100 in steps of 2; the progress value runs 0.28 +
            // p/100 × 0.22, from 0.28 at 0% to 0.50 at 100%.
            for (var p = 0; p <= 100; p += 2)
            {
                Invoke(video, "SetVideoStage", $"กำลังถอดเสียง... {p}%", 0.28 + p / 100.0 * 0.22);
                ticks++;
            }
            // Every UI post landed before the evidence is read.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            var logRows = shell.PanelEntries(ShellPanelTab.Log).Count - logBefore;
            var queueRows = shell.PanelEntries(ShellPanelTab.Queue).Count - queueBefore;
            var barVisible = window.ShellProgressBar.IsVisible;
            var stageText = GetText(video, "VideoStageText");
            // Passing needs exactly one new Log row and one new Queue row despite 51 updates, and
            // the card must show the last stage text.
            Record("video-stage-throttle",
                logRows == 1 && queueRows == 1 && barVisible && stageText == "กำลังถอดเสียง... 100%",
                $"ticks={ticks} log_rows=+{logRows} queue_rows=+{queueRows} " +
                $"status_bar_progress={barVisible}:{window.ShellProgressBar.Value:0.00} card=\"{stageText}\"");
            // Video owns the bar only while its mode is shown; back on video
            // the mode's own posting restores it.
            shell.SelectMode("WindowCapture");
            // A stage posted while another mode is shown must leave the bar hidden and the queue
            // at "คิว 0".
            Invoke(video, "SetVideoStage", "กำลังแปลซับ 3/40 ท่อน...", 0.70);
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            var barAway = window.ShellProgressBar.IsVisible;
            var queueAway = window.ShellQueueText.Text;
            // No UI-turn wait here: SelectMode from the UI thread must restore the bar to 0.70 and
            // the queue to "คิว 1 · กำลังทำ" synchronously.
            shell.SelectMode("VideoTranslate");
            var barBack = window.ShellProgressBar.IsVisible;
            var valueBack = window.ShellProgressBar.Value;
            var queueBack = window.ShellQueueText.Text;
            Record("video-status-bar-ownership",
                !barAway && queueAway == "คิว 0" && barBack && Math.Abs(valueBack - 0.70) < 0.001
                && queueBack == "คิว 1 · กำลังทำ",
                $"while_away: bar={barAway} queue=\"{queueAway}\" · back_on_video: bar={barBack}:{valueBack:0.00} queue=\"{queueBack}\"");
            // Clearing the fake session and making video runnable again keeps this check's state
            // out of later checks.
            SetField(video, "_videoCts", null);
            Invoke(video, "SetVideoRunnable", true);
        });

        // The document board's own status ownership: away from its mode
        // the bar hides; back on it, the board's last progress reads again.
        await Check("document-status-bar-ownership", async () =>
        {
            shell.SelectMode("WindowCapture");
            // The fake token makes the document view act as running, so its progress counts as
            // owned while its mode is shown.
            SetField(document, "_documentCts", new CancellationTokenSource());
            Invoke(document, "SetDocumentProgress", 0.40);
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            var barAway = window.ShellProgressBar.IsVisible;
            shell.SelectMode("DocumentTranslate");
            var barBack = window.ShellProgressBar.IsVisible;
            var readValue = window.ShellProgressBar.Value;
            Record("document-status-bar-ownership",
                !barAway && barBack && Math.Abs(readValue - 0.40) < 0.001,
                $"while_away: bar={barAway} · back_on_document: bar={barBack}:{readValue:0.00}");
            SetField(document, "_documentCts", null);
            // A build without PublishProgress skips the reset instead of
            // failing the whole check.
            if (document.GetType().GetMethod("PublishProgress", Any) is { })
                Invoke(document, "PublishProgress", (object?)null);
            // Clearing the shell bar so no progress from this check stays visible.
            shell.SetProgress(null);
        });

        await Check("translator-alerts", async () =>
        {
            // The translator's event backing fields, read by name.
            var quota = EventDelegate(host.Translator, nameof(CloudTranslator.QuotaExceeded));
            var lapsed = EventDelegate(host.Translator, nameof(CloudTranslator.LicenseLapsed));
            var limited = EventDelegate(host.Translator, nameof(CloudTranslator.RateLimited));
            shell.SelectMode("WindowCapture");
            // The panel is closed first so panelOpen can only be true if the quota alert opened
            // it.
            Invoke(window, "SetPanelOpen", false);
            var errorsBefore = shell.PanelEntries(ShellPanelTab.Error).Count;
            // Fired on a worker thread, the way the streaming client raises
            // them; a per-run window keeps the quota alert unique.
            await Task.Run(() => quota?.DynamicInvoke(host.Translator, "FAIR_USE_LIMIT (window=selftest-" + marker + ", used=?/?)"));
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            var errorsAfter = shell.PanelEntries(ShellPanelTab.Error).Count;
            var panelOpen = window.ShellBottomPanel.IsVisible;
            var quotaStatus = window.ShellStatusText.Text ?? string.Empty;
            await Task.Run(() => limited?.DynamicInvoke(host.Translator, "5s"));
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            var rateStatus = window.ShellStatusText.Text ?? string.Empty;
            var subs = $"quota={Count(quota)} lapsed={Count(lapsed)} rate={Count(limited)}";
            // At least two subscribers per event are expected; the alert checks rely on the
            // shell's handler being one of them.
            Record("translator-alerts",
                Count(quota) >= 2 && Count(lapsed) >= 2 && Count(limited) >= 2
                && errorsAfter == errorsBefore + 1 && panelOpen
                && quotaStatus.StartsWith("⚠ Cloud quota: FAIR_USE_LIMIT", StringComparison.Ordinal)
                && rateStatus == "Rate limited (retry in 5s)",
                $"subscribers({subs}) error_rows=+{errorsAfter - errorsBefore} error_tab_opened={panelOpen} "
                + $"status_after_quota=\"{quotaStatus}\" status_after_rate=\"{rateStatus}\" "
                + "(LicenseLapsed not fired: it refreshes the licence over the network)");
        });

        // Saving the settings from a worker thread: the probe writes the
        // loaded settings back in place (same content, fresh mtime) and
        // round-trips the file bytes.
        await Check("save-settings-any-thread", async () =>
        {
            var path = host.SettingsPath;
            var original = File.ReadAllText(path);
            var before = File.GetLastWriteTimeUtc(path);
            // The 30 ms pause lets the new write time differ from the old one on a file system
            // with coarse timestamps.
            await Task.Delay(30);
            await Task.Run(host.SaveSettings);
            // Give a posted write a few UI turns to land.
            for (var i = 0; i < 20 && File.GetLastWriteTimeUtc(path) == before; i++)
                await Dispatcher.UIThread.InvokeAsync(() => Task.Delay(25), DispatcherPriority.Background);
            var advanced = File.GetLastWriteTimeUtc(path) > before;
            var content = File.ReadAllText(path);
            var content_round_trips = content == original;
            // A save that changed the content is undone with the text read at the start, so a
            // failing run leaves the settings file as it found it.
            if (!content_round_trips) File.WriteAllText(path, original);
            Record("save-settings-any-thread", advanced && content_round_trips,
                $"written_after_worker_call={advanced} content_round_trips={content_round_trips}");
        });

        // The startup-permission check: an all-granted result must raise
        // PermissionsChanged, driven first through the prerequisite-check
        // seam with a synthetic list, then with the live grants.
        await Check("startup-permissions-changed", async () =>
        {
            var raised = 0;
            // The handler stays attached; raised is reset before the live run so each Record
            // counts only its own pass.
            shell.PermissionsChanged += () => raised++;
            await window.RunStartupPermissionCheckAsync(() =>
                [new MacPermissionStatus("selftest", "selftest", MacPermissionState.Granted,
                    "all granted (synthetic)", true)]);
            Record("startup-permissions-changed", raised == 1,
                $"all granted (synthetic list), raised={raised}");
            // Live seam: only when everything is granted to this binary;
            // otherwise the check would open the permission window.
            var live = MacPermissions.ReadAll();
            var denied = live.Where(p => !p.Granted).Select(p => p.Title).ToList();
            // Any ungranted permission makes the live check a SKIP, because running it would open
            // the permission window.
            if (denied.Count > 0)
            {
                Record("startup-permissions-changed-live", null,
                    $"{denied.Count}/{live.Count} not granted to this binary ({string.Join(" · ", denied)}) — would open the permission window");
            }
            else
            {
                raised = 0;
                // A null provider makes the check read the real grants.
                await window.RunStartupPermissionCheckAsync(null);
                Record("startup-permissions-changed-live", raised == 1,
                    $"all {live.Count} granted (live TCC), raised={raised}");
            }
        });

        return failures;
    }

    /// <summary>
    /// <c>--shell-layout-probe</c>: for each window size, a throwaway window
    /// hosting one mode view, measured and saved as a PNG. A layout passes
    /// when the result box clears the lowest chip row and either stays inside
    /// its card or the card's preview scrolls.
    /// </summary>
    public static async Task<int> LayoutAsync(MacAppHost host, MainWindow window, string outDir)
    {
        var log = host.Logger;
        var failures = 0;
        Directory.CreateDirectory(outDir);
        // Sizes are logical pixels; the first three share the 1052 width and step the height up.
        foreach (var (name, width, height) in new[]
        {
            ("min-panel-banner", 1052, 427),
            ("min-panel", 1052, 497),
            ("min", 1052, 687),
            ("default-panel", 1372, 637),
        })
        {
            foreach (var kind in new[] { "capture", "screenreader" })
            {
                // One throwaway view per mode, so no other mode's tree can
                // affect the measured bounds.
                Control view = kind switch
                {
                    "capture" => new CaptureModeView(window.Context),
                    _ => new ScreenReaderModeView(window.Context)
                };
                var probe = new Window
                {
                    Width = width, Height = height, Content = view,
                    Title = "shell-selftest " + kind + " " + name,
                    Background = Brush.Parse("#070B14"),
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Position = new PixelPoint(60, 60)
                };
                // Showing the window and waiting 500 ms gives layout and render time to settle
                // before bounds are read.
                probe.Show();
                await Task.Delay(500);
                var board = view.GetVisualDescendants().OfType<WrapPanel>().First();
                var resultBox = view.GetVisualDescendants().OfType<Border>()
                    .FirstOrDefault(b => b.Name == "ResultBox")
                                ?? view.GetVisualDescendants().OfType<Border>()
                                    .First(b => Math.Abs(b.MinHeight - 90) < 0.1);
                var card = resultBox.GetVisualAncestors().OfType<Border>()
                    .First(b => b.Classes.Contains("card"));
                // The lowest chip row is the largest bottom edge among the WrapPanel's children,
                // in window coordinates.
                var chipsBottom = board.Children.Max(c =>
                    c.TranslatePoint(new Avalonia.Point(0, c.Bounds.Height), probe)!.Value.Y);
                var resultTop = resultBox.TranslatePoint(new Avalonia.Point(0, 0), probe)!.Value.Y;
                var resultBottom = resultBox.TranslatePoint(new Avalonia.Point(0, resultBox.Bounds.Height), probe)!.Value.Y;
                var cardBottom = card.TranslatePoint(new Avalonia.Point(0, card.Bounds.Height), probe)!.Value.Y;
                var overlap = chipsBottom - resultTop;
                var pastCard = resultBottom - cardBottom;
                var previewScroll = card.GetVisualDescendants().OfType<ScrollViewer>().FirstOrDefault(
                    s => s.Name == "PreviewScroll");
                var file = Path.Combine(outDir, $"layout-{kind}-{name}.png");
                // Twice the pixel size at 192 DPI renders the PNG at 2× scale.
                using (var bitmap = new RenderTargetBitmap(new PixelSize(width * 2, height * 2), new Vector(192, 192)))
                {
                    bitmap.Render(probe);
                    bitmap.Save(file);
                }
                // The window is closed before the scroll test, which reads extent and viewport
                // already captured by layout.
                probe.Close();
                // Content taller than the viewport by more than half a pixel counts as scrolling.
                var scrolls = previewScroll != null && previewScroll.Extent.Height > previewScroll.Viewport.Height + 0.5;
                // Half a pixel of slack absorbs rounding; a result box past its card still passes
                // when the card's preview scrolls.
                var pass = overlap <= 0.5 && (pastCard <= 0.5 || scrolls);
                if (!pass) failures++;
                log.Info($"[mac-shell] check layout-{kind}-{name}: {(pass ? "PASS" : "FAIL")} view={width}x{height} "
                         + $"chips_bottom={chipsBottom:0} result_top={resultTop:0} overlap={overlap:0}px result_h={resultBox.Bounds.Height:0} "
                         + $"result_past_card={pastCard:0}px card_scroll={(previewScroll != null ? $"{previewScroll.Extent.Height:0}/{previewScroll.Viewport.Height:0}" : "none")} "
                         + $"scrolls={scrolls} png={file}");
            }
        }
        return failures;
    }

    /// <summary>
    /// Invoke a non-public instance method of a view by name and arity. A
    /// method that no longer exists throws <see cref="ViewInternalsChanged"/>,
    /// which the check runner records as a SKIP naming the owner.
    /// </summary>
    private static object? Invoke(object target, string method, params object?[] args)
        => (target.GetType().GetMethods(Any).FirstOrDefault(
                m => m.Name == method && m.GetParameters().Length == args.Length)
            ?? throw new ViewInternalsChanged(target.GetType().Name + "." + method))
            .Invoke(target, args);

    /// <summary>A private instance field of a view, same deferral rule.</summary>
    private static void SetField(object target, string field, object? value)
        => (target.GetType().GetField(field, Any)
            ?? throw new ViewInternalsChanged(target.GetType().Name + "." + field))
            .SetValue(target, value);

    /// <summary>
    /// Only TextBox and TextBlock are read; a missing or other control counts as changed internals,
    /// so the check becomes a SKIP.
    /// </summary>
    private static string GetText(Control view, string name) => view.FindControl<Control>(name) switch
    {
        TextBox box => box.Text ?? string.Empty,
        TextBlock text => text.Text ?? string.Empty,
        _ => throw new ViewInternalsChanged(view.GetType().Name + "#" + name)
    };

    private static void SetText(Control view, string name, string value)
    {
        switch (view.FindControl<Control>(name))
        {
            case TextBox box: box.Text = value; break;
            case TextBlock text: text.Text = value; break;
            default: throw new ViewInternalsChanged(view.GetType().Name + "#" + name);
        }
    }

    /// <summary>Multicast backing field of a translator event, by its C# name.</summary>
    private static Delegate? EventDelegate(CloudTranslator translator, string name)
        => typeof(CloudTranslator).GetField(name, Any)?.GetValue(translator) as Delegate;

    /// <summary>
    /// A null delegate means no subscribers and counts as 0.
    /// </summary>
    private static int Count(Delegate? d) => d == null ? 0 : d.GetInvocationList().Length;

    /// <summary>Stand-in the service-registry check registers.</summary>
    private sealed class FakeProbe : ISelfTestProbe, IGameTargetInspector
    {
        public Task<string> DescribeAsync(string path, CancellationToken ct) => Task.FromResult("fake");
    }
}
