namespace ThaiGameTranslator.Overlay.Models;

/// <summary>
/// Everything the speech subtitle panel shows: the dimmed previous line, the current line with any
/// text still being appended, the font, the pin/auto-hide chrome and a saved panel position
/// (relative to the virtual screen frame; null for the default bottom-centre place).
/// </summary>
public sealed record SpeechSubtitleOverlayState(
    string? PreviousLine,
    string? CurrentLine,
    bool IsVisible,
    string? FontFamily = null,
    double CurrentFontSize = 0,
    double PreviousFontSize = 0,
    string? PendingAppendLine = null,
    bool ShowChrome = false,
    bool IsPinned = false,
    bool AutoHideEnabled = true,
    double? PanelLeft = null,
    double? PanelTop = null);
