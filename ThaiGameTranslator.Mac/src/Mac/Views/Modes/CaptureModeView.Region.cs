using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform;
using Avalonia.Threading;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Capture;
using ThaiGameTranslator.Mac.Services.Integrations;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;
using ThaiGameTranslator.Translate;

namespace ThaiGameTranslator.Mac.Views.Modes;

/// <summary>
/// Screen / Window capture mode — SPEC §4. The default: point the app at a window or a
/// whole display and translate what it draws, with the same extraction-coordinate output
/// as the game plugins (so the on-translation overlay is position-identical).
/// </summary>
public sealed partial class CaptureModeView : UserControl, IModeView, IDisposable, IModeRunState
{
    private async Task StartScreenAsync(CaptureTarget target, MacScreenInfo? screen, bool oneShot, bool forceNewRegion)
    {
        // Area:
        //   hotkey-restart      — skip selector, reuse the previously selected rect.
        //   hotkey-set-region   — defer to the snapshot foreground captured by the hotkey
        //                         server (the app window has already been hidden, so reading
        //                         the user's frontmost-after-hide snapshot lets the helper
        //                         capture the *game*, not the launcher).
        //   crop                — reuse whatever the user pinned (or the fixed frame).
        //   default             — snapshot foreground at click time, then freeze + drag-select.
        var front = _hotkeySnapshot;
        // The snapshot is consumed here so it applies to this one start only; a later button Start
        // falls back to its own foreground lookup.
        _hotkeySnapshot = null;
        (Rect rect, MacScreenInfo screen)? remembered = null;
        // A hotkey retranslate's remembered screen region wins over a pinned crop, and is used
        // only when no display was requested or it is on the same display.
        if (!forceNewRegion && _reuseScreenRegionOnce is { } once)
        {
            if (screen == null || screen.DisplayId == once.Item2.DisplayId)
            {
                remembered = once;
            }
        }

        // A pinned crop is reused only when both the rect and its display are stored, and only
        // when it lies on the requested display; otherwise the selector opens.
        if (remembered is null && _cropPinned && !forceNewRegion && _pinnedScreenRegion is { } p && _pinnedScreen is { } ps)
        {
            if (screen == null || screen.DisplayId == ps.DisplayId)
            {
                remembered = (p, ps);
            }
        }

        Rect? region;
        if (remembered is { } reuse)
        {
            screen = reuse.screen;
            region = reuse.rect;
            // The label is read from _reuseScreenRegionOnce rather than from which branch filled
            // remembered, so a pending one-shot reuse reports as a retranslate even if the display
            // did not match and the pinned crop was taken.
            string reason = _reuseScreenRegionOnce.HasValue ? "hotkey_retranslate" : "crop_pinned";
            _ctx.Shell.SetStatus(reason == "crop_pinned" ? "เริ่มแปลจากโซนที่ครอปไว้" : "เริ่มแปลจากกรอบที่เลือก");
            Log($"[mac-capture] RegionSelector: skipped reason={reason} screenRect={MacScreens.Format(region.Value)}");
            // On reuse no selector runs, so the frontmost app is looked up only to fill the run's
            // pid and title; a failure is ignored and the run starts with pid 0 and the target's
            // display name.
            if (front == null)
            {
                try { front = await MacHelper.Shared.GetFrontmostAsync(); } catch { }
            }
        }
        else
        {
            // Virtual (AutoScreen) target for a window game. Region capture now needs a
            // concrete display, so first discover the frontmost app from the user's current
            // foreground (or let them click the game within 3 seconds). The app window is
            // hidden while waiting, so the launcher is never the snapshot source.
            if (target.Kind == CaptureTargetKind.AutoScreen && front == null)
            {
                // Reached only when no hotkey snapshot exists, which is a button Start on the
                // automatic target.
                _ctx.Shell.SetStatus("กรุณาคลิกกลับไปยังเกมหรือหน้าจอที่ต้องการแปลภายใน 3 วินาที");
                try { _ctx.Owner.Hide(); } catch { }
                // The fixed 3 s wait is the user's window to click the game; the snapshot is taken
                // after it, whatever is frontmost then.
                await Task.Delay(TimeSpan.FromMilliseconds(3000));
                try
                {
                    front = await MacHelper.Shared.GetFrontmostAsync();
                }
                catch (Exception ex)
                {
                    Log("[mac-capture] VirtualTargetSelected: resolve_failed reason=" + ex.Message);
                    // The app was hidden above, so every early return from here on must bring the
                    // main window back.
                    _run.RestoreMainWindow("resolve_failed");
                    _ctx.Shell.SetStatus("ไม่สามารถระบุหน้าต่างเป้าหมายได้ (" + ex.Message + ") — ลองใหม่");
                    return;
                }
            }

            if (screen == null)
            {
                // The display is chosen from the frontmost window's bounds first, then the display
                // under the cursor, then the primary display.
                var frontRect = front?.Bounds;
                if (frontRect is { } r)
                {
                    screen = MacScreens.ScreenFor(new Rect(r.X, r.Y, r.Width, r.Height));
                }
                screen ??= MacScreens.ScreenUnderCursor() ?? MacScreens.Primary();
            }
            // Null only when no display could be found at all, so a status is shown instead of
            // opening the selector.
            if (screen == null)
            {
                _run.RestoreMainWindow("no_screen");
                _ctx.Shell.SetStatus("ไม่พบหน้าจอ");
                return;
            }

            Log($"[mac-capture] ScreenTarget: resolved app=\"{front?.AppName}\" pid={front?.Pid} window={front?.WindowId} source={front?.Source} screen=#{screen.Index}");
            _ctx.Shell.SetStatus("ลากกรอบบริเวณที่ต้องการแปล");
            Log($"[mac-capture] RegionSelector: requested mode=FrozenScreenshot screen=#{screen.Index} reason={(target.Kind == CaptureTargetKind.AutoScreen ? "auto_screen_capture" : "display_target")}");
            // The selector is limited to the one resolved display and freezes it through the
            // helper before showing.
            var selected = await RegionSelectorWindow.SelectAsync(new RegionSelectorOptions
            {
                Freeze = true,
                FreezeProvider = FreezeWithHelperAsync,
                Screens = new[] { screen },
                HideWhileSelecting = new[] { _ctx.Owner },
                RestorePreviousApp = true,
                Log = Log,
            });
            if (selected is null)
            {
                _ctx.Shell.SetStatus("ยกเลิกการเลือกกรอบ");
                Log("[mac-capture] StartScreenCaptureRun: selector cancelled reason=" + RegionSelectorWindow.LastCancelReason);
                _run.RestoreMainWindow("selection_cancelled");
                return;
            }

            // The frozen backdrop is no longer needed once the region is captured fresh.
            TryDelete(selected.FrozenImagePath);
            // GlobalRect is in global screen coordinates; the run receives it with the display it
            // came from.
            region = selected.GlobalRect;
            screen = selected.Screen;
        }

        // Example: app "Game" with title "Stage 1" gives "Game — Stage 1"; with an empty title
        // just "Game"; with no snapshot the target's display name.
        var appTitle = front is null
            ? target.DisplayName
            : front.AppName + (string.IsNullOrEmpty(front.Title) ? string.Empty : " — " + front.Title);
        // Remembered so Ctrl+Alt+R can reuse this rect and display without a pinned crop.
        _lastScreenRun = (region.Value, screen, front?.Pid ?? 0, appTitle);
        Log($"[mac-capture] RegionStart: screenCapture=True selectedScreenRect=({MacScreens.Format(region.Value)}) screen=#{screen.Index} oneShot={oneShot}");

        // A pid of 0 means no frontmost app was found.
        var spec = new CaptureRunSpec(target, 0, null, region, screen, oneShot,
            TargetPid: front?.Pid ?? 0, DisplayName: appTitle);
        _run.Start(spec, RunSettings);
        var profileName = SelectedStyle?.Name ?? "-";
        _ctx.Shell.SetStatus($"Starting (Screen) • {appTitle} • {profileName} • OCR: Apple Vision");
    }

