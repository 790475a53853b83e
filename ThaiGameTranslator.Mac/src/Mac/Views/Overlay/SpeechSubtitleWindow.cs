/*
 * Shows two subtitle lines in a floating panel placed in a band at the bottom of a screen, or at a
 * custom position, and fades the panel in and out. ApplyState is the main entry: it cleans up the
 * text, picks fonts, copies the pin and auto-hide flags, resolves the position, shows or re-places
 * the panel, and restarts the idle timer that later calls HideAnimated. HideAnimated fades the
 * panel out and hides the window after a short timer, while Hide resets everything at once. While
 * the chrome is visible, a 50 ms timer turns the window's click-through off only when the cursor
 * is over the top strip or a drag is running. The drag handlers move the panel by cursor deltas
 * and report positions relative to the virtual frame origin.
 */
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Path = Avalonia.Controls.Shapes.Path;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services.Overlay;
using ThaiGameTranslator.Overlay.Models;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>
/// Speech subtitle overlay: a floating panel that shows the previous and the
/// current subtitle line with a fade-in, and fades out automatically after an
/// idle timeout. A drag handle with pin/auto-hide/close buttons appears along
/// the top of the panel while the chrome is shown, so it can be moved.
/// </summary>
public sealed partial class SpeechSubtitleWindow : OverlayWindowBase
{
    /// <summary>
    /// FadeOut also sets the fade-out timer interval, plus 30 ms, so the window is hidden only
    /// after the opacity transition has finished.
    /// </summary>
    private static readonly TimeSpan FadeIn = TimeSpan.FromMilliseconds(200);
    private static readonly TimeSpan FadeOut = TimeSpan.FromMilliseconds(250);

    private readonly Border _panel;
    private readonly CenteredWrapText _previousLine;
    private readonly CenteredWrapText _currentLine;
    private readonly Grid _chromeStrip;
    private readonly Border _dragHandle;
    private readonly Button _pinButton;
    private readonly Button _autoHideButton;
    private readonly DispatcherTimer _idleTimer;
    private readonly DispatcherTimer _hitTestTimer;
    /// <summary>
    /// Created anew on each animated hide, and null until the first one; ShowPanel stops it so a
    /// fade-out in progress cannot hide a panel that has just been shown again.
    /// </summary>
    private DispatcherTimer? _fadeOutTimer;
    /// <summary>
    /// True while the panel's opacity target is 1. This is separate from the window's IsVisible,
    /// which stays true during a fade-out.
    /// </summary>
    private bool _shown;
    private OverlayFontSettings? _font;

    /// <summary>
    /// Mirrors state.ShowChrome. It gates drag presses and hit-test polling, and it also makes the
    /// window cover the whole screen in the default layout.
    /// </summary>
    private bool _chromeVisible;
    /// <summary>
    /// Pin and auto-hide values copied from the last applied state; RestartIdle reads these, not
    /// the button-toggled properties.
    /// </summary>
    private bool _statePinned;
    private bool _stateAutoHide;

    // --- drag support ---
    private Point? _customTopLeft;
    /// <summary>
    /// Last hit-test result, used only to log when the pointer moves between the chrome and the
    /// body.
    /// </summary>
    private bool _mouseOnChrome;
    private bool _dragging;
    /// <summary>
    /// Cursor and panel top-left, both in global coordinates, taken when a drag starts; each move
    /// adds the cursor delta to the saved panel point.
    /// </summary>
    private Point _dragStartCursor;
    private Point _dragStartPanel;

    public SpeechSubtitleWindow(Action<string>? log = null)
        : base(
            MacOverlayStyle.PassiveOverlay with
            {
                // Speech subtitles should appear in screen recordings/captures of the game.
                ExcludeFromCapture = false
            },
            log,
            title: "CyvoVik Speech Subtitle")
    {
        // No interval here; RestartIdle sets it before every start.
        _idleTimer = new DispatcherTimer();
        // Polls the cursor position; it runs only while the chrome and the window are both
        // visible.
        _hitTestTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };

