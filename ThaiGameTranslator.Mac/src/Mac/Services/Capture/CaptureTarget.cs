using System.ComponentModel;
using Avalonia;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.Core.Models;
using ThaiGameTranslator.Mac.Services.Native;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Mac.Shell;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>
/// One selectable thing in the main-window Capture list: a whole display
/// (Auto-Screen / a specific screen), a concrete window, or a game the user browsed
/// to.
/// </summary>
public sealed class CaptureTarget : INotifyPropertyChanged
{
    /// <summary>
    /// Kind decides which of Window, Screen or BrowsedPath the Key uses, so set the matching one or
    /// the key degrades to an empty suffix.
    /// </summary>
    public required CaptureTargetKind Kind { get; init; }
    public required string DisplayName { get; init; }

    // Tooltip so multi-line names or file paths can be seen on hover
    public string Tooltip { get; init; }

    private Bitmap? _icon;
    public Bitmap? Icon
    {
        get => _icon;
        set
        {
            // Skipping an unchanged value avoids raising three change events for nothing.
            if (_icon == value) return;
            _icon = value;
            // Notify both properties since they are dependent
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Icon)));
            // HasIcon and HasIconText are computed from Icon, so bindings only refresh if they are
            // notified here too.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasIcon)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasIconText)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public string? IconText { get; init; }
    public bool HasIcon => Icon != null;
    /// <summary>
    /// A text badge shows only when there is no bitmap, so the two flags are never both true.
    /// </summary>
    public bool HasIconText => Icon == null && !string.IsNullOrEmpty(IconText);
    public string CategoryReason { get; init; }

    public NativeWindow? Window { get; init; }
    public MacScreenInfo? Screen { get; init; }
    public string? BrowsedPath { get; init; }

    /// <summary>
    /// What kind of program this is (Browser / Game / Manga Reader / Other).
    /// </summary>
    public WindowCategory Category { get; init; } = WindowCategory.Unknown;

    public string? BrowsedDescription { get; set; }

    /// <summary>A browsed game can be played through Translate Target, an overlay, or
    /// both.</summary>
    public GameTargetModes GameModes { get; set; }
    public bool GameInspected { get; set; }

    public bool IsBrowser => Category == WindowCategory.Browser;

    public bool IsScreen => Kind is CaptureTargetKind.AutoScreen or CaptureTargetKind.Display;

    /// <summary>A stable key so a refresh can keep the user's selection.</summary>
    public string Key => Kind switch
    {
        CaptureTargetKind.AutoScreen => "auto",
        CaptureTargetKind.Display => $"display:{Screen?.DisplayId}",
        CaptureTargetKind.Window => $"window:{Window?.Id}",
        CaptureTargetKind.BrowsedGame => $"browse:{BrowsedPath}",
        _ => DisplayName
    };

    /// <summary>
    /// Zero and empty strings stand in for a target with no window, such as a screen or a browsed
    /// game.
    /// </summary>
    public long WindowId => Window?.Id ?? 0;
    public int Pid => Window?.Pid ?? 0;
    public string AppName => Window?.AppName ?? string.Empty;
    public string Title => Window?.Title ?? string.Empty;

    /// <summary>
    /// The capture bounds in GLOBAL logical coordinates, when knowable — the real
    /// window frame for a window, or the display bounds for a screen.
    /// </summary>
    public Rect? GlobalBounds =>
        Window is { } w ? new Rect(w.Bounds.X, w.Bounds.Y, w.Bounds.Width, w.Bounds.Height)
      : Screen?.Frame;

    /// <summary>
    /// List controls that fall back to ToString show the display name.
    /// </summary>
    public override string ToString() => DisplayName;
}
