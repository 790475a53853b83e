/*
 * Runs a one-off debug capture and lets the user pick screen rectangles for the screen-reader
 * mode. RunDebugCaptureAsync takes the controller's watch rectangle, runs one capture-and-OCR pass
 * off the UI thread, and reports the result to the status bar, the log panel and the log.
 * PickAvatarFrameIfAutoAsync asks for an avatar frame through PickRectUnderCursorAsync. It saves
 * the frame to settings, or clears the saved frame when the pick is skipped.
 * PickRectUnderCursorAsync shows a frozen-screen selector on the monitor under the cursor and can
 * hide the main window while selecting.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Core.Services.ScreenReader;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;
using ThaiGameTranslator.Mac.Views.Overlay;
using Path = System.IO.Path;
using Rect = Avalonia.Rect;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class ScreenReaderModeView : UserControl, IModeView, IModeRunState, IDisposable
{
    private sealed record VoiceItem(ScreenReaderVoiceOption Option, string Text);

    private sealed record TargetItem(string Code, string Text);

    private sealed record StyleItem(StyleProfile Profile, string Text);

    private async Task RunDebugCaptureAsync()
    {
        // A null _controller also yields no rectangle, so it is reported the same way as a frame
        // that was never chosen.
        var rect = _controller?.WatchRect;
        if (!rect.HasValue)
        {
            _ctx.Shell.SetStatus("Debug Capture: ยังไม่ได้เลือกกรอบ — กด \"เริ่มแปล\" เพื่อเลือกกรอบก่อน");
            return;
        }

        // The button stays disabled until the finally block, so a second click cannot start an
        // overlapping capture while this one is awaiting.
        DebugCaptureButton.IsEnabled = false;
        _ctx.Shell.SetStatus("กำลังจับภาพ...");
        try
        {
            var dir = Path.Combine(_ctx.Host.DataDirectory, "debug");
            Directory.CreateDirectory(dir);
            var png = Path.Combine(dir, "screen_reader_frame.png");
            // Task.Run keeps the capture and OCR off the UI thread, and passing
            // CancellationToken.None means the read cannot be cancelled.
            var (frame, pass, decision) = await Task.Run(() => Controller().ReadOnceAsync(rect.Value, png, CancellationToken.None));
            // A null frame means the capture itself failed. A null OCR pass still reports, showing
            // "none" and a confidence of 0.00.
            var message = frame is not null
                ? $"Debug Capture: {frame.Width}×{frame.Height}px ocr={pass?.RecModel ?? "none"} conf={pass?.MeanConfidence ?? 0d:F2} "
                  + $"lang={decision.Lang ?? "-"} action={decision.Action} text=\"{decision.Text}\" → {png}"
                : "Debug Capture: จับภาพกรอบไม่สำเร็จ — ตรวจสิทธิ์ Screen Recording";
            _ctx.Shell.SetStatus(message);
            _ctx.Shell.AppendPanel(ShellPanelTab.Log, message);
            LogInfo("[mac-screen-reader][debug] " + message);
        }
        catch (Exception ex)
        {
            // The status line is not reset here, so it keeps the "capturing" text set before the
            // try block.
            _ctx.Shell.AppendPanel(ShellPanelTab.Error, "Debug Capture ล้มเหลว: " + ex.Message);
        }
        finally
        {
            DebugCaptureButton.IsEnabled = true;
        }
    }

    private async Task PickAvatarFrameIfAutoAsync()
    {
        if (!NeedsIdentityFrame())
            return;

        var settings = _ctx.Host.Settings;
        var previous = settings.ScreenReaderAvatarRect;
        _ctx.Shell.SetStatus(string.IsNullOrWhiteSpace(previous)
            ? "โหมดเสียงออโต้: เลือกกรอบที่ 1/2 — รูป/ชื่อตัวละคร (Avatar)"
            : "โหมดเสียงออโต้: เลือกกรอบที่ 1/2 ใหม่ — รูป/ชื่อตัวละคร (Avatar)");

        var picked = await PickRectUnderCursorAsync("avatar", AvatarPickHint, AvatarPickAccent, false);
        // Skipping the pick saves settings only when a previous frame existed. ApplyAvatarRect
        // runs in both branches so the current state takes effect.
        if (picked is not { } r)
        {
            if (!string.IsNullOrWhiteSpace(previous))
            {
                settings.ScreenReaderAvatarRect = "";
                _ctx.Host.SaveSettings();
                LogInfo("[mac-screen-reader][avatar] frame cleared (was " + previous + ")");
            }
            ApplyAvatarRect();
            _ctx.Shell.SetStatus("ข้ามการเลือกกรอบ Avatar — โหมดออโต้จะเดาเพศจากบทสนทนาแทน");
            return;
        }

        // The stored form rounds each value to a whole number, for example (120.6, 40, 300.2, 80)
        // becomes "121,40,300,80". Invariant culture keeps the comma-separated layout the same on
        // every locale.
        settings.ScreenReaderAvatarRect = string.Create(CultureInfo.InvariantCulture, $"{r.X:0},{r.Y:0},{r.Width:0},{r.Height:0}");
        _ctx.Host.SaveSettings();
        ApplyAvatarRect();
        LogInfo("[mac-screen-reader][avatar] frame picked " + settings.ScreenReaderAvatarRect
            + (string.IsNullOrWhiteSpace(previous) ? "" : " (replaced " + previous + ")"));
        _ctx.Shell.SetStatus("เลือกกรอบ Avatar แล้ว — ต่อไปกรอบที่ 2: กรอบบทสนทนา (ต้องคลุมชื่อผู้พูดด้วย ไม่งั้นจะไม่รู้ว่าใครพูด)");
    }

    private async Task<Rect?> PickRectUnderCursorAsync(string what, string hint, string accent, bool restoreMain)
    {
        // The main window is hidden only when it is visible, not minimized, and
        // _repickLeavesMainWindow is false.
        var hideMain = !_repickLeavesMainWindow && _ctx.Owner.IsVisible && _ctx.Owner.WindowState != WindowState.Minimized;
        var screen = MacScreens.ScreenUnderCursor();
        LogInfo($"{Log}[watch] pick({what}) monitor={(screen is null ? "-" : MacScreens.Format(screen.Frame))} frozen=true hide_main={hideMain}");

        var options = new RegionSelectorOptions
        {
            Hint = hint,
            HintAccentHex = accent,
            Freeze = true,
            OnlyScreenUnderCursor = true,
            MinWidth = 8d,
            MinHeight = 8d,
            HideWhileSelecting = hideMain ? [_ctx.Owner] : null,
            RestoreHiddenOnSuccess = restoreMain,
            RestorePreviousApp = true,
            Log = LogInfo,
        };
        LastPickOptions = options;

        // When PickerForTest is set it replaces the real selector window, and it receives the same
        // options stored in LastPickOptions.
        var picker = PickerForTest;
        var selection = picker != null
            ? await picker(options)
            : await RegionSelectorWindow.SelectAsync(options);
        if (selection is null)
        {
            LogInfo($"{Log}[watch] pick({what}) cancelled reason={RegionSelectorWindow.LastCancelReason}");
            return null;
        }

        // The flag records that the main window was hidden and will not be restored by the
        // selector on success.
        if (!restoreMain & hideMain)
            _mainHiddenByAvatarPick = true;

        var frozen = selection.FrozenImagePath;
        if (frozen != null)
        {
            // The frozen snapshot is no longer needed once the rectangle is known. A failed delete
            // is ignored so the pick still returns its rectangle.
            try { File.Delete(frozen); } catch { }
        }

        return selection.GlobalRect;
    }
}
