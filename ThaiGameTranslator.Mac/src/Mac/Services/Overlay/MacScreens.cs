using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Platform;

namespace ThaiGameTranslator.Mac.Services.Overlay;

/// <summary>
/// Everything needed to treat a display as one self-contained capture/placement unit.
///
/// Geometry conventions (macOS multi-display):
///   - <see cref="Frame"/> is in global points with a TOP-LEFT origin: primary display at
///     (0,0), displays above it at negative y, displays to the left at negative x.
///   - <see cref="VisibleFrame"/> excludes the menu bar and Dock.
///   - <see cref="BackingScale"/> is device pixels per point for this display (2.0 Retina).
/// </summary>
public sealed record MacScreenInfo(
    int Index,
    uint DisplayId,
    string Name,
    bool IsPrimary,
    Rect Frame,
    Rect VisibleFrame,
    double BackingScale)
{
    /// <summary>Frame size in device pixels.</summary>
    public PixelSize PixelSize => new(
        (int)Math.Round(Frame.Width * BackingScale),
        (int)Math.Round(Frame.Height * BackingScale));

    public bool Contains(Point global) => Frame.Contains(global);

    /// <summary>
    /// Local is relative to this display's top-left; for a display at (-1440,0), global (-1400,10)
    /// becomes (40,10).
    /// </summary>
    public Point ToLocal(Point global) => new(global.X - Frame.X, global.Y - Frame.Y);
    public Point ToGlobal(Point local) => new(local.X + Frame.X, local.Y + Frame.Y);

    public PixelRect ToPixels(Rect global)
    {
        // Rounds after scaling, so at 2.0 a 0.3-point offset becomes 1 pixel; width and height are
        // rounded on their own and may differ by a pixel from rounding the far edge.
        Rect local = new(global.X - Frame.X, global.Y - Frame.Y, global.Width, global.Height);
        return new PixelRect(
            (int)Math.Round(local.X * BackingScale),
            (int)Math.Round(local.Y * BackingScale),
            (int)Math.Round(local.Width * BackingScale),
            (int)Math.Round(local.Height * BackingScale));
    }

    public override string ToString() =>
        $"#{Index} id={DisplayId} \"{Name}\" primary={IsPrimary} frame={MacScreens.Format(Frame)} " +
        $"visible={MacScreens.Format(VisibleFrame)} scale={BackingScale:0.##}";
}

/// <summary>
/// Display enumeration for the Mac port.
///
/// Displays are read from NSScreen on the UI thread, with CoreGraphics (CGDisplayBounds)
/// as the fallback. Frames are converted once, here, from Cocoa's bottom-left-origin
/// global space to top-left-origin global points, and the native <c>NSScreenNumber</c>
/// is carried as the display id.
/// </summary>
public static class MacScreens
{
    /// <summary>
    /// Scale applied to global points to get Avalonia positions. Calibrated once per
    /// process by <see cref="Calibrate"/>. Position through <see cref="ToAvaloniaPosition"/>.
    /// </summary>
    public static double AvaloniaPositionScale => _avaloniaScale;

    /// <summary>
    /// Stays 1.0 until Calibrate succeeds, so positions before calibration are treated as points.
    /// </summary>
    private static double _avaloniaScale = 1.0;
    private static bool _calibrated;

    /// <summary>All displays, primary first. Empty only off-macOS.</summary>
    public static IReadOnlyList<MacScreenInfo> All()
    {
        if (!OperatingSystem.IsMacOS()) return Array.Empty<MacScreenInfo>();

        // NSScreen must be read on the UI thread. Off it, fall back to CoreGraphics,
        // which carries origin/bounds/scale (not the friendly name).
        if (Avalonia.Threading.Dispatcher.UIThread.CheckAccess())
        {
            List<MacScreenInfo> ns;
            // Any native failure falls through to CoreGraphics instead of surfacing to callers.
            try { ns = FromNsScreen(); }
            catch { ns = new List<MacScreenInfo>(); }
            if (ns.Count > 0) return ns;
        }

        // Also used off the UI thread; these entries carry generic names and a VisibleFrame equal
        // to the full frame.
        return FromCoreGraphics();
    }

