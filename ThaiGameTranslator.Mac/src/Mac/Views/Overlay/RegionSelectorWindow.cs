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
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Views.Overlay;

/// <summary>Full-screen region selector for macOS. Single application instance: taking a new selection while
/// one is open is ignored. Drag a rectangle with the left mouse button; a too-small selection, the right mouse
/// button or "Esc" cancels. Selector windows are pooled per display and only hidden after each selection.
/// </summary>
public sealed partial class RegionSelectorWindow : OverlayWindowBase
{
    /// <summary>Instructions at the top of the screen.</summary>
    public const string DefaultHint = "ลากเพื่อเลือกกรอบที่ต้องการแปล (Esc / คลิกขวา = ยกเลิก)";
    private const string DefaultHintBackground = "#CC000000";
    private const ushort EscapeKeyCode = 53;

    private static Session? _active;
    private static IntPtr _escBlock;
    private static readonly Dictionary<uint, RegionSelectorWindow> Pool = new();

    /// <summary>
    /// Initial wait after the selector windows are hidden, before polling whether they have left the screen.
    /// <c>internal set</c> so tests can shorten it.
    /// </summary>
    internal static TimeSpan ReturnSettle { get; set; } = TimeSpan.FromMilliseconds(60);

    /// <summary>Why the last selection ended without a rectangle ("esc", "right_click", "too_small", …).</summary>
    public static string? LastCancelReason { get; private set; }

    /// <summary>True while a selection is open (single-app instance).</summary>
    public static bool IsSelecting => _active != null;

    /// <summary>How many selector windows are pooled (one per display ever used).</summary>
    public static int PooledWindowCount => Pool.Count;

    /// <summary>
    /// Test seam — the settle wait polls the window server for up to <see cref="ReturnSettle"/> + 500 ms,
    /// so test hosts set this to skip just that wait. Production always leaves it false.
    /// </summary>
    internal static bool SkipSettleForTest { get; set; }

    private readonly Canvas _canvas;
    private readonly Border _selection;
    private readonly Border _sizePill;
    private readonly TextBlock _sizeText;
    private readonly Border _hintBanner;
    private readonly TextBlock _hintText;
    private readonly Canvas _frozenCanvas;
    private readonly Image _frozenImage;
    private Session? _session;
    private MacScreenInfo _screen = null!;
    private bool _dragging;
    private Point _dragStart;

    private long WindowNumberOrZero => MacWindowStyler.WindowNumber(this);