    /// <summary>
    /// A window capture is only valid while the window is on screen. Minimised (or on
    /// another Space) windows make ReadWindow<c>Exists=false</c> and fail in 1-2 OCR passes
    /// — the bug the user reports as "translation stops". Best-effort restores it through
    /// Accessibility (<c>kAXMinimizedAttribute</c>) and waits for it to come back on screen.
    /// </summary>
    private async Task<MacWindowState> BringOnScreenAsync(CaptureTarget target, MacWindowState state)
    {
        // Returns at once for a window already on screen or one that no longer exists; only the
        // off-screen case is restored.
        if (state.OnScreen || !state.Exists) return state;
        Log($"[mac-capture] TargetWindow: off screen (minimised / other Space) id={target.WindowId} pid={target.Pid} — restoring");
        _ctx.Shell.SetStatus("กำลังเปิดหน้าต่างเป้าหมาย...");

        // The AX Focused/Raised/RestoredMinimized sequence can block ~1 s on a non-AX
        // framework window (wezterm's gui goes quiet for the whole stall). Run it on a
        // thread-pool thread (CallPath.Neutral) so the AX round-trips never sit on the UI
        // thread/loop; the queue-only run check then no longer inherits a stall.
        int pid = target.Pid;
        long windowId = target.WindowId;
        var restoreWatch = System.Diagnostics.Stopwatch.StartNew();
        // The pid and window id are copied into locals before the thread-pool lambda.
        bool restored = await Task.Run(() => MacCaptureNative.RestoreWindow(pid, windowId));
        Log($"[mac-capture] TargetWindow: AX restore returned {restored} in {restoreWatch.ElapsedMilliseconds} ms (thread pool)");

        // Bounded sync wait (Task.Delay is timer-driven and survives a main-queue stall —
        // unlike AvaloniaScheduler.RunLoopForMs, whose MacRunLoop.Run block fails to wake
        // under an idle gui/queue interleaving).
        MacCaptureNative.Activate(target.Pid);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Polls every 100 ms for up to 2.5 s and stops early once the window is gone or visible.
        while (sw.ElapsedMilliseconds < 2500)
        {
            await Task.Delay(100);
            state = MacCaptureNative.ReadWindow(target.WindowId);
            if (!state.Exists || state.OnScreen) break;
        }
        if (state.OnScreen) await Task.Delay(300); // give it time to finish redrawing

        Log($"[mac-capture] TargetWindow: restore axRestored={restored} onScreen={state.OnScreen} after={sw.ElapsedMilliseconds} ms");
        // When visible again the window is read once more after the 300 ms settle so the returned
        // bounds reflect its final position.
        return state.OnScreen ? MacCaptureNative.ReadWindow(target.WindowId) : state;
    }