    /// <summary>
    /// Calls All twice when no entry is primary, enumerating the displays again.
    /// </summary>
    public static MacScreenInfo? Primary() =>
        All().FirstOrDefault(s => s.IsPrimary) ?? All().FirstOrDefault();

    /// <summary>
    /// Union of every display frame == the desktop space that overlays span.
    /// </summary>
    public static Rect VirtualFrame()
    {
        IReadOnlyList<MacScreenInfo> screens = All();
        // An empty display list yields a zero rect, not an exception.
        if (screens.Count == 0) return default;

        Rect union = screens[0].Frame;
        foreach (MacScreenInfo s in screens.Skip(1)) union = union.Union(s.Frame);
        return union;
    }

    /// <summary>The display whose frame contains <paramref name="global"/>; nearest otherwise.</summary>
    public static MacScreenInfo? ScreenAt(Point global)
    {
        IReadOnlyList<MacScreenInfo> screens = All();
        // A point in a gap between displays maps to the display with the nearest edge; ties keep
        // primary-first order since OrderBy is stable.
        return screens.FirstOrDefault(s => s.Contains(global))
               ?? screens.OrderBy(s => DistanceSquared(s.Frame, global)).FirstOrDefault();
    }

    /// <summary>
    /// The display with the greatest intersection with <paramref name="global"/>.
    /// </summary>
    public static MacScreenInfo? ScreenFor(Rect global)
    {
        IReadOnlyList<MacScreenInfo> screens = All();
        // If nothing intersects, every area is 0 and the stable sort returns the first display,
        // normally the primary; the trailing fallback only matters for an empty list.
        return screens
                   .OrderByDescending(s => Area(s.Frame.Intersect(global)))
                   .FirstOrDefault()
               ?? screens.FirstOrDefault();
    }

    public static MacScreenInfo? ScreenUnderCursor() => ScreenAt(CursorLocation());

    /// <summary>The cursor in global points (top-left origin).</summary>
    public static Point CursorLocation()
    {
        if (!OperatingSystem.IsMacOS()) return default;
        nint ev = MacOverlayNative.CGEventCreate(IntPtr.Zero);
        // A null event leaves the cursor at (0,0) rather than throwing.
        if (ev == IntPtr.Zero) return default;
        try
        {
            MacOverlayNative.CGPoint p = MacOverlayNative.CGEventGetLocation(ev);
            return new Point(p.X, p.Y);
        }
        finally
        {
            // CGEventCreate returns an owned reference, so it is released even if reading the
            // location throws.
            MacOverlayNative.CFRelease(ev);
        }
    }

    // ---------------------------------------------------------------------
    // Global-point compensation
    // ---------------------------------------------------------------------

    /// <summary>
    /// One-time process-wide calibration of the Avalonia position scale, comparing the
    /// primary screen's Avalonia bounds width with its native frame width:
    ///   - a ratio of 1 keeps the identity scale;
    ///   - a ratio equal to the backing scale uses the backing scale.
    /// Otherwise the scale is left unchanged. Idempotent after the first success.
    /// </summary>
    public static double Calibrate(TopLevel? anyTopLevel, Action<string>? log = null)
    {
        // Once calibrated, later calls return the stored scale without rechecking, even if
        // displays change.
        if (_calibrated || anyTopLevel is null) return _avaloniaScale;
        try
        {
            MacScreenInfo? cg = Primary();
            Avalonia.Platform.Screen? avaloniaPrimary = anyTopLevel.Screens?.All.FirstOrDefault(s => s.IsPrimary)
                                                        ?? anyTopLevel.Screens?.Primary;
            // Missing data returns early without setting _calibrated, so a later call can retry.
            if (cg is null || avaloniaPrimary is null || cg.Frame.Width <= 0) return _avaloniaScale;

            // For example 2880-wide Avalonia bounds over a 1440-point frame gives 2.0, matching a
            // Retina backing scale.
            double ratio = avaloniaPrimary.Bounds.Width / cg.Frame.Width;
            if (Math.Abs(ratio - 1.0) < 0.01) _avaloniaScale = 1.0;
            else if (Math.Abs(ratio - cg.BackingScale) < 0.01) _avaloniaScale = cg.BackingScale;

            // Set even when the ratio matched neither case, which locks in the current scale for
            // the process.
            _calibrated = true;
            log?.Invoke($"[mac-overlay] screens calibrated avaloniaBounds={avaloniaPrimary.Bounds} " +
                        $"avaloniaScaling={avaloniaPrimary.Scaling:0.##} cgFrame={Format(cg.Frame)} " +
                        $"backing={cg.BackingScale:0.##} positionScale={_avaloniaScale:0.##}");
        }
        catch (Exception ex)
        {
            // A thrown error leaves _calibrated false, so the next call tries again.
            log?.Invoke($"[mac-overlay] screens calibrate failed: {ex.Message}");
        }

        return _avaloniaScale;
    }