        _previousLine = new CenteredWrapText
        {
            FontSize = 23,
            FontWeight = FontWeight.Normal,
            Foreground = OverlayTheme.Solid("#C8CBE3F0"),
            Opacity = 0.85,
            MinHeight = 34,
            Effect = OverlayTheme.TextGlow("#000000", blur: 6, opacity: 0.75)
        };
        _currentLine = new CenteredWrapText
        {
            FontSize = 30,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            PendingForeground = OverlayTheme.Solid("#FFFACC15"),
            Margin = new Thickness(0, 8, 0, 0),
            MinHeight = 48,
            Effect = OverlayTheme.TextGlow("#3B82F6", blur: 14, opacity: 0.92)
        };

        // Click-through: the subtitle text must never intercept input.
        var lines = new Grid
        {
            Margin = new Thickness(40, 22, 40, 20),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            RowDefinitions = new RowDefinitions("Auto,Auto")
        };
        // The previous line keeps the default row 0, so it sits above the current line.
        Grid.SetRow(_currentLine, 1);
        lines.Children.Add(_previousLine);
        lines.Children.Add(_currentLine);

        // ---------- drag handle + pin/auto-hide/close chrome ----------
        // A faint wide bar along the top of the panel, shown only with the chrome;
        // together with the buttons it is the only surface that takes input. The
        // move cursor marks it as draggable.
        _dragHandle = new Border
        {
            Background = OverlayTheme.Solid("#22FFFFFF"),
            CornerRadius = new CornerRadius(10),
            Cursor = new Cursor(StandardCursorType.SizeAll)
        };
        ToolTip.SetTip(_dragHandle, "ลากเพื่อย้ายตำแหน่ง overlay");
        // All three handlers act on the handle only; presses are ignored while the chrome is
        // hidden.
        _dragHandle.PointerPressed += OnDragPressed;
        _dragHandle.PointerMoved += OnDragMoved;
        _dragHandle.PointerReleased += OnDragReleased;

        _pinButton = ChromeButton("📌", "#883B82F6", 14, "Pin overlay (ค้างไว้)");
        _autoHideButton = ChromeButton("⏱", "#883B82F6", 14, "Toggle auto-hide (เปิด/ปิด ซ่อนอัตโนมัติ)");
        var closeButton = ChromeButton("✕", "#88EF4444", 13, "Close overlay (ปิด)");
        // Flips only the public property and raises the event. _statePinned stays as it was until
        // the next ApplyState, so idle hiding still follows the last state's value.
        _pinButton.Click += (_, _) =>
        {
            PinnedState = !PinnedState;
            Log?.Invoke($"[mac-overlay] speech chrome pin={PinnedState}");
            PinToggled?.Invoke(this, PinnedState);
        };
        _autoHideButton.Click += (_, _) =>
        {
            AutoHideState = !AutoHideState;
            Log?.Invoke($"[mac-overlay] speech chrome auto_hide={AutoHideState}");
            AutoHideToggled?.Invoke(this, AutoHideState);
        };
        closeButton.Click += (_, _) => { Log?.Invoke("[mac-overlay] speech chrome close"); CloseClicked?.Invoke(this, EventArgs.Empty); };