    /// <summary>Capture one display via the helper (stays live across captures); on any failure
    /// fall back to a one-shot <c>screencapture</c> still.</summary>
    private async Task<string> FreezeWithHelperAsync(MacScreenInfo screen)
    {
        // A GUID keeps each freeze file unique even when the same display is frozen twice in a
        // row.
        var imgPath = Path.Combine(Path.GetTempPath(), $"tgt-capture-freeze-{screen.DisplayId}-{System.Guid.NewGuid():N}.png");
        try
        {
            var res = await MacHelper.Shared.CaptureAsync(new NativeCaptureRequest
            {
                DisplayId = screen.DisplayId,
                OutPath = imgPath,
                ExcludeOwnApp = true,
            });
            Log($"[mac-capture] freeze screen=#{screen.Index} {res.Width}x{res.Height} {res.TotalMs:0} ms");
            return res.Path;
        }
        catch (Exception ex)
        {
            Log($"[mac-capture] freeze via helper failed ({ex.Message}) — screencapture fallback");
            // Any helper failure, including a timeout, falls back to a one-shot screencapture
            // still, so the selector always gets a backdrop unless that also throws.
            return await RegionSelectorWindow.CaptureScreenAsync(screen, Log);
        }
    }

    /// <summary>
    /// The drag-select overlay for Crop, over the game window's area. Backdrop = the
    /// helper's frame of that window only, CoreGraphics-cropped to the window bounds
    /// (<c>captureSize</c>) so the selection is in exactly the same local pixel space as
    /// the ROI the run loop produces — no Retina scale drift. We still raise/key the window
    /// first (best-effort) so the frame has the game on top.
    /// </summary>
    private async Task<Rect?> SelectOnWindowAsync(CaptureTarget target, Rect windowBounds)
    {
        // Activate plus a 250 ms pause lets the game reach the front before the backdrop is
        // frozen.
        MacCaptureNative.Activate(target.Pid);
        await Task.Delay(250);

        var selected = await RegionSelectorWindow.SelectAsync(new RegionSelectorOptions
        {
            Area = windowBounds,
            // The window is frozen into the backdrop *before* the overlay shows.
            Freeze = true,
            FreezeProvider = FreezeWithHelperAsync,
            HideWhileSelecting = new[] { _ctx.Owner },
            RestorePreviousApp = true,
            Log = Log,
        });
        if (selected is null) return null;

        // The frozen backdrop is no longer needed once the region is captured fresh.
        TryDelete(selected.FrozenImagePath);
        // AreaRect is window-local when the selector provides it; otherwise the global rect is
        // shifted by the window origin, e.g. global (500,300) in a window at (400,200) becomes
        // (100,100).
        var local = selected.AreaRect ?? new Rect(
            selected.GlobalRect.X - windowBounds.X,
            selected.GlobalRect.Y - windowBounds.Y,
            selected.GlobalRect.Width,
            selected.GlobalRect.Height);
        Log($"[mac-capture] RegionStart: targetBounds=({MacScreens.Format(windowBounds)}) selectedScreenRect=({MacScreens.Format(selected.GlobalRect)}) selectedWindowRect=({MacScreens.Format(local)}) window={target.WindowId}");
        return local;
    }