    /// <summary>
    /// The single global → Avalonia conversion point for positions.
    /// </summary>
    public static PixelPoint ToAvaloniaPosition(Point global) => new(
        (int)Math.Round(global.X * _avaloniaScale),
        (int)Math.Round(global.Y * _avaloniaScale));

    /// <summary>Inverse of <see cref="ToAvaloniaPosition"/>.</summary>
    public static Point FromAvaloniaPosition(PixelPoint position) => new(
        position.X / _avaloniaScale,
        position.Y / _avaloniaScale);

    /// <summary>Convert a measured Avalonia-global rect back to global points.</summary>
    public static Rect FromAvaloniaRect(PixelRect rect) => new(
        rect.X / _avaloniaScale,
        rect.Y / _avaloniaScale,
        rect.Width / _avaloniaScale,
        rect.Height / _avaloniaScale);

    // ---------------------------------------------------------------------
    // Coordinate conversion
    // ---------------------------------------------------------------------

    /// <summary>
    /// Cocoa global space (origin bottom-left of the PRIMARY screen) → top-left-origin
    /// global space (origin top-left of the primary).
    /// </summary>
    internal static Rect FromCocoa(MacOverlayNative.CGRect cocoa, double primaryHeight) =>
        new(cocoa.X, primaryHeight - (cocoa.Y + cocoa.Height), cocoa.Width, cocoa.Height);

    /// <summary>
    /// The flip is its own inverse: with primaryHeight 900, a 100-high rect at y=0 maps to Cocoa
    /// y=800 and back.
    /// </summary>
    internal static MacOverlayNative.CGRect ToCocoa(Rect global, double primaryHeight) =>
        new()
        {
            X = global.X,
            Y = primaryHeight - (global.Y + global.Height),
            Width = global.Width,
            Height = global.Height,
        };

    public static double PrimaryHeight()
    {
        if (!OperatingSystem.IsMacOS()) return 0;
        // Uses the main display's CoreGraphics height, the same flip constant FromNsScreen takes
        // from element 0.
        return MacOverlayNative.CGDisplayBounds(MacOverlayNative.CGMainDisplayID()).Height;
    }

    public static string Format(Rect r) => $"{r.X:0.#},{r.Y:0.#} {r.Width:0.#}x{r.Height:0.#}";

