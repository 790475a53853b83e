using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// Base for every native overlay window: the OCR/speech translation boxes, the small
/// centered speech-only box, and the translated game subtitle card.
///
///  1. POSITIONING. `PlaceAt` takes a global rectangle and, when the native frame disagrees,
///     hands Cocoa the final frame via <see cref="MacWindowStyler.SetGlobalFrame"/>.
///
///  2. NO ACTIVATION. Each overlay gets its native style (level, spaces, no-activation) applied
///     at show time, so an always-on-top overlay does not steal keyboard focus from the game.
///
/// <see cref="OnNativeStyleApplied"/> runs after the native style was applied, for subclasses
/// that hold their own panel or child NSWindows.
///
/// HIDE vs CLOSE: <see cref="KeepAlive"/> makes a user-driven close cancel and hide instead, so
/// the next "show" costs a Show() rather than a fresh native window.
///
/// Prewarm: <see cref="BeginPrewarm"/> builds the native window with opacity 0 and
/// click-through before the first real show.
/// </summary>
public abstract class OverlayWindowBase : Window
{
    /// <summary>
    /// Kept apart from Avalonia properties because the native styler reads it on every apply.
    /// </summary>
    private MacOverlayStyle _style;
    private Rect _globalBounds;
    private bool _nativeReady;
    private bool _prewarming;

    /// <summary>
    /// Defaults matter only if EndPrewarm ever runs without a preceding BeginPrewarm capture, which
    /// its guard prevents.
    /// </summary>
    private double _prewarmOpacity = 1;
    private bool _prewarmShowActivated;
    private bool _prewarmClickThrough;

    protected OverlayWindowBase(MacOverlayStyle style, Action<string>? log, string title)
    {
        _style = style;
        Log = log;
        Title = title;

        SystemDecorations = SystemDecorations.None;
        CanResize = false;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        // Placement is done through PlaceAt only.
        WindowStartupLocation = WindowStartupLocation.Manual;
        // Transparent WINDOW so the rounded/gradient board composited over it can actually round.
        Background = Brushes.Transparent;
        // Without a transparent level the transparent Background would paint opaque and the
        // rounded corners would show square.
        TransparencyLevelHint = new[] { WindowTransparencyLevel.Transparent };
        Focusable = false;

        // Calibration runs before the style is applied, so the first native placement uses
        // calibrated screen coordinates.
        Opened += (_, _) =>
        {
            MacScreens.Calibrate(this, Log);
            ApplyNativeStyle("opened");
        };
    }

    protected Action<string>? Log { get; set; }

    /// <summary>
    /// When true, the window-manager close cancels the close and calls <see cref="HideOverlay"/>
    /// instead — the instance survives for the next "show".
    /// </summary>
    public bool KeepAlive { get; set; }

    /// <summary>
    /// True once the native window has been realised (shown at least once).
    /// </summary>
    public bool IsNativeReady => _nativeReady;

    public MacOverlayStyle OverlayStyle
    {
        get => _style;
        set
        {
            _style = value;
            // A hidden window gets the new style at its next show, so setting it here would be
            // wasted work.
            if (IsVisible) ApplyNativeStyle("style-changed");
        }
    }

    public bool ClickThrough
    {
        get => _style.ClickThrough;
        set
        {
            // Goes through OverlayStyle so a visible window is re-styled at once.
            OverlayStyle = _style with { ClickThrough = value };
        }
    }

    /// <summary>The current <see cref="PlaceAt"/> frame in global coordinates (empty before it).</summary>
    public Rect GlobalBounds => _globalBounds;

    /// <summary>
    /// Places the overlay at a GLOBAL rectangle; while visible, the native frame is set directly
    /// if it does not match.
    /// </summary>
    public void PlaceAt(Rect global)
    {
        // Sizes under one point are ignored, leaving the previous bounds; the two-point prewarm
        // rectangle still passes.
        if (global.Width < 1 || global.Height < 1) return;
        _globalBounds = global;
        Width = global.Width;
        Height = global.Height;
        // Keep Avalonia's coordinate policy in sync so anything it asks agrees with the native
        // frame rather than undoing it.
        Position = MacScreens.ToAvaloniaPosition(global.TopLeft);
        // A hidden window is checked at ShowOverlay instead, since there is no native frame to
        // compare yet.
        if (IsVisible) VerifyPlacement();
    }