    /// <summary>A selector for one display: it takes the keyboard (Esc) and the mouse, and dims the
    /// screen under a drag rectangle, its size pill and the instruction banner.</summary>
    private RegionSelectorWindow(MacScreenInfo screen, Action<string>? log)
        : base(MacOverlayStyle.PassiveOverlay with { ClickThrough = false, NonActivating = false }, log, "Region Selector")
    {
        _screen = screen;
        Cursor = new Cursor(StandardCursorType.Cross);
        _frozenImage = new Image { Stretch = Stretch.Fill };
        _frozenCanvas = new Canvas { IsVisible = false, Children = { _frozenImage } };
        _selection = new Border
        {
            IsVisible = false,
            BorderBrush = new SolidColorBrush(Color.Parse("#FF22D3EE")),
            BorderThickness = new Thickness(2),
            Background = new SolidColorBrush(Color.Parse("#2622D3EE")),
        };
        _sizeText = new TextBlock { Foreground = Brushes.White, FontSize = 12 };
        _sizePill = new Border
        {
            IsVisible = false,
            Background = new SolidColorBrush(Color.Parse("#CC000000")),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(8, 3),
            Child = _sizeText,
        };
        _canvas = new Canvas { Children = { _selection, _sizePill } };
        _hintText = new TextBlock { Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeight.SemiBold };
        _hintBanner = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(18, 10),
            Child = _hintText,
        };
        Content = new Grid
        {
            Children =
            {
                _frozenCanvas,
                new Border { Background = new SolidColorBrush(Color.Parse("#59000000")) },
                _canvas,
                _hintBanner,
            },
        };
        KeyDown += OnKeyDown;
        PointerPressed += OnPointerPressed;
        PointerMoved += OnPointerMoved;
        PointerReleased += OnPointerReleased;
        Closed += RemoveFromPool;
    }

    /// <summary>
    /// Returns the pooled selector window for the screen's display, creating it on first use. The window is
    /// recycled for every later selection on that display.
    /// </summary>
    internal static RegionSelectorWindow Rent(MacScreenInfo screen, Action<string>? log)
    {
        if (!Pool.TryGetValue(screen.DisplayId, out var window))
        {
            window = new RegionSelectorWindow(screen, log);
            // The pool is keyed by display id, so each display keeps one window for the life of
            // the app unless that window closes.
            Pool[screen.DisplayId] = window;
            log?.Invoke($"[mac-overlay] RegionSelector: pooled window created for display {screen.DisplayId} (#{screen.Index})");
        }
        return window;
    }

    /// <summary>
    /// One pooled selector per display — exposed so tests can check reuse without driving a real selection.
    /// </summary>
    public static IReadOnlyList<RegionSelectorWindow> PoolForAllScreens(Action<string>? log = null)
    {
        var list = new List<RegionSelectorWindow>();
        foreach (var screen in MacScreens.All())
        {
            var window = Rent(screen, log);
            // Fallback only — Begin re-places the window for every selection.
            if (window.GlobalBounds.Width < 1)
                window.PlaceAt(screen.Frame);
            list.Add(window);
        }
        return list;
    }

    private void Begin(Session session, MacScreenInfo screen, Rect area,
                       Bitmap? frozen, RegionSelectorOptions options)
    {
        _session = session;
        _screen = screen;
        // A log passed in the options replaces the window's logger. When none is given, the
        // earlier one stays.
        if (options.Log != null) Log = options.Log;
        ShowActivated = options.ActivateApp;
        // The window is pooled, so state from the previous selection is reset here before reuse.
        _dragging = false;
        _selection.IsVisible = false;
        _sizePill.IsVisible = false;

        IBrush hintBrush;
        try
        {
            hintBrush = new SolidColorBrush(Color.Parse(options.HintAccentHex ?? DefaultHintBackground));
        }
        catch
        {
            // An invalid or unparsable HintAccentHex falls back to the default banner colour
            // instead of failing the selection.
            hintBrush = new SolidColorBrush(Color.Parse(DefaultHintBackground));
        }

        // Instruction banner — kept below the menu bar when the area starts at the top of a display whose
        // visible frame is shorter than its frame.
        var menuBarHeight = Math.Max(0, screen.VisibleFrame.Y - screen.Frame.Y);
        // Example: Frame.Y 0, VisibleFrame.Y 25 gives a menu bar of 25 and a margin of 37. Areas
        // not starting at the display top use 16.
        var topMargin = area.Y <= screen.Frame.Y + 1 ? Math.Max(16, menuBarHeight + 12) : 16;
        _hintBanner.Margin = new Thickness(0, topMargin, 0, 0);
        _hintBanner.Background = hintBrush;
        _hintBanner.IsVisible = true;
        _hintText.Text = string.IsNullOrWhiteSpace(options.Hint) ? DefaultHint : options.Hint!;

        _frozenImage.Source = frozen;
        _frozenImage.Width = screen.Frame.Width;
        _frozenImage.Height = screen.Frame.Height;
        // The screenshot covers the whole frame, so it is offset by the area's origin. Example:
        // area X 100 on a frame at X 0 places the image at -100, so it lines up with the screen
        // beneath.
        Canvas.SetLeft(_frozenImage, screen.Frame.X - area.X);
        Canvas.SetTop(_frozenImage, screen.Frame.Y - area.Y);
        _frozenCanvas.IsVisible = frozen != null;

        PlaceAt(area);
    }

    private void End()
    {
        _session = null;
        _dragging = false;
        // Hide only — the pooled window stays alive for the next selection.
        HideOverlay();
        _selection.IsVisible = false;
        _sizePill.IsVisible = false;
        // The bitmap reference is dropped here because SelectAsync disposes the bitmaps after End.
        _frozenImage.Source = null;
        _frozenCanvas.IsVisible = false;
    }

    /// <summary>
    /// Opens one selector per screen (multi-monitor aware) and resolves with the confirmed region, or
    /// <c>null</c> when the user escapes, right-clicks, makes a too-small selection, or a selection is
    /// already open. The window under the cursor becomes the key window.
    /// </summary>
    public static async Task<RegionSelection?> SelectAsync(RegionSelectorOptions? options = null)
    {
        options ??= new RegionSelectorOptions();
        var log = options.Log;
        if (_active != null)
        {
            // A busy call only records the reason. It never touches the session that is already
            // open.
            LastCancelReason = "busy";
            log?.Invoke("[mac-overlay] RegionSelector: already open — ignored");
            return null;
        }

        var session = new Session(options);
        _active = session;
        var hiddenWindows = new List<Window>();
        var frozenPlan = new Dictionary<uint, string>();
        var frozenBitmaps = new Dictionary<uint, Bitmap>();
        var selectingPid = IntPtr.Zero;
        RegionSelection? selection = null;
        try
        {
            // Remember the frontmost app so it can get focus back afterwards.
            selectingPid = FrontmostApplication();
            // Hide the given windows that are currently visible. They are restored on cancel, and on
            // success only when RestoreHiddenOnSuccess is set.
            foreach (var window in options.HideWhileSelecting ?? Array.Empty<Window>())
            {
                if (window.IsVisible)
                {
                    hiddenWindows.Add(window);
                    window.Hide();
                }
            }

            // This gives the hidden windows time to leave the screen before any screenshot is
            // taken or overlay shown. It is skipped when nothing was hidden.
            if (hiddenWindows.Count > 0)
                await Task.Delay(180);

            var targets = ResolveTargets(options);
            // ResolveTargets returns an empty list when the explicit area lies on no display or no
            // screen is under the cursor.
            if (targets.Count == 0)
            {
                LastCancelReason = "no_screen";
                log?.Invoke("[mac-overlay] RegionSelector: no display to cover");
                return null;
            }

            // One frozen screenshot per display. A failed capture falls back to the live background.
            if (options.Freeze)
            {
                var provider = options.FreezeProvider ?? (s => CaptureScreenAsync(s, log));
                // One capture per display even if several targets share a screen; captures for
                // different displays run concurrently.
                var screens = targets.Select(t => t.Screen).DistinctBy(s => s.DisplayId).ToList();
                var frozenResults = await Task.WhenAll(screens.Select(async s =>
                {
                    var captured = await SafeFreeze(provider, s, log);
                    return (s, captured);
                }));
                foreach (var (screen, file) in frozenResults)
                {
                    // A missing screenshot leaves that display on the live background, with no
                    // bitmap and no file in the plan.
                    if (file == null) continue;
                    try
                    {
                        // The bitmap is loaded before the file is recorded. An unreadable file
                        // never enters frozenPlan and is deleted right here instead.
                        frozenBitmaps[screen.DisplayId] = new Bitmap(file);
                        frozenPlan[screen.DisplayId] = file;
                    }
                    catch (Exception ex)
                    {
                        log?.Invoke($"[mac-overlay] RegionSelector: frozen image unreadable ({ex.Message}) — live background");
                        try { File.Delete(file); } catch { }
                    }
                }
            }

            // Show the full-screen windows at their targets, reusing the pooled window of each display.
            var cursor = MacScreens.CursorLocation();
            foreach (var (screen, area) in targets)
            {
                frozenBitmaps.TryGetValue(screen.DisplayId, out var frozen);
                var window = Rent(screen, log);
                window.Begin(session, screen, area, frozen, options);
                session.Windows.Add(window);
                window.ShowOverlay();
                log?.Invoke($"[mac-overlay] RegionSelector: opened mode={(frozen == null ? "ScreenTarget" : "FrozenScreenshot")} " +
                            $"screen=#{screen.Index} area={MacScreens.Format(area)} scale={screen.BackingScale:0.##} " +
                            $"window={window.ReadNativeState()?.WindowNumber} pooled={Pool.Count}");
            }

            // The window under the cursor becomes the key window.
            var keyWindow = session.Windows.FirstOrDefault(w => w.GlobalBounds.Contains(cursor))
                            ?? session.Windows[0];
            if (options.ActivateApp)
            {
                keyWindow.Activate();
                MacWindowStyler.ActivateAndMakeKey(keyWindow);
                keyWindow.Focus();
            }
            InstallEscMonitor(session);

            var keyState = keyWindow.ReadNativeState();
            log?.Invoke($"[mac-overlay] RegionSelector: key window {keyState}");

            // Cancellation can fire on any thread, so the cancel is posted to the UI thread. The
            // registration is disposed once the result arrives, so a later cancel does nothing.
            using (options.CancellationToken.Register(() => Dispatcher.UIThread.Post(() => session.Cancel("cancelled"))))
            {
                selection = await session.Completion.Task;
            }
            // Only the chosen display's screenshot is attached. That file is kept for the caller,
            // and every other capture is deleted in the finally block.
            if (selection != null && frozenPlan.TryGetValue(selection.Screen.DisplayId, out var chosen))
                selection = selection with { FrozenImagePath = chosen };
            return selection;
        }
        finally
        {
            RemoveEscMonitor(session);
            // Each End is isolated, so one failing window does not stop the others from being
            // hidden.
            foreach (var window in session.Windows) { try { window.End(); } catch { } }
            // This settles before hidden windows are shown again and the previous app is
            // reactivated, so those steps happen after the selectors have left the screen.
            await SettleOffScreen(session.Windows, log);
            // _active is cleared only after the windows are hidden and settled, so a SelectAsync
            // call during that wait still returns null with reason "busy".
            _active = null;

            // Dispose the frozen bitmaps, then delete every captured file except the one handed back with
            // the selection.
            foreach (var bitmap in frozenBitmaps.Values) bitmap.Dispose();
            if (selection == null || options.RestoreHiddenOnSuccess)
                foreach (var window in hiddenWindows) { try { window.Show(); } catch { } }
            // The file handed back with the selection is skipped. On cancel, selection is null, so
            // every capture is deleted.
            foreach (var (id, file) in frozenPlan)
                if (selection == null || selection.Screen.DisplayId != id) { try { File.Delete(file); } catch { } }
            if (options.RestorePreviousApp && selectingPid != IntPtr.Zero)
                ReactivateApplication(selectingPid, log);
            // This balances the retain taken in FrontmostApplication. It runs even when
            // RestorePreviousApp is false, because the retained reference is held either way.
            if (selectingPid != IntPtr.Zero) MacObjc.Send(selectingPid, MacObjc.Sel("release"));
        }
    }

    /// <summary>
    /// Waits until the hidden selector windows have left the screen, for up to <see cref="ReturnSettle"/>
    /// + 500 ms, and logs any window still on screen.
    /// </summary>
    private static async Task SettleOffScreen(IReadOnlyList<RegionSelectorWindow> windows, Action<string>? log)
    {
        if (SkipSettleForTest) return;

        // Windows without a native number (zero) cannot be checked, so they are left out of the
        // polling.
        var numbers = windows.Select(w => w.WindowNumberOrZero).Where(n => n > 0).ToList();
        var started = Stopwatch.StartNew();
        if (ReturnSettle > TimeSpan.Zero)
            await Task.Delay(ReturnSettle);
        // This polls every 15 ms. With the default 60 ms settle, the whole wait is capped at about
        // 560 ms.
        while (numbers.Any(MacWindowStyler.IsOnScreen) &&
               started.ElapsedMilliseconds < ReturnSettle.TotalMilliseconds + 500)
            await Task.Delay(15);

        var stillOnScreen = numbers.Where(MacWindowStyler.IsOnScreen).ToList();
        log?.Invoke($"[mac-overlay] RegionSelector: off screen after {started.ElapsedMilliseconds} ms" +
                    (stillOnScreen.Count == 0 ? string.Empty : " — STILL ON SCREEN: " + string.Join(",", stillOnScreen)));
    }

    /// <summary>
    /// Captures ONE screen with <c>screencapture -x -R&lt;x,y,w,h&gt;</c> into a temporary PNG covering the
    /// frame the windows cover. Returns the file path, or null on any failure or after a 10 s timeout.
    /// </summary>
    public static async Task<string?> CaptureScreenAsync(MacScreenInfo screen, Action<string>? log = null)
    {
        // The Guid keeps concurrent captures of the same display from sharing a file.
        var file = Path.Combine(Path.GetTempPath(), $"tgt-freeze-{screen.DisplayId}-{Guid.NewGuid():N}.png");
        var f = screen.Frame;
        var startInfo = new ProcessStartInfo("/usr/sbin/screencapture")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        var argv = new[]
        {
            "-x", "-t", "png",
            $"-R{(int)f.X},{(int)f.Y},{(int)f.Width},{(int)f.Height}",
            file,
        };
        foreach (var arg in argv) startInfo.ArgumentList.Add(arg);

        Process? process = null;
        try
        {
            process = Process.Start(startInfo);
            if (process == null) return null;
            // Both pipes are drained while the process runs, so a full output buffer cannot block
            // it before it exits.
            var stdout = process.StandardOutput.ReadToEndAsync();
            var stderr = process.StandardError.ReadToEndAsync();
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            try
            {
                await process.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // Kill(true) also ends child processes. The partial file is then removed.
                try { process.Kill(true); } catch { }
                log?.Invoke($"[mac-overlay] RegionSelector: freeze screen=#{screen.Index} timed out after 10 s — killed");
                TryDeleteFile(file);
                return null;
            }

            var error = (await stderr).Trim();
            await stdout;
            // An exit code of 0 alone is not enough; a missing or empty file also counts as
            // failure.
            var ok = process.ExitCode == 0 && File.Exists(file) && new FileInfo(file).Length > 0;
            log?.Invoke($"[mac-overlay] RegionSelector: freeze screen=#{screen.Index} exit={process.ExitCode} ok={ok}" +
                        (error.Length == 0 ? string.Empty : " stderr=\"" + error + "\""));
            if (!ok) TryDeleteFile(file);
            // On failure the file has already been removed, so callers only ever receive a path to
            // a non-empty image.
            return ok ? file : null;
        }
        catch (Exception ex)
        {
            log?.Invoke("[mac-overlay] RegionSelector: freeze failed (" + ex.Message + ")");
            TryDeleteFile(file);
            return null;
        }
        finally
        {
            process?.Dispose();
        }
    }

    /// <summary>
    /// Runs a freeze provider, turning any exception it throws into a logged <c>null</c>.
    /// </summary>
    private static async Task<string?> SafeFreeze(Func<MacScreenInfo, Task<string?>> provider,
                                                  MacScreenInfo screen, Action<string>? log)
    {
        try { return await provider(screen); }
        catch (Exception ex) { log?.Invoke($"[mac-overlay] RegionSelector: freeze provider threw ({ex.Message})"); return null; }
    }

    /// <summary>Screens (and their region areas, desktop points) the selector should cover.</summary>
    private static List<(MacScreenInfo Screen, Rect Area)> ResolveTargets(RegionSelectorOptions options)
    {
        // An explicit area needs width and height of at least 1. Anything smaller falls through to
        // covering whole screens.
        if (options.Area is { Width: >= 1, Height: >= 1 } explicitArea)
        {
            var screen = MacScreens.ScreenFor(explicitArea);
            return screen == null
                ? new List<(MacScreenInfo, Rect)>()
                : new List<(MacScreenInfo, Rect)> { (screen, explicitArea) };
        }

        var screens = options.Screens
                      ?? (options.OnlyScreenUnderCursor
                          ? (IReadOnlyList<MacScreenInfo>)(MacScreens.ScreenUnderCursor() is { } under ? new[] { under } : Array.Empty<MacScreenInfo>())
                          : MacScreens.All());
        return screens.Select(s => (s, s.Frame)).ToList();
    }

    /// <summary>Esc cancels the open selection.</summary>
    private void OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || _session is not { } session) return;
        e.Handled = true;
        session.Cancel("esc");
    }

    private void OnPointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (_session is not { } session) return;
        var point = e.GetCurrentPoint(this);
        if (point.Properties.IsRightButtonPressed)
        {
            e.Handled = true;
            session.Cancel("right_click");
            return;
        }

        if (!point.Properties.IsLeftButtonPressed) return;

        _dragging = true;
        // The start point is clamped to the window, so a selection never extends past this
        // display.
        _dragStart = Clamp(point.Position);
        _selection.IsVisible = true;
        _sizePill.IsVisible = true;
        // A drag has started — hide the instruction banner in every window
        foreach (var window in session.Windows) window._hintBanner.IsVisible = false;
        UpdateSelection(_dragStart, _dragStart);
        // Capture keeps move and release events coming to this window even when the pointer leaves
        // it.
        e.Pointer.Capture(this);
        e.Handled = true;
        Log?.Invoke($"[mac-overlay] RegionSelector: drag start x={_dragStart.X:F0} y={_dragStart.Y:F0} screen=#{_screen.Index}");
    }

    private void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_dragging) return;
        UpdateSelection(_dragStart, Clamp(e.GetPosition(this)));
    }

    private void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        e.Pointer.Capture(null);
        var end = Clamp(e.GetPosition(this));
        // Normalises any drag direction. Example: start (200,150), end (50,100) gives the rect
        // (50,100,150,50).
        Confirm(new Rect(Math.Min(_dragStart.X, end.X), Math.Min(_dragStart.Y, end.Y),
                         Math.Abs(end.X - _dragStart.X), Math.Abs(end.Y - _dragStart.Y)));
    }

    private void Confirm(Rect local)
    {
        if (_session is not { } session) return;

        // A plain click gives a 0×0 rect and ends the selection as "too_small" instead of leaving
        // it open.
        if (local.Width < session.Options.MinWidth || local.Height < session.Options.MinHeight)
        {
            Log?.Invoke($"[mac-overlay] RegionSelector: cancelled reason=too_small w={local.Width:F0} h={local.Height:F0}");
            session.Cancel("too_small");
            return;
        }

        var window = GlobalBounds;
        // Local to global to screen-relative. Example: window at (1440,0), local (10,20) gives
        // global (1450,20); a frame at X 1440 gives screenRect (10,20).
        var globalRect = new Rect(window.X + local.X, window.Y + local.Y, local.Width, local.Height);
        var screenRect = new Rect(globalRect.X - _screen.Frame.X, globalRect.Y - _screen.Frame.Y,
                                  globalRect.Width, globalRect.Height);
        var pixelRect = _screen.ToPixels(globalRect);
        var selection = new RegionSelection(
            GlobalRect: globalRect,
            Screen: _screen,
            ScreenRect: screenRect,
            PixelRect: pixelRect,
            AreaRect: session.Options.Area.HasValue ? local : null,
            FrozenImagePath: null);
        Log?.Invoke($"[mac-overlay] RegionSelector: confirmed global=({MacScreens.Format(globalRect)}) " +
                    $"screen=#{_screen.Index} screenRect=({MacScreens.Format(screenRect)}) px={pixelRect}");
        session.Complete(selection);
    }

    /// <summary>Test seam — confirms a global rect as though the user dragged it on its screen.</summary>
    internal static bool ConfirmForTest(Rect global)
    {
        if (_active is not { } session) return false;
        var window = session.Windows.FirstOrDefault(w => w.GlobalBounds.Contains(global.Center));
        if (window is null) return false;
        // Confirm works in the window's local coordinates.
        window.Confirm(global.Translate(new Vector(-window.GlobalBounds.X, -window.GlobalBounds.Y)));
        return true;
    }

    private Point Clamp(Point p) => new(
        Math.Clamp(p.X, 0, Math.Max(0, GlobalBounds.Width)),
        Math.Clamp(p.Y, 0, Math.Max(0, GlobalBounds.Height)));

    private void UpdateSelection(Point a, Point b)
    {
        var x = Math.Min(a.X, b.X);
        var y = Math.Min(a.Y, b.Y);
        var width = Math.Abs(b.X - a.X);
        var height = Math.Abs(b.Y - a.Y);

        Canvas.SetLeft(_selection, x);
        Canvas.SetTop(_selection, y);
        _selection.Width = width;
        _selection.Height = height;

        // The pixel size is shown only on scaled displays. Example: 100×50 points at scale 2 reads
        // "(200 × 100 px)".
        _sizeText.Text = _screen.BackingScale > 1.01
            ? $"{width:0} × {height:0}  ({width * _screen.BackingScale:0} × {height * _screen.BackingScale:0} px)"
            : $"{width:0} × {height:0}";

        // Size pill under the selection's bottom-right, flipping above it near the window's bottom edge.
        _sizePill.Measure(Size.Infinity);
        var pill = _sizePill.DesiredSize;
        // The pill is right-aligned to the selection but clamped so it stays within the window's
        // width.
        var pillX = Math.Clamp(x + width - pill.Width, 0, Math.Max(0, GlobalBounds.Width - pill.Width));
        // The pill sits 6 points below the selection when it fits. Otherwise it sits 6 points
        // inside the bottom edge, never above the window's top.
        var pillY = (y + height + 6 + pill.Height <= GlobalBounds.Height)
            ? y + height + 6
            : Math.Max(0, y + height - pill.Height - 6);
        Canvas.SetLeft(_sizePill, pillX);
        Canvas.SetTop(_sizePill, pillY);
    }

    // -- Esc key monitor ------

    /// <summary>Esc typed in any app cancels the open selection, through a global key-down monitor
    /// that <see cref="RemoveEscMonitor"/> removes.</summary>
    private static unsafe void InstallEscMonitor(Session session)
    {
        try
        {
            if (_escBlock == IntPtr.Zero)
                _escBlock = MacObjc.GlobalBlock((nint)(delegate* unmanaged<IntPtr, IntPtr, void>)&OnGlobalKeyDown);
            if (_escBlock == IntPtr.Zero) return;
            // NSEventMaskKeyDown = 1 << 10. The monitor is retained here and released on removal.
            var monitor = MacOverlayNative.SendPtrULongPtr(MacObjc.objc_getClass("NSEvent"),
                MacObjc.Sel("addGlobalMonitorForEventsMatchingMask:handler:"), 1UL << 10, _escBlock);
            if (monitor != IntPtr.Zero) session.EscMonitor = MacObjc.Send(monitor, MacObjc.Sel("retain"));
        }
        catch { /* best-effort */ }
    }

    private static void RemoveEscMonitor(Session session)
    {
        // Without a monitor installed there is nothing to remove or release.
        if (session.EscMonitor == IntPtr.Zero) return;
        try
        {
            MacObjc.SendVoidPtr(MacObjc.objc_getClass("NSEvent"), MacObjc.Sel("removeMonitor:"), session.EscMonitor);
            MacObjc.Send(session.EscMonitor, MacObjc.Sel("release"));
        }
        catch { /* best-effort */ }
        // The handle is cleared even if removal threw, so a second call does nothing.
        session.EscMonitor = IntPtr.Zero;
    }

    /// <summary>
    /// Global key-down monitor callback: Esc typed in any app cancels the open selection. Exceptions are
    /// contained so nothing unwinds into native code.
    /// </summary>
    [UnmanagedCallersOnly]
    private static void OnGlobalKeyDown(IntPtr block, IntPtr nsEvent)
    {
        try
        {
            // Esc pressed while no selection is open is ignored. The cancel is posted because this
            // callback does not run through the Avalonia dispatcher.
            if (nsEvent == IntPtr.Zero || _active is not { } session) return;
            var keyCode = MacOverlayNative.SendUShort(nsEvent, MacObjc.Sel("keyCode"));
            if (keyCode != EscapeKeyCode) return;
            Dispatcher.UIThread.Post(() => session.Cancel("esc_global"));
        }
        catch { /* monitor block — nothing may unwind into ObjC */ }
    }

    /// <summary>The frontmost application, retained, or zero when it is this process.</summary>
    private static IntPtr FrontmostApplication()
    {
        try
        {
            var ws = MacObjc.Send(MacObjc.objc_getClass("NSWorkspace"), MacObjc.Sel("sharedWorkspace"));
            var front = ws != IntPtr.Zero ? MacObjc.Send(ws, MacObjc.Sel("frontmostApplication")) : IntPtr.Zero;
            if (front == IntPtr.Zero) return IntPtr.Zero;
            // Returns zero for this process so it never reactivates itself. Any non-zero result is
            // retained and must be released by the caller.
            return MacOverlayNative.SendInt(front, MacObjc.Sel("processIdentifier")) == Environment.ProcessId
                ? IntPtr.Zero
                : MacObjc.Send(front, MacObjc.Sel("retain"));
        }
        catch { return IntPtr.Zero; }
    }

    /// <summary>Gives focus back to the previously frontmost application.</summary>
    private static void ReactivateApplication(IntPtr app, Action<string>? log)
    {
        try
        {
            // An app that has quit since the selection started is left alone.
            if (MacObjc.SendBool(app, MacObjc.Sel("isTerminated")) != 0) return;
            MacObjc.SendVoidLong(app, MacObjc.Sel("activateWithOptions:"), 2);
            log?.Invoke($"[mac-overlay] RegionSelector: gave focus back to pid={MacOverlayNative.SendInt(app, MacObjc.Sel("processIdentifier"))}");
        }
        catch { /* best-effort */ }
    }

    /// <summary>Closed handler: drops this window from the pool.</summary>
    private void RemoveFromPool(object? sender, EventArgs e)
    {
        // The pool is iterated over a copy because entries are removed inside the loop.
        foreach (var (displayId, window) in Pool.ToList())
        {
            if (ReferenceEquals(window, this))
                Pool.Remove(displayId);
        }
    }

    internal static void TryDeleteFile(string file)
    {
        try
        {
            if (File.Exists(file))
                File.Delete(file);
        }
        catch { /* best-effort */ }
    }

    /// <summary>One open selection: its options, its windows and its result.</summary>
    private sealed class Session
    {
        public Session(RegionSelectorOptions options)
        {
            Options = options;
            Windows = new List<RegionSelectorWindow>();
            Completion = new TaskCompletionSource<RegionSelection?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        public RegionSelectorOptions Options { get; }

        public List<RegionSelectorWindow> Windows { get; }

        public TaskCompletionSource<RegionSelection?> Completion { get; }

        public IntPtr EscMonitor { get; set; }

        public void Cancel(string reason)
        {
            // The first outcome wins. A later Cancel or Complete is ignored, so LastCancelReason
            // keeps the reason that actually ended the session.
            if (Completion.Task.IsCompleted) return;
            LastCancelReason = reason;
            Options.Log?.Invoke("[mac-overlay] RegionSelector: cancelled reason=" + reason);
            Completion.TrySetResult(null);
        }

        public void Complete(RegionSelection selection)
        {
            // Clearing LastCancelReason only here means a successful selection leaves it null, and
            // a rejected duplicate call changes nothing.
            if (Completion.Task.IsCompleted) return;
            LastCancelReason = null;
            Completion.TrySetResult(selection);
        }
    }
}