    private void CommitPickedRegion(Rect local)
    {
        // Rounding to whole pixels: a width of 99.6 is stored as 100.
        var fixedFrame = new FixedFrameSettings
        {
            X = (int)Math.Round(local.X),
            Y = (int)Math.Round(local.Y),
            Width = (int)Math.Round(local.Width),
            Height = (int)Math.Round(local.Height),
            IsEnabled = true,
        };
        _ctx.Host.Settings.FixedFrame = fixedFrame;
        SetFrameStatus($"เลือกกรอบแล้ว: ({fixedFrame.X},{fixedFrame.Y}) {fixedFrame.Width}×{fixedFrame.Height}");
        // Settings are saved after the status update, so the new frame persists across restarts.
        _ctx.Host.SaveSettings();
    }

    private void Crop_Click(object? sender, RoutedEventArgs e) => _ = CropAsync();

    /// <summary>
    /// Pins a region so the OCR pipeline never runs against the whole game frame again:
    /// for browser windows it asks the Browser Bridge for a crop (sandboxed Extension box,
    /// or the native fallback if there's no connection); otherwise it freezes the window /
    /// display and runs the native drag-selector over the captured frame.
    /// </summary>
    private async Task CropAsync()
    {
        // Cropping during a run is ignored because the run already reads the current frame
        // settings.
        if (_run.IsRunning) return;
        var target = SelectedTarget;
        if (target == null) { SetFrameStatus("กรุณาเลือกหน้าต่างก่อน"); return; }

        // 1. Browser windows go through the Extension, same as A.17. A missing bridge (not
        //    connected yet / no install HTML ready) falls through to the native selector;
        //    a user-cancelled Extension box just stops here and keeps the bar open.
        if (target.Kind == CaptureTargetKind.Window && target.IsBrowser
            && target.Window is { } browserWindow
            && MacBrowserApps.IsSupportedBrowser(browserWindow.BundleId, browserWindow.AppName)
            && _ctx.Get<IBrowserBridge>() is { } bridge)
        {
            // Returns after the Extension path whatever its outcome; the native selector is never
            // tried for a supported browser while a bridge is registered.
            await CropViaExtensionAsync(target, browserWindow, bridge);
            return;
        }

        // 2. Native frozen drag-selector ported from the working 26.1 Mac code base. The
        //    backdrop is the helper's still of the selected display / window region; the
        //    pinned rectangle then feeds the run loop the same way the old Extension
        //    crop_persistent_state.json did, but stays native.
        _ctx.Shell.SetStatus("ลากกรอบบริเวณที่ต้องการแปล");

        if (target.Kind == CaptureTargetKind.Window)
        {
            var state = MacCaptureNative.ReadWindow(target.WindowId);
            if (!state.Exists) { SetFrameStatus("กรุณาเลือกหน้าต่างก่อน"); return; }
            state = await BringOnScreenAsync(target, state);
            if (!state.OnScreen)
            {
                SetFrameStatus("หน้าต่างเป้าหมายยังไม่แสดงบนจอ — เปิดหน้าต่างนั้นก่อน แล้วกด Crop อีกครั้ง");
                return;
            }

            // Kept so a cancelled selection puts back the frame the user had before.
            var previous = _ctx.Host.Settings.FixedFrame;
            var local = await SelectOnWindowAsync(target, state.Bounds);
            // RegionSelectorWindow plays a cancel animation before Close(); showing the host
            // bar in the same synchronous block cancels that close and leaves it Hidden.
            _ctx.Owner.Show();
            _ctx.Owner.Activate();
            if (local is null)
            {
                // Selector cancelled — restore whatever the user had before.
                _ctx.Host.Settings.FixedFrame = previous;
                SetFrameStatus("ยกเลิกการเลือกกรอบ");
                _ctx.Shell.SetStatus("ยกเลิกการเลือกกรอบ");
                return;
            }

            CommitPickedRegion(local.Value);
            // Pin it so Start doesn't freeze the game and re-open the selector.
            _cropPinned = true;
            var crop = local.Value;
            SetFrameStatus($"ครอปแล้ว: ({crop.X:0},{crop.Y:0}) {crop.Width:0}×{crop.Height:0} — กดเริ่มแปลได้เลย");

            // While translating, show the pinned rectangle instead of the whole window.
            // Window bounds / local is in DIP; the overlay wants global screen coordinates.
            ShowPinnedFrame(new Rect(state.Bounds.X + crop.X, state.Bounds.Y + crop.Y, crop.Width, crop.Height));
            Log($"[mac-capture] Crop: pinned rect=({crop.X:0},{crop.Y:0} {crop.Width:0}x{crop.Height:0}) window={target.WindowId}");
        }
        else if (target.IsScreen)
        {
            // A screen target without a fixed display uses the one under the cursor, then the
            // primary one.
            var screen = target.Screen ?? MacScreens.ScreenUnderCursor() ?? MacScreens.Primary();
            if (screen == null) return;
            var selected = await RegionSelectorWindow.SelectAsync(new RegionSelectorOptions
            {
                // Frozen provider is invoked by the overlay only after it decides to appear.
                // The backdrop is never captured before a target window is chosen.
                Freeze = true,
                FreezeProvider = FreezeWithHelperAsync,
                Screens = new[] { screen },
                HideWhileSelecting = new[] { _ctx.Owner },
                // Cancel should be a clean no-op. In crop mode we are never committing a
                // per-run SCK region, so leave the app front and avoid the old hide/show flash.
                RestoreHiddenOnSuccess = true,
                RestorePreviousApp = false,
                Log = Log,
            });
            if (selected is null)
            {
                SetFrameStatus("ยกเลิกการเลือกกรอบ");
                _ctx.Shell.SetStatus("ยกเลิกการเลือกกรอบ");
                return;
            }

            TryDelete(selected.FrozenImagePath);
            // For a screen crop the rect and display are stored in memory only; only a window crop
            // writes FixedFrame to settings.
            _pinnedScreenRegion = selected.GlobalRect;
            _pinnedScreen = selected.Screen;
            _cropPinned = true;
            // Keep the live preview / status readout in the same display-local coordinates
            // as the OCR run loop, while the shared GlobalRect stays true global.
            var crop = selected.ScreenRect;
            SetFrameStatus($"ครอปแล้ว: ({crop.X:0},{crop.Y:0}) {crop.Width:0}×{crop.Height:0} — กดเริ่มแปลได้เลย");
            ShowPinnedFrame(selected.GlobalRect);
            Log($"[mac-capture] Crop: pinned screenRect={MacScreens.Format(selected.GlobalRect)} screen=#{selected.Screen.Index}");
        }
        else
        {
            SetFrameStatus("เปิดเกมก่อน แล้วเลือกหน้าต่างเกมจากรายการเพื่อครอป");
            return;
        }

        _ctx.Shell.SetStatus("ครอปโซนแล้ว — กดเริ่มแปล (ล้างกรอบถ้าจะกลับไปลากใหม่ทุกครั้ง)");
    }

