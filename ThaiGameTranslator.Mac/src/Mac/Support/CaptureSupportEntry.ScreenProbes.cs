/*
 * Self-check probes for the Mac capture screen. Each async method drives the live view, shell,
 * services and settings through test hooks, then reports one named pass or fail with an evidence
 * string through the shared check context. ScreenProbes covers three things: hotkey routing while
 * another screen has a page translation running, game-mode detection from an app bundle, and the
 * advanced settings rows. SlowRoundHintDriver raises and answers the slow-round modal.
 * WorkflowCheckContext counts failures, logs each result, turns a throwing step into a failure,
 * and runs two pure checks of MacCaptureLoop's Cloud Vision hint rules. The probes change shared
 * state such as registered services, the selected mode and settings.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Ocr.Models;

namespace ThaiGameTranslator.Mac.Support;

public sealed partial class CaptureSupportEntry : ISupportEntry
{
    private sealed partial class ScreenProbes
    {
        /// <summary>The ⌃⇧T toggle and the ⌃⌥S stop must never end a page translation that
        /// is running behind the document or voice screen; only the capture screen stops it.</summary>
        internal async Task ToggleBehindDomAsync()
        {
            // SetIfPresent sets the window member only if it exists, so the probe also runs
            // against windows that lack it.
            SetIfPresent(context.window, "SuppressNoticeWindows", true);
            // The fake bridge replaces the real browser bridge, so the probe can read every stop
            // reason it received (Stops) and whether a page translation is still live.
            var bridge = new FakeBridge();
            ctx.Register<IBrowserBridge>(bridge);
            var starts = new List<string>();
            // The document and voice start and toggle commands are replaced with recorders.
            // `starts` lists, in order, which ids the shell dispatched, so routing can later be
            // checked by prefix.
            foreach (var id in new[] { "document.start", "document.toggle-start-stop", "voice.start", "voice.toggle-start-stop" })
            {
                shell.RegisterCommand(id, id, () =>
                {
                    starts.Add(id);
                    return Task.CompletedTask;
                });
            }

            // A page translation is marked active up front, and every later stage checks that it
            // survived.
            bridge.SetActive(true);
            shell.SelectMode("DocumentTranslate");
            await FlushUiAsync();
            // This is read before the toggle. It must be false, so that the shell cannot treat the
            // toggle as stopping a running capture.
            var runActive = view.CaptureRunActive;
            // The route is the string the shell chose, or null. Passing needs a non-null route
            // other than "stop-capture-behind".
            var docRoute = await ToggleViaShellAsync(context.window, "selftest ⌃⇧T");
            // The short delay and the UI flush let async handlers finish before the bridge and
            // recorder are read.
            await Task.Delay(100);
            await FlushUiAsync();
            var afterDoc = (stops: bridge.Stops.Count, stillTranslating: bridge.HasActivePageTranslation, ran: string.Join("+", starts));
            var evidence = $"shellGatesProbe={CaptureModeView.ShellGatesStopProbe} captureRunActive={runActive} " +
                $"document ⌃⇧T route={docRoute ?? "(none)"} stops={afterDoc.stops} pageStillTranslating={afterDoc.stillTranslating} ran=[{afterDoc.ran}]";
            // Example: a route naming a document command, 0 stops and the page still translating
            // gives ok = true. A single stop, or a cleared page, fails.
            var ok = !runActive && docRoute != null && docRoute != "stop-capture-behind" && afterDoc.stops == 0 && afterDoc.stillTranslating;

            // Reflection checks whether MainWindow has a LaneRunning(string) method. The view's
            // compile-time ShellGatesStopProbe flag must agree with this.
            var laneAwareShell = typeof(MainWindow).GetMethod(
                "LaneRunning",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                new[] { typeof(string) }) != null;

            // If the flag and the shell disagree, the check fails and neither the voice half nor
            // the older-shell half runs.
            if (CaptureModeView.ShellGatesStopProbe != laneAwareShell)
            {
                ok = false;
                evidence += $" | BUILD MISMATCH: ShellGatesStopProbe={CaptureModeView.ShellGatesStopProbe} but phase4Shell={laneAwareShell} (voice half skipped)";
            }
            else if (laneAwareShell)
            {
                // A lane-aware shell must have dispatched ⌃⇧T to a document command.
                ok &= afterDoc.ran.Length > 0 && afterDoc.ran.StartsWith("document.", StringComparison.Ordinal);
                // The result must be a bool equal to false. A null result (no such method) or true
                // fails the combined condition below.
                var laneRunning = InvokeIfPresent(context.window, "LaneRunning", new object[] { "capture" });

                shell.SelectMode("Audio");
                await FlushUiAsync();
                // The recorder is cleared, so the voice toggle's dispatches are judged on their
                // own.
                starts.Clear();
                var voiceRoute = await ToggleViaShellAsync(context.window, "selftest ⌃⇧T");
                await Task.Delay(100);
                await FlushUiAsync();
                var afterVoice = (stops: bridge.Stops.Count, stillTranslating: bridge.HasActivePageTranslation, ran: string.Join("+", starts));
                ok &= laneRunning is bool running && !running && voiceRoute != "stop-capture-behind"
                    && afterVoice.stops == 0 && afterVoice.stillTranslating && afterVoice.ran.StartsWith("voice.", StringComparison.Ordinal);

                shell.SelectMode("DocumentTranslate");
                await FlushUiAsync();
                // ⌃⌥S on the document screen must go unhandled and leave the page translation
                // running.
                var stopHandled = view.HandleHotkey(HotkeyAction.Stop);
                await Task.Delay(100);
                await FlushUiAsync();
                var keptInDocument = bridge.Stops.Count == 0 && bridge.HasActivePageTranslation;

                // Only the capture screen handles Stop. It must give exactly one stop, with reason
                // "user_stop_desktop", and end the page translation.
                shell.SelectMode("WindowCapture");
                await FlushUiAsync();
                var onScreen = view.HandleHotkey(HotkeyAction.Stop);
                await Task.Delay(100);
                await FlushUiAsync();
                ok &= !stopHandled && keptInDocument && onScreen && bridge.Stops.Count == 1
                    && bridge.Stops[0] == "user_stop_desktop" && !bridge.HasActivePageTranslation;

                evidence += $" | LaneRunning(capture)={laneRunning ?? "(n/a)"} voice ⌃⇧T route={voiceRoute} stops={afterVoice.stops} " +
                    $"pageStillTranslating={afterVoice.stillTranslating} ran=[{afterVoice.ran}] | ⌃⌥S in document handled={stopHandled} pageKept={keptInDocument} " +
                    $"| capture-screen ⌃⌥S handled={onScreen} stops=[{string.Join(",", bridge.Stops)}]";
            }
            else
            {
                // On a shell without lanes, ⌃⇧T must have dispatched nothing, and Stop on the
                // voice screen must go unhandled.
                shell.SelectMode("Audio");
                await FlushUiAsync();
                var voiceHandled = view.HandleHotkey(HotkeyAction.Stop);
                await Task.Delay(100);
                await FlushUiAsync();
                var keptInVoice = bridge.Stops.Count == 0 && bridge.HasActivePageTranslation;

                shell.SelectMode("WindowCapture");
                await FlushUiAsync();
                var captureHandled = view.HandleHotkey(HotkeyAction.Stop);
                await Task.Delay(100);
                await FlushUiAsync();
                ok &= afterDoc.ran.Length == 0 && !voiceHandled && keptInVoice && captureHandled
                    && bridge.Stops.Count == 1 && !bridge.HasActivePageTranslation;

                evidence += $" | voice-screen Stop probe handled={voiceHandled} pageKept={keptInVoice} | capture-screen ⌃⌥S handled={captureHandled} stops=[{string.Join(",", bridge.Stops)}]";
            }

            // The bridge is reset and the capture screen selected again, so later probes start
            // from the capture screen with no page active.
            bridge.SetActive(false);
            shell.SelectMode("WindowCapture");
            await FlushUiAsync();
            context.Check("toggle-behind-dom", ok, evidence);
        }

        /// <summary>A window whose app bundle holds a Ren'Py game offers the game modes; picking
        /// a non-game app afterwards forgets the remembered game.</summary>
        internal async Task WindowGameModesAsync()
        {
            // This builds a fake app bundle under the temp root with a Ren'Py-shaped layout: a
            // placeholder executable, plus game/script.rpyc and renpy/__init__.py under
            // Resources/autorun.
            var app = Path.Combine(context.tempRoot, "Harbor Tales.app");
            Directory.CreateDirectory(Path.Combine(app, "Contents", "MacOS"));
            Directory.CreateDirectory(Path.Combine(app, "Contents", "Resources", "autorun", "game"));
            Directory.CreateDirectory(Path.Combine(app, "Contents", "Resources", "autorun", "renpy"));
            File.WriteAllText(Path.Combine(app, "Contents", "MacOS", "Harbor Tales"), "#!");
            File.WriteAllText(Path.Combine(app, "Contents", "Resources", "autorun", "game", "script.rpyc"), "x");
            File.WriteAllText(Path.Combine(app, "Contents", "Resources", "autorun", "renpy", "__init__.py"), "x");

            // The real MacGameInspector is registered, logging through the host logger, so
            // detection runs its own code on the fake bundle.
            ctx.Register<IGameTargetInspector>(new MacGameInspector(context.host.Logger.Info));
            var target = new CaptureTarget { Kind = CaptureTargetKind.Window, DisplayName = "Harbor Tales", Category = WindowCategory.Game };
            ((ObservableCollection<CaptureTarget>)view.TargetsForTest).Add(target);
            view.SelectTargetForTest(target);
            await FlushUiAsync();
            // Inspection is given the bundle path directly, alongside the already selected target.
            await view.InspectWindowGameForTestAsync(target, app);
            await FlushUiAsync();

            var options = string.Join(",", view.ModeOptionIds);
            // Passing needs four things: the Thai game-mode label, a mode list starting with
            // hook_text, GameModes on the target reporting HookText, and HookText as the selected
            // mode.
            var gameModesOk = view.ModeLabelText == "โหมดแปลเกม"
                && options.StartsWith("hook_text", StringComparison.Ordinal)
                && target.GameModes is { HookText: true }
                && view.SelectedGameMode == TranslationMode.HookText;
            context.Check("window-game-modes", gameModesOk,
                $"label=\"{view.ModeLabelText}\" options={options} engine={target.GameModes?.Engine} selected={view.SelectedGameMode?.ToString() ?? "(ocr)"}");

            // The first argument is a path, the second a bundle or null, the third the hooked
            // root. Cases, in order: the game's own executable matches; a null bundle with a
            // trailing-slash root still matches; another app fails; the look-alike prefix "Harbor
            // Tales.app2" fails; a null hooked root fails.
            context.Check("hook-kept-for-own-window",
                CaptureModeView.BelongsToGame("/Games/Harbor Tales.app/Contents/MacOS/Harbor Tales", "/Games/Harbor Tales.app", "/Games/Harbor Tales.app")
                && CaptureModeView.BelongsToGame("/Games/Harbor Tales.app/Contents/Resources/lib/python", null, "/Games/Harbor Tales.app/")
                && !CaptureModeView.BelongsToGame("/Applications/Safari.app/Contents/MacOS/Safari", "/Applications/Safari.app", "/Games/Harbor Tales.app")
                && !CaptureModeView.BelongsToGame("/Games/Harbor Tales.app2/Contents/MacOS/x", "/Games/Harbor Tales.app2", "/Games/Harbor Tales.app")
                && !CaptureModeView.BelongsToGame("/Games/Harbor Tales.app/Contents/MacOS/Harbor Tales", "/Games/Harbor Tales.app", null),
                "the hooked game's own window keeps the session; another app / a look-alike path / no hook ends it");

            // The concrete type is needed to read Last, the inspector's remembered result.
            var inspector = (MacGameInspector)ctx.Get<IGameTargetInspector>();
            // The second bundle has an executable and a 64-byte all-zero app.asar and no Ren'Py
            // layout. The evidence text calls it an Electron app.
            var chat = Path.Combine(context.tempRoot, "Chatter.app");
            Directory.CreateDirectory(Path.Combine(chat, "Contents", "MacOS"));
            Directory.CreateDirectory(Path.Combine(chat, "Contents", "Resources"));
            File.WriteAllText(Path.Combine(chat, "Contents", "MacOS", "Chatter"), "#!");
            File.WriteAllBytes(Path.Combine(chat, "Contents", "Resources", "app.asar"), new byte[64]);

            var chatTarget = new CaptureTarget { Kind = CaptureTargetKind.Window, DisplayName = "Chatter", Category = WindowCategory.Other };
            ((ObservableCollection<CaptureTarget>)view.TargetsForTest).Add(chatTarget);
            view.SelectTargetForTest(chatTarget);
            await FlushUiAsync();
            // The game bundle is described again, so that Last holds Ren'Py right before the
            // switch to the non-game app.
            await inspector.DescribeAsync(app, CancellationToken.None);
            var gameBefore = inspector.Last?.Engine;
            // Inspecting the non-game window must clear Last and drop the game-mode label.
            await view.InspectWindowGameForTestAsync(chatTarget, chat);
            await Task.Delay(50);
            await FlushUiAsync();

            var forgotten = gameBefore == "Ren'Py" && inspector.Last is null && view.ModeLabelText != "โหมดแปลเกม";
            context.Check("window-non-game-forgotten", forgotten,
                $"remembered before=\"{gameBefore}\" after picking an Electron app engine={chatTarget.GameModes?.Engine ?? "(none)"} " +
                $"→ remembered={inspector.Last?.Engine ?? "(none)"} label=\"{view.ModeLabelText}\"");
        }

        /// <summary>The advanced rows write their settings and leave Cloud Vision alone.</summary>
        internal async Task AdvancedRowsAsync()
        {
            // Cloud Vision mode is saved first, so the check can prove the advanced rows left it
            // unchanged.
            var cloudVision = context.s.CloudVisionMode;
            // Each row is set by key with the string a user would pick. The row turns it into the
            // typed setting.
            view.SetAdvancedFieldForTest("quality", "AiPolished");
            view.SetAdvancedFieldForTest("polish", "Off");
            view.SetAdvancedFieldForTest("ocrScale", "3x");
            view.SetAdvancedFieldForTest("ignoreToolbar", "false");
            await FlushUiAsync();

            var qualityCombo = view.FindControl<ComboBox>("TranslationQualityCombo");
            var polishCombo = view.FindControl<ComboBox>("PostProcessModeCombo");
            // Expected mapping: "3x" gives OcrScale 3, and "false" clears IgnoreBrowserToolbar.
            // Each combo must hold exactly three items; a missing combo yields null and fails.
            var ok = context.s.TranslationQuality == TranslationQuality.AiPolished
                && context.s.PostProcessMode == PostProcessMode.Off
                && context.s.Debug.OcrScale == 3
                && !context.s.Debug.IgnoreBrowserToolbar
                && context.s.CloudVisionMode == cloudVision
                && qualityCombo?.ItemCount == 3
                && polishCombo?.ItemCount == 3;
            context.Check("advanced-rows", ok,
                $"quality={context.s.TranslationQuality} polish={context.s.PostProcessMode} ocrScale={context.s.Debug.OcrScale} ignoreToolbar={context.s.Debug.IgnoreBrowserToolbar} " +
                $"cloudVisionUntouched={context.s.CloudVisionMode == cloudVision} items={qualityCombo?.ItemCount}/{polishCombo?.ItemCount}");
        }

        /// <summary>
        /// The work is synchronous. RenderCard reports its own result through the passed check and
        /// log delegates.
        /// </summary>
        internal Task ChipNotClippedAsync()
        {
            RenderCard(context.window, view, context.renderDir, context.Check, context.log);
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Both fields must be set before use. `close` is invoked on the window with the bool answer,
    /// and `probes` supplies the run and the window.
    /// </summary>
    private sealed class SlowRoundHintDriver
    {
        public MethodInfo close = null!;
        public ScreenProbes probes = null!;

        /// <summary>Raise the slow-round hint the way a real round would, read the modal's
        /// open state and texts, answer it, then wait for the hint to finish.</summary>
        internal async Task<(bool wasOpen, string title, string confirm, string cancel)> RaiseAndAnswerAsync(bool answer)
        {
            // The hint task is started but not awaited, so the modal can be read while it is open.
            var hint = probes.run.SimulateSlowRoundHintForTestAsync("รอบนี้ใช้เวลานานเกิน 20 วินาที");
            // This waits 250 ms for the modal to appear before its visibility and texts are read.
            await Task.Delay(250);
            var window = probes.context.window;
            var wasOpen = window.HintModalHost.IsVisible;
            var title = window.HintModalTitle.Text ?? string.Empty;
            var confirm = window.HintModalConfirmButton.Content as string ?? string.Empty;
            var dismiss = window.HintModalCancelButton.Content as string ?? string.Empty;
            // The hint is answered only if the modal opened. Otherwise nothing answers it and the
            // wait below decides the outcome.
            if (wasOpen) close.Invoke(window, new object[] { answer });
            // WaitAsync throws a TimeoutException if the hint has not finished within 3 seconds.
            await hint.WaitAsync(TimeSpan.FromSeconds(3));
            await FlushUiAsync();
            return (wasOpen, title, confirm, dismiss);
        }
    }

    private sealed partial class WorkflowCheckContext
    {
        /// <summary>
        /// This is incremented once per failed check. Callers read it to judge the whole run.
        /// </summary>
        public int failures;
        public Action<string> log = null!;
        public ThaiGameTranslator.Mac.Services.MacAppHost host = null!;
        public AppSettings s = null!;
        public string tempRoot = null!;
        public MainWindow window = null!;

        internal void Check(string name, bool ok, string evidence)
        {
            // A log line looks like "FAIL p5.advanced-rows: quality=…". Any false result counts
            // one failure.
            if (!ok) failures++;
            log($"{(ok ? "PASS" : "FAIL")} p5.{name}: {evidence}");
        }

        internal async Task RunStepAsync(string name, Func<Task> body)
        {
            // An exception becomes a FAIL under the step's name, carrying the type name and
            // message. It is not rethrown, so the remaining steps still run.
            try { await body(); }
            catch (Exception ex) { Check(name, false, "threw " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>The region OCR Cloud Vision hint: a garbled or gibberish read warns, a clean
        /// read, a calibrated medium Vision read and a Thai read do not.</summary>
        internal Task CloudVisionHintEvalAsync()
        {
            // The fifth tuple element is a score, read only for the gibberish case. A line read at
            // 0.68/0.80 must warn, with a reason containing low_avg_conf.
            var (garbledWarn, garbledReason, _, _, _) = MacCaptureLoop.EvaluateRegionOcrCloudVisionHint([Line("My you can enearme", 0.68, 0.80)]);
            var (cleanWarn, cleanReason, _, _, _) = MacCaptureLoop.EvaluateRegionOcrCloudVisionHint([Line("The inn is to the north.", 0.95, 0.95)]);
            // The confidence here is high, but the words are nonsense. This must still warn, with
            // a reason containing high_gibberish.
            var (gibberishWarn, gibberishReason, _, _, gibberishScore) = MacCaptureLoop.EvaluateRegionOcrCloudVisionHint([Line("Tkrzq plmnt wrdsx now", 0.95, 0.95)]);
            // A raw Vision confidence of 0.50 is passed through CalibrateVisionConfidence first;
            // the evidence labels this case 0.80. That medium read must not warn.
            var (visionMediumWarn, _, _, _, _) = MacCaptureLoop.EvaluateRegionOcrCloudVisionHint(
                [Line("Welcome back home", MacCaptureLoop.CalibrateVisionConfidence(0.50), MacCaptureLoop.CalibrateVisionConfidence(0.50))]);
            // A Thai line at 0.95 must not warn.
            var (thaiWarn, _, _, _, _) = MacCaptureLoop.EvaluateRegionOcrCloudVisionHint([Line("ยินดีต้อนรับ", 0.95, 0.95)]);
            Check("cv-hint-eval",
                garbledWarn && garbledReason.Contains("low_avg_conf") && !cleanWarn && gibberishWarn && gibberishReason.Contains("high_gibberish") && !visionMediumWarn && !thaiWarn,
                $"garbled(0.68/0.80)={garbledWarn}:{garbledReason} clean(0.95)={cleanWarn}:{cleanReason} " +
                $"gibberish={gibberishWarn}:{gibberishReason}({gibberishScore:F2}) visionMedium(0.80)={visionMediumWarn} thai={thaiWarn}");
            return Task.CompletedTask;
        }

        /// <summary>The slow-round hint fires from a 20,000 ms round on the game path only.</summary>
        internal Task SlowRoundRuleAsync()
        {
            // With the same flags, the Game and Other categories both map to game_selected_ocr,
            // and Browser maps to browser_selected_ocr.
            var game = MacCaptureLoop.SelectedRegionPathMode(true, WindowCategory.Game, false);
            var other = MacCaptureLoop.SelectedRegionPathMode(true, WindowCategory.Other, false);
            var browser = MacCaptureLoop.SelectedRegionPathMode(true, WindowCategory.Browser, false);
            // The threshold is inclusive. 20,000 ms on the game path recommends Cloud Vision and
            // 19,999 does not. The browser path does not recommend it even at 60,000 ms.
            Check("slow-round-rule",
                game == "game_selected_ocr" && other == "game_selected_ocr" && browser == "browser_selected_ocr"
                && MacCaptureLoop.ShouldRecommendCloudVisionForSlowRound(20_000, game)
                && !MacCaptureLoop.ShouldRecommendCloudVisionForSlowRound(19_999, game)
                && !MacCaptureLoop.ShouldRecommendCloudVisionForSlowRound(60_000, browser),
                $"game={game} other={other} browser={browser} threshold=20000ms (Windows 20 s, game path only)");
            return Task.CompletedTask;
        }
    }
}