    public void ShowOverlay()
    {
        if (!IsVisible)
        {
            // Showing may add a full-screen tag; a change in the count means window order must be
            // rebuilt after the show.
            var tagsBefore = MacWindowStyler.FullScreenTagCount;
            if (!_nativeReady && _style.ShowOverFullScreenApps)
            {
                // First show of a visible-on-all-spaces overlay: appear on the CURRENT space
                // (e.g. over a full-screen game) rather than whichever space first hosted it.
                using var spaces = MacWindowStyler.ShowOnAllSpacesScope(Log, Title);
                Show();
            }
            else
            {
                Show();
            }
            // Set before ApplyNativeStyle so the hook sees a realised window.
            _nativeReady = true;
            ApplyNativeStyle("show");
            if (MacWindowStyler.FullScreenTagCount != tagsBefore) MacWindowStyler.Reorder(this);
        }
        else
        {
            ApplyNativeStyle("show");
        }

        // Ordered front regardless of activation, since the window never becomes key itself.
        MacWindowStyler.OrderFrontRegardless(this);
        VerifyPlacement();
    }

    /// <summary>
    /// Realises the native window with opacity 0 and click-through, so the first real show is
    /// not the first make-it-exist. A window already ready or already visible is left alone.
    /// </summary>
    internal void BeginPrewarm()
    {
        // Prewarming a live window would hide it on EndPrewarm and clobber its real opacity.
        if (_nativeReady || IsVisible) return;
        _prewarmOpacity = Opacity;
        _prewarmShowActivated = ShowActivated;
        _prewarmClickThrough = _style.ClickThrough;
        Opacity = 0;
        ShowActivated = false;
        // Written to the field, not ClickThrough, so no native restyle happens before Show.
        _style = _style with { ClickThrough = true };
        if (_globalBounds.Width < 1)
        {
            // Park on a real screen rather than at an arbitrary origin.
            var p = MacScreens.Primary();
            if (p is not null) PlaceAt(new Rect(p.Frame.X, p.Frame.Y, 2, 2));
        }
        Show();
        _nativeReady = true;
        // Set only after Show succeeds, so EndPrewarm has nothing to undo if Show throws.
        _prewarming = true;
        ApplyNativeStyle("prewarm");
    }

    /// <summary>
    /// Restores everything <see cref="BeginPrewarm"/> changed and hides the window again.
    /// Idempotent.
    /// </summary>
    internal void EndPrewarm()
    {
        if (!_prewarming) return;
        _prewarming = false;
        // Hides before restoring opacity so the window never flashes at full opacity.
        if (IsVisible) Hide();
        Opacity = _prewarmOpacity;
        ShowActivated = _prewarmShowActivated;
        _style = _style with { ClickThrough = _prewarmClickThrough };
    }

    public void HideOverlay()
    {
        if (IsVisible) Hide();
    }

    protected override void OnClosing(WindowClosingEventArgs e)
    {
        // Only user or window-manager closes are turned into a hide; application shutdown and
        // owner closes still close.
        if (KeepAlive && e.CloseReason == WindowCloseReason.WindowClosing)
        {
            e.Cancel = true;
            HideOverlay();
            return;
        }
        base.OnClosing(e);
        // Undo the no-activation window class switch HERE, while the native window is still ours.
        if (!e.Cancel) RestoreNativeClassBeforeClose();
    }

    private void RestoreNativeClassBeforeClose()
    {
        try
        {
            MacWindowStyler.SetNonActivating(this, false, Log);
        }
        catch (Exception ex)
        {
            Log?.Invoke($"[mac-overlay] restore window class failed: {ex.Message}");
        }
    }

    public MacWindowNativeState ReadNativeState() => MacWindowStyler.Read(this);

    protected void ApplyNativeStyle(string stage)
    {
        try
        {
            // False means nothing was applied, so the subclass hook is skipped.
            if (!MacWindowStyler.Apply(this, _style, Log)) return;
            OnNativeStyleApplied(stage);
        }
        catch (Exception ex)
        {
            Log?.Invoke($"[mac-overlay] {Title}: style failed at {stage}: {ex.Message}");
        }
    }

    /// <summary>
    /// Subclass hook, called after the native style was applied.
    /// Subclasses holding their own panel or child NSWindow should re-resolve their native
    /// window here rather than caching the pointer across shows.
    /// </summary>
    protected virtual void OnNativeStyleApplied(string stage)
    {
    }

    private void VerifyPlacement()
    {
        // Nothing has been placed yet, so there is no target to enforce.
        if (_globalBounds.Width < 1) return;
        if (MacWindowStyler.GetGlobalFrame(this) is not { } frame) return;
        if (Near(frame, _globalBounds)) return;
        Log?.Invoke(
            $"[mac-overlay] {Title}: frame {MacScreens.Format(frame)} != requested {MacScreens.Format(_globalBounds)} — setting natively");
        MacWindowStyler.SetGlobalFrame(this, _globalBounds);
    }

    /// <summary>
    /// A 1.5-point tolerance absorbs rounding between Avalonia and Cocoa coordinates without
    /// re-setting the frame.
    /// </summary>
    private static bool Near(Rect a, Rect b) =>
        Math.Abs(a.X - b.X) < 1.5 && Math.Abs(a.Y - b.Y) < 1.5 &&
        Math.Abs(a.Width - b.Width) < 1.5 && Math.Abs(a.Height - b.Height) < 1.5;
}
