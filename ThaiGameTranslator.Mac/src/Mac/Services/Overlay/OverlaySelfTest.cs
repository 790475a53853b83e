/*
 * Runs a named list of live checks against the overlay windows, the global hotkey listener, the
 * region selector and the screen helpers, logging one PASS or FAIL line per check and returning
 * how many failed. RunAsync first works out a target rectangle, then defines every step as a local
 * function that shares the failure counter, the log prefix, the options and that target. It walks
 * the step names in order through a switch, and a step that throws counts as one failure without
 * stopping the run. Window steps follow the same pattern: configure, show, Settle, read the native
 * window back, compare, hold for options.Hold, then close. Hotkey steps either call
 * DispatchForTest or post synthetic key events through CoreGraphics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Overlay.Models;
using ThaiGameTranslator.Translate.Services;

namespace ThaiGameTranslator.Mac.Services.Overlay;

/// <summary>
/// Self-test for the native overlay windows. Each step shows, reads back and hides
/// borderless always-on-top windows of this process and logs a PASS/FAIL line per check.
///
/// <para>Every step reads the native window back (frame, window number, level, click
/// pass-through) rather than trusting its own bookkeeping.</para>
/// </summary>
public static class OverlaySelfTest
{
    /// <summary>
    /// Long sample text for overlay items. The third item shows it twice in a box only 30% of the
    /// target wide, so that item has to wrap across lines.
    /// </summary>
    private const string SampleLong =
        "\u0E17\u0E48\u0E32\u0E19\u0E15\u0E49\u0E2D\u0E07\u0E01\u0E32\u0E23\u0E1A\u0E31\u0E19\u0E17\u0E36\u0E01\u0E04\u0E27\u0E32\u0E21\u0E04\u0E37\u0E1A\u0E2B\u0E19\u0E49\u0E32\u0E02\u0E2D\u0E07\u0E40\u0E01\u0E21\u0E01\u0E48\u0E2D\u0E19\u0E2D\u0E2D\u0E01\u0E08\u0E32\u0E01\u0E2B\u0E21\u0E39\u0E48\u0E1A\u0E49\u0E32\u0E19\u0E2B\u0E23\u0E37\u0E2D\u0E44\u0E21\u0E48";
    /// <summary>
    /// Short sample text, used in the second overlay item alongside an English source line.
    /// </summary>
    private const string SampleShort = "\u0E2A\u0E27\u0E31\u0E2A\u0E14\u0E35 \u0E19\u0E31\u0E01\u0E1C\u0E08\u0E0D\u0E20\u0E31\u0E22!";

    /// <summary>The steps run when no step list is given, in run order.</summary>
    public static readonly IReadOnlyList<string> DefaultSteps =
    [
        "screens",
        "stylemap",
        "hotkeys-legacy",
        "hotkeys-multi",
        "hotkeys-restart",
        "prewarm",
        "overlay-premium",
        "overlay-manga",
        "overlay-debug",
        "overlay-capturable",
        "overlay-clickable",
        "overlay-reshow",
        "subtitle",
        "frame",
        "speech",
        "speech-chrome",
        "selector-pool",
        "selector",
        "hotkeys",
    ];

    /// <summary>
    /// The steps that run without anyone at the keyboard: the default set without the
    /// interactive <c>selector</c> and hotkey-listening <c>hotkeys</c> steps, plus
    /// <c>selector-settle-repro</c>.
    /// </summary>
    public static readonly IReadOnlyList<string> AutomatedSteps =
    [
        "screens",
        "stylemap",
        "hotkeys-legacy",
        "hotkeys-multi",
        "hotkeys-restart",
        "prewarm",
        "overlay-premium",
        "overlay-manga",
        "overlay-debug",
        "overlay-capturable",
        "overlay-clickable",
        "overlay-reshow",
        "subtitle",
        "frame",
        "speech",
        "speech-chrome",
        "selector-pool",
        "selector-settle-repro",
    ];

    /// <summary>
    /// Passed to CGEventPost as the tap location for every key event that PostCombo injects.
    /// </summary>
    private const uint HidEventTap = 0;

    /// <summary>Control | Option | Command | Shift event flags.</summary>
    private const ulong CtrlOptCmdShiftFlags = 0x1E0000;

    /// <summary>
    /// Returns an event reference owned by the caller under the Core Foundation create rule, which
    /// is why PostCombo releases it with CFRelease after posting. A zero source handle means the
    /// event has no event source.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern nint CGEventCreateKeyboardEvent(nint source, ushort virtualKey, [MarshalAs(UnmanagedType.I1)] bool keyDown);

    /// <summary>
    /// Sets the event's whole modifier mask. PostCombo uses it to give both the down and the up
    /// event all four modifiers.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern void CGEventSetFlags(nint evt, ulong flags);

    /// <summary>
    /// Posts the event at the given tap location; PostCombo passes HidEventTap.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern void CGEventPost(uint tap, nint evt);

    /// <summary>
    /// Moves the pointer without generating mouse events. The speech-chrome step uses it to park
    /// the cursor on and off the chrome strip. The returned error code is ignored.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern int CGWarpMouseCursorPosition(MacOverlayNative.CGPoint point);

    /// <summary>
    /// Carbon query for secure keyboard entry. hotkeys-multi logs a SKIP instead of a FAIL while
    /// this is on, both before it starts and after each injected press.
    /// </summary>
    [DllImport("/System/Library/Frameworks/Carbon.framework/Carbon")]
    [return: MarshalAs(UnmanagedType.I1)]
    private static extern bool IsSecureEventInputEnabled();

    /// <summary>
    /// Injects a full Control+Option+⌘+Shift+<paramref name="keyCode"/> press + release.
    /// </summary>
    private static void PostCombo(ushort keyCode)
    {
        // Makes two passes, key down and then key up, so the press is always followed by a release
        // carrying the same modifier mask.
        foreach (var down in new[] { true, false })
        {
            var ev = CGEventCreateKeyboardEvent(nint.Zero, keyCode, down);
            // If the event could not be created, that half of the press is not posted, but the
            // loop still goes on to the other half.
            if (ev == nint.Zero) continue;
            CGEventSetFlags(ev, CtrlOptCmdShiftFlags);
            CGEventPost(HidEventTap, ev);
            // Releases the created event after posting, which balances the create call above.
            MacOverlayNative.CFRelease(ev);
            // Waits 30 ms after each event, so the down and the up do not reach listeners at the
            // same instant.
            System.Threading.Thread.Sleep(30);
        }
    }

    /// <summary>Runs the self-test with options read from the environment.</summary>
    public static Task<int> RunAsync(Action<string> log)
        => RunAsync(log, OverlaySelfTestOptions.FromEnvironment());

    /// <summary>Runs the given steps and returns the number of failed checks.</summary>
    public static async Task<int> RunAsync(Action<string> log, OverlaySelfTestOptions options)
    {
        // Null options fall back to a default-constructed set, so the rest of the method never has
        // to null-check options.
        options ??= new OverlaySelfTestOptions();
        var failures = 0;
        var primary = MacScreens.Primary();
        // Without an explicit target, uses the middle 60% of the primary display's visible frame,
        // with each value rounded. For example, a visible frame of (0,25,1440,875) gives X=288,
        // Y=25+175=200, W=864 and H=525. If no primary display is found, a fixed 900x560 rectangle
        // at (200,200) is used.
        var target = options.Target ?? (primary is not null
            ? new Rect(
                Math.Round(primary.VisibleFrame.X + primary.VisibleFrame.Width * 0.2),
                Math.Round(primary.VisibleFrame.Y + primary.VisibleFrame.Height * 0.2),
                Math.Round(primary.VisibleFrame.Width * 0.6),
                Math.Round(primary.VisibleFrame.Height * 0.6))
            : new Rect(200, 200, 900, 560));

        // Adds the prefix to every line this method logs. Lines written straight to log, such as
        // the hotkey counters line, do not get it.
        void Log(string message) => log("[mac-overlay] selftest " + message);

        // Records a single check. A false result increments the shared failures counter that
        // RunAsync returns at the end.
        void Check(bool ok, string what)
        {
            if (!ok) failures++;
            Log((ok ? "PASS" : "FAIL") + " " + what);
        }

        // Shows a translation overlay in the given visual style with four sample items over the
        // target. It then checks the native window's mouse pass-through, level, collection
        // behaviour, sharing type, key status and frame against what was asked for.
        async Task OverlayStep(string name, OverlayVisualStyle style, bool excluded, bool clickThrough)
        {
            // With ForceCapturable set, excluded is forced to false, so the sharingType check then
            // expects readOnly (1) instead of none (0).
            excluded &= !options.ForceCapturable;
            // Starts from the passive overlay style and overrides only the capture-exclusion and
            // click-through flags that this step is testing.
            var overlay = new TranslationOverlayWindow(log)
            {
                StyleOverride = style,
                Font = new OverlayFontSettings("Leelawadee UI", 26, null),
                OverlayStyle = MacOverlayStyle.PassiveOverlay with { ExcludeFromCapture = excluded, ClickThrough = clickThrough },
            };
            // Item positions and widths are fractions of the target size, so the layout scales
            // with the target. Heights are fixed in points.
            var width = target.Width;
            var height = target.Height;
            overlay.SetItems(
            [
                new OverlayItem { X = width * 0.05, Y = height * 0.08, Width = width * 0.42, Height = 110, Text = SampleLong, Opacity = 0.95 },
                new OverlayItem { X = width * 0.53, Y = height * 0.08, Width = width * 0.4, Height = 90, Text = SampleShort, Opacity = 0.95, ShowSourceText = true, SourceText = "Hello, adventurer!" },
                new OverlayItem { X = width * 0.05, Y = height * 0.45, Width = width * 0.3, Height = 70, Opacity = 0.95, Text = SampleLong + " " + SampleLong, ShowConfidence = true, ConfidenceText = "conf 0.93" },
                new OverlayItem
                {
                    X = width * 0.45, Y = height * 0.45, Width = width * 0.48, Height = 120, Opacity = 0.95,
                    Text = $"สไตล์ {style} · ทับหน้าต่างอื่นได้ คลิกทะลุ{(clickThrough ? "ได้" : "ไม่ได้")}",
                },
            ]);
            // Debug bounds are drawn only for the Debug style. The rectangle matches the third
            // item's X, Y, width and 70-point height.
            overlay.SetDebugBounds(style == OverlayVisualStyle.Debug, new Rect(width * 0.05, height * 0.45, width * 0.3, 70));
            overlay.ShowOver(target);
            // Waits until the window is mapped and the UI queue has drained, so ReadNativeState
            // sees the shown window and not a half-created one.
            await Settle();

            // The result can be null when no native window exists. That case fails the first check
            // and skips every check that follows.
            var state = overlay.ReadNativeState();
            Log($"{name} native {state}");
            Check(state is not null, name + ": NSWindow exists");
            if (state is not null)
            {
                Check(state.IgnoresMouseEvents == clickThrough, $"{name}: ignoresMouseEvents={clickThrough}");
                Check(state.Level == 25, $"{name}: level=Status(25) (got {state.Level})");
                // Passes only if all four bits named in the message are set; any other behaviour
                // bits are ignored.
                Check((state.CollectionBehavior & 0x151) == 0x151,
                    $"{name}: behavior has canJoinAllSpaces|stationary|ignoresCycle|fullScreenAuxiliary (got 0x{state.CollectionBehavior:X})");
                // A window excluded from capture must report sharing type 0, and a capturable one
                // must report 1.
                Check(state.SharingType == (excluded ? 0u : 1u), name + ": sharingType=" + (excluded ? "none" : "readOnly"));
                Check(!state.IsKey && !state.CanBecomeKey, name + ": not key and cannot become key (non-activating)");
                // Near allows 1.5 points on each of X, Y, width and height, which absorbs rounding
                // between the requested and the actual frame.
                Check(Near(state.Frame, target), $"{name}: frame {MacScreens.Format(state.Frame)} == target {MacScreens.Format(target)}");
                // The fullscreen-Space tag is expected only when a fullscreen strategy is active.
                // Under None, this check is not run at all.
                if (MacWindowStyler.FullScreenStrategy != MacFullScreenStrategy.None)
                {
                    Check(state.FullScreenTagged,
                        $"{name}: window-server fullscreen-Space tag present (strategy {MacWindowStyler.FullScreenStrategy}, tags 0x{state.Tags:X})");
                }
            }

            // Logged while the window is still on screen, before the hold, so anything watching
            // the log knows the window number for this step.
            Log($"step={name} on-screen window={state?.WindowNumber} target={MacScreens.Format(target)}");
            await Task.Delay(options.Hold);
            // Closes the window and settles, so the next step starts with no overlay from this one
            // left on screen.
            overlay.Close();
            await Settle();
        }

        // Drives a subtitle session on top of an overlay. It checks that an extended sentence
        // replaces the current line in place, that a new sentence moves the current line to
        // previous, that a one-character push is ignored, and that the panel fades out once the
        // idle timeout has passed.
        async Task SubtitleStep()
        {
            var overlay = new TranslationOverlayWindow(log);
            if (options.ForceCapturable)
                overlay.OverlayStyle = overlay.OverlayStyle with { ExcludeFromCapture = false };
            overlay.ShowOver(target);
            // The idle timeout is at least 1.5 s, or options.Hold if that is longer. A hold of 800
            // ms gives 1500 ms, and a hold of 3 s gives 3000 ms.
            var session = new GameSubtitleSession(overlay, log, true)
            {
                IdleTimeout = TimeSpan.FromMilliseconds(Math.Max(1500, options.Hold.TotalMilliseconds)),
            };
            session.StartSession("selftest", target);
            session.PushTranslations(["ข้าคือผู้พิทักษ์แห่งป่าตะวันออก"]);
            await Task.Delay(400);
            // This push begins with the first sentence and extends it. PreviousText staying empty
            // shows it was treated as a refinement and not as a new line.
            session.PushTranslations(["ข้าคือผู้พิทักษ์แห่งป่าตะวันออก และข้าจะไม่ยอมให้เจ้าผ่านไป"]);
            Check(session.PreviousText.Length == 0, "subtitle: refinement updated in place (no rotation)");
            await Task.Delay(400);
            // This sentence does not start like the current one, so the current line has to rotate
            // into PreviousText.
            session.PushTranslations(["เจ้าต้องตอบปริศนาของข้าให้ได้เสียก่อน"]);
            Check(session.PreviousText.StartsWith("ข้าคือผู้พิทักษ์", StringComparison.Ordinal), "subtitle: new sentence rotated current → previous");
            // A one-character push must leave CurrentText on the sentence pushed just before it.
            session.PushTranslations(["x"]);
            Check(session.CurrentText.StartsWith("เจ้าต้อง", StringComparison.Ordinal), "subtitle: 1-char noise ignored");
            await Settle();
            Check(overlay.SubtitleVisible, "subtitle: panel visible");
            Log($"step=subtitle on-screen window={overlay.ReadNativeState()?.WindowNumber} target={MacScreens.Format(target)}");
            // Waits 700 ms past the idle timeout, so the fade has time to finish before visibility
            // is checked.
            await Task.Delay(session.IdleTimeout + TimeSpan.FromMilliseconds(700));
            Check(!overlay.SubtitleVisible && !session.IsActive, "subtitle: faded out after idle timeout");
            // The session is disposed before its overlay is closed.
            session.Dispose();
            overlay.Close();
            await Settle();
        }

        // Shows a frame outline around a rectangle inside the target, then checks its
        // click-through, its capture exclusion and its padded native frame. It then moves the
        // outline, checks that it re-anchored, hides it and checks that it is no longer visible.
        async Task FrameStep()
        {
            // The outlined rectangle is inset 60 and 80 points from the target and capped at
            // 520x180, shrinking for smaller targets. With a target of (288,200,864,525) it
            // becomes (348,280,520,180).
            var rect = new Rect(target.X + 60, target.Y + 80, Math.Min(520, target.Width - 120), Math.Min(180, target.Height - 160));
            var frame = new FrameOutlineWindow(log);
            if (options.ForceCapturable)
                frame.OverlayStyle = frame.OverlayStyle with { ExcludeFromCapture = false };
            frame.SetPhase(FramePhase.Done, "กำลังอ่านกรอบนี้");
            frame.ShowAt(rect, null);
            await Settle();

            var state = frame.ReadNativeState();
            Log($"frame native {state}");
            // The native window is expected to extend 12 points beyond the rectangle on the left,
            // right and bottom, and 40 points above it. For rect (348,280,520,180) that gives
            // (336,240,544,232).
            var expected = new Rect(rect.X - 12, rect.Y - 40, rect.Width + 24, rect.Height + 40 + 12);
            // ForceCapturable drops the sharing-type part of this check; click-through is required
            // either way.
            Check(state is not null && state.IgnoresMouseEvents && (options.ForceCapturable || state.SharingType == 0),
                "frame: click-through + excluded from capture");
            Check(state is not null && Near(state.Frame, expected),
                "frame: window " + MacScreens.Format(state?.Frame ?? default) + " == expected " + MacScreens.Format(expected));
            Log("step=frame on-screen rect=" + MacScreens.Format(rect));
            await Task.Delay(options.Hold / 2);

            // Moves the outline by (80,40). Only the new X is checked, against moved.X minus the
            // 12-point padding.
            var moved = rect.Translate(new Vector(80, 40));
            frame.Move(moved);
            frame.SetPhase(FramePhase.Ocr, null);
            await Settle();
            var movedState = frame.ReadNativeState();
            Check(movedState is not null && Math.Abs(movedState.Frame.X - (moved.X - 12)) < 1.5, "frame: Move() re-anchored to " + MacScreens.Format(moved));
            Log("step=frame-moved on-screen rect=" + MacScreens.Format(moved));
            await Task.Delay(options.Hold / 2);

            // After HideFrame the native window must still exist but not be visible. A null state
            // fails the check.
            frame.HideFrame();
            await Settle();
            var hidden = frame.ReadNativeState();
            Check(hidden is not null && !hidden.IsVisible, "frame: HideFrame() took it off screen");
            frame.Close();
        }

        // Checks the speech subtitle band: click-through, never key, placed on the bottom edge of
        // the primary display at full width, hidden automatically after the idle timeout, and
        // hidden by HideImmediate.
        async Task SpeechStep()
        {
            // The idle timeout is Hold plus 500 ms. The later wait of Hold plus 1200 ms leaves a
            // 700 ms margin for the auto-hide.
            var speech = new SpeechSubtitleWindow(log) { IdleTimeout = options.Hold + TimeSpan.FromMilliseconds(500) };
            speech.SetLines("I think we should leave before the storm arrives.", "ฉันคิดว่าเราควรออกเดินทางก่อนที่พายุจะมาถึง");
            await Settle();
            var state = speech.ReadNativeState();
            Log($"speech native {state}");
            Check(state is not null && state.IgnoresMouseEvents && !state.IsKey, "speech: click-through and not key");
            Check(speech.IsSubtitleVisible, "speech: visible after SetLines");
            // The placement is compared with the primary display's full Frame, not its
            // VisibleFrame, within 1.5 points on the bottom edge and on the width.
            if (primary is not null && state is not null)
            {
                Check(Math.Abs(state.Frame.Bottom - primary.Frame.Bottom) < 1.5 && Math.Abs(state.Frame.Width - primary.Frame.Width) < 1.5,
                    "speech: band sits on the bottom of the primary display");
            }

            Log($"step=speech on-screen window={state?.WindowNumber}");
            await Task.Delay(options.Hold + TimeSpan.FromMilliseconds(1200));
            Check(!speech.IsSubtitleVisible, "speech: auto-hid after inactivity");
            // Shows a second line with a null first line, then hides it at once. The check
            // requires both the window's own flag and the native window to report hidden.
            speech.SetLines(null, "บรรทัดที่สอง — ซ่อนทันที");
            await Settle();
            speech.HideImmediate();
            Check(!speech.IsSubtitleVisible && speech.ReadNativeState() is { IsVisible: false }, "speech: HideImmediate()");
            speech.Close();
        }

        // Interactive step: waits for a person to drag a rectangle or press Esc, and logs whatever
        // the selector returns.
        async Task SelectorStep(bool freeze, bool activate)
        {
            // Cancels the selection once SelectorTimeout has passed, so an unattended run does not
            // wait forever.
            using var cts = new CancellationTokenSource(options.SelectorTimeout);
            Log($"step=selector on-screen freeze={freeze} activate={activate} timeout={options.SelectorTimeout.TotalSeconds:0}s — drag a rect, or Esc");
            var selection = await RegionSelectorWindow.SelectAsync(new RegionSelectorOptions
            {
                Freeze = freeze,
                ActivateApp = activate,
                Log = log,
                CancellationToken = cts.Token,
            });
            // A null result is logged together with the cancel reason the selector recorded. It is
            // not counted as a failure.
            if (selection is null)
            {
                Log("selector result=null reason=" + RegionSelectorWindow.LastCancelReason);
            }
            else
            {
                Log($"selector result global={MacScreens.Format(selection.GlobalRect)} screen=#{selection.Screen.Index} "
                    + $"screenRect={MacScreens.Format(selection.ScreenRect)} px={selection.PixelRect} frozen={selection.FrozenImagePath ?? "-"}");
                // A frozen screenshot file from this selection is deleted. Any error during the
                // delete is swallowed so it cannot fail the step.
                if (selection.FrozenImagePath is { } frozenPath)
                {
                    try
                    {
                        File.Delete(frozenPath);
                    }
                    catch
                    {
                    }
                }
            }

            // Whatever the outcome, the selector must no longer report that it is selecting once
            // SelectAsync has returned.
            Check(!RegionSelectorWindow.IsSelecting, "selector: closed after returning");
        }

        // Checks conflict detection and the binding count for the settings hotkeys, then listens
        // for real key presses for HotkeyListen and logs every action that fired.
        async Task HotkeysStep()
        {
            // Actions are posted to the UI thread, so the fired list and the log lines are written
            // from the UI thread.
            using var hotkeys = new MacGlobalHotkeys(action => Dispatcher.UIThread.Post(action), log)
            {
                ConsumeMatchedKeys = options.ConsumeHotkeys,
            };
            var fired = new List<MacHotkeyAction>();
            hotkeys.ActionFired += action =>
            {
                fired.Add(action);
                Log($"hotkey action={action}");
            };

            var conflicts = hotkeys.BindSettings(options.Hotkeys, null);
            Check(conflicts.Count == 0, $"hotkeys: default settings have no conflicts ({conflicts.Count})");
            // Setting Stop to T collides with the select-region binding, so a conflict of the
            // default kind must list both ids.
            var duplicate = MacGlobalHotkeys.FindConflicts(new HotkeySettings { Stop = "T" });
            Check(duplicate.Any(c => c.Kind == default && c.Ids.Contains("stop") && c.Ids.Contains("select-region")),
                "hotkeys: duplicate ⌃⌥T detected");
            var defaults = MacGlobalHotkeys.FindConflicts(new HotkeySettings());
            Check(!defaults.Any(), "hotkeys: ⌃⌥H and ⌃⌥⇧H are not a conflict");
            // The settings are expected to produce exactly seven bindings, and the message lists
            // their display strings.
            Check(hotkeys.Bindings.Count == 7, "hotkeys: 7 bindings (" + string.Join(" ", hotkeys.Bindings.Select(b => b.Display)) + ")");

            var state = hotkeys.Start();
            Check(state == MacHotkeyState.Running, $"hotkeys: running ({state}, mechanism={hotkeys.Mechanism}, carbon={hotkeys.CarbonRegisteredCount})");
            Log($"step=hotkeys on-screen listening={options.HotkeyListen.TotalSeconds:0}s consume={options.ConsumeHotkeys}");
            // The listening window during which someone can press the hotkeys; the presses show up
            // as ActionFired log lines.
            await Task.Delay(options.HotkeyListen);

            // After rebinding, ScreenReadRegion must be on ⌃⌥⇧W.
            hotkeys.Rebind(new HotkeySettings { ScreenReadRegion = "W" }, null);
            Check(hotkeys.Bindings.Any(b => b.Display == "⌃⌥⇧W" && b.Action == MacHotkeyAction.ScreenReadRegion),
                "hotkeys: Rebind moved ScreenReadRegion to ⌃⌥⇧W");
            // The counters line goes straight to log, without the self-test prefix.
            log(hotkeys.CountersLine);
            Log("hotkeys fired=[" + string.Join(",", fired) + "]");
        }

        // Checks the item-to-style mapping without showing any window. IsManga takes precedence
        // over ShowBox, ShowBox alone gives Debug, and an empty item gives PremiumBlue.
        void StyleMapStep()
        {
            Check(TranslationOverlayWindow.StyleOf(new OverlayItem { IsManga = true, ShowBox = true }) == OverlayVisualStyle.MangaLight,
                "stylemap: IsManga+ShowBox -> MangaLight (Windows trigger order)");
            Check(TranslationOverlayWindow.StyleOf(new OverlayItem { ShowBox = true }) == OverlayVisualStyle.Debug,
                "stylemap: ShowBox -> Debug");
            Check(TranslationOverlayWindow.StyleOf(new OverlayItem()) == OverlayVisualStyle.PremiumBlue,
                "stylemap: default -> PremiumBlue");
        }

        // Checks how legacy per-id Bind calls interact with settings bindings. Keys are fed
        // through DispatchForTest, so no real keyboard or event tap is involved.
        void HotkeysLegacyStep()
        {
            int legacy;
            int settingsRoute;
            int actionFired;
            // The dispatcher runs each action inline, so the counters can be read straight after
            // each DispatchForTest call.
            using (var hotkeys = new MacGlobalHotkeys(action => action(), log))
            {
                legacy = 0;
                settingsRoute = 0;
                actionFired = 0;
                hotkeys.ActionFired += _ => actionFired++;
                hotkeys.Bind("select-region", "legacy", "T", () => legacy++);
                hotkeys.Bind("retranslate", "legacy", "R", () => legacy++);
                hotkeys.Bind("stop", "legacy", "S", () => legacy++);
                hotkeys.Bind("toggle-window", "legacy", "H", () => legacy++);
                hotkeys.Bind("custom-x", "custom", "F", () => legacy++);
                // BindSettings with null settings has to replace the legacy bindings made above.
                // The check expects exactly seven distinct ids, with neither toggle-window nor
                // custom-x among them.
                hotkeys.BindSettings(null, null);

                var ids = hotkeys.Bindings.Select(b => b.Id).OrderBy(x => x).ToList();
                Log("hotkeys-legacy (a) bindings: " + string.Join(" ", hotkeys.Bindings.Select(b => $"{b.Id}:{b.Display}:{b.Action}")));
                Check(ids.Count == 7 && ids.Distinct().Count() == 7 && !ids.Contains("toggle-window") && !ids.Contains("custom-x"),
                    $"hotkeys-legacy (a): exactly the 7 settings bindings after BindSettings ({ids.Count})");

                // Simulates four presses. Every one must raise ActionFired, and none may reach a
                // legacy handler.
                foreach (var (key, modifiers) in new[]
                         {
                             ("H", MacHotkeyModifiers.ControlOption),
                             ("T", MacHotkeyModifiers.ControlOption),
                             ("F", MacHotkeyModifiers.ControlOption),
                             ("H", MacHotkeyModifiers.ControlOptionShift),
                         })
                {
                    hotkeys.DispatchForTest(key, modifiers);
                }

                Check(legacy == 0 && actionFired == 4,
                    $"hotkeys-legacy (a): 4 presses -> ActionFired 4, legacy handlers 0 (got {actionFired}/{legacy})");

                // Second instance: settings are bound first, this time with a handler, and then a
                // legacy bind on H is made for toggle-window.
                using (var second = new MacGlobalHotkeys(action => action(), log))
                {
                    legacy = 0;
                    actionFired = 0;
                    second.ActionFired += _ => actionFired++;
                    second.BindSettings(null, _ => settingsRoute++);
                    second.Bind("toggle-window", "legacy", "H", () => legacy++);
                    // The legacy bind must not add an eighth binding: there are still seven, and
                    // exactly one of them is a ToggleOverlay.
                    Check(second.Bindings.Count == 7 && second.Bindings.Count(b => b.Action == MacHotkeyAction.ToggleOverlay) == 1,
                        $"hotkeys-legacy (b): still 7 bindings, one ToggleOverlay ({second.Bindings.Count})");
                    second.DispatchForTest("H", MacHotkeyModifiers.ControlOption);
                    second.DispatchForTest("T", MacHotkeyModifiers.ControlOption);
                    // ⌃⌥H must run the legacy handler and ⌃⌥T the settings handler, each once.
                    // When a settings handler is given, ActionFired is not raised.
                    Check(legacy == 1 && settingsRoute == 1 && actionFired == 0,
                        $"hotkeys-legacy (b): ⌃⌥H -> legacy handler once, ⌃⌥T -> settings handler once, no ActionFired (got {legacy}/{settingsRoute}/{actionFired})");

                    legacy = 0;
                    settingsRoute = 0;
                    // Rebind with a settings handler must take H back from the legacy handler, so
                    // ⌃⌥H then reaches only the settings route.
                    second.Rebind(null, _ => settingsRoute++);
                    second.DispatchForTest("H", MacHotkeyModifiers.ControlOption);
                    Check(legacy == 0 && settingsRoute == 1,
                        $"hotkeys-legacy (c): after Rebind ⌃⌥H -> settings route only (got {legacy}/{settingsRoute})");
                }
            }
        }

        // Checks that two listener instances with separate event taps each receive only their own
        // combo, and that disposing one leaves the other working. Real key events are injected
        // with PostCombo.
        async Task HotkeysMultiStep()
        {
            if (IsSecureEventInputEnabled())
            {
                Log("SKIP hotkeys-multi: secure keyboard input is on (screen locked or a password field focused) — no event tap receives keys");
                return;
            }

            var firedA = 0;
            var firedB = 0;
            // Records how many tap threads are alive before the step, so the final check can
            // confirm both instances cleaned up.
            var baseline = MacGlobalHotkeys.LiveTapThreads;
            // Carbon hot keys are turned off on both instances, so only the event-tap path is
            // tested.
            var hotkeysA = new MacGlobalHotkeys(action => Dispatcher.UIThread.Post(action), log) { UseCarbonHotKeys = false };
            var hotkeysB = new MacGlobalHotkeys(action => Dispatcher.UIThread.Post(action), log) { UseCarbonHotKeys = false };
            const MacHotkeyModifiers combo = MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command | MacHotkeyModifiers.Shift;
            try
            {
                hotkeysA.Bind("test-a", "A", "F12", combo, () => firedA++);
                hotkeysB.Bind("test-b", "B", "F11", combo, () => firedB++);
                var stateA = hotkeysA.Start();
                var stateB = hotkeysB.Start();
                Check(stateA == MacHotkeyState.Running && stateB == MacHotkeyState.Running, $"hotkeys-multi: both taps running ({stateA}/{stateB})");
                // If either tap failed to start, the step returns early. The finally block still
                // disposes both instances.
                if (stateA != MacHotkeyState.Running || stateB != MacHotkeyState.Running)
                    return;

                // Gives both taps time to start before the first injected press.
                await Task.Delay(300);
                PostCombo(111); // F12
                PostCombo(103); // F11
                // Waits for the posted actions to run on the UI thread before the counters are
                // read.
                await Task.Delay(400);
                if (IsSecureEventInputEnabled())
                {
                    Log($"SKIP hotkeys-multi: secure input came on during the test (a={firedA} b={firedB}) — inconclusive");
                    return;
                }

                Check(firedA == 1 && firedB == 1, $"hotkeys-multi: A's combo fired A, B's fired B (a={firedA} b={firedB}) — no instance hijacks another's tap");

                // B is disposed first, and A's combo is pressed again. Only A's counter should go
                // up, to 2.
                hotkeysB.Dispose();
                PostCombo(111);
                await Task.Delay(400);
                if (IsSecureEventInputEnabled())
                {
                    Log($"SKIP hotkeys-multi (after dispose): secure input came on during the test (a={firedA}) — inconclusive");
                    return;
                }

                Check(firedA == 2, $"hotkeys-multi: A still fires after B is disposed (a={firedA})");
            }
            finally
            {
                hotkeysA.Dispose();
                hotkeysB.Dispose();
            }

            // Gives the tap threads a short time to exit before their live count is compared with
            // the baseline.
            await Task.Delay(100);
            Check(MacGlobalHotkeys.LiveTapThreads == baseline, $"hotkeys-multi: tap threads back to {baseline} (now {MacGlobalHotkeys.LiveTapThreads})");
        }

        // Toggles ConsumeMatchedKeys 20 times on a running tap; the check messages count each
        // toggle as a restart. It checks that none of them takes a second or more, and that
        // exactly one tap thread is alive at the end.
        async Task HotkeysRestartStep()
        {
            var baseline = MacGlobalHotkeys.LiveTapThreads;
            using var hotkeys = new MacGlobalHotkeys(action => Dispatcher.UIThread.Post(action), null) { UseCarbonHotKeys = false };
            hotkeys.Bind("test-r", "R", "F10",
                MacHotkeyModifiers.Control | MacHotkeyModifiers.Option | MacHotkeyModifiers.Command | MacHotkeyModifiers.Shift,
                () => { });
            if (hotkeys.Start() != MacHotkeyState.Running)
            {
                Check(false, $"hotkeys-restart: tap running ({hotkeys.State})");
                return;
            }

            // worst holds the longest single toggle in milliseconds, and total covers all 20
            // toggles.
            long worst = 0;
            var total = Stopwatch.StartNew();
            for (var i = 0; i < 20; i++)
            {
                var one = Stopwatch.StartNew();
                hotkeys.ConsumeMatchedKeys = !hotkeys.ConsumeMatchedKeys;
                worst = Math.Max(worst, one.ElapsedMilliseconds);
            }

            Log($"hotkeys-restart: 20 restarts in {total.ElapsedMilliseconds} ms, worst {worst} ms, live tap threads {MacGlobalHotkeys.LiveTapThreads} (baseline {baseline})");
            Check(worst < 1000, $"hotkeys-restart: no restart waited on a lost stop (worst {worst} ms < 1000)");
            // Exactly one thread above the baseline must be alive, so the restarts left no extra
            // threads behind.
            Check(MacGlobalHotkeys.LiveTapThreads == baseline + 1,
                $"hotkeys-restart: one live tap thread after 20 restarts ({MacGlobalHotkeys.LiveTapThreads - baseline})");
            // Disposed explicitly here, before the using block disposes it again, so the thread
            // count can be checked after a 50 ms pause.
            hotkeys.Dispose();
            await Task.Delay(50);
            Check(MacGlobalHotkeys.LiveTapThreads == baseline, $"hotkeys-restart: no thread left after Dispose ({MacGlobalHotkeys.LiveTapThreads - baseline})");
        }

        // Prewarms one window of each overlay type. It checks that all three are prepared but
        // hidden, counts how often the activation policy flipped, and checks that the first real
        // show neither flips it again nor fails to appear.
        async Task PrewarmStep()
        {
            var flips = MacWindowStyler.AccessoryFlipCount;
            OverlayWindowBase[] windows = [new TranslationOverlayWindow(log), new FrameOutlineWindow(log), new SpeechSubtitleWindow(log)];
            // PrewarmAsync returns how many windows it prepared, and the check expects 3.
            var prepared = await MacOverlayWindows.PrewarmAsync(windows, log);
            await Settle();
            Check(prepared == 3 && windows.All(w => w.IsNativeReady), $"prewarm: 3 windows prepared ({prepared})");
            Check(windows.All(w => !w.IsVisible && w.ReadNativeState() is { OnScreen: false }), "prewarm: all hidden and off screen afterwards");

            var used = MacWindowStyler.AccessoryFlipCount - flips;
            // Under AccessoryPolicyFlip, prewarming all three windows may flip the policy at most
            // once. Under any other strategy it must not flip at all.
            Check(MacWindowStyler.FullScreenStrategy == MacFullScreenStrategy.AccessoryPolicyFlip ? used <= 1 : used == 0,
                $"prewarm: {used} activation-policy flip(s) for 3 windows (strategy {MacWindowStyler.FullScreenStrategy})");

            var overlay = (TranslationOverlayWindow)windows[0];
            if (options.ForceCapturable)
                overlay.OverlayStyle = overlay.OverlayStyle with { ExcludeFromCapture = false };
            overlay.SetItems([new OverlayItem { X = 40, Y = 40, Width = 600, Height = 100, Text = "หลัง prewarm — แสดงจริง", Opacity = 0.95 }]);
            overlay.ShowOver(target);
            await Settle();

            var state = overlay.ReadNativeState();
            Log($"prewarm: first real show {state}");
            // The flip count must not change between the end of prewarm and the first real show.
            Check(MacWindowStyler.AccessoryFlipCount - flips == used, "prewarm: the first real show did not flip the policy again");
            Check(state is not null && state.OnScreen && state.IgnoresMouseEvents, "prewarm: first real show on screen and click-through");
            if (MacWindowStyler.FullScreenStrategy != MacFullScreenStrategy.None)
            {
                Check(state is not null && state.FullScreenTagged, $"prewarm: window carries the fullscreen-Space tag (tags 0x{state?.Tags:X})");
            }

            Log($"step=prewarm on-screen window={state?.WindowNumber}");
            await Task.Delay(options.Hold / 2);
            // All three windows are closed, including the overlay that was shown.
            foreach (var window in windows)
                window.Close();
        }

        // Starts a selection without awaiting it and polls every 20 ms, for up to 100 polls (2 s),
        // until the selector reports that it is open. It then settles, confirms the given
        // rectangle programmatically, and awaits the pending result.
        async Task<RegionSelection> PickAsync(Rect rect, bool activate)
        {
            var pick = RegionSelectorWindow.SelectAsync(new RegionSelectorOptions
            {
                ActivateApp = activate,
                RestorePreviousApp = false,
                Log = log,
            });
            for (var i = 0; i < 100 && !RegionSelectorWindow.IsSelecting; i++)
                await Task.Delay(20);
            await Settle();
            if (!RegionSelectorWindow.ConfirmForTest(rect))
                Log("selector-pool: ConfirmForTest found no open selector");
            return await pick;
        }

        // Makes two programmatic picks and compares the selector's pooled windows between them.
        // The same native windows must be reused, none may be on screen when a pick returns, and
        // the second pick must cause no activation-policy flip.
        async Task SelectorPoolStep()
        {
            var rect = new Rect(target.X + 50, target.Y + 50, 300, 160);
            var flips = MacWindowStyler.AccessoryFlipCount;
            var first = await PickAsync(rect, false);
            // The pooled windows and their window-server numbers are captured after the first
            // pick, as the reference for the reuse check.
            var pooled = RegionSelectorWindow.PoolForAllScreens(log).ToList();
            var numbers = pooled.Select(w => MacWindowStyler.WindowNumber(w)).ToList();
            var onScreen = numbers.Where(n => MacWindowStyler.IsOnScreen(n)).ToList();
            Check(first is not null && Near(first.GlobalRect, rect), "selector-pool: first pick returned " + MacScreens.Format(first?.GlobalRect ?? default));
            // IsOnScreen is asked of the window server directly, right after the pick returned, so
            // windows still fading out would be listed here.
            Check(onScreen.Count == 0, "selector-pool: selector off screen (window server) the moment SelectAsync returned (" + string.Join(",", onScreen) + ")");

            var flipsFirst = MacWindowStyler.AccessoryFlipCount - flips;
            var second = await PickAsync(rect.Translate(new Vector(30, 20)), false);
            var numbersAgain = RegionSelectorWindow.PoolForAllScreens(log).Select(w => MacWindowStyler.WindowNumber(w)).ToList();
            Check(second is not null, "selector-pool: second pick returned a rect");
            // The second pick has to give the same window numbers in the same order, and every
            // number must be positive.
            Check(numbers.SequenceEqual(numbersAgain) && numbers.All(n => n > 0),
                $"selector-pool: the same NSWindows were reused ({string.Join(",", numbers)} / {string.Join(",", numbersAgain)})");
            Check(MacWindowStyler.AccessoryFlipCount - flips == flipsFirst,
                $"selector-pool: second pick flipped the activation policy 0 times (first pick: {flipsFirst}, strategy {MacWindowStyler.FullScreenStrategy})");

            var state = pooled.FirstOrDefault()?.ReadNativeState();
            Log($"selector-pool: pooled window after use {state}");
            // The tag and class-name check runs only when a fullscreen strategy is active.
            if (MacWindowStyler.FullScreenStrategy != MacFullScreenStrategy.None)
            {
                Check(state is not null && state.FullScreenTagged && state.ClassName == "AvnWindow",
                    $"selector-pool: selector carries the fullscreen-Space tag and keeps Avalonia's class (tags 0x{state?.Tags:X} class {state?.ClassName})");
            }
        }

        // Diagnostic only, with no checks: makes one pick with the return settle turned off and
        // one with the saved settle value, logging which pooled windows are still on screen at
        // each return.
        async Task SelectorSettleReproStep()
        {
            var saved = RegionSelectorWindow.ReturnSettle;
            var rect = new Rect(target.X + 60, target.Y + 60, 240, 140);
            foreach (var settle in new[] { TimeSpan.Zero, saved })
            {
                RegionSelectorWindow.ReturnSettle = settle;
                // The skip flag is set only for the zero-settle pass, and the log line reads it
                // back to describe the pass as off or as a value in ms plus polling.
                RegionSelectorWindow.SkipSettleForTest = settle == TimeSpan.Zero;
                await PickAsync(rect, false);
                var onScreen = RegionSelectorWindow.PoolForAllScreens(log)
                    .Select(w => MacWindowStyler.WindowNumber(w))
                    .Where(n => MacWindowStyler.IsOnScreen(n))
                    .ToList();
                Log($"selector-settle-repro: settle={(RegionSelectorWindow.SkipSettleForTest ? "off" : settle.TotalMilliseconds + "ms+poll")} on screen at return: [{string.Join(",", onScreen)}]");
                await Task.Delay(400);
            }

            // Puts back the saved settle value and clears the skip flag, so later steps use the
            // normal settle.
            RegionSelectorWindow.ReturnSettle = saved;
            RegionSelectorWindow.SkipSettleForTest = false;
        }

        // Runs only when named in the step list. It forces the accessory-policy flip strategy,
        // shows an overlay while a plain main window holds the keyboard, and logs whether the app
        // stayed active with the main window key. Only the restore variant turns that into checks.
        async Task FlipFocusStep(bool restore)
        {
            var savedStrategy = MacWindowStyler.FullScreenStrategy;
            MacWindowStyler.FullScreenStrategy = MacFullScreenStrategy.AccessoryPolicyFlip;
            MacWindowStyler.RestoreFocusAfterFlip = restore;
            var name = restore ? "flip-focus" : "flip-focus-repro";
            var main = new Window
            {
                Title = "CyvoVik selftest main window",
                Width = 460,
                Height = 180,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Content = new TextBox { Text = "main window — should keep the keyboard", Margin = new Thickness(20) },
            };
            var overlay = new TranslationOverlayWindow(log);
            try
            {
                main.Show();
                main.Activate();
                await Settle();

                var app = MacObjc.Send(MacObjc.objc_getClass("NSApplication"), MacObjc.Sel("sharedApplication"));
                var mainNs = MacWindowStyler.GetNSWindow(main);
                // Both helpers ask NSApplication directly. MainIsKey compares the key-window
                // pointer with the main window's NSWindow pointer.
                bool IsActive() => MacObjc.SendBool(app, MacObjc.Sel("isActive")) != 0;
                bool MainIsKey() => MacObjc.Send(app, MacObjc.Sel("keyWindow")) == mainNs;

                var before = (Active: IsActive(), MainKey: MainIsKey());
                overlay.SetItems([new OverlayItem { X = 40, Y = 40, Width = 500, Height = 90, Text = "overlay แรก ขณะหน้าต่างหลักรับคีย์บอร์ด", Opacity = 0.95 }]);
                overlay.ShowOver(target);
                // A fixed 400 ms wait for the flip to run, in place of Settle.
                await Task.Delay(400);
                var after = (Active: IsActive(), MainKey: MainIsKey());
                var policy = MacObjc.SendLong(app, MacObjc.Sel("activationPolicy"));
                Log($"{name}: before active={before.Active} mainKey={before.MainKey}; after active={after.Active} mainKey={after.MainKey} policy={policy} flips={MacWindowStyler.AccessoryFlipCount}");
                // If the main window was not key and active before the overlay appeared, the
                // comparison means nothing, so the step logs a SKIP.
                if (!before.Active || !before.MainKey)
                {
                    Log("SKIP " + name + ": the main window could not be made key/active first (screen locked?)");
                    return;
                }

                if (restore)
                {
                    // An activation policy of 0 is the regular policy.
                    Check(policy == 0, $"{name}: back to the regular policy ({policy})");
                    Check(after.Active && after.MainKey, name + ": app still active and main window still key after the flip");
                }
            }
            finally
            {
                // Cleanup restores the saved strategy but sets RestoreFocusAfterFlip to true
                // rather than to any earlier value.
                overlay.Close();
                main.Close();
                MacWindowStyler.FullScreenStrategy = savedStrategy;
                MacWindowStyler.RestoreFocusAfterFlip = true;
            }
        }

        // Checks the speech window in its chrome mode. It must cover the whole display, place the
        // panel and its chrome strip at the requested position, take clicks only over the strip,
        // stay visible while pinned or with auto-hide off, and clean up when hidden through a
        // base-typed reference.
        async Task SpeechChromeStep()
        {
            // Both idle timeouts are 600 ms, so the later 900 ms and 1200 ms waits are long enough
            // for an auto-hide to happen.
            var speech = new SpeechSubtitleWindow(log)
            {
                IdleTimeout = TimeSpan.FromMilliseconds(600),
                ListeningIdleTimeout = TimeSpan.FromMilliseconds(600),
            };
            // Falls back to the first enumerated display when there is no primary one.
            var screen = primary ?? MacScreens.All().First();
            var virtualFrame = MacScreens.VirtualFrame();
            // Panel coordinates are relative to the virtual frame's origin. A display at (0,0)
            // with a virtual frame origin of (-1512,-200) gives a panel position of (1632,340).
            var panel = new Point(screen.Frame.X + 120 - virtualFrame.X, screen.Frame.Y + 140 - virtualFrame.Y);
            speech.ApplyState(new SpeechSubtitleOverlayState("previous line", "บรรทัดปัจจุบัน — ปักหมุดไว้", true, "Leelawadee UI, Segoe UI", 30, 23, "",
                true, true, true, panel.X, panel.Y));
            await Settle();

            var state = speech.ReadNativeState();
            Log($"speech-chrome native {state}");
            Check(state is not null && Near(state.Frame, screen.Frame),
                "speech-chrome: window covers the display (" + MacScreens.Format(state?.Frame ?? default) + ")");

            // The strip is expected at an offset of 14+2 points right and 8+2 points down from the
            // requested panel position, within 3 points. On a display at (0,0) that is about
            // (136,150).
            var strip = speech.ChromeStripGlobalBounds;
            Check(strip.Width > 100
                  && Math.Abs(strip.Y - (screen.Frame.Y + 140 + 2 + 8)) < 3
                  && Math.Abs(strip.X - (screen.Frame.X + 120 + 2 + 14)) < 3,
                "speech-chrome: panel at PanelLeft/PanelTop, chrome strip at " + MacScreens.Format(strip));

            // Saves the cursor position, moves the pointer to the strip's centre and then 60
            // points below it, reads the mouse pass-through flag at each spot, and puts the cursor
            // back.
            var cursor = MacScreens.CursorLocation();
            CGWarpMouseCursorPosition(new MacOverlayNative.CGPoint { X = strip.Center.X, Y = strip.Center.Y });
            await Task.Delay(200);
            var onStrip = speech.ReadNativeState()?.IgnoresMouseEvents;
            CGWarpMouseCursorPosition(new MacOverlayNative.CGPoint { X = strip.Center.X, Y = strip.Bottom + 60 });
            await Task.Delay(200);
            var offStrip = speech.ReadNativeState()?.IgnoresMouseEvents;
            CGWarpMouseCursorPosition(new MacOverlayNative.CGPoint { X = cursor.X, Y = cursor.Y });
            Check(onStrip == false && offStrip == true,
                $"speech-chrome: takes clicks on the strip only (on strip ignores={onStrip}, off strip ignores={offStrip})");
            Log("step=speech-chrome on-screen strip=" + MacScreens.Format(strip));
            await Task.Delay(options.Hold / 2);

            // Waits 900 ms, longer than the 600 ms idle timeout, so a pinned panel that auto-hid
            // would be caught.
            await Task.Delay(900);
            Check(speech.IsSubtitleVisible, "speech-chrome: pinned panel did not auto-hide");

            // Chrome off and no panel position. The panel must stay up past the timeout, without
            // chrome and without a custom top-left.
            speech.ApplyState(new SpeechSubtitleOverlayState("", "auto-hide ปิดอยู่", true, "Leelawadee UI, Segoe UI", 30, 23, "",
                false, false, false, null, null));
            await Task.Delay(900);
            Check(speech.IsSubtitleVisible && !speech.ChromeVisible && !speech.CustomPanelTopLeft.HasValue,
                "speech-chrome: AutoHideEnabled=false keeps it up; chromeless without position -> bottom-centre");

            // Differs from the previous state only in the last boolean before the position. With
            // that set, the panel must hide again within 1200 ms.
            speech.ApplyState(new SpeechSubtitleOverlayState("", "ซ่อนเองหลังเงียบ", true, "Leelawadee UI, Segoe UI", 30, 23, "",
                false, false, true, null, null));
            await Task.Delay(1200);
            Check(!speech.IsSubtitleVisible, "speech-chrome: default state auto-hides again");

            // Shows text, then hides the window through a WindowBase-typed reference. The window's
            // own cleanup still has to clear the text and hide the native window.
            speech.SetLines("x", "ซ่อนผ่าน Window.Hide()");
            await Settle();
            ((WindowBase)speech).Hide();
            Check(!speech.IsSubtitleVisible && speech.CurrentText.Length == 0 && speech.ReadNativeState() is { IsVisible: false },
                "speech-chrome: Hide() through a base-typed reference runs the cleanup (text cleared, timers off, hidden)");
            speech.Close();
        }

        // Logs the effective step list, the hold and the target before any step runs.
        Log($"begin steps={string.Join(",", options.Steps ?? DefaultSteps)} hold={options.Hold.TotalMilliseconds:0}ms target={MacScreens.Format(target)}");
        // An optional delay before the first step, skipped when it is zero or negative.
        if (options.StartDelay > TimeSpan.Zero)
            await Task.Delay(options.StartDelay);

        // Without an explicit step list the default list runs. Steps run one after another in list
        // order.
        foreach (var step in options.Steps ?? DefaultSteps)
        {
            try
            {
                switch (step)
                {
                    case "screens":
                    {
                        // Logs every display and the cursor, then checks the coordinate
                        // conversions against a synthetic display and checks how the process id is
                        // read over the Objective-C bridge.
                        foreach (var screen in MacScreens.All())
                            Log($"screen {screen}");
                        Log($"cursor={MacScreens.CursorLocation()} virtual={MacScreens.Format(MacScreens.VirtualFrame())}");
                        Check(MacScreens.All().Count > 0, "at least one display enumerated");

                        // Synthetic display at scale 2 with a negative origin. Global (-1400,-100)
                        // minus the frame origin (-1512,-200) gives local (112,100). Doubling
                        // gives pixels (224,200), and the 300x200 size becomes 600x400.
                        var synthetic = new MacScreenInfo(1, 99u, "synthetic", false,
                            new Rect(-1512, -200, 1512, 982), new Rect(-1512, -175, 1512, 900), 2);
                        var global = new Rect(-1400, -100, 300, 200);
                        Check(synthetic.ToPixels(global) == new PixelRect(224, 200, 600, 400),
                            $"Retina: global {MacScreens.Format(global)} -> px {synthetic.ToPixels(global)} (224,200 600x400)");
                        Check(synthetic.ToLocal(new Point(-1400, -100)) == new Point(112, 100)
                              && synthetic.ToGlobal(new Point(112, 100)) == new Point(-1400, -100),
                            "Retina: global <-> display-local round trip");
                        Check(MacScreens.FromAvaloniaPosition(MacScreens.ToAvaloniaPosition(new Point(-1400, -100))) == new Point(-1400, -100),
                            $"Avalonia position round trip (scale {MacScreens.AvaloniaPositionScale:0.##})");

                        // Reads processIdentifier once through the int-returning send and once
                        // through the NSInteger-returning send. Only the int read has to match the
                        // real process id; the other value is just logged.
                        var currentApp = MacObjc.Send(MacObjc.objc_getClass("NSRunningApplication"), MacObjc.Sel("currentApplication"));
                        var pidInt = MacOverlayNative.SendInt(currentApp, MacObjc.Sel("processIdentifier"));
                        var pidLong = MacObjc.SendLong(currentApp, MacObjc.Sel("processIdentifier"));
                        Check(pidInt == Environment.ProcessId,
                            $"processIdentifier via int msgSend = {pidInt} (process {Environment.ProcessId}; NSInteger read gives {pidLong})");
                        break;
                    }
                    case "stylemap":
                        StyleMapStep();
                        break;
                    case "hotkeys-legacy":
                        HotkeysLegacyStep();
                        break;
                    case "hotkeys-multi":
                        await HotkeysMultiStep();
                        break;
                    case "hotkeys-restart":
                        await HotkeysRestartStep();
                        break;
                    case "prewarm":
                        await PrewarmStep();
                        break;
                    case "overlay-premium":
                        await OverlayStep(step, OverlayVisualStyle.PremiumBlue, true, true);
                        break;
                    case "overlay-manga":
                        await OverlayStep(step, OverlayVisualStyle.MangaLight, true, true);
                        break;
                    case "overlay-debug":
                        await OverlayStep(step, OverlayVisualStyle.Debug, true, true);
                        break;
                    case "overlay-capturable":
                        await OverlayStep(step, OverlayVisualStyle.PremiumBlue, false, true);
                        break;
                    case "overlay-clickable":
                        await OverlayStep(step, OverlayVisualStyle.PremiumBlue, true, false);
                        break;
                    // Shows an overlay, hides it, waits 1.5 s, changes its items and shows it
                    // again without a new target. The native window must then be visible again.
                    case "overlay-reshow":
                    {
                        var reshow = new TranslationOverlayWindow(log);
                        if (options.ForceCapturable)
                            reshow.OverlayStyle = reshow.OverlayStyle with { ExcludeFromCapture = false };
                        reshow.SetItems([new OverlayItem { X = 40, Y = 40, Width = 700, Height = 120, Text = "รอบแรก — แสดงครั้งแรก", Opacity = 0.95 }]);
                        reshow.ShowOver(target);
                        Log("step=overlay-reshow-A on-screen");
                        await Task.Delay(options.Hold);
                        reshow.HideOverlay();
                        await Task.Delay(1500);
                        reshow.SetItems([new OverlayItem { X = 40, Y = 40, Width = 700, Height = 120, Text = "รอบสอง — ซ่อนแล้วแสดงใหม่", Opacity = 0.95 }]);
                        reshow.ShowOverlay();
                        await Settle();
                        var reshown = reshow.ReadNativeState();
                        Check(reshown is not null && reshown.IsVisible, "overlay-reshow: visible again after hide/show");
                        Log("step=overlay-reshow-B on-screen");
                        await Task.Delay(options.Hold);
                        reshow.Close();
                        break;
                    }
                    case "subtitle":
                        await SubtitleStep();
                        break;
                    case "frame":
                        await FrameStep();
                        break;
                    case "speech":
                        await SpeechStep();
                        break;
                    case "speech-chrome":
                        await SpeechChromeStep();
                        break;
                    case "selector-pool":
                        await SelectorPoolStep();
                        break;
                    case "selector-settle-repro":
                        await SelectorSettleReproStep();
                        break;
                    // Freeze is used only for the plain selector variant, and app activation for
                    // every variant except selector-noactivate.
                    case "selector":
                    case "selector-live":
                    case "selector-noactivate":
                        await SelectorStep(step == "selector", step != "selector-noactivate");
                        break;
                    case "hotkeys":
                        await HotkeysStep();
                        break;
                    case "flip-focus":
                        await FlipFocusStep(true);
                        break;
                    case "flip-focus-repro":
                        await FlipFocusStep(false);
                        break;
                    // An unknown name is logged and skipped without counting as a failure.
                    default:
                        Log("unknown step " + step + " — skipped");
                        break;
                }
            }
            catch (Exception ex)
            {
                // A step that throws adds exactly one failure, whatever checks it had already
                // passed, and the loop moves on to the next step.
                failures++;
                Log($"FAIL step={step} threw {ex.GetType().Name}: {ex.Message}");
            }
        }

        // The returned count covers both failed checks and steps that threw.
        Log($"end failures={failures}");
        return failures;
    }

    /// <summary>
    /// Used after every show, move and hide, before any native state is read. Each call costs at
    /// least 350 ms.
    /// </summary>
    private static async Task Settle()
    {
        // First a few ticks for the platform to map the window, then until the UI
        // thread has drained its queued work.
        await Task.Delay(350);
        await Dispatcher.UIThread.InvokeAsync(() => { }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Treats two rectangles as equal when X, Y, width and height each differ by less than 1.5
    /// points. X values of 100 and 101.4 pass, but 101.5 fails.
    /// </summary>
    private static bool Near(Rect a, Rect b)
        => System.Math.Abs(a.X - b.X) < 1.5 && System.Math.Abs(a.Y - b.Y) < 1.5
           && System.Math.Abs(a.Width - b.Width) < 1.5 && System.Math.Abs(a.Height - b.Height) < 1.5;
}