    private static List<MacScreenInfo> FromNsScreen()
    {
        List<MacScreenInfo> list = new();

        nint screens = MacObjc.Send(MacOverlayNative.Class("NSScreen"), MacOverlayNative.Sel("screens"));
        if (screens == IntPtr.Zero) return list;

        int count = (int)MacObjc.SendLong(screens, MacOverlayNative.Sel("count"));
        if (count == 0) return list;

        // Element 0 is the PRIMARY display, and its Cocoa global-space frame has
        // origin (0,0) — so its HEIGHT is the flip constant.
        MacOverlayNative.CGRect primary = MacOverlayNative.SendRect(MacObjc.SendPtrLong(screens, MacOverlayNative.Sel("objectAtIndex:"), 0), MacOverlayNative.Sel("frame"));
        // This constant flips every screen's frame, including displays above the primary, which
        // end up with negative y.
        double primaryHeight = primary.Height;

        // Created once outside the loop and reused as the dictionary key for every screen.
        nint nsScreenNumber = MacObjc.ToNsString("NSScreenNumber");

        for (int i = 0; i < count; i++)
        {
            nint screen = MacObjc.SendPtrLong(screens, MacOverlayNative.Sel("objectAtIndex:"), i);
            if (screen == IntPtr.Zero) continue;

            MacOverlayNative.CGRect frame = MacOverlayNative.SendRect(screen, MacOverlayNative.Sel("frame"));
            MacOverlayNative.CGRect visible = MacOverlayNative.SendRect(screen, MacOverlayNative.Sel("visibleFrame"));
            double backingScale = MacObjc.SendDouble(screen, MacOverlayNative.Sel("backingScaleFactor"));

            // Stays 0 when the description or key is missing, so several displays can share id 0.
            uint displayId = 0;
            nint deviceDescription = MacObjc.Send(screen, MacOverlayNative.Sel("deviceDescription"));
            if (deviceDescription != IntPtr.Zero)
            {
                nint num = MacObjc.SendPtr(deviceDescription, MacOverlayNative.Sel("objectForKey:"), nsScreenNumber);
                if (num != IntPtr.Zero) displayId = MacOverlayNative.SendUInt(num, MacOverlayNative.Sel("unsignedIntValue"));
            }

            string name = string.Empty;
            // The name is optional; a failure reading it leaves the empty string rather than
            // dropping the display.
            try { name = MacObjc.ToManaged(MacObjc.Send(screen, MacOverlayNative.Sel("localizedName"))); }
            catch { }

            list.Add(new MacScreenInfo(
                Index: i,
                DisplayId: displayId,
                Name: name,
                IsPrimary: i == 0,
                Frame: FromCocoa(frame, primaryHeight),
                VisibleFrame: FromCocoa(visible, primaryHeight),
                BackingScale: backingScale > 0 ? backingScale : 1.0));
        }

        return list;
    }

    private static List<MacScreenInfo> FromCoreGraphics()
    {
        List<MacScreenInfo> list = new();

        uint countTotal;
        // The first call passes no buffer to learn the count; a failure or zero displays returns
        // an empty list.
        if (MacOverlayNative.CGGetActiveDisplayList(0, null, out countTotal) != 0 || countTotal == 0) return list;

        uint[] ids = new uint[countTotal];
        // The count is written again here, and Take below uses it in case fewer displays are
        // returned than were sized for.
        if (MacOverlayNative.CGGetActiveDisplayList(countTotal, ids, out countTotal) != 0) return list;

        uint main = MacOverlayNative.CGMainDisplayID();

        // Primary first, to match NSScreen.screens ordering.
        foreach (uint id in ids.Take((int)countTotal).OrderBy(id => id == main ? 0 : 1))
        {
            MacOverlayNative.CGRect bounds = MacOverlayNative.CGDisplayBounds(id);

            // Backing scale from the display's pixel/point mode ratio.
            double scale = 1.0;
            nint mode = MacOverlayNative.CGDisplayCopyDisplayMode(id);
            if (mode != IntPtr.Zero)
            {
                double pixelWidth = MacOverlayNative.CGDisplayModeGetPixelWidth(mode);
                double pointWidth = MacOverlayNative.CGDisplayModeGetWidth(mode);
                // Mode widths give the ratio directly, e.g. 2880 pixels over 1440 points is 2.0;
                // an invalid mode keeps 1.0.
                if (pointWidth > 0 && pixelWidth > 0) scale = pixelWidth / pointWidth;
                MacOverlayNative.CGDisplayModeRelease(mode);
            }

            // CGDisplayBounds is already top-left-origin global space, so no flip is applied here.
            Rect frame = new(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            list.Add(new MacScreenInfo(
                Index: list.Count,
                DisplayId: id,
                Name: $"display {id}",
                IsPrimary: id == main,
                Frame: frame,
                VisibleFrame: frame,
                BackingScale: scale));
        }

        return list;
    }

    /// <summary>
    /// Intersect of disjoint rects can give an empty or negative size, which counts as zero area.
    /// </summary>
    private static double Area(Rect r) => r.Width <= 0 || r.Height <= 0 ? 0 : r.Width * r.Height;

    private static double DistanceSquared(Rect r, Point p)
    {
        // Zero on an axis where the point lies within the rect's span, so only the gap outside the
        // edges counts.
        double dx = p.X < r.Left ? r.Left - p.X : p.X > r.Right ? p.X - r.Right : 0;
        double dy = p.Y < r.Top ? r.Top - p.Y : p.Y > r.Bottom ? p.Y - r.Bottom : 0;
        return dx * dx + dy * dy;
    }
}
