using ThaiGameTranslator.Mac.Services.Capture;

namespace ThaiGameTranslator.Mac.Views.Modes;

public sealed partial class CaptureModeView
{
    /// <summary>
    /// Start button, palette, commands and hotkeys. Refused while a run or a start is live, while a
    /// voice session runs and, signed out, unless the login window signs in. A selected game row
    /// opens its game mode; otherwise the selected target's capture starts. The one-shot region
    /// reuse set by a hotkey applies to this start only.
    /// </summary>
    internal async Task StartAsync(bool oneShot = false, bool forceNewRegion = false)
    {
        if (_ctx is null || _run.IsRunning || _starting) return;
        if (VoiceSessionRunning())
        {
            Log("[mac-capture] start refused: a voice session is running");
            _ctx.Shell.SetStatus("กำลังแปลเสียงอยู่ — กดหยุดก่อน แล้วค่อยเริ่มแปลหน้าจอ");
            return;
        }
        if (!_ctx.Host.Session.IsAuthenticated && !TestAllowStartWithoutLogin
            && !await new LoginWindow(_ctx.Host).ShowDialog<bool>(_ctx.Owner))
        {
            _ctx.Shell.SetStatus("เข้าสู่ระบบก่อนเริ่มแปล");
            return;
        }
        if (SelectedTarget is not { } target)
        {
            _ctx.Shell.SetStatus("เลือกหน้าต่างหรือหน้าจอที่ต้องการแปลก่อน");
            return;
        }

        _starting = true;
        UpdateButtons();
        try
        {
            if (_selectedGameMode is { } gameMode) await StartGameModeAsync(target, gameMode);
            else if (target.Kind == CaptureTargetKind.BrowsedGame) await StartBrowsedAsync(target, forceNewRegion);
            else if (target.Kind == CaptureTargetKind.Window) await StartWindowAsync(target, forceNewRegion);
            else await StartScreenAsync(target, target.Screen, oneShot, forceNewRegion);
        }
        finally
        {
            _reuseWindowRegionOnce = false;
            _reuseScreenRegionOnce = null;
            _starting = false;
            UpdateButtons();
        }
    }
}