    /// <summary>
    /// Browser-window crop through the Extension: sandboxed Extension box first (pixel-
    /// accurate; browser content areas are inscribed in the window bounds, so the returned
    /// viewport CSS-px is window-local DIP as-is), native fallback via the bridge when
    /// there's no Extension connection. The pinned rect feeds the normal per-window ROI run
    /// (no SCK whole-desktop per-run selector); the Extension worker run's
    /// <c>crop_persistent_state.json</c> row lookup (ProjectFileReader:248-311) is the
    /// Extension-named equivalent of the native drag.
    /// </summary>
    private async Task CropViaExtensionAsync(CaptureTarget target, NativeWindow browserWindow, IBrowserBridge bridge)
    {
        Log($"[mac-capture] Crop: browser target → extension crop app=\"{browserWindow.AppName}\" bundle={browserWindow.BundleId} window={target.WindowId}");
        Rect? crop;
        try
        {
            crop = await bridge.SelectCropRegionAsync(browserWindow, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log("[mac-capture] Crop: extension crop failed " + ex.GetType().Name + ": " + ex.Message);
            crop = null;
        }
        if (crop is null)
        {
            // Extension connected but the page had no usable viewport: the bridge kept its
            // operator-facing Crop message (A.17/CH35) instead of stealing the modal window
            // for the native fallback — that's what Set region is for.
            var message = bridge.LastCropStatus ?? "ยกเลิกการเลือกกรอบ";
            SetFrameStatus(message);
            Log("[mac-capture] Crop: extension crop returned no box frameStatus=\"" + message + "\"");
            return;
        }

        // Keep only the part of the box that lies inside the matched window
        // (browser.BundleIdentifier + chrome target), provider ws/req ownership preserved.
        var fresh = MacCaptureNative.ReadWindow(target.WindowId);
        // If the window no longer exists its origin is taken as 0, so the crop is treated as
        // already window-local and left unclipped.
        double winX = fresh.Exists ? fresh.Bounds.X : 0;
        double winY = fresh.Exists ? fresh.Bounds.Y : 0;
        // Negative offsets are clamped to 0: a box starting left of the window begins at its edge.
        double x = Math.Max(0, crop.Value.X - winX);
        double y = Math.Max(0, crop.Value.Y - winY);
        // Clip against the measured window so the box stays inside.
        double width = fresh.Exists ? Math.Min(crop.Value.Width, fresh.Bounds.Width - x) : crop.Value.Width;
        double height = fresh.Exists ? Math.Min(crop.Value.Height, fresh.Bounds.Height - y) : crop.Value.Height;
        // Zero or negative size means the box lay wholly outside the window.
        if (width <= 0 || height <= 0)
        {
            SetFrameStatus("กรอบอยู่นอกหน้าต่างเบราว์เซอร์ที่เลือก — ลองใหม่");
            _ctx.Shell.SetStatus("กรอบอยู่นอกหน้าต่างเบราว์เซอร์ที่เลือก — ลองใหม่");
            return;
        }

        var rect = new Rect(x, y, width, height);
        CommitPickedRegion(rect);
        // Pin it like the native tightened crop so Start doesn't freeze the game again and
        // the per-run native selector doesn't re-open; the normal window-relative
        // FixedFrame path crops the uncropped per-window capture at this rect.
        _cropPinned = true;
        SetFrameStatus($"ครอปผ่าน Extension แล้ว: ({x:0},{y:0}) {width:0}×{height:0} — กดเริ่มแปลได้เลย");
        _ctx.Shell.SetStatus("ครอปโซนแล้ว — กดเริ่มแปล (ล้างกรอบถ้าจะกลับไปลากใหม่ทุกครั้ง)");
        // Window-local DIP + window origin = the global top-left pinned frame.
        ShowPinnedFrame(new Rect(winX + x, winY + y, width, height));
        Log($"[mac-capture] Crop: extension rect global=({MacScreens.Format(crop.Value)}) window=({x:0},{y:0} {width:0}x{height:0}) id={target.WindowId}");

        // The extension box consumed the click that activated Sandbox; show the host bar
        // again so the result is visible (Show does NOT activate, since the launch-time
        // Topmost/owner restack activation-revert fix).
        try { _ctx.Owner.Show(); _ctx.Owner.Activate(); } catch { }
    }

    /// <summary>Pinned/Crop rectangle while translating: the host overlay panel reuses the
    /// global-top-left coordinate path the game plugins use; the status line spells it out.</summary>
    private void ShowPinnedFrame(Rect global) =>
        _run.ShowPinnedFrame(global, "โซนที่ครอปไว้", "ครอปแล้ว — กดเริ่มแปลได้เลย");

    private void ClearFrame_Click(object? sender, RoutedEventArgs e) => ClearFrame();

    private void ClearFrame()
    {
        // The pinned screen crop, its display and the stored fixed frame are all cleared, so the
        // next Start opens the selector again.
        _cropPinned = false;
        _pinnedScreenRegion = null;
        _pinnedScreen = null;
        // A new FixedFrameSettings replaces the old one instead of only disabling it.
        _ctx.Host.Settings.FixedFrame = new FixedFrameSettings();
        SetFrameStatus("ล้างกรอบแล้ว");
        _ctx.Shell.SetStatus("ล้างกรอบแล้ว");
        _run.HideFrame();
        _ctx.Host.SaveSettings();
        Log("[mac-capture] Crop: cleared");
    }

    /// <summary>
    /// Global Ctrl+Alt+T = EXACT WPF <c>SelectNewRegionForCurrentRun</c>
    /// (MainWindow.xaml.cs:2520-2532): clear the pinned region, cancel a live run, snapshot
    /// the foreground BEFORE Sandbox shows (NSWorkspace snapshot ⇒ no Accessibility prompt),
    /// then Set region. The activate path no longer hides/reopens the app bar.
    /// </summary>
    private async Task OnHotkeySelectRegionAsync()
    {
        Log("[mac-capture] [hotkey] Ctrl+Alt+T command=SelectNewRegion forceNewRegion=true");
        NativeFrontmost? snapshot = null;
        // The foreground is snapshotted only when this app is not active; otherwise the snapshot
        // would be the app itself.
        if (!_ctx.Owner.IsActive)
        {
            try { snapshot = await MacHelper.Shared.GetFrontmostAsync(); }
            catch { /* no snapshot — the selector stays full-display like a manual Set region */ }
        }
        // Only the pin flag is cleared; the stored screen region and fixed frame stay and are
        // reused if the pin is set again.
        if (_cropPinned)
        {
            _cropPinned = false;
            Log("[mac-capture] [region] previous region cleared reason=hotkey_select_new_region detail=crop_pin");
        }
        // A running capture is stopped first so the new start is not ignored or doubled.
        if (_run.IsRunning) StopRun("hotkey_select_region", restoreMainWindow: false);
        // Stored before StartAsync, which consumes it once in StartScreenAsync.
        _hotkeySnapshot = snapshot;
        if (snapshot != null) Log($"[mac-capture] ScreenTarget: auto selected reason=hotkey_snapshot_foreground app=\"{snapshot.AppName}\" pid={snapshot.Pid}");
        await StartAsync(oneShot: true, forceNewRegion: true);
    }

    /// <summary>
    /// Global Ctrl+Alt+R = EXACT WPF
    /// <c>HandleRetranslateCurrentRegionCommand -> RetranslateSelectedRegionAsync(...,
    /// forceOneShot:true, reselectRegion:false)</c> (HotkeyHelper.RetranslateWithHotkey):
    /// reuse the remembered selection (pinned crop / fixed frame / last screen pick) and
    /// start a run. No remembered region ⇒ fall back to the select flow; an active
    /// run is stopped first.
    /// </summary>
    private async Task OnHotkeyRetranslateAsync()
    {
        var target = SelectedTarget;
        var frame = _ctx.Host.Settings.FixedFrame;
        // A window region needs an enabled fixed frame with positive width and height.
        var hasWindowRegion = target?.Kind == CaptureTargetKind.Window
            && frame is { IsEnabled: true, Width: > 0, Height: > 0 };
        (Rect rect, MacScreenInfo screen)? screenRegion = _cropPinned && _pinnedScreenRegion is { } p && _pinnedScreen is { } ps
            ? (p, ps)
            : _lastScreenRun is { } last
                ? ((Rect rect, MacScreenInfo screen))(last.Item1, last.Item2)
                : null;
        // Each kind of region counts only for its own target kind: a window frame does nothing for
        // a screen target.
        var hasScreenRegion = target?.IsScreen == true && screenRegion != null;
        var hasRegion = hasWindowRegion || hasScreenRegion;
        Log($"[mac-capture] [hotkey] Ctrl+Alt+R command=RetranslateCurrentRegion regionValid={hasRegion}");

        if (!hasRegion)
        {
            Log("[mac-capture] HotkeyRetranslate: noRegion -> select");
            await OnHotkeySelectRegionAsync();
            return;
        }

        if (_run.IsRunning) StopRun("hotkey_retranslate", restoreMainWindow: false);
        string reused;
        if (hasWindowRegion)
        {
            // These one-shot flags are set after stopping the old run so the coming start uses
            // them.
            _reuseWindowRegionOnce = true;
            reused = $"window ({frame!.X},{frame.Y} {frame.Width}x{frame.Height})";
        }
        else
        {
            _reuseScreenRegionOnce = screenRegion;
            reused = "screen " + MacScreens.Format(screenRegion.Value.rect);
        }
        // Like the select hotkey, this run is a forced one-shot (oneShot true).
        await StartAsync(oneShot: true, forceNewRegion: false);
        Log("[mac-capture] HotkeyRetranslate: reusedRect=" + reused);
    }

    /// <summary>
    /// Global Ctrl+Alt+F = EXACT WPF Set region (MainWindow.xaml.cs:2373-2391): snapshot
    /// the foreground, select the automatic screen target, drop any pinned crop, then run
    /// a one-shot Start. With the app hidden the snapshot is the launcher — Screen kind
    /// just shows the display-level selector. Without an automatic target it only reports
    /// that in the status line.
    /// </summary>
    private async Task OnHotkeySetRegionAsync()
    {
        Log("[mac-capture] GameRegionSetup: started");
        NativeFrontmost? snapshot = null;
        if (!_ctx.Owner.IsActive)
        {
            try { snapshot = await MacHelper.Shared.GetFrontmostAsync(); }
            catch { }
        }
        Log($"[mac-capture] HotkeySnapshot: app=\"{snapshot?.AppName}\" pid={snapshot?.Pid} usable={snapshot != null}");
        // Direct selection may act on the unknown/requested window; choose the automatic
        // virtual screen target once the user has explicitly asked for window selection.
        var auto = _targets.FirstOrDefault(t => t.Kind == CaptureTargetKind.AutoScreen);
        // Without an automatic entry in the list nothing is stopped or cleared.
        if (auto == null)
        {
            _ctx.Shell.SetStatus("Set Region: ไม่พบรายการ [อัตโนมัติ] — กรุณากด Refresh");
            return;
        }
        if (!ReferenceEquals(TargetCombo.SelectedItem, auto))
        {
            TargetCombo.SelectedItem = auto;
        }

        // Explicit region-setup must show the picker, not reuse an existing pin.
        _cropPinned = false;
        _pinnedScreenRegion = null;
        _pinnedScreen = null;
        if (_run.IsRunning) StopRun("hotkey_set_region", restoreMainWindow: false);
        _hotkeySnapshot = snapshot;
        await StartAsync(oneShot: true, forceNewRegion: false);
    }
}
