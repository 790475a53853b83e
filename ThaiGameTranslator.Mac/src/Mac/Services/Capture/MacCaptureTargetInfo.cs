using System;
using ThaiGameTranslator.Mac.Services.Voice;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>Read-back of the actually chosen capture target for the TTS channel-summary clauses
/// (entitlement / capture).</summary>
public sealed class MacCaptureTargetInfo : ICaptureTargetInfo
{
    private readonly Func<CaptureTarget> _selected;

    public MacCaptureTargetInfo(Func<CaptureTarget> selected)
    {
        _selected = selected;
    }

    /// <summary>
    /// Calls the selector on every read, so it always reflects the current selection and is null
    /// when nothing is selected.
    /// </summary>
    public string SelectedDisplayName => _selected()?.DisplayName;

    /// <summary>The selected target's title: a fixed label for the auto screen, the window title for a
    /// window target (falling back to its display name), otherwise the display name.</summary>
    public string SelectedWindowTitle
    {
        get
        {
            var t = _selected();
            if (t is null)
                return null;
            switch (t.Kind)
            {
                case CaptureTargetKind.AutoScreen:
                    // The auto screen has no window of its own, so a fixed Thai label is spoken
                    // instead.
                    return "หน้าจอที่กำลังใช้งาน";
                case CaptureTargetKind.Window:
                    return string.IsNullOrWhiteSpace(t.Title) ? t.DisplayName : t.Title;
                default:
                    return t.DisplayName;
            }
        }
    }

    /// <summary>Window id backing the selected target; null unless the target is a window with a positive id.</summary>
    public long? SelectedWindowId
    {
        get
        {
            var t = _selected();
            // Non-window targets and window ids of zero or less both yield null, so callers never
            // get an invalid id.
            return t is { Kind: CaptureTargetKind.Window, WindowId: > 0L } ? t.WindowId : null;
        }
    }

    /// <summary>Raised when the selected target's data changes.</summary>
    public event Action Changed;

    /// <summary>
    /// Nothing here raises the event by itself; the owner of the selection must call this after
    /// changing it.
    /// </summary>
    public void RaiseChanged() => Changed?.Invoke();
}
