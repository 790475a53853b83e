/*
 * Runs a command-line self-test against the live app host and logs one PASS, FAIL or SKIP line per
 * check. It covers hotkey registration, permission rows, Thai line wrapping, shell cards, asar
 * game detection, a loopback body timeout, extension evidence reads and the capture loop. RunAsync
 * first snapshots the settings file, capture_prefs.json and two in-memory mode settings, and
 * creates a temp folder named after a random marker. It then runs eight steps in a fixed order
 * through Step, which turns a thrown exception into a failed check so later steps still run. All
 * steps share _host, _marker and the _failures counter, and most build real MainWindow instances
 * whose services are released in finally blocks. Finally the snapshots are written back, the temp
 * folder is removed, and the exit code is 0 only when no check failed.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Documents;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.App.Models;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Core.Services.GamePatch;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Views.Integrations;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Mac.Views.Overlay;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// `--p6a-selftest` — checks the Carbon hotkey registration, the permission rows, Thai
/// word-boundary wrapping, the Ren'Py mode recommendation and the shell cards, Tyrano asar
/// detection and recovery, the loopback body idle timeout, extension evidence reads and the
/// capture loop's caches and debug output. Settings and capture prefs are restored afterwards.
/// </summary>
public sealed class CaptureHotkeysAndLoopSupportEntry : ISupportEntry
{
    public string Flag => "--p6a-selftest";

    /// <summary>
    /// Assigned first thing in RunAsync; Log dereferences it, so no helper may run before RunAsync
    /// sets it.
    /// </summary>
    private ThaiGameTranslator.Mac.Services.MacAppHost _host = null!;
    /// <summary>
    /// The first 8 hex characters of a fresh GUID. They tag every check line and name the temp
    /// folder, so two runs that share a log file can be told apart.
    /// </summary>
    private string _marker = "";
    /// <summary>
    /// Counts only checks reported as false; a null (SKIP) result leaves it unchanged, and RunAsync
    /// maps any nonzero count to exit code 1.
    /// </summary>
    private int _failures;

    public async Task<int> RunAsync(ThaiGameTranslator.Mac.Services.MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        // The "N" format gives 32 hex digits with no hyphens, and the range keeps the first 8,
        // e.g. "3f9a0c1e".
        _marker = Guid.NewGuid().ToString("N")[..8];
        Log($"start marker={_marker} accessibility={MacPermissions.AccessibilityState()} secureInput={ThaiGameTranslator.Mac.Services.Shell.SecureInputMonitor.IsOn()}");
        // Raw bytes are kept so the restore rewrites the file byte for byte. A null here means
        // there was no settings file, and the finally block then leaves the path alone.
        var settingsBytes = File.Exists(host.SettingsPath) ? await File.ReadAllBytesAsync(host.SettingsPath) : null;
        var prefsPath = Path.Combine(host.DataDirectory, "capture_prefs.json");
        var prefsBytes = File.Exists(prefsPath) ? await File.ReadAllBytesAsync(prefsPath) : null;
        var settings = host.Settings;
        // The live Settings object is snapshotted as well as the file, because ShellAsync writes
        // these two properties in memory and rewriting the file alone would not undo that.
        var saved = (settings.TranslationMode, settings.HasManuallySelectedGameMode);
        // Fixture games, asar files, bridge folders and debug output all go under this per-run
        // folder, which the finally block deletes recursively.
        var root = Path.Combine(Path.GetTempPath(), "tgt-p6a-" + _marker);
        Directory.CreateDirectory(root);
        // The steps run strictly one after another. Each one swallows its own exception via Step,
        // so a crash in one area never hides the results of the others.
        try
        {
            await Step("hotkeys", HotkeysAsync);
            await Step("permissions", () => { Permissions(); return Task.CompletedTask; });
            await Step("thai-wrap", ThaiWrapAsync);
            await Step("shell", () => ShellAsync(root));
            await Step("game-patch", () => GamePatchAsync(root));
            await Step("loopback", LoopbackAsync);
            await Step("evidence", () => EvidenceAsync(root));
            await Step("loop", () => LoopAsync(root));
        }
        finally
        {
            // The in-memory values are restored before the files so the host's Settings matches
            // the restored settings file even if the file write fails.
            settings.TranslationMode = saved.TranslationMode;
            settings.HasManuallySelectedGameMode = saved.HasManuallySelectedGameMode;
            try
            {
                // Restoring is best-effort: a write failure is logged and does not change the exit
                // code.
                if (settingsBytes != null) await File.WriteAllBytesAsync(host.SettingsPath, settingsBytes);
                // The prefs file is deleted when it did not exist before, because ShellAsync
                // deletes it and the test windows may leave a new one behind.
                if (prefsBytes != null) await File.WriteAllBytesAsync(prefsPath, prefsBytes);
                else if (File.Exists(prefsPath)) File.Delete(prefsPath);
            }
            catch (Exception ex) { Log("restore failed: " + ex.Message); }
            // Removal errors are ignored, for example a file still held open by a closing window.
            try { Directory.Delete(root, true); } catch { }
        }
        Log($"finished marker={_marker} failures={_failures}");
        // Any single FAIL makes the process return 1; skips alone still return 0.
        return _failures == 0 ? 0 : 1;
    }

    private void Log(string line) => _host.Logger.Info("[mac-capture] p6a " + line);
    /// <summary>
    /// Maps a nullable outcome to three labels: null logs SKIP without counting, true logs PASS,
    /// false logs FAIL and bumps _failures. Check("x", false, "e") logs "&lt;marker&gt; FAIL x: e".
    /// </summary>
    private void Check(string name, bool? ok, string evidence)
    {
        if (ok == false) _failures++;
        Log($"{_marker} {(ok == null ? "SKIP" : (ok == true ? "PASS" : "FAIL"))} {name}: {evidence}");
    }

    /// <summary>`MainWindow.RouteHotkey(Stop)` via reflection — the exact call the Stop menu item
    /// and the overlay play/stop button make.</summary>
    internal static bool RouteStop(MainWindow window)
    {
        // RouteHotkey is non-public, so it is found by reflection using its exact single
        // HotkeyAction parameter. If it is renamed, the MissingMethodException surfaces through
        // Step as a "-threw" failure.
        var method = typeof(MainWindow).GetMethod("RouteHotkey", BindingFlags.Instance | BindingFlags.NonPublic, [typeof(HotkeyAction)])
                     ?? throw new MissingMethodException("MainWindow.RouteHotkey");
        // The boxed return is the route's "handled" flag; CardChecksAsync relies on it being false
        // when nothing is running.
        return (bool)method.Invoke(window, [HotkeyAction.Stop])!;
    }

    private async Task Step(string name, Func<Task> run)
    {
        // The exception text becomes the evidence, and the step name gets a "-threw" suffix so it
        // cannot collide with a real check name.
        try { await run(); }
        catch (Exception ex) { Check(name + "-threw", false, ex.ToString()); }
    }

    private static async Task Idle(int ms = 0)
    {
        // Awaiting an empty job at Background priority returns only after the UI work queued ahead
        // of it has run. Handlers posted through PostToUi have therefore executed by the time a
        // check reads their counters.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
        if (ms > 0) await Task.Delay(ms);
        // The second drain picks up UI work queued during the delay, such as handlers posted by a
        // timer or a simulated key press.
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
    }

    // --- Hotkeys: Carbon registration, dispatch and the event-tap fallback ---------------------
    private const MacHotkeyModifiers TestMods = MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command;

    /// <summary>Dispatcher for the test hotkey instances: handlers are posted to the UI thread.</summary>
    internal static void PostToUi(Action a) => Dispatcher.UIThread.Post(a);

    private async Task HotkeysAsync()
    {
        // Baseline of event-tap threads alive before the test, so a count that is already nonzero
        // from the running app does not read as a leak.
        var startedLive = MacGlobalHotkeys.LiveTapThreads;

        // 1. Every combo registers through Carbon and there is no event tap at all — so a missing
        //    Accessibility grant cannot disarm a single shortcut.
        IReadOnlyList<MacHotkeyConflict> conflicts;
        MacHotkeyState liveState;
        string liveLine;
        int liveCarbon;
        int liveLeak;
        {
            // The inner block scope makes `using var` dispose this instance at the closing brace,
            // before the "released" check further down compares thread counts.
            using var real = new MacGlobalHotkeys(PostToUi, _host.Logger.Info) { ConsumeMatchedKeys = true };
            // Default HotkeySettings are bound with a no-op action; only the returned conflict
            // list matters here.
            conflicts = real.BindSettings(new HotkeySettings(), _ => { });
            real.Bind("set-region", "ตั้งกรอบซับไตเติลเกม", "T", MacHotkeyModifiers.ControlOptionShift, () => { });
            real.Bind("legacy-start-stop", "เริ่ม/หยุดแปล (คีย์ลัดเดิม)", "T", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control, () => { });
            real.Bind("legacy-toggle-overlay", "ซ่อน/แสดง Overlay (คีย์ลัดเดิม)", "O", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control, () => { });
            liveState = real.Start();
            // Each binding is listed as display=status, with "-" when no Carbon status was
            // recorded for that combo.
            liveLine = string.Join(" ", real.Bindings.Select(b => b.Display + "=" + (real.CarbonStatusForTest(b.KeyName, b.Modifiers)?.ToString() ?? "-")));
            liveCarbon = real.CarbonRegisteredCount;
            liveLeak = MacGlobalHotkeys.LiveTapThreads - startedLive;
            // The ten registrations expected are the three explicit binds above plus those
            // BindSettings made from the defaults. The check also requires that no tap was needed
            // and no tap thread started.
            Check("hotkeys-carbon-registers-all", conflicts.Count == 0 && liveState == MacHotkeyState.Running && liveCarbon == 10 && real.Mechanism == "carbon" && !real.TapNeeded && !real.UsesEventTap && liveLeak == 0,
                $"state={liveState} mechanism={real.Mechanism} carbon={liveCarbon}/10 tapNeeded={real.TapNeeded} tapThreads+={liveLeak} " +
                $"accessibility={MacPermissions.AccessibilityState()} [{liveLine}] | {real.CountersLine}");
        }
        // Runs after Dispose, so a tap thread started by the instance and not stopped would keep
        // the count above the baseline.
        Check("hotkeys-carbon-released", MacGlobalHotkeys.LiveTapThreads == startedLive, $"tap threads back to {startedLive} after Dispose");

        // 2. Carbon route: a real press of a Carbon combo reaches the handler through the
        //    application event target (no event tap involved).
        int direct = 0, queued = 0;
        // This instance serves the direct, queued and settings-routing checks in turn, so its
        // bindings build up across sub-steps 2 to 4.
        using (var hk = new MacGlobalHotkeys(PostToUi, _host.Logger.Info))
        {
            hk.Bind("p6a-direct", "p6a direct", "F7", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => direct++);
            hk.Bind("p6a-queued", "p6a queued", "F8", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => queued++);
            var fired = new List<string>();
            hk.HotkeyFired += b => fired.Add(b.Id);
            hk.Start();
            // A false last argument sends the synthetic event straight to the event target, per
            // the evidence text. The handler still runs through PostToUi, hence the Idle before
            // counting.
            var sent = hk.SimulateCarbonPressForTest("F7", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, false);
            await Idle(50);
            // HotkeyFired must report exactly the one binding id, which proves the press did not
            // also match the F8 binding.
            Check("hotkeys-carbon-dispatch", sent && direct == 1 && fired.SequenceEqual(["p6a-direct"]),
                $"SendEventToEventTarget ok={sent} handler={direct} HotkeyFired=[{string.Join(",", fired)}] | {hk.CountersLine}");

            // 3. The app's own main run loop delivers Carbon Hot-Key events posted to the main queue.
            var posted = hk.SimulateCarbonPressForTest("F8", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, true);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (queued == 0 && sw.ElapsedMilliseconds < 3000) await Idle(50);
            Check("hotkeys-carbon-main-loop", posted && queued == 1,
                $"PostEventToQueue(main) ok={posted} handler={queued} after {sw.ElapsedMilliseconds} ms — the app's own event loop delivers Carbon hot-key events | {hk.CountersLine}");

            // 4. Settings routing: a user-moved hotkey fires its action.
            var routed = new List<MacHotkeyAction>();
            // Rebinding on the already-started instance moves ToggleOverlay to F6. The press below
            // uses ControlOption, the modifiers the settings route applies to this action.
            hk.BindSettings(new HotkeySettings { ToggleOverlay = "F6", SelectRegion = "F5" }, a => routed.Add(a));
            var moved = hk.SimulateCarbonPressForTest("F6", MacHotkeyModifiers.ControlOption, false);
            await Idle(50);
            // Routed must hold exactly ToggleOverlay, so a press that also fired SelectRegion or
            // the earlier F-key bindings would fail.
            Check("hotkeys-carbon-settings-route", moved && routed.SequenceEqual([MacHotkeyAction.ToggleOverlay]) && hk.Mechanism == "carbon",
                $"⌃⌥F6 (ToggleOverlay moved) simulated={moved} routed=[{string.Join(",", routed)}] mechanism={hk.Mechanism}");
        }

        // 5. A chord already held by another registration is reported per binding and falls back
        //    to the event tap; Dispose releases the Carbon refs so the chord registers again.
        using (var holder = new MacGlobalHotkeys(PostToUi, _host.Logger.Info))
        {
            // The holder takes the F9 chord first, so the next instance's Carbon registration of
            // the same chord cannot succeed.
            holder.Bind("p6a-holder", "holder", "F9", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => { });
            holder.Start();
            // With ConsumeMatchedKeys off, the fallback tap for the second instance passes the key
            // on instead of swallowing it.
            using var second = new MacGlobalHotkeys(PostToUi, _host.Logger.Info) { ConsumeMatchedKeys = false };
            second.Bind("p6a-second", "second", "F9", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => { });
            second.Bind("p6a-free", "free", "F10", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => { });
            // The returned state is only logged, because the tap half of the mechanism depends on
            // the Accessibility grant of the machine running the test.
            var state = second.Start();
            // The rejected chord reports a nonzero Carbon status, which the check compares to the
            // exact literal it expects. The free F10 binding still registers, giving one Carbon
            // registration and the "carbon+tap" mechanism.
            var status = second.CarbonStatusForTest("F9", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command);
            Check("hotkeys-carbon-conflict-fallback",
                holder.CarbonRegisteredCount == 1 && status == -9878 && second.TapNeeded && second.TapFallbackIds.SequenceEqual(["p6a-second"])
                && second.CarbonRegisteredCount == 1 && second.Mechanism == "carbon+tap",
                $"holder carbon={holder.CarbonRegisteredCount}; second: status={status} tapFallback=[{string.Join(",", second.TapFallbackIds)}] " +
                $"carbon={second.CarbonRegisteredCount} mechanism={second.Mechanism} state={state} (tap state: Running with Accessibility, else PermissionMissing)");
        }
        // By now both the holder and the second instance have been disposed by their using scopes,
        // so F9 is free only if Dispose released their Carbon refs.
        using (var again = new MacGlobalHotkeys(PostToUi, _host.Logger.Info))
        {
            again.Bind("p6a-again", "again", "F9", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => { });
            again.Start();
            var status = again.CarbonStatusForTest("F9", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command);
            Check("hotkeys-carbon-unregistered-on-dispose", status == 0, $"the combo registers again after both holders were disposed (status={again.CarbonStatusForTest("F9", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command)})");
        }

        // Only modifier sets with Control are accepted: ⌥ alone and ⌥⇧ must report false, while
        // ⌃⌥, ⌃⌥⇧ and ⌃⇧ must report true.
        Check("hotkeys-carbon-expressible",
            !MacGlobalHotkeys.CarbonCanExpress(MacHotkeyModifiers.Option)
            && !MacGlobalHotkeys.CarbonCanExpress(MacHotkeyModifiers.Shift | MacHotkeyModifiers.Option)
            && MacGlobalHotkeys.CarbonCanExpress(MacHotkeyModifiers.ControlOption)
            && MacGlobalHotkeys.CarbonCanExpress(MacHotkeyModifiers.ControlOptionShift)
            && MacGlobalHotkeys.CarbonCanExpress(MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control),
            "⌥ and ⌥⇧ → tap; ⌃⌥ / ⌃⌥⇧ / ⌃⇧ → Carbon");

        // 6. Explicit fallback switch: with Carbon off the legacy single event tap is the only route.
        using (var demote = new MacGlobalHotkeys(PostToUi, _host.Logger.Info) { UseCarbonHotKeys = false, ConsumeMatchedKeys = false })
        {
            // UseCarbonHotKeys = false must route even an expressible chord to the tap. The check
            // therefore expects zero Carbon registrations and the mechanism "tap".
            demote.Bind("p6a-legacy", "legacy", "F11", MacHotkeyModifiers.Shift | MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command, () => { });
            demote.Start();
            // State is logged but not asserted, since it depends on whether the test machine
            // granted Accessibility.
            Check("hotkeys-tap-only-switch", demote.CarbonRegisteredCount == 0 && demote.TapNeeded && demote.Mechanism == "tap",
                $"carbon={demote.CarbonRegisteredCount} tapNeeded={demote.TapNeeded} mechanism={demote.Mechanism} state={demote.State}");
        }
    }

    // --- Permission classification -----------------------------------------------------------
    private void Permissions()
    {
        // 1. Speech Recognition is not listed and only Screen Recording is required.
        var saved = MacPermissions.HotkeyTapNeedsAccessibility;
        // HotkeyTapNeedsAccessibility is static and shared with the running app, so the
        // try/finally puts the original delegate back even if a check throws.
        try
        {
            // Cleared hook: the check expects Accessibility to stay out of the required list when
            // nothing reports a tap fallback.
            MacPermissions.HotkeyTapNeedsAccessibility = null;
            var all = MacPermissions.ReadAll();
            var required = MacPermissions.ReadRequired().Select(p => p.Id).ToList();
            // The row ids are joined and compared as one string, so the order of the four rows is
            // part of the check as well as their presence.
            Check("permissions-rows", all.All(p => p.Id != "speech-recognition") && string.Join(",", all.Select(p => p.Id)) == "screen-recording,accessibility,microphone,input-monitoring" && required.SequenceEqual(["screen-recording"]),
                $"rows=[{string.Join(",", all.Select(p => p.Id + (p.Optional ? "(optional:" + p.OptionalBadge + ")" : "")))}] required=[{string.Join(",", required)}] — Speech Recognition not listed; hotkeys need no permission");

            // 2. A hotkey on the Accessibility-tap fallback re-promotes Accessibility into the
            //    required set; with every combo on Carbon it stays out.
            MacPermissions.HotkeyTapNeedsAccessibility = () => true;
            // A hook that always reports a tap fallback must add both Accessibility and Input
            // Monitoring after Screen Recording, in that order.
            var withTap = MacPermissions.ReadRequired().Select(p => p.Id).ToList();
            Check("permissions-tap-fallback-requires-accessibility", withTap.SequenceEqual(["screen-recording", "accessibility", "input-monitoring"]),
                $"a hotkey on the tap fallback → required=[{string.Join(",", withTap)}]");

            // 3. Speech is optional only.
            var speech = MacPermissions.Read("speech-recognition");
            // Reading the speech row directly must still work even though ReadAll omits it, and
            // the row must be flagged optional.
            Check("permissions-speech-on-first-use", speech.Optional && speech.Id == "speech-recognition",
                $"Read(speech-recognition) state={speech.State} optional={speech.Optional} — EnsureSpeechRecognitionAsync asks on first use only");

            // 4. With Screen Recording granted, optional rows alone do not open the startup window.
            var first = MainWindow.DecideStartupPermissionPrompt([
                new MacPermissionStatus("screen-recording", "s", MacPermissionState.Granted, "", true),
                new MacPermissionStatus("accessibility", "a", MacPermissionState.NotDetermined, "", true) { Optional = true },
                new MacPermissionStatus("input-monitoring", "i", MacPermissionState.NotDetermined, "", true) { Optional = true }], null);
            // The null second argument is passed as is. The case shows that Screen Recording
            // granted plus two optional undetermined rows must not open the startup prompt, and
            // Why explains the decision.
            Check("permissions-first-run-no-window", !first.Open, "Screen Recording granted, Accessibility / Input Monitoring not: " + first.Why);
        }
        finally
        {
            // Restored here rather than after the last check so an exception inside the try cannot
            // leave the shared hook changed.
            MacPermissions.HotkeyTapNeedsAccessibility = saved;
        }
    }

    // --- ThaiTextBlock word-boundary wrapping ------------------------------------------------
    private const string LongThai = "การแปลภาษาไทยในหน้าต่างของแอปต้องตัดบรรทัดระหว่างคำเสมอเพื่อให้อ่านง่ายและไม่ตัดกลางคำเหมือนบนวินโดวส์";

    private Task ThaiWrapAsync()
    {
        // A Thai ThaiTextBlock wraps between words, where the plain TextBlock in the same box
        // may cut inside a word.
        var displayed = ThaiTextBreaks.ForDisplay(LongThai);
        var boundaries = new HashSet<int>();
        { int i = 0; foreach (var ch in displayed) { if (ch == '\u200B') boundaries.Add(i); else i++; } }
        // Both controls get the same text, font size and wrapping so any difference in break
        // positions comes from the break opportunities alone.
        var block = new ThaiTextBlock { Text = LongThai, FontSize = 28, TextWrapping = TextWrapping.Wrap };
        var plain = new TextBlock { Text = LongThai, FontSize = 28, TextWrapping = TextWrapping.Wrap };
        (int lines, int midWord, string breaks) Measure(TextBlock block, bool zwsp)
        {
            // A 230-wide box with unbounded height forces the 28-point text onto several lines;
            // Arrange at the desired size makes TextLayout reflect that measure.
            block.Measure(new Size(230, double.PositiveInfinity));
            block.Arrange(new Rect(block.DesiredSize));
            var textLines = block.TextLayout.TextLines;
            int mid = 0;
            var breaks = new List<string>();
            // The last line is skipped because its end is the end of the text, not a break chosen
            // by the wrapper.
            foreach (var line in textLines.Take(textLines.Count - 1))
            {
                var end = line.FirstTextSourceIndex + line.Length;       // TextLayout.Text coordinates
                // ThaiTextBlock lays out the display string with ZWSPs, so its offsets are mapped
                // back by counting non-ZWSP characters in the prefix. If a line ends at display
                // index 10 after 2 ZWSPs, displayEnd is 8; the plain block's offsets are already
                // raw.
                var displayEnd = zwsp ? displayed[..Math.Min(end, displayed.Length)].Count(c => c != '\u200B') : end;
                // A break counts as between words at a recorded boundary, at the end of the text,
                // or next to a space. The length test comes first so the index on the right is
                // never read past the end.
                var boundary = boundaries.Contains(displayEnd) || displayEnd >= LongThai.Length
                               || LongThai[displayEnd - 1] == ' ' || LongThai[displayEnd] == ' ';
                if (!boundary) mid++;
                // Break positions are logged with "!" appended to each mid-word cut, e.g.
                // "12,25!,40".
                breaks.Add(displayEnd + (boundary ? "" : "!"));
            }
            return (textLines.Count, mid, string.Join(",", breaks));
        }
        var a = Measure(block, true);
        // The plain TextBlock result is only logged as contrast; the pass condition looks at the
        // ThaiTextBlock alone.
        var b = Measure(plain, false);
        // Besides wrapping, the check requires that Text still returns the caller's string with no
        // ZWSP, so the break characters stay internal to layout.
        Check("thai-wrap-between-words", a.lines > 1 && a.midWord == 0 && !(block.Text ?? "").Contains('\u200B'),
            $"ThaiTextBlock 230pt@28: lines={a.lines} breaks=[{a.breaks}] midWord={a.midWord}; Text has no ZWSP={!(block.Text ?? "").Contains('\u200B')} " +
            $"| plain TextBlock: lines={b.lines} breaks=[{b.breaks}] midWord={b.midWord} (\"!\" = cut inside a word)");
        // ThaiTextBlock keeps TextBlock's style key, so TextBlock styles still apply.
        var styleKey = typeof(Avalonia.StyledElement).GetProperty("StyleKeyOverride", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(new ThaiTextBlock());
        // StyleKeyOverride is non-public and read by reflection; if the property is not found the
        // value is null and the check fails instead of throwing.
        Check("thai-wrap-styled-as-textblock", Equals(styleKey, typeof(TextBlock)), $"StyleKey = {styleKey} (TextBlock.label etc. still apply)");
        return Task.CompletedTask;
    }

    // --- Ren'Py mode recommendation, Unity relabel and the shell cards ------------------------
    private async Task ShellAsync(string root)
    {
        var settings = _host.Settings;
        var prefsPath = Path.Combine(_host.DataDirectory, "capture_prefs.json");
        // A folder with game/, renpy/ and game/script.rpyc is the Ren'Py layout MacGameInspector
        // is expected to recognise; the file content is irrelevant.
        var renpy = Path.Combine(root, "Harbor Tales P6");
        Directory.CreateDirectory(Path.Combine(renpy, "game"));
        Directory.CreateDirectory(Path.Combine(renpy, "renpy"));
        File.WriteAllText(Path.Combine(renpy, "game", "script.rpyc"), "x");

        // Recommendation wording matches Windows EmitModeStatus.
        foreach (var (mode, want) in new (TranslationMode, string)[] {
            (TranslationMode.GeneralFree, "พบเกม Ren'Py — แนะนำใช้ Hook Text เพื่อแปลแม่นกว่าและประหยัดกว่า OCR"),
            (TranslationMode.Fast, "พบ Hook Text สำหรับเกมนี้ แต่คุณเลือก OCR เกม") })
        {
            // Each pass marks the mode as manually chosen, so the view must keep the OCR choice
            // and only print a recommendation. The expected string differs per mode.
            settings.HasManuallySelectedGameMode = true;
            settings.TranslationMode = mode;
            // Each pass starts without capture_prefs.json; RunAsync later restores or deletes it.
            try { if (File.Exists(prefsPath)) File.Delete(prefsPath); } catch { }
            // A fresh window per mode keeps the first pass's state out of the second; notice and
            // mascot windows are suppressed so nothing pops up during the run.
            var window = new MainWindow(_host) { SuppressNoticeWindows = true };
            window.Context.Mascot.SuppressWindows = true;
            try
            {
                var ctx = window.Context;
                var view = window.Views.OfType<CaptureModeView>().Single();
                // The real inspector is registered before browsing so BrowseForTestAsync detects
                // the engine from the fixture folder.
                ctx.Register<IGameTargetInspector>(new MacGameInspector(_host.Logger.Info));
                await Idle(300);
                await view.BrowseForTestAsync(renpy);
                await Idle(100);
                // The newest Log panel line is the status the view emitted for the browse, or ""
                // when nothing was logged.
                var log = ctx.Shell.PanelEntries(ShellPanelTab.Log).LastOrDefault() ?? "";
                // The check name gets the mode's map id so the two passes log separate results.
                Check("renpy-recommendation-" + TranslationModeMap.For(mode).Id,
                    view.SelectedGameMode == null && view.LastModeRecommendationForTest == want && log.EndsWith(want, StringComparison.Ordinal),
                    $"manual pick {TranslationModeMap.For(mode).Id} + Ren'Py game → selected={view.SelectedGameMode?.ToString() ?? "(ocr, kept)"} " +
                    $"status=\"{log}\" (Windows EmitModeStatus: \"{want}\")");

                // The Unity and card checks reuse the first pass's window and view, so they run
                // only once and before that window is released.
                if (mode == TranslationMode.GeneralFree)
                {
                    await UnityWindowAsync(root, view);
                    await CardChecksAsync(window, view);
                }
            }
            finally
            {
                // Released in finally so services the window registered do not outlive it when a
                // check throws.
                window.ReleaseServices();
            }
        }
    }

    private async Task UnityWindowAsync(string root, CaptureModeView view)
    {
        // A .app with Frameworks/UnityPlayer.dylib and Resources/Data/Managed is the layout
        // expected to be detected as Unity; the dylib is a one-byte file.
        var app = Path.Combine(root, "Star Unity.app");
        Directory.CreateDirectory(Path.Combine(app, "Contents", "Frameworks"));
        Directory.CreateDirectory(Path.Combine(app, "Contents", "Resources", "Data", "Managed"));
        File.WriteAllText(Path.Combine(app, "Contents", "Frameworks", "UnityPlayer.dylib"), "x");
        var target = new CaptureTarget { Kind = CaptureTargetKind.Window, DisplayName = "Star Unity", Category = WindowCategory.Game };
        ((ObservableCollection<CaptureTarget>)view.TargetsForTest).Add(target);
        // The target must be selected before inspection so the mode label and options shown belong
        // to it.
        view.SelectTargetForTest(target);
        await Idle(50);
        await view.InspectWindowGameForTestAsync(target, app);
        await Idle(50);
        var ids = string.Join(",", view.ModeOptionIds);
        // A detected Unity game must relabel the mode selector while offering neither hook text
        // nor file patching, and must not auto-select a game mode.
        Check("unity-window-game-label", view.ModeLabelText == "โหมดแปลเกม" && target.GameModes?.Engine == "Unity" && !ids.Contains("hook_text") && !ids.Contains("game_file_patch") && view.SelectedGameMode == null,
            $"engine={target.GameModes?.Engine} label=\"{view.ModeLabelText}\" options={ids} (Windows relabels for every detected game; no macOS game row)");
        ((ObservableCollection<CaptureTarget>)view.TargetsForTest).Remove(target);
    }

    private async Task CardChecksAsync(MainWindow window, CaptureModeView view)
    {
        // A running hook session with no capture run makes the overlay toggle reach the hook
        // subtitle path.
        var hook = new CountingHookSession { Running = true };
        window.Context.Register<IHookTextSession>(hook);
        // The first toggle hides; suppression is sampled before the second toggle reverses it, so
        // both halves of the round trip are checked.
        var hotkeyHandled = view.HandleHotkey(HotkeyAction.ToggleOverlay);
        await Idle(50);
        var suppressedWhileRunning = view.RunForTest.OverlaySuppressed;
        var statusAfterToggle = window.Context.Shell.PanelEntries(ShellPanelTab.Log).LastOrDefault() ?? "";
        view.HandleHotkey(HotkeyAction.ToggleOverlay);
        await Idle(50);
        // HideCalls must be exactly 1: only the hiding toggle calls HideSubtitleForUser, and the
        // showing toggle must not.
        Check("ctrl-opt-h-hides-hook-subtitle",
            hotkeyHandled && suppressedWhileRunning && hook.HideCalls == 1 && !view.RunForTest.OverlaySuppressed
            && statusAfterToggle.Contains("Overlay hidden", StringComparison.Ordinal),
            $"hook running, window hidden, no capture run: ⌃⌥H handled={hotkeyHandled} suppressed={suppressedWhileRunning} HideSubtitleForUser calls={hook.HideCalls} " +
            $"status=\"{statusAfterToggle}\"; second ⌃⌥H → suppressed={view.RunForTest.OverlaySuppressed} (next line shows the subtitle again)");

        // HideOverlayForUser's own branches: nothing was ever shown → false; with a subtitle up
        // it hides AND stops the 30 s idle timer.
        var service = new MacRenPyHookService(_host, _host.Logger.Info);
        // A fresh service has never shown an overlay, so the check expects false.
        var neverShown = service.HideOverlayForUser();
        // Both private fields are fetched by reflection; a rename makes the null-forgiving access
        // throw, which Step reports as a failure.
        var overlayField = typeof(MacRenPyHookService).GetField("_overlay", BindingFlags.Instance | BindingFlags.NonPublic)!;
        var timerField = typeof(MacRenPyHookService).GetField("_idleTimer", BindingFlags.Instance | BindingFlags.NonPublic)!;
        // KeepAlive and AutoHide off keep the subtitle window from going away on its own, so only
        // the hide call can make it invisible.
        var overlay = new SpeechSubtitleWindow(_host.Logger.Info) { KeepAlive = true, AutoHide = false };
        overlayField.SetValue(service, overlay);
        var timer = (DispatcherTimer)timerField.GetValue(service)!;
        // A long interval keeps the timer from firing during the check, so IsEnabled going false
        // can only come from the hide.
        timer.Interval = TimeSpan.FromSeconds(30);
        timer.Start();
        // The call goes through MacHookTextSession, which reaches the service via the lambda. This
        // covers the session-to-service route rather than calling the service directly.
        var hidden = new MacHookTextSession(() => service, _host.Logger.Info).HideSubtitleForUser();
        Check("hook-service-hide-for-user", !neverShown && hidden && !timer.IsEnabled && !overlay.IsVisible,
            $"never shown → {neverShown}; after a subtitle: hidden={hidden} idleTimerRunning={timer.IsEnabled}");
        // The field is cleared and KeepAlive dropped before Close so the window can close and the
        // service no longer points at it.
        overlayField.SetValue(service, null);
        overlay.KeepAlive = false;
        overlay.Close();
        // The registered hook session is replaced with one that is not running, so later hotkey
        // checks do not take the hook-subtitle branch.
        window.Context.Register<IHookTextSession>(new CountingHookSession());

        // IShellNotifier + game-picker guide (⌃⌥F): MainWindow registers itself, the notice is
        // the Windows balloon's text.
        var notifier = window.Context.Get<IShellNotifier?>();
        // This starts a foreground pick that keeps running in the background; the end of
        // CardChecksAsync waits for it to finish.
        view.HandleHotkey(HotkeyAction.SelectForeground);
        // MainWindow must have registered itself as the notifier, and LastNotice must hold exactly
        // the expected text.
        Check("ctrl-opt-f-notice", notifier == window && window.LastNotice == "คลิกหน้าต่างเป้าหมายภายใน 3 วินาที",
            $"IShellNotifier={notifier?.GetType().Name ?? "none"} notice=\"{window.LastNotice}\" (Windows balloon \"คลิกหน้าต่างเป้าหมายภายใน 3 วินาที\")");

        // Preview-result card: the Result row is a ThaiTextBlock.
        var previewIsThai = view.PreviewResultBlockForTest is ThaiTextBlock;
        // The result row must be a ThaiTextBlock, which gives the preview card the same
        // word-boundary wrapping.
        Check("preview-result-thai-wrap", previewIsThai, $"ResultText is {view.PreviewResultBlockForTest.GetType().Name}");

        // Hint-modal body: the runs carry break opportunities and the visible text — ZWSPs
        // stripped — is the paragraph exactly as given.
        window.ShowHint("p6a", LongThai);
        await Idle(20);
        // A missing HintModalBody yields an empty run list, which fails the check instead of
        // throwing.
        var hintBody = window.FindControl<StackPanel>("HintModalBody");
        var hintRuns = hintBody == null ? new List<string>() : hintBody.GetLogicalDescendants().OfType<Run>().Select(r => r.Text ?? "").ToList();
        // The runs must contain at least one ZWSP, and with all ZWSPs removed they must join back
        // to the exact paragraph.
        Check("hint-modal-thai-wrap", hintRuns.Any(r => r.Contains('\u200B')) && string.Concat(hintRuns).Replace("\u200B", "") == LongThai,
            $"runs={hintRuns.Count} zwspInRuns={hintRuns.Sum(r => r.Count(c => c == '\u200B'))} (display only)");
        window.Context.Shell.AppendPanel(ShellPanelTab.Log, LongThai);
        // Every Log panel entry, including the long Thai line just appended, must be free of
        // zero-width spaces.
        Check("panel-entries-raw", window.Context.Shell.PanelEntries(ShellPanelTab.Log).All(e => !e.Contains('\u200B')), "PanelEntries (what the video tabs / copies read) carry no zero-width space");

        // Voice button gating: with a voice session running the Start button cannot open a capture run.
        var voice = new FakeVoiceSession { Running = true };
        // Running is set before registering, so the view picks up the running state at
        // registration; the Idle lets the UI re-evaluate the Start button.
        window.Context.Register<IVoiceSessionState>(voice);
        await Idle(50);
        // A missing StartButton gives null, which is not false, so the check fails.
        var gate = view.FindControl<Button>("StartButton")?.IsEnabled;
        var runBefore = view.RunForTest.IsRunning;
        // Even a direct StartAsync call must not open a run while voice is running.
        await view.StartAsync(false);
        Check("voice-blocks-capture-start", gate == false && !runBefore && !view.RunForTest.IsRunning, $"voice running → StartButton.IsEnabled={gate}, StartAsync started a run={view.RunForTest.IsRunning}");

        // Voice tab Stop route: a starting voice view owns Stop; otherwise the capture run does.
        window.SelectMode("Audio");
        await Idle(50);
        // Setting Running raises Changed, letting the views see the voice session as idle before
        // the Stop routing checks.
        voice.Running = false;
        var runState = view.RunForTest;
        var captureStops = new List<string>();
        // The override records the stop reason instead of stopping, so the check can see which
        // route reached the capture run.
        view.StopRunOverrideForTest = captureStops.Add;
        var voiceView = window.Views.OfType<VoiceModeView>().Single();
        // The capture run is marked running so the voice route has to win on its own merits in the
        // first RouteStop.
        runState.SetRunningForTest(true);
        voiceView.TestVoiceState.ViewStarting = true;      // view-in-flight also counts (Windows)
        // The voice view is starting, so Stop must be handled there and the capture run must get
        // no stop call.
        var hadVoice = RouteStop(window);
        await Idle(20);
        var voiceInFlight = captureStops.Count;
        voiceView.TestVoiceState.ViewStarting = false;
        // With voice idle, Stop must fall through to the capture run with reason "hotkey".
        var hadCapture = RouteStop(window);
        await Idle(20);
        var fromCapture = string.Join(",", captureStops);
        runState.SetRunningForTest(false);
        captureStops.Clear();
        // With neither side running, RouteStop must report not handled and make no stop call.
        var nothing = RouteStop(window);
        view.StopRunOverrideForTest = null;
        Check("voice-tab-stop-reaches-capture-run",
            hadVoice && voiceInFlight == 0 && hadCapture && fromCapture == "hotkey" && !nothing && captureStops.Count == 0,
            $"voice tab: session running → handled={hadVoice} captureStops={voiceInFlight}; idle voice + capture run → handled={hadCapture} " +
            $"captureStops=[{fromCapture}]; nothing running → handled={nothing} captureStops={captureStops.Count}");
        // Switching back to WindowCapture puts the capture view in front again for the mascot
        // check.
        window.SelectMode("WindowCapture");
        await Idle(50);

        // Overlapping brief mascot shows: every Begin gets its End and only one mascot is up at a time.
        var run = view.RunForTest;
        // Measured as differences from these baselines, so ends and active mascots that existed
        // before the test are not counted.
        var activeBefore = run.BriefMascotEnds;
        var mascotActive = window.Context.Mascot.ActiveCount;
        // The first show lasts 20 ms and the 120 ms delay outlasts it, so it must end on its own.
        // Shows 2 and 3 overlap, and the check expects only one extra mascot active while they do.
        run.ShowRegionOcrMascotBriefly("p6a brief 1", 20);
        await Task.Delay(120);
        run.ShowRegionOcrMascotBriefly("p6a brief 2", 5000);
        run.ShowRegionOcrMascotBriefly("p6a brief 3", 5000);
        var mascotDuring2 = window.Context.Mascot.ActiveCount - mascotActive;
        // ResetRegionOcrUx is private and invoked by reflection; it must end the remaining show.
        // The expected total is three ends for three begins, with the active count back at the
        // baseline.
        typeof(CaptureRunController).GetMethod("ResetRegionOcrUx", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(run, null);
        await Task.Delay(50);
        Check("mascot-brief-balanced", run.BriefMascotEnds - activeBefore == 3 && mascotDuring2 == 1 && window.Context.Mascot.ActiveCount == mascotActive,
            $"3 Begins → Ends={run.BriefMascotEnds - activeBefore}, active while #3 up={mascotDuring2}, after reset={window.Context.Mascot.ActiveCount - mascotActive}");
        window.SelectMode("DocumentTranslate");
        await Idle(50);
        // With nothing running in the document tab, any of three route prefixes is accepted; the
        // resulting route string is logged.
        var stop = await window.StopActiveModeAsync("p6a");
        Check("stop-nothing-running-keeps-mascot", stop.StartsWith("hotkey:Stop", StringComparison.Ordinal) || stop.StartsWith("document", StringComparison.Ordinal) || stop.StartsWith("view:", StringComparison.Ordinal), $"route={stop} (see the \"nothing stopped\" log line when the Stop route stopped nothing)");
        window.SelectMode("WindowCapture");

        // Proactive licence re-find: signed in with no status (or a fetch error) retries, at most
        // once a minute.
        var retry = 0;
        // The override counts re-reads instead of fetching the licence.
        window.LicenseRetryOverrideForTest = () => { retry++; return Task.CompletedTask; };
        var signedIn = _host.Session.IsAuthenticated;
        // Stale means no status yet or a recorded fetch error.
        var stale = _host.License.LastStatus == null || !string.IsNullOrEmpty(_host.License.LastFetchError);
        var live0 = DateTime.UtcNow;
        var first = window.RetryLicenseIfStale(live0);
        var again10 = window.RetryLicenseIfStale(live0.AddSeconds(10));
        var after75 = window.RetryLicenseIfStale(live0.AddSeconds(75));
        // The expectation follows the live session state of the test machine. A guest or a fresh
        // status expects no re-reads, while signed in and stale expects first=true, +10 s=false,
        // +75 s=true and 2 re-reads.
        var expected = signedIn && stale;
        Check("licence-retry-when-stale", first == expected && !again10 && after75 == expected && retry == (expected ? 2 : 0),
            $"live: signedIn={signedIn} stale={stale} → first={first} +10s={again10} +75s={after75} re-reads={retry}");

        // Both sides of that: signed in + stale re-reads, never for a guest or with a current status.
        var signedInStale = new List<string>();
        var opposite = true;
        // The three cases are signed in and stale (re-read), signed in with a current status
        // (none) and guest with a stale status (none).
        foreach (var (inSession, isStale, expectHit) in new[] { (true, true, true), (true, false, false), (false, true, false) })
        {
            var windowX = new MainWindow(_host) { SuppressNoticeWindows = true };
            windowX.Context.Mascot.SuppressWindows = true;
            try
            {
                var entries = 0;
                windowX.LicenseRetryOverrideForTest = () => { entries++; return Task.CompletedTask; };
                // The signed-in and stale overrides make the outcome independent of the host's
                // real session and licence.
                windowX.LicenseSignedInOverrideForTest = () => inSession;
                windowX.LicenseStaleOverrideForTest = () => isStale;
                var mx = DateTime.UtcNow;
                // Calls at 0, +30 s and +61 s with the same base time. The +30 s call must be
                // throttled, while +61 s must re-read again when the case expects re-reads.
                var t0 = windowX.RetryLicenseIfStale(mx);
                var t30 = windowX.RetryLicenseIfStale(mx.AddSeconds(30));
                var t61 = windowX.RetryLicenseIfStale(mx.AddSeconds(61));
                var ok = t0 == expectHit && !t30 && t61 == expectHit && entries == (expectHit ? 2 : 0);
                // Each case is folded into one flag, and each failing case is marked WRONG in the
                // evidence.
                opposite &= ok;
                signedInStale.Add($"signedIn={inSession} stale={isStale}: t0={t0} +30s={t30} +61s={t61} re-reads={entries}{(ok ? "" : " WRONG")}");
            }
            finally
            {
                windowX.ReleaseServices();
            }
        }
        Check("licence-retry-signed-in-stale", opposite, string.Join(" | ", signedInStale) + " (throttle: once a minute)");

        // The ⌃⌥F pick above is still running; let it finish before the window is released.
        var picking = typeof(CaptureModeView).GetField("_pickingForeground", BindingFlags.Instance | BindingFlags.NonPublic);
        // The pick from SelectForeground runs about 3 s, so a fixed 3.2 s wait comes first.
        // Polling then continues while _pickingForeground is true, for at most 12 s in total; a
        // missing field ends the loop at once.
        var pickWait = System.Diagnostics.Stopwatch.StartNew();
        await Task.Delay(3200);
        while (picking?.GetValue(view) is bool stillPicking && stillPicking && pickWait.ElapsedMilliseconds < 12000) await Task.Delay(100);
    }

    // --- Tyrano asar detection, speaker-name option, recovery look-up --------------------------
    private async Task GamePatchAsync(string root)
    {
        // The Tyrano marker may sit past the first 2 MB of a large asar header.
        var big = Path.Combine(root, "big.asar");
        // The big archive's header is padded to 3 MB with the tyrano folder at its end; the plain
        // archive has the same size without that folder.
        WriteAsar(big, 3145728, true);
        var plainAsar = Path.Combine(root, "plain.asar");
        WriteAsar(plainAsar, 3145728, false);
        // The first 2 MB of the big archive is read back to prove the marker lies beyond it, so a
        // detector that only scanned that much would miss it.
        var head = ReadHead(big, 2097152);
        Check("tyrano-asar-whole-header",
            MacGameInspector.LooksLikeTyranoAsar(big) && !MacGameInspector.LooksLikeTyranoAsar(plainAsar) && !head.Contains("\"tyrano\"", StringComparison.Ordinal),
            $"3 MB header with tyrano/ at its end → {MacGameInspector.LooksLikeTyranoAsar(big)} (not in the first 2 MB: {!head.Contains("\"tyrano\"")}); " +
            $"electron-only → {MacGameInspector.LooksLikeTyranoAsar(plainAsar)}");

        // The Games folder holds only the .app, which the recovery check below depends on.
        var holder = Path.Combine(root, "Games");
        var bundle = Path.Combine(holder, "Moon Tyrano.app");
        Directory.CreateDirectory(Path.Combine(bundle, "Contents", "Resources"));
        // A 64 KB header is enough here; this archive tests bundle detection, not header size.
        WriteAsar(Path.Combine(bundle, "Contents", "Resources", "app.asar"), 65536, true);
        var inspector = new MacGameInspector(_host.Logger.Info);
        var info = inspector.Inspect(bundle);
        Check("tyrano-bundle-file-patch", info != null && info.Engine == "TyranoScript" && info.FilePatch && info.AsarGameFolder != null,
            $"engine={info?.Engine} filePatch={info?.FilePatch} asarFolder={info?.AsarGameFolder}");

        var window = new MainWindow(_host) { SuppressNoticeWindows = true };
        window.Context.Mascot.SuppressWindows = true;
        GameIntegrationWindow? gw = null;
        try
        {
            // Speaker-name translation is on by default and can be switched off.
            var hookService = new MacRenPyHookService(_host, _host.Logger.Info);
            // The constructor is non-public and chosen by its exact four parameter types; the
            // null-forgiving operator turns a mismatch into an exception caught by Step.
            var ctor = typeof(GameIntegrationWindow).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic,
                [typeof(ShellContext), typeof(MacGameInspector), typeof(MacRenPyHookService), typeof(MacGameInfo)])!;
            gw = (GameIntegrationWindow)ctor.Invoke([window.Context, inspector, hookService, info]);
            var (visible, isChecked, label) = gw.SpeakerNamesOptionForTest;
            // Each setter returns the flow's TranslateSpeakerNames after the change, so the check
            // expects false after untick and true after tick.
            var off = gw.SetSpeakerNamesForTest(false);
            var on = gw.SetSpeakerNamesForTest(true);
            var script = Encoding.UTF8.GetBytes("*start\n#Alice\nHello there.[p]\n#Bob\nGood morning.[p]\n");
            // The script has two speaker lines (#Alice, #Bob). Parsing with speaker names on must
            // yield exactly two more segments than with them off.
            var withNames = KsScenarioParser.Parse("data/scenario/first.ks", script, new KsScenarioParser.ParseOptions(true)).Count;
            var withoutNames = KsScenarioParser.Parse("data/scenario/first.ks", script, new KsScenarioParser.ParseOptions(false)).Count;
            Check("speaker-names-opt-out",
                visible && isChecked && label == "แปลชื่อตัวละครด้วย (ค่าเริ่มต้นเปิดอยู่)" && !off && on && withNames == withoutNames + 2,
                $"TyranoScript game: visible={visible} checked(default)={isChecked} label=\"{label}\"; untick → flow.TranslateSpeakerNames={off}, " +
                $"tick → {on}; KsScenarioParser segments with names={withNames} without={withoutNames}");

            // A folder that only holds the app finds nothing on its own; the recovery look-up
            // for an active job finds the bundle inside it.
            var job = new GamePatchActiveJobSummary("p6a-job", "Moon Tyrano", "TyranoScript", "general", "waiting_for_upload",
                0, 0, 0, 0, 0, 0, null, null, null, null, null, null, null, null, null, null);
            // Inspecting the holder folder alone must find no asar game folder.
            var folderOnly = inspector.Inspect(holder);
            // The recovery look-up is run on a worker thread; it must find the bundle inside the
            // holder and report its exact path.
            var recovered = await Task.Run(() => gw.InspectForRecovery(holder, job));
            Check("recovery-folder-holds-app",
                folderOnly?.AsarGameFolder == null && recovered?.AsarGameFolder != null && recovered.BundlePath == bundle,
                $"folder alone → asar={folderOnly?.AsarGameFolder ?? "(none)"}; recovery look-up → {recovered?.BundlePath ?? "(none)"} asar={recovered?.AsarGameFolder ?? "(none)"}");
        }
        finally
        {
            // Close errors are swallowed so the window's services are still released.
            try { gw?.Close(); } catch { }
            window.ReleaseServices();
        }
    }

    /// <summary>Writes an asar archive whose JSON header is padded to about
    /// <paramref name="headerBytes"/>, optionally with a `tyrano` folder at its very end.</summary>
    private static void WriteAsar(string path, int headerBytes, bool tyranoAtEnd)
    {
        // The JSON header has package.json at the top level and a "filler" folder whose file
        // entries pad the header toward the requested size.
        var json = new StringBuilder("{\"files\":{\"package.json\":{\"size\":2,\"offset\":\"0\"},\"filler\":{\"files\":{");
        var n = 0;
        // The JSON is ASCII, so character count equals byte count. Each filler entry is about 38
        // characters, so a 3 MB target takes roughly 82,000 entries and stops within 200
        // characters of the size.
        while (json.Length < headerBytes - 200)
        {
            if (n > 0) json.Append(',');
            json.Append($"\"f{n:D6}.png\":{{\"size\":1,\"offset\":\"2\"}}");
            n++;
        }
        // This closes the filler's files map and the filler folder itself, so tyrano, when added,
        // is a sibling of filler and the last key in the header.
        json.Append("}}");
        if (tyranoAtEnd) json.Append(",\"tyrano\":{\"files\":{\"tyrano.js\":{\"size\":1,\"offset\":\"3\"}}}");
        json.Append("}}");
        var header = Encoding.UTF8.GetBytes(json.ToString());
        // The header is rounded up to a multiple of 4, e.g. 1001 bytes becomes 1004, as the asar
        // pickle layout expects.
        var padded = (header.Length + 3) & ~3;
        using var fs = File.Create(path);
        void U32(uint v) => fs.Write(BitConverter.GetBytes(v));
        // The four uint32 values are written in the machine's byte order. They are the pickle size
        // field (4), the header pickle size (padded + 8), its payload size (padded + 4) and the
        // JSON length.
        U32(4);
        U32((uint)(padded + 8));
        U32((uint)(padded + 4));
        U32((uint)header.Length);
        fs.Write(header);
        // Zero bytes fill the gap between the JSON and the padded length.
        fs.Write(new byte[padded - header.Length]);
        // The data area holds "{}xy": package.json is "{}" at offset 0 size 2, each filler file is
        // "x" at offset 2 and tyrano.js is "y" at offset 3.
        fs.Write("{}xy"u8);
    }

    private static string ReadHead(string path, int bytes)
    {
        using var stream = File.OpenRead(path);
        // The buffer is capped at the file length, so asking for 2 MB of a smaller file reads the
        // whole file.
        var buffer = new byte[Math.Min(bytes, (int)stream.Length)];
        var read = stream.Read(buffer, 0, buffer.Length);
        // Only the bytes actually read are decoded.
        return Encoding.UTF8.GetString(buffer, 0, read);
    }

    // --- Loopback body idle timeout ----------------------------------------------------------
    private async Task LoopbackAsync()
    {
        // The OS assigns a free loopback port, which the listener then binds.
        var port = FreePort();
        // This is the app's own HttpListener type, whose context class exposes the static body
        // timeout and timeout counter used below.
        var listener = new ThaiGameTranslator.App.Services.HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/p6a/");
        // Both statics are process-wide, so the old timeout is saved for the finally block and the
        // counter is read as a baseline.
        var restore = ThaiGameTranslator.App.Services.HttpListenerContext.BodyIdleTimeout;
        var timeoutsBefore = ThaiGameTranslator.App.Services.HttpListenerContext.BodyTimeouts;
        ThaiGameTranslator.App.Services.HttpListenerContext.BodyIdleTimeout = TimeSpan.FromMilliseconds(400);
        ThaiGameTranslator.App.Services.HttpListenerContext? good;
        string goodBody;
        try
        {
            listener.Start();
            // A stalled body must neither pin a blocking read forever nor queue behind the
            // single-threaded listener: the complete exchange after it still gets served.
            using var stalled = new System.Net.Sockets.TcpClient();
            await stalled.ConnectAsync(System.Net.IPAddress.Loopback, port);
            using var stalledStream = stalled.GetStream();
            // The request declares 100 body bytes but sends only 3, so the server waits for body
            // data that never comes.
            await stalledStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"POST /p6a/x HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nContent-Length: 100\r\n\r\nabc"));
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // The 5 s client timeout is only a guard; a server that honours the 400 ms idle
            // timeout closes the socket long before it.
            stalledStream.ReadTimeout = 5000;
            int read;
            // The blocking Read runs on a worker so the await does not block the caller. A close
            // yields 0, while a timeout or reset throws and is recorded as -1.
            try { read = await Task.Run(() => stalledStream.Read(new byte[16])); }
            catch { read = -1; }                                        // timed out = our 5 s guard, not a pass
            var dropped = sw.ElapsedMilliseconds;

            using var goodClient = new System.Net.Sockets.TcpClient();
            await goodClient.ConnectAsync(System.Net.IPAddress.Loopback, port);
            using var goodStream = goodClient.GetStream();
            // The context wait is started before the request is written so the listener already
            // has a pending accept when the complete request arrives.
            var pending = listener.GetContextAsync();
            await goodStream.WriteAsync(System.Text.Encoding.ASCII.GetBytes($"POST /p6a/ok HTTP/1.1\r\nHost: 127.0.0.1:{port}\r\nContent-Length: 5\r\n\r\nhello"));
            // If the stalled connection still blocked the listener, this wait would time out after
            // 5 s and Step would report a failure.
            var headerOnly = await pending.WaitAsync(TimeSpan.FromSeconds(5));
            good = headerOnly;
            goodBody = System.Text.Encoding.ASCII.GetString(good.Request.BodyBytes);
            good.Response.StatusCode = 200;
            good.Response.Close();

            // The check needs a closed socket within 3 s, exactly one more body timeout than
            // before, and the full "hello" body of the second request.
            Check("loopback-stalled-body-dropped", read <= 0 && dropped < 3000
                && ThaiGameTranslator.App.Services.HttpListenerContext.BodyTimeouts == timeoutsBefore + 1 && goodBody == "hello",
                $"headers + 3 of 100 body bytes, then silence → socket closed after {dropped} ms (idle timeout 400 ms, read={read}); " +
                $"a complete request still arrives (body=\"{goodBody}\")");
        }
        finally
        {
            // The timeout is restored before Stop so later code sees the original value even if
            // Stop throws.
            ThaiGameTranslator.App.Services.HttpListenerContext.BodyIdleTimeout = restore;
            listener.Stop();
        }
    }

    private static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    // --- Evidence reads off the capture thread -----------------------------------------------
    private async Task EvidenceAsync(string root)
    {
        var liveDir = Path.Combine(root, "bridge");
        Directory.CreateDirectory(liveDir);
        // The bridge is isolated on its own folder under the temp root, so its evidence files are
        // separate from the live app's.
        using var bridge = MacBrowserBridgeService.CreateIsolated(_host, liveDir);
        var first = bridge.ResolveFromEvidenceForTest();                 // fresh → read inline
        bridge.AgeEvidenceForTest();                                     // freshness check FAILS from here on
        // Baseline of background reads, taken after aging, so only reads caused by the next
        // resolve are counted.
        var reads = bridge.EvidenceBackgroundReads;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Timed as a capture-thread tick: with stale evidence it must return the cached result in
        // under 5 ms and hand the disk read to a worker.
        var cached = bridge.ResolveFromEvidenceForTest();                // simulated capture-thread tick
        var ms = sw.Elapsed.TotalMilliseconds;
        var wait = System.Diagnostics.Stopwatch.StartNew();
        while (bridge.EvidenceBackgroundReads == reads && wait.ElapsedMilliseconds < 5000) await Task.Delay(20);
        Check("extension-evidence-off-ui-thread",
            cached == first && bridge.EvidenceBackgroundReads == reads + 1 && ms < 5,
            $"stale evidence → the chip got the cached {cached} in {ms:0.00} ms and the disk read ran on a worker ({wait.ElapsedMilliseconds} ms)");
    }

    // --- Capture loop caches and debug output ------------------------------------------------
    private async Task LoopAsync(string root)
    {
        // 1. Target-language change clears both fingerprint caches (Windows ClearSessionCache).
        var jsonDir = Path.Combine(root, "dbg-json");
        // The language provider reads the source's call count, so the first two cycles see "th"
        // and later ones "en". The check expects a "cache scope changed" line whose text contains
        // "|th -> |en".
        var (lines, calls) = await RunLoop(lang: s => s.Calls <= 2 ? "th" : "en", saveCapture: false, saveJson: true, dir: jsonDir);
        var reset = lines.FirstOrDefault(l => l.Contains("cache scope changed", StringComparison.Ordinal));
        Check("loop-target-lang-resets-caches", reset != null && reset.Contains("|th -> |en", StringComparison.Ordinal),
            $"cycles={calls} → \"{reset ?? "(no reset line)"}\" (the session / cooldown caches are keyed by style + text; a language switch now clears them)");

        // 2. Save-JSON toggle alone writes last_ocr.json only.
        Check("loop-debug-json-only", File.Exists(Path.Combine(jsonDir, "last_ocr.json")) && !File.Exists(Path.Combine(jsonDir, "last_capture.png")),
            $"Save OCR JSON only → last_ocr.json={File.Exists(Path.Combine(jsonDir, "last_ocr.json"))} last_capture.png={File.Exists(Path.Combine(jsonDir, "last_capture.png"))}");

        // 3. Capture-only alone writes no JSON.
        var pngDir = Path.Combine(root, "dbg-png");
        // The same loop with only Save capture on must run at least one cycle and leave no
        // last_ocr.json in its folder.
        var (_, pngCalls) = await RunLoop(lang: _ => "th", saveCapture: true, saveJson: false, dir: pngDir);
        Check("loop-debug-capture-only-no-json", pngCalls > 0 && !File.Exists(Path.Combine(pngDir, "last_ocr.json")),
            $"Save capture only ({pngCalls} cycles) → last_ocr.json={File.Exists(Path.Combine(pngDir, "last_ocr.json"))} (was written for either toggle before)");
    }

    /// <summary>Runs the real MacCaptureLoop against a scripted text source until the source has
    /// been asked four times (or about 8 s pass), then cancels and hands back the status lines
    /// written by this run.</summary>
    private async Task<(List<string> Lines, int Calls)> RunLoop(Func<AlternatingTextSource, string> lang, bool saveCapture, bool saveJson, string dir)
    {
        // Status lines arrive from the loop's worker thread, so every access to the list is
        // locked.
        var lines = new List<string>();
        var writeStatus = new Action<string>(l => { lock (lines) { lines.Add(l); } });
        var hit = new ThaiGameTranslator.Ocr.Services.TranslationLruCache(5000);
        // The translation session and the loop share one status writer, so lines from both land in
        // the same list.
        var session = new MacCaptureTranslation(_host, () => TranslationMode.GeneralFree, writeStatus);
        var loop = new MacCaptureLoop(_host, session, hit, writeStatus);
        var source = new AlternatingTextSource();
        using var cts = new CancellationTokenSource();
        // A fixed window id and rect, a selected region covering the full 400×120 capture, and
        // this run's single text source as the only source. The app-text path is off, so the
        // scripted lines drive every cycle.
        var inputs = new MacCaptureLoopInputs
        {
            RequestProvider = () => new NativeCaptureRequest { WindowId = 999999, Rect = new NativeRect(100, 100, 400, 120) },
            StyleProvider = () => null,
            TargetLangProvider = () => lang(source),
            IntervalProvider = () => 120,
            CategoryProvider = () => WindowCategory.Other,
            SelectedRegionProvider = () => new SelectedFrameRect { IsEnabled = true, X = 0, Y = 0, Width = 400, Height = 120 },
            ModeProvider = () => TranslationMode.GeneralFree,
            TextSources = () => [source],
            UseAppTextProvider = () => false,
            BackingScale = 2,
            SaveCaptureProvider = () => saveCapture,
            SaveOcrJsonProvider = () => saveJson,
            DebugDirectory = dir
        };
        // The callbacks discard their arguments; the checks read only the status lines and the
        // files in the debug folder.
        var callbacks = new MacCaptureLoopCallbacks
        {
            OnStatus = _ => { },
            OnRegions = (_, _) => { },
            OnUx = _ => { }
        };
        // The loop runs on the thread pool so this method can poll the call count while it works.
        var run = Task.Run(() => loop.RunAsync(inputs, callbacks, cts.Token));
        // Polls every 100 ms, up to 80 times (about 8 s), until the source has been asked four
        // times.
        for (var i = 0; i < 80 && source.Calls < 4; i++) await Task.Delay(100);
        cts.Cancel();
        // Cancellation and any loop exception are swallowed, and the wait is capped at 5 s, so a
        // loop slow to stop cannot hang the test.
        try { await run.WaitAsync(TimeSpan.FromSeconds(5)); } catch { }
        // A copy is taken under the lock, because the loop may still write lines if it has not
        // stopped yet.
        lock (lines) return ([.. lines], source.Calls);
    }

    private sealed class AlternatingTextSource : ITextSource
    {
        /// <summary>
        /// Incremented with Interlocked on the loop thread and read with Volatile from the test
        /// thread, since the two threads share it.
        /// </summary>
        private int _calls;
        public int Calls => Volatile.Read(ref _calls);
        public TextSourceType Type => TextSourceType.Clipboard;
        public int Priority => 5;
        public bool IsAvailable => true;
        public bool CanProvide(TextSourceContext context) => true;
        // Alternates between two short lines, one per call.
        public Task<IReadOnlyList<TextSourceResult>> ProvideAsync(TextSourceContext context, CancellationToken ct)
        {
            // Odd calls return "Continue" and even calls "Sign in", so every cycle sees text
            // different from the previous one.
            var n = Interlocked.Increment(ref _calls);
            return Task.FromResult<IReadOnlyList<TextSourceResult>>([
                new TextSourceResult { SourceType = TextSourceType.Clipboard, Text = n % 2 == 0 ? "Sign in" : "Continue",
                    Confidence = 0.95, BoundingBox = new TextBounds(120, 120, 300, 40), CanOverlay = true }]);
        }
    }

    /// <summary>A stand-in hook-text session that counts HideSubtitleForUser calls.</summary>
    private sealed class CountingHookSession : IHookTextSession
    {
        /// <summary>
        /// Public fields let the test set the running state and read the hide count directly.
        /// </summary>
        public bool Running;
        public int HideCalls;
        public bool IsRunning => Running;
        /// <summary>
        /// The event accessors do nothing, so subscribers are never called.
        /// </summary>
        public event Action? Changed { add { } remove { } }
        /// <summary>
        /// End only clears the running flag; the reason is ignored.
        /// </summary>
        public void End(string reason) => Running = false;
        public bool HideSubtitleForUser() { HideCalls++; return true; }
    }

    /// <summary>A stand-in voice session; setting Running raises Changed.</summary>
    private sealed class FakeVoiceSession : IVoiceSessionState
    {
        private bool _running;
        /// <summary>
        /// The setter raises Changed on every assignment, even when the value is unchanged.
        /// </summary>
        public bool Running { get => _running; set { _running = value; Changed?.Invoke(); } }
        public bool IsRunning => _running;
        public event Action? Changed;
    }
}
