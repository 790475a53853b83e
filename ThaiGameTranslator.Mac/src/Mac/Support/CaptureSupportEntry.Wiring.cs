/*
 * Runs a self-test of the capture screen's wiring against a real MainWindow built from the host.
 * It registers a real game inspector, a fake hook session and shell commands that only record
 * their names in the window's context, then drives CaptureModeView through its test hooks to check
 * game-mode rows, hook endings, text-source toggles, a crop status and the order of the shared
 * Stop. Each Check logs PASS or FAIL and counts failures; an unexpected exception adds one failure
 * and skips every check after it. The settings file, the capture prefs file, seven shared settings
 * fields and the static start-without-login flag are saved first and put back in finally, and the
 * temporary game folder is deleted.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.App.TextSources;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Views;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>Capture-screen wiring check: game-mode rows for a browsed Ren'Py folder, hook-text
/// endings on mode and target changes, text-source toggles, a cancelled extension crop and
/// the order of the shared Stop.</summary>
public sealed partial class CaptureSupportEntry : ISupportEntry
{
    /// <summary>
    /// The checks share state and run in a fixed order: later ones depend on the browsed folder,
    /// the manual-mode flag and the AutoScreen target that earlier ones leave behind, so moving a
    /// check changes what it sees. Returns 0 when no check failed and 1 otherwise.
    /// </summary>
    private async Task<int> WiringAsync(MacAppHost host, Action<string> log)
    {
        // The catch block and the local Check function both increment this counter, and the return
        // value is derived from it.
        var failures = 0;
        // MainWindow persists settings; snapshot the files so they can be restored afterwards.
        byte[]? settingsBefore = File.Exists(host.SettingsPath) ? await File.ReadAllBytesAsync(host.SettingsPath) : null;
        // The path is built from host.DataDirectory so the file the toggle commands write can be
        // read back and then restored.
        var capturePrefsPath = Path.Combine(host.DataDirectory, "capture_prefs.json");
        // Null here means the file did not exist, and finally deletes any file the run created.
        byte[]? capturePrefsBefore = File.Exists(capturePrefsPath) ? await File.ReadAllBytesAsync(capturePrefsPath) : null;
        // The checks read and write these fields through this reference, so the seven fields in
        // savedShape are copied out now and written back one by one in finally.
        var savedShared = host.Settings;
        var savedShape = (savedShared.TranslationMode, savedShared.HasManuallySelectedGameMode,
            savedShared.OcrPerformanceMode, savedShared.CaptureIntervalMs, savedShared.Debug.OcrScale,
            savedShared.CloudVisionMode, savedShared.CloudCallLimitPerCycle);
        // This is a static flag, so it is restored in finally to keep later entries from starting
        // without the login prompt.
        var savedDialogFlag = CaptureModeView.TestAllowStartWithoutLogin;
        // The N format gives 32 hex digits with no hyphens, so each run gets a fresh folder that
        // cannot collide with another run.
        var wiringDir = Path.Combine(Path.GetTempPath(), $"tgt-wiring-{Guid.NewGuid():N}");
        var wiringGame = Path.Combine(wiringDir, "Harbor Tales");
        // The folder gets game and renpy subfolders plus a script.rpyc file, and the browse checks
        // expect the inspector to report hook text for this layout.
        Directory.CreateDirectory(Path.Combine(wiringGame, "game"));
        Directory.CreateDirectory(Path.Combine(wiringGame, "renpy"));
        File.WriteAllText(Path.Combine(wiringGame, "game", "script.rpyc"), "x");
        // It is declared outside try so finally can release its services. It stays null if
        // construction throws.
        MainWindow? wiringWindow = null;
        try
        {
            // The checks read the fake's IsRunning flag and its Ends list of reasons.
            var hook = new FakeHookSession();
            var calls = new List<string>();
            savedShared.HasManuallySelectedGameMode = false; // start from the OCR config
            wiringWindow = new MainWindow(host);
            var ctx = wiringWindow.Context;
            // Single throws unless there is exactly one capture view, and the catch below counts
            // that as a failure.
            var captureView = wiringWindow.Views.OfType<CaptureModeView>().Single();
            // The shared text-source registry holds only the built-in sources before integrations attach.
            var texts = ctx.Get<ITextSourceRegistry>();
            // The comparison is exact and ordered: WholeGamePatch first, then Speech, and nothing
            // else.
            Check("text-source-registry",
                texts is not null && string.Join(",", texts.Sources.Select(src => src.Type)) == "WholeGamePatch,Speech",
                $"registered={texts is not null} sources=[{string.Join(",", texts?.Sources.Select(src => src.Type.ToString()) ?? Array.Empty<string>())}] (integrations adds Clipboard + UiAutomation on attach)");

            // Adapter through the REAL plugin seams (inspector service + hook host).
            var inspector = new MacGameInspector(host.Logger.Info);
            // The inspector is registered before any browse, because several checks read
            // inspector.Last to see which game is current.
            ctx.Register<IGameTargetInspector>(inspector);
            ctx.Register<IHookTextSession>(hook);
            // Each command only appends its name to calls, so the checks can compare what ran and
            // in what order without opening any window.
            ctx.Shell.RegisterCommand("integrations.game-modes", "โหมดแปลเกม",
                () => { calls.Add("game-modes"); return Task.CompletedTask; });
            ctx.Shell.RegisterCommand("integrations.hook-text-stop", "หยุด Hook Text",
                () => { calls.Add("hook-text-stop"); return Task.CompletedTask; });
            // The voice view's Stop button and a fake voice state; voice.stop is recorded as a call.
            var voiceStop = wiringWindow.Views.OfType<VoiceModeView>().Single()
                .FindControl<Button>("StopButton");
            // This fake is not registered until the stop-order check, so the earlier checks run
            // with no voice session state present.
            var voiceState = new FakeVoiceState();
            ctx.Shell.RegisterCommand("voice.stop", "หยุดแปลเสียง",
                () => { calls.Add("voice.stop"); return Task.CompletedTask; });

            // Wait for the target list, then browse the Ren'Py folder: its rows are game modes.
            for (var i = 0; i < 40 && !captureView.TargetsForTest.Any(t => t.Kind is CaptureTargetKind.AutoScreen); i++)
                await Task.Delay(100);
            // The loop above polls up to 40 times at 100 ms, about 4 s, for an AutoScreen target
            // and goes on even if none appears; the later First call then throws. An empty
            // Background-priority invoke returns only after higher-priority UI work has run, and
            // it is used as a settle step throughout.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            await captureView.BrowseForTestAsync(wiringGame);
            // The ids are joined with commas so order and membership are compared as a single
            // string.
            var ids = string.Join(",", captureView.ModeOptionIds);
            // The game is auto-selected as HookText while CaptureMode stays one of the three OCR
            // modes, and that OCR mode is what billsAs reports through TranslationModeMap.
            var hookRenPy = captureView.ModeLabelText == "โหมดแปลเกม"
                && ids == "hook_text,general_free,smart,cloud_smart"
                && captureView.SelectedGameMode is TranslationMode.HookText && inspector.Last?.HookText == true
                && captureView.CaptureMode is TranslationMode.GeneralFree or TranslationMode.Smart or TranslationMode.CloudSmart;
            Check("browse-renpy-game-modes", hookRenPy,
                $"label=\"{captureView.ModeLabelText}\" options={ids} selected={captureView.SelectedGameMode?.ToString() ?? "(ocr)"} " +
                $"inspectorLast={inspector.Last?.Engine ?? "(none)"} " +
                $"billsAs={TranslationModeMap.For(captureView.CaptureMode).Id}");
            // The tooltip must start with the fixed prefix and carry more text after it; a null
            // tooltip fails because null == true is false.
            var hookTooltip = captureView.ModeTooltipForTest(TranslationMode.HookText);
            Check("hook-text-tooltip-renpy-reason",
                hookTooltip?.StartsWith("ตรวจพบ Ren'Py — ", StringComparison.Ordinal) == true
                    && hookTooltip.Length > "ตรวจพบ Ren'Py — ".Length,
                $"tooltip=\"{hookTooltip}\" (Windows: ตรวจพบ Ren'Py — {{RenPyReason}})");

            // Start on a selected game row goes to the game-modes command: no OCR selector
            // and no capture run.
            CaptureModeView.TestAllowStartWithoutLogin = true; // entitlement gate: no prompt, no window
            // With the game row selected, Start must run only the game-modes command and leave
            // Stop disabled, meaning no capture run began.
            await captureView.StartAsync(false, false);
            Check("game-mode-start-opens-game-window",
                calls.Contains("game-modes") && !captureView.StopEnabledForTest,
                $"calls=[{string.Join(",", calls)}] (no OCR selector, no capture run)");

            // Picking an OCR row while the hook runs ends the hook and keeps the manual flag;
            // Stop must have been enabled while the hook ran.
            hook.IsRunning = true;
            // The settle lets the view react to the hook now running, so stopWasWired shows
            // whether Stop was enabled before the mode pick.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            var stopWasWired = captureView.StopEnabledForTest;
            // Exactly one end with reason mode_change is expected, and the pick must also set the
            // shared manual flag.
            captureView.PickModeForTest(TranslationMode.GeneralFree);
            Check("mode-change-ends-hook-text",
                hook.Ends.SequenceEqual(["mode_change"]) && captureView.SelectedGameMode is null
                    && captureView.CaptureMode == TranslationMode.GeneralFree && savedShared.HasManuallySelectedGameMode
                    && stopWasWired,
                $"ends=[{string.Join(",", hook.Ends)}] selected={captureView.SelectedGameMode?.ToString() ?? "(ocr)"} manualFlag={savedShared.HasManuallySelectedGameMode} " +
                $"stopEnabledWhileHookRuns={stopWasWired}");

            // Browsing the game again keeps the manual OCR choice.
            await captureView.BrowseForTestAsync(wiringGame);
            // After a second browse the hook_text row is still listed first, but the selection
            // stays on OCR and the label still matches GeneralFree's Thai name.
            var manualChoiceKept = captureView.SelectedGameMode is null
                && captureView.ModeOptionIds.FirstOrDefault() == "hook_text"
                && captureView.CaptureModeLabel == TranslationModeMap.For(TranslationMode.GeneralFree).DisplayNameThai;
            Check("manual-choice-kept",
                manualChoiceKept,
                $"selected={captureView.SelectedGameMode?.ToString() ?? "(ocr)"} label=\"{captureView.CaptureModeLabel}\" options={string.Join(",", captureView.ModeOptionIds)}");

            // The hook state is reset so the next check sees only the end caused by the target
            // change.
            hook.IsRunning = true;
            hook.Ends.Clear();
            // First throws if no AutoScreen target was loaded, and the catch counts that as a
            // failure.
            var mainWindowTarget = captureView.TargetsForTest.First(
                t => t.Kind is CaptureTargetKind.AutoScreen);
            captureView.SelectTargetForTest(mainWindowTarget);
            // The fixed 300 ms wait gives the view time for async handling, so a slow machine can
            // fail this check without any wiring fault.
            await Task.Delay(300);
            // Leaving the browsed game must end the hook once, clear inspector.Last, and switch
            // back to the OCR label with only the three OCR rows.
            Check("target-change-ends-hook-and-forgets-game",
                hook.Ends.SequenceEqual(["target_change"]) && inspector.Last is null
                    && captureView.ModeLabelText == "โหมด OCR / แปล"
                    && string.Join(",", captureView.ModeOptionIds) == "general_free,smart,cloud_smart",
                $"ends=[{string.Join(",", hook.Ends)}] inspectorLast={inspector.Last?.Engine ?? "(none)"} " +
                $"label=\"{captureView.ModeLabelText}\" options={string.Join(",", captureView.ModeOptionIds)}");

            // A manual hook-text pick survives a target switch and a new browse, without
            // changing the shared translation-mode setting.
            await captureView.BrowseForTestAsync(wiringGame);
            // The sequence is: pick hook text, switch away, then browse again; the pick must be
            // remembered while the shared TranslationMode never becomes HookText.
            captureView.PickModeForTest(TranslationMode.HookText);
            captureView.SelectTargetForTest(mainWindowTarget);
            await Task.Delay(200);
            await captureView.BrowseForTestAsync(wiringGame);
            Check("manual-hook-text-remembered",
                captureView.SelectedGameMode == TranslationMode.HookText && savedShared.HasManuallySelectedGameMode
                    && savedShared.TranslationMode != TranslationMode.HookText
                    && captureView.CaptureMode is TranslationMode.GeneralFree or TranslationMode.Smart or TranslationMode.CloudSmart,
                $"selected={captureView.SelectedGameMode?.ToString() ?? "(ocr)"} manualFlag={savedShared.HasManuallySelectedGameMode} " +
                $"sharedSetting={TranslationModeMap.For(savedShared.TranslationMode).Id} " +
                $"billsAs={TranslationModeMap.For(captureView.CaptureMode).Id}");
            // This returns to the AutoScreen target so the next check starts with no browsed game
            // selected.
            captureView.SelectTargetForTest(mainWindowTarget);
            await Task.Delay(200);

            // Picking an OCR row ends a running hook.
            hook.IsRunning = true;
            hook.Ends.Clear();
            // afterPick is captured before the pick back to GeneralFree, so only this Smart pick's
            // ends are judged.
            captureView.PickModeForTest(TranslationMode.Smart);
            var afterPick = string.Join(",", hook.Ends);
            captureView.PickModeForTest(TranslationMode.GeneralFree); // back to OCR for the rest
            Check("mode-change-ends-hook-from-ocr-row",
                afterPick == "mode_change" && !hook.IsRunning,
                $"ends=[{afterPick}] (card was on an OCR row) hookRunning={hook.IsRunning}");

            // An inspection that finishes after the describe call must not set a game.
            var inspectTask = inspector.InspectModesAsync(wiringGame, CancellationToken.None);
            // The describe call with an empty path is made while the inspection started just above
            // is still pending, and inspector.Last must stay null once both finish.
            await inspector.DescribeAsync(string.Empty, CancellationToken.None);
            await inspectTask;
            await Task.Delay(200);
            Check("stale-inspection-ignored",
                inspector.Last is null,
                $"inspectorLast={inspector.Last?.Engine ?? "(none)"} after browse → clear raced");

            // A vanished selected target ends the hook and the reload reselects a target.
            await captureView.BrowseForTestAsync(wiringGame);
            hook.IsRunning = true;
            hook.Ends.Clear();
            // After the selected target vanishes and the list reloads, the view must end the hook
            // with target_change and select some remaining target.
            captureView.SimulateSelectedTargetVanishedForTest("window:vanished");
            await captureView.ReloadTargetsForTestAsync();
            await Task.Delay(200);
            var reselected = captureView.SelectedTargetForTest;
            // The expected label depends on what was reselected: a BrowsedGame target keeps the
            // game-mode label, and any other kind must show the OCR label.
            var autoAbsent = reselected?.Kind == CaptureTargetKind.BrowsedGame
                ? captureView.ModeLabelText == "โหมดแปลเกม"
                : captureView.ModeLabelText == "โหมด OCR / แปล";
            // The view's last picked key must match the reselected target, so its bookkeeping
            // follows the automatic reselect.
            Check("reload-selection-bookkeeping",
                (hook.Ends.Contains("target_change") && reselected is not null
                    && captureView.LastPickedKeyForTest == reselected.Key) && autoAbsent,
                $"ends=[{string.Join(",", hook.Ends)}] reselected=\"{reselected?.DisplayName}\" " +
                $"lastPickedKey={captureView.LastPickedKeyForTest} label=\"{captureView.ModeLabelText}\"");
            // This switches back to AutoScreen so the toggle and crop checks run without a browsed
            // game.
            captureView.SelectTargetForTest(mainWindowTarget);
            await Task.Delay(200);

            // The text-source toggles flip both preferences, persist them, and flip back.
            var beforeSourcePrefs = captureView.TextSourcePrefs;
            // Each command flips one preference, so running both pairs twice returns to the
            // starting values.
            await ctx.Shell.RunCommandAsync("capture.toggle-copied-text");
            await ctx.Shell.RunCommandAsync("capture.toggle-app-text");
            var flipped = captureView.TextSourcePrefs;
            // The prefs are read from disk between the two pairs of toggles, which proves the
            // flipped values were saved before they were flipped back.
            var persisted = new MacCapturePrefs(capturePrefsPath, null);
            await ctx.Shell.RunCommandAsync("capture.toggle-copied-text");
            await ctx.Shell.RunCommandAsync("capture.toggle-app-text");
            // Tuple equality compares both fields, so flipped must invert each starting value.
            Check("text-source-opt-out-commands",
                flipped == (!beforeSourcePrefs.CopiedText, !beforeSourcePrefs.AppText)
                    && persisted.TranslateCopiedText == flipped.CopiedText
                    && persisted.ReadAppText == flipped.AppText
                    && captureView.TextSourcePrefs == beforeSourcePrefs,
                $"before={beforeSourcePrefs} flipped={flipped} persisted=({persisted.TranslateCopiedText}, {persisted.ReadAppText}) restored={captureView.TextSourcePrefs}");

            // Cropping a browser window through an extension bridge that delivers no box
            // reports the cancelled frame selection.
            var chromeTarget = new CaptureTarget
            {
                Kind = CaptureTargetKind.Window,
                DisplayName = "Google Chrome — Tab",
                Window = new NativeWindow(424242, 4242, "com.google.Chrome", "Google Chrome", "Tab",
                    new NativeRect(0, 0, 800, 600), 0, 1, true, false),
                Category = WindowCategory.Browser,
            };
            // The bridge supplies no box, only the given status text, and the view must show that
            // exact text as its frame status.
            await captureView.CropViaExtensionForTestAsync(chromeTarget, chromeTarget.Window!, new NoBoxBridge("ยกเลิกการเลือกกรอบ (ยกเลิก)"));
            Check("crop-extension-no-box-status",
                captureView.FrameStatusForTest == "ยกเลิกการเลือกกรอบ (ยกเลิก)",
                $"frameStatus=\"{captureView.FrameStatusForTest}\"");

            // With voice and hook both running, the first Stop stops voice and the second
            // stops the hook.
            calls.Clear();
            // Voice and hook are both marked running, and the voice Stop button is enabled by
            // hand, so the shared Stop has two sessions to end.
            hook.IsRunning = true;
            if (voiceStop is not null) voiceStop.IsEnabled = true;
            ctx.Register<IVoiceSessionState>(voiceState);
            voiceState.IsRunning = true;
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // calls is not cleared between the two StopAllAsync calls, so the second snapshot must
            // be voice.stop followed by hook-text-stop.
            await captureView.StopAllAsync("selftest");
            var firstClick = string.Join(",", calls);
            await captureView.StopAllAsync("selftest");
            var secondClick = string.Join(",", calls);
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // If the voice view has no StopButton the check fails, and after both stops the hook
            // must be idle with Stop disabled.
            var stopOrder = voiceStop is not null
                && firstClick == "voice.stop"
                && secondClick == "voice.stop,hook-text-stop"
                && !hook.IsRunning && !captureView.StopEnabledForTest;
            Check("stop-order-voice-then-hook",
                stopOrder,
                $"first click=[{firstClick}] second click=[{secondClick}] hookRunning={hook.IsRunning} stopEnabledAfter={captureView.StopEnabledForTest}");

            // While voice runs the shared Stop is enabled, and clicking it stops voice.
            ctx.Register<IVoiceSessionState>(voiceState);
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            calls.Clear();
            // voiceState is marked running again, and the settle that follows lets the view enable
            // Stop before it is read.
            voiceState.IsRunning = true;
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            var stopEnabledWithVoice = captureView.StopEnabledForTest;
            await captureView.StopAllAsync("selftest");
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // One Stop must run only voice.stop, and afterwards voiceState must no longer be
            // running and Stop must be disabled.
            Check("voice-state-contract",
                stopEnabledWithVoice && string.Join(",", calls) == "voice.stop"
                    && !voiceState.IsRunning
                    && !captureView.StopEnabledForTest,
                $"stopEnabledWhileVoiceRuns={stopEnabledWithVoice} click=[{string.Join(",", calls)}] voiceRunningAfter={voiceState.IsRunning} stopEnabledAfter={captureView.StopEnabledForTest}");
        }
        catch (Exception ex) { failures++; log($"FAIL wiring {ex.GetType().Name}: {ex.Message}"); }
        finally
        {
            // The static flag is restored first, so it is reset even if a later restore step
            // fails.
            CaptureModeView.TestAllowStartWithoutLogin = savedDialogFlag;
            // The window's services are released before settings are written back. The null check
            // covers a window that was never built.
            wiringWindow?.ReleaseServices();
            // The seven fields snapshotted in savedShape are written back one by one onto the same
            // settings object.
            savedShared.TranslationMode = savedShape.TranslationMode;
            savedShared.HasManuallySelectedGameMode = savedShape.HasManuallySelectedGameMode;
            savedShared.OcrPerformanceMode = savedShape.OcrPerformanceMode;
            savedShared.CaptureIntervalMs = savedShape.CaptureIntervalMs;
            savedShared.Debug.OcrScale = savedShape.OcrScale;
            savedShared.CloudVisionMode = savedShape.CloudVisionMode;
            savedShared.CloudCallLimitPerCycle = savedShape.CloudCallLimitPerCycle;
            // The settle lets UI work queued by the window run before the settings and prefs files
            // are overwritten.
            await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
            // The settings file is rewritten only if it existed before, and a failed write is
            // logged as a warning rather than counted as a failure.
            if (settingsBefore is not null)
                try { await File.WriteAllBytesAsync(host.SettingsPath, settingsBefore); }
                catch (Exception ex) { log($"WARN settings restore failed {ex.Message}"); }
            try
            {
                // The prefs file is put back to its saved bytes, or deleted if none existed before
                // the run.
                if (capturePrefsBefore is not null)
                    await File.WriteAllBytesAsync(capturePrefsPath, capturePrefsBefore);
                else if (File.Exists(capturePrefsPath)) File.Delete(capturePrefsPath);
            }
            catch (Exception ex) { log($"WARN capture prefs restore failed {ex.Message}"); }
            // Errors while deleting the temporary folder are ignored.
            try { Directory.Delete(wiringDir, recursive: true); } catch { }
        }
        log($"wiring finished failures={failures}");
        // Any failed check or caught exception makes the result 1.
        return failures == 0 ? 0 : 1;

        // Check runs each condition once. It counts a failure only when ok is false and always
        // logs the name with its detail string.
        void Check(string name, bool ok, string detail)
        {
            if (!ok) failures++;
            log($"{(ok ? "PASS" : "FAIL")} {name} {detail}");
        }
    }
}