        // Starts hidden; SetChromeVisible toggles it. ZIndex 20 keeps it above the text grid,
        // which is declared later in the same parent.
        var topBar = new Grid
        {
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Height = 32,
            Margin = new Thickness(14, 8, 14, 0),
            Background = Brushes.Transparent,
            ZIndex = 20,
            IsVisible = false
        };
        topBar.Children.Add(_dragHandle);
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 6, 0)
        };
        buttons.Children.Add(_pinButton);
        buttons.Children.Add(_autoHideButton);
        buttons.Children.Add(closeButton);
        topBar.Children.Add(buttons);
        _chromeStrip = topBar;

        // Four-corner rim framing the panel.
        var stack = new Grid
        {
            Children =
            {
                // Thin accent bar across the top edge, declared before the corner
                // brackets so they stay on top.
                new Border
                {
                    Height = 3,
                    VerticalAlignment = VerticalAlignment.Top,
                    Margin = new Thickness(32, 0),
                    Background = OverlayTheme.OcrTopAccent,
                    IsHitTestVisible = false,
                },
                Corner("M 0,16 L 0,0 L 16,0", HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(10, 10, 0, 0)),
                Corner("M 0,0 L 16,0 L 16,16", HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0, 10, 10, 0)),
                Corner("M 0,0 L 0,16 L 16,16", HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(10, 0, 0, 10)),
                Corner("M 16,0 L 16,16 L 0,16", HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0, 0, 10, 10)),
                _chromeStrip,
                lines
            }
        };

        // Starts fully transparent; ShowPanel fades it in by setting opacity 1 under a transition.
        _panel = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(2),
            BorderBrush = OverlayTheme.SpeechOuterBorder,
            BoxShadow = OverlayTheme.Glow("#3B82F6", blur: 28, opacity: 0.6),
            MinWidth = 640,
            MaxWidth = 1400,
            MinHeight = 108,
            Opacity = 0,
            Child = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = OverlayTheme.SpeechInnerBackground,
                Child = stack
            }
        };

        Content = new Grid { Children = { _panel } };

        // Stopping first makes the idle timer one-shot, so each ApplyState must restart it.
        _idleTimer.Tick += (_, _) =>
        {
            _idleTimer.Stop();
            Log?.Invoke("[mac-overlay] speech subtitle idle -> hide");
            HideAnimated();
        };
        _hitTestTimer.Tick += (_, _) => UpdateChromeHitTest();
    }

    /// <summary>
    /// Global switch for idle hiding; RestartIdle also requires the state's auto-hide flag and an
    /// unpinned state.
    /// </summary>
    public bool AutoHide { get; set; } = true;

    public TimeSpan IdleTimeout { get; set; } = TimeSpan.FromMilliseconds(5000);

    /// <summary>
    /// Used instead of IdleTimeout when an applied state carries no text in any of its three lines.
    /// </summary>
    public TimeSpan ListeningIdleTimeout { get; set; } = TimeSpan.FromMilliseconds(2500);

    public MacScreenInfo? TargetScreen { get; set; }

    /// <summary>
    /// When set, its family and size take precedence over the values carried in each state.
    /// </summary>
    public OverlayFontSettings? Font
    {
        get => _font;
        set => _font = value;
    }

    public bool IsSubtitleVisible => _shown;

    public string PreviousText => _previousLine.Text;

    /// <summary>
    /// Includes the pending tail, which ApplyState prefixes with a space when there is a current
    /// line.
    /// </summary>
    public string CurrentText => _currentLine.Text + _currentLine.PendingText;

    /// <summary>Back-compat shortcut: show an original + Thai line and start the idle timer.</summary>
    public void SetLines(string original, string translated)
    {
        // Null arguments become empty strings; everything else goes through ApplyState, including
        // the idle restart.
        ApplyState(new SpeechSubtitleOverlayState(
            original ?? string.Empty, translated ?? string.Empty, IsVisible: true));
    }

    /// <summary>
    /// Apply a full overlay state: the two text lines, the font, pin/auto-hide
    /// chrome visibility + state, and the persisted custom position. Shows the
    /// panel only when the state requests it.
    /// </summary>
    public void ApplyState(SpeechSubtitleOverlayState state)
    {
        var previous = state.PreviousLine ?? string.Empty;
        var current = state.CurrentLine ?? string.Empty;
        var pending = state.PendingAppendLine ?? string.Empty;

        // An exact ordinal match is shown only once. For example, previous "Hi" with current "Hi"
        // leaves the previous line empty, and the hasText check below then counts only the current
        // line.
        if (!string.IsNullOrEmpty(previous) && string.Equals(previous, current, StringComparison.Ordinal))
        {
            previous = string.Empty;
        }

        var family = OverlayTheme.ResolveFont(_font?.Family ?? state.FontFamily);
        // Size precedence: a positive font setting, then a positive state size, then 30. With no
        // font setting and a zero state size, size is 30 and the previous line gets 30 × 0.78 =
        // 23.4, unless the state gives a positive previous size.
        var size = _font is { Size: > 0 }
            ? _font.Size
            : state.CurrentFontSize > 0 ? state.CurrentFontSize : 30;
        // The state's previous size is used only when no font setting exists at all. A font
        // setting with Size 0 still forces the 0.78 ratio.
        var previousSize = state.PreviousFontSize > 0 && _font is null
            ? state.PreviousFontSize
            : size * 0.78;

        _previousLine.FontFamily = family;
        _previousLine.FontSize = previousSize;
        // Each line passes through ThaiTextBreaks.InsertBreakOpportunities before display, so
        // wrapping can break inside the text.
        _previousLine.Text = ThaiTextBreaks.InsertBreakOpportunities(previous);

        _currentLine.FontFamily = family;
        _currentLine.FontSize = size;
        _currentLine.FontWeight = _font?.WeightOr(FontWeight.SemiBold) ?? FontWeight.SemiBold;
        _currentLine.Text = ThaiTextBreaks.InsertBreakOpportunities(current);
        // Current "A" with pending "B" gives pending " B". With an empty current line, the pending
        // text is kept without the leading space.
        _currentLine.PendingText = ThaiTextBreaks.InsertBreakOpportunities(
            !string.IsNullOrEmpty(current) && !string.IsNullOrEmpty(pending)
                ? " " + pending
                : pending);

        // Buttons and drag handle: toggles, active-backgrounds, and chrome visibility.
        _statePinned = state.IsPinned;
        // These two fields drive RestartIdle.
        _stateAutoHide = state.AutoHideEnabled;
        // Overwrites any button toggles made since the last state, keeping the public properties
        // in sync with the caller.
        PinnedState = state.IsPinned;
        AutoHideState = state.AutoHideEnabled;
        // The pinned background uses a stronger alpha (102) than the auto-hide one (68).
        _pinButton.Background = state.IsPinned
            ? new SolidColorBrush(Color.FromArgb(102, 59, 130, 246))
            : Brushes.Transparent;
        _autoHideButton.Background = state.AutoHideEnabled
            ? new SolidColorBrush(Color.FromArgb(68, 59, 130, 246))
            : Brushes.Transparent;
        // The button shows the infinity sign when auto-hide is off.
        _autoHideButton.Content = state.AutoHideEnabled ? "⏱" : "∞";
        // Runs before positioning, because PlaceOnScreen reads _chromeVisible to size the window.
        SetChromeVisible(state.ShowChrome);

        // Position: custom -> stored virtual coords; default -> bottom of screen.
        if (state is { PanelLeft: { } left, PanelTop: { } top })
        {
            // Stored coordinates are relative to the virtual frame origin; adding that origin
            // gives global coordinates, the inverse of ToVirtual.
            var vf = MacScreens.VirtualFrame();
            _customTopLeft = new Point(vf.X + left, vf.Y + top);
        }
        else if (!_chromeVisible)
        {
            // A state without a position clears the custom spot only while the chrome is hidden,
            // so a spot set by a drag survives while the chrome stays open.
            _customTopLeft = null;
        }

        // A visible state shows the panel, or fades it in. Otherwise an already open window is
        // only re-placed and its opacity is left as it is.
        if (state.IsVisible)
        {
            ShowPanel();
        }
        else if (IsVisible)
        {
            PlaceOnScreen();
        }

        var hasText = (previous.Length + current.Length + pending.Length) > 0;
        // Runs after ShowPanel, so _shown is already true for visible states when RestartIdle
        // checks it.
        RestartIdle(hasText ? IdleTimeout : ListeningIdleTimeout);
    }

    /// <summary>Fade the panel out, or hide it immediately when already transparent.</summary>
    public void HideAnimated()
    {
        _idleTimer.Stop();
        // Nothing is faded in, so the text is cleared and the window is hidden at once.
        if (!_shown)
        {
            Clear();
            HideOverlay();
            return;
        }

        // Cleared before the fade so that a ShowPanel call during the fade starts a new fade-in,
        // and so the tick below can tell the panel was not re-shown. The text is not cleared on
        // this path.
        _shown = false;
        _panel.Transitions = new Transitions
        {
            new DoubleTransition { Property = OpacityProperty, Duration = FadeOut }
        };
        _panel.Opacity = 0;
        // Any earlier fade timer is stopped before a new one replaces it, so only the latest fade
        // can hide the window.
        _fadeOutTimer?.Stop();
        _fadeOutTimer = new DispatcherTimer { Interval = FadeOut + TimeSpan.FromMilliseconds(30) };
        _fadeOutTimer.Tick += (_, _) =>
        {
            _fadeOutTimer?.Stop();
            if (!_shown) HideOverlay();
        };
        _fadeOutTimer.Start();
    }

    public void HideImmediate() => Hide();

    /// <summary>
    /// A full reset: the timers stop, drag state is dropped, and transitions are removed so opacity
    /// drops to 0 with no animation.
    /// </summary>
    public override void Hide()
    {
        _idleTimer.Stop();
        _fadeOutTimer?.Stop();
        _hitTestTimer.Stop();
        _dragging = false;
        _mouseOnChrome = false;
        _shown = false;
        _panel.Transitions = null;
        _panel.Opacity = 0;
        Clear();
        base.Hide();
    }

    // ---------- drag + chrome events ----------

    public event EventHandler<bool>? PinToggled;

    public event EventHandler<bool>? AutoHideToggled;

    public event EventHandler? CloseClicked;

    /// <summary>Fired on every drag delta with the panel's new top-left in virtual coords.</summary>
    public event EventHandler<Point>? PanelDragMoved;

    /// <summary>Fired ONCE when a drag ends, with the final position (for persistence).</summary>
    public event EventHandler<Point>? PanelDragCommitted;

    public bool PinnedState { get; private set; }
    public bool AutoHideState { get; private set; } = true;
    public bool ChromeVisible => _chromeVisible;

    /// <summary>The panel's custom top-left in virtual coords, or null when default.</summary>
    public Point? CustomPanelTopLeft => _customTopLeft;

    /// <summary>
    /// Global-point bounds of the drag-handle/chrome strip. Empty rect when the
    /// chrome is hidden/collapsed.
    /// </summary>
    public Rect ChromeStripGlobalBounds
    {
        get
        {
            // Returns an empty rect when the chrome or the window is hidden, or when the strip has
            // not been laid out yet (width below 1).
            if (!_chromeVisible || !IsVisible || _chromeStrip.Bounds.Width < 1) return default;
            // TranslatePoint gives the strip's offset inside the window; adding the window's
            // global origin gives screen coordinates.
            var origin = _chromeStrip.TranslatePoint(new Point(0, 0), this);
            if (origin is null) return default;
            return new Rect(GlobalBounds.X + origin.Value.X, GlobalBounds.Y + origin.Value.Y,
                _chromeStrip.Bounds.Width, _chromeStrip.Bounds.Height);
        }
    }

    // ---------- private ----------

    private void ShowPanel()
    {
        // Stops a pending fade-out, places and shows the window, and then fades in. The early
        // return keeps a panel that is already shown from restarting its fade.
        _fadeOutTimer?.Stop();
        PlaceOnScreen();
        if (!IsVisible) ShowOverlay();
        if (_chromeVisible) StartChromeTracking();
        if (_shown) return;

        _shown = true;
        _panel.Transitions = new Transitions
        {
            new DoubleTransition { Property = OpacityProperty, Duration = FadeIn }
        };
        _panel.Opacity = 1;
    }

    private void RestartIdle(TimeSpan timeout)
    {
        _idleTimer.Stop();
        // Always stops first. The timer starts again only when auto-hide is allowed both globally
        // and by the state, the state is unpinned, and the panel is shown.
        if (!AutoHide || !_stateAutoHide || _statePinned || !_shown) return;
        _idleTimer.Interval = timeout;
        _idleTimer.Start();
    }

    private void Clear()
    {
        _previousLine.Text = string.Empty;
        _currentLine.Text = string.Empty;
        _currentLine.PendingText = string.Empty;
    }

    private void PlaceOnScreen()
    {
        // Screen precedence: the screen under the custom top-left, then TargetScreen, then the
        // primary screen. If none is found, nothing moves.
        var screen = (_customTopLeft is { } tl ? MacScreens.ScreenAt(tl) : null)
                     ?? TargetScreen
                     ?? MacScreens.Primary();
        if (screen is null) return;

        var area = screen.Frame;
        // For a screen 1920 wide: side = 230.4, MaxWidth = min(1400, max(640, 1344)) = 1344, and
        // MinWidth = 640. For a screen 600 wide: side = 72, MaxWidth = 640, and MinWidth = 600 −
        // 144 = 456.
        var side = area.Width * 0.12;
        _panel.MaxWidth = Math.Min(1400, Math.Max(640, area.Width * 0.7));
        _panel.MinWidth = Math.Min(640, Math.Max(0, area.Width - 2 * side));

        Rect target;
        if (_customTopLeft is { } custom)
        {
            // Custom positions are global; align the panel's own top-left to them.
            target = area;
            _panel.HorizontalAlignment = HorizontalAlignment.Left;
            _panel.VerticalAlignment = VerticalAlignment.Top;
            // The window covers the whole screen frame, so the panel's margin is its offset from
            // the frame origin.
            _panel.Margin = new Thickness(custom.X - area.X, custom.Y - area.Y, 0, 0);
        }
        else
        {
            // Default: the subtitle band at the bottom of the screen.
            var band = Math.Min(area.Height * 0.5, 460);
            // band = min(half height, 460), which is 460 on a 1080-high screen. With the chrome
            // shown, the window instead spans the whole screen so the panel can be dragged
            // anywhere.
            target = _chromeVisible ? area : new Rect(area.X, area.Bottom - band, area.Width, band);
            _panel.HorizontalAlignment = HorizontalAlignment.Center;
            _panel.VerticalAlignment = VerticalAlignment.Bottom;
            // The panel sits 8% of the screen height above the bottom, with side margins of 12% of
            // the width.
            _panel.Margin = new Thickness(side, 0, side, area.Height * 0.08);
        }

        // Moves the window only when the target differs from the current bounds.
        if (target != GlobalBounds) PlaceAt(target);
    }

    private void SetChromeVisible(bool visible)
    {
        // Repeated calls with the same value do nothing, so the log entry and the timer changes
        // happen only on real changes.
        if (_chromeVisible == visible) return;
        _chromeVisible = visible;
        _chromeStrip.IsVisible = visible;
        Log?.Invoke($"[mac-overlay] speech chrome visible={visible}");
        if (visible)
        {
            if (IsVisible) StartChromeTracking();
        }
        else
        {
            _hitTestTimer.Stop();
            _dragging = false;
            _mouseOnChrome = false;
            // Hiding the chrome cancels any drag and makes the whole window click-through again.
            if (IsVisible) MacWindowStyler.SetClickThrough(this, true);
        }
    }

    private void StartChromeTracking()
    {
        // Checks once right away instead of waiting 50 ms for the first tick.
        if (!_hitTestTimer.IsEnabled) _hitTestTimer.Start();
        UpdateChromeHitTest();
    }

    /// <summary>
    /// Keeps the window click-through except while the pointer is over the
    /// chrome strip or a drag is in progress, so clicks on the panel body reach
    /// the game below.
    /// </summary>
    private void UpdateChromeHitTest()
    {
        if (!_chromeVisible || !IsVisible)
        {
            _hitTestTimer.Stop();
            return;
        }

        var strip = ChromeStripGlobalBounds;
        // A drag counts as over the chrome even when the cursor leaves the strip, so the window
        // keeps receiving pointer events until release.
        var overChrome = _dragging || (strip.Width > 0 && strip.Contains(MacScreens.CursorLocation()));
        // Nothing changes if the window's ignore-mouse flag already matches.
        if (MacWindowStyler.IgnoresMouseEvents(this) == !overChrome) return;
        MacWindowStyler.SetClickThrough(this, !overChrome);
        if (overChrome != _mouseOnChrome)
        {
            Log?.Invoke($"[mac-overlay] speech chrome hit-test {(overChrome ? "chrome (takes clicks)" : "body (click-through)")}");
        }
        _mouseOnChrome = overChrome;
    }

    // ---------- drag handlers ----------

    private Point PanelGlobalTopLeft()
    {
        // If the panel is not in the window's tree, the offset falls back to (0,0), giving the
        // window's own origin.
        var origin = _panel.TranslatePoint(new Point(0, 0), this) ?? default;
        return new Point(GlobalBounds.X + origin.X, GlobalBounds.Y + origin.Y);
    }

    private static Point ToVirtual(Point global)
    {
        var vf = MacScreens.VirtualFrame();
        return new Point(global.X - vf.X, global.Y - vf.Y);
    }

    private void OnDragPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!_chromeVisible) return;
        // Only a left-button press starts a drag.
        if (!e.GetCurrentPoint(_dragHandle).Properties.IsLeftButtonPressed) return;

        // Adopt the current position as a custom one first, so the panel does not
        // jump when a drag starts from the default bottom-centred layout.
        _customTopLeft = PanelGlobalTopLeft();
        // PlaceOnScreen switches to top-left alignment with a margin equal to the current spot, so
        // the panel stays visually in place.
        PlaceOnScreen();

        _dragging = true;
        _dragStartCursor = MacScreens.CursorLocation();
        _dragStartPanel = _customTopLeft.Value;
        // Capturing keeps move and release events on the handle even when the cursor leaves it.
        e.Pointer.Capture(_dragHandle);
        e.Handled = true;
        PanelDragMoved?.Invoke(this, ToVirtual(_dragStartPanel));
    }

    private void OnDragMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging) return;
        var cursor = MacScreens.CursorLocation();
        // With a start panel at (100,800) and a cursor that moves from (500,900) to (540,850),
        // next = (140,750).
        var next = new Point(
            _dragStartPanel.X + cursor.X - _dragStartCursor.X,
            _dragStartPanel.Y + cursor.Y - _dragStartCursor.Y);

        // Clamp to the window's own bounds, so the panel can never be dragged out of it.
        var frame = GlobalBounds;
        // Math.Max keeps each upper bound at least as large as the lower one, so the clamp stays
        // valid when the panel is wider or taller than the window.
        next = new Point(
            Math.Clamp(next.X, frame.X, Math.Max(frame.X, frame.Right - _panel.Bounds.Width)),
            Math.Clamp(next.Y, frame.Y, Math.Max(frame.Y, frame.Bottom - _panel.Bounds.Height)));

        // Kept global so that a later PlaceOnScreen, or the release handler, uses the dragged
        // spot.
        _customTopLeft = next;
        // Move the panel live without persisting; commit happens once on release.
        _panel.Margin = new Thickness(next.X - frame.X, next.Y - frame.Y, 0, 0);
        // Reported in virtual coordinates, the same form ApplyState reads from PanelLeft and
        // PanelTop.
        PanelDragMoved?.Invoke(this, ToVirtual(next));
    }

    private void OnDragReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
        // Falls back to the measured panel position if no custom spot is set.
        var final = _customTopLeft ?? PanelGlobalTopLeft();
        Log?.Invoke($"[mac-overlay] speech chrome drag committed at {ToVirtual(final)}");
        PanelDragCommitted?.Invoke(this, ToVirtual(final));
        // With _dragging cleared, this recheck restores click-through if the cursor is now off the
        // strip.
        UpdateChromeHitTest();
    }

    // ---------- static UI builders ----------

    private static Button ChromeButton(string content, string border, double fontSize, string tip)
    {
        // Not focusable, so a click on a chrome button does not take keyboard focus.
        var button = new Button
        {
            Content = content,
            Width = 28,
            Height = 24,
            Margin = new Thickness(2, 0),
            Padding = new Thickness(0),
            Background = Brushes.Transparent,
            Foreground = Brushes.White,
            BorderBrush = OverlayTheme.Solid(border),
            BorderThickness = new Thickness(1),
            FontSize = fontSize,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            Focusable = false
        };
        ToolTip.SetTip(button, tip);
        return button;
    }

    /// <summary>
    /// Draws an L-shaped bracket inside a 16-unit box; it ignores hit-testing so it never takes
    /// input.
    /// </summary>
    private static Path Corner(string data, HorizontalAlignment h, VerticalAlignment v, Thickness margin)
    {
        return new Path
        {
            Data = Geometry.Parse(data),
            Stroke = OverlayTheme.Solid("#CC7DD3FC"),
            StrokeThickness = 2,
            HorizontalAlignment = h,
            VerticalAlignment = v,
            Margin = margin,
            IsHitTestVisible = false
        };
    }
}
