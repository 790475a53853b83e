using Avalonia;

namespace ThaiGameTranslator.Mac.Services.Shell;

/// <summary>
/// Pure bottom-right placement math for the mascot card, together with
/// <see cref="Clamp"/> / <see cref="Pinned"/> / <see cref="Intersects"/>. No AppKit/UI
/// type leakage: rects and sizes are Avalonia <see cref="Rect"/>/<see cref="Size"/>
/// so the controller stays a thin adapter and the unit tests stay headless.
/// </summary>
public static class MascotAnchor
{
    // Gap kept between the card and the edges it is anchored to.
    public const double ScreenMargin = 18;

    /// <summary>
    /// Place the shell after a finished snip. Preference, in order: a spot outside
    /// the snipped region (right of its bottom edge, below-right, left of its bottom
    /// edge, above-right) with the full-size card, then the same spots with the
    /// compact card, then an overlapping last resort at the selection's bottom-right.
    /// Without a valid selection: the target window's bottom-right, else the work area's.
    /// </summary>
    public static Placement Compute(Rect? selected, Rect? target, Rect workArea, Size card, Size compactCard)
    {
        // A selection with zero or negative width or height counts as no selection and falls
        // through to the target window or work-area anchor.
        if (selected is { } sel && IsValid(sel))
        {
            // The full-size card is tried at all four outside spots before the compact card is
            // tried at any of them.
            foreach (var (size, isCompact) in new[] { (card, false), (compactCard, true) })
            {
                var pos = TryOutsideCandidates(sel, workArea, size);
                if (pos is not { } p) continue;
                var suffix = isCompact ? p.suffix + "_Compact" : p.suffix;
                return new Placement(new Rect(p.x, p.y, size.Width, size.Height),
                    Mode: "SelectedRegionOutside_" + suffix);
            }

            // Last resort: right-aligned to the selection, bottom edge over it.
            var lastX = sel.Right - card.Width - ScreenMargin;
            // The last resort always uses the full-size card, even when the compact card was
            // offered. Clamp keeps it inside the work area, so it may cover the selection.
            var lastY = sel.Bottom - card.Height - ScreenMargin;
            return new Placement(Clamp(lastX, lastY, card, workArea), Mode: "SelectedRegionOverlap_LastResort");
        }

        // A target with no positive area counts as absent, so the work area becomes the anchor.
        var target3 = target is { } t && IsValid(t) ? t : (Rect?)null;
        var anchor = target3 ?? workArea;
        var mode = target3 is null ? "ScreenFallback" : "TargetWindow";
        return new Placement(Clamp(anchor.Right - card.Width - ScreenMargin,
                                   anchor.Bottom - card.Height - ScreenMargin, card, workArea), mode);
    }

    /// <summary>
    /// Compact shell placement at a bottom-right corner: the target window's when
    /// valid, then the selected region's, then the work area's.
    /// </summary>
    public static Placement ComputeCompact(Rect? selected, Rect? target, Rect workArea, Size card)
    {
        Rect anchor;
        string mode;
        if (target is { } t && IsValid(t)) { anchor = t; mode = "CompactTargetBottomRight"; }
        else if (selected is { } s && IsValid(s)) { anchor = s; mode = "CompactSelectedBottomRight"; }
        else { anchor = workArea; mode = "CompactScreenBottomRight"; }

        var x = anchor.Right - card.Width - ScreenMargin;
        var y = anchor.Bottom - card.Height - ScreenMargin;
        return new Placement(Clamp(x, y, card, workArea), Mode: mode);
    }

    /// <summary>
    /// Re-clamp a user-moved shell so a secondary-monitor drag cannot leave it
    /// orphaned after that monitor is disconnected. Size is preserved.
    /// </summary>
    public static Rect Pinned(Point topLeft, Size card, Rect virtualScreen)
        => Clamp(topLeft.X, topLeft.Y, card, virtualScreen);

    /// <summary>
    /// Strict comparisons mean rects that only share an edge do not intersect. For example, a at
    /// X=0 with width 10 and b at X=10 gives 10 &gt; 10, which is false.
    /// </summary>
    public static bool Intersects(Rect a, Rect b)
        => a.X < b.X + b.Width && a.X + a.Width > b.X && a.Y < b.Y + b.Height && a.Y + a.Height > b.Y;

    /// <summary>Placement answer: where the construction-size frame goes and a
    /// diagnostic mode string.</summary>
    public readonly record struct Placement(Rect Frame, string Mode);

    private static bool IsValid(Rect r) => r.Width > 0 && r.Height > 0;

    // Keep a card-sized rect fully inside `area`,
    // never skipping the min clamp even if the card is larger than the area.
    private static Rect Clamp(double x, double y, Size card, Rect area)
    {
        // Math.Clamp throws when min exceeds max. Math.Max keeps max at least min, so a card wider
        // than the area pins to the area's left edge. For example, area X=0, width 300 and card
        // 400 give max(0, -100) = 0, so x = 0.
        var cx = Math.Clamp(x, area.X, Math.Max(area.X, area.Right - card.Width));
        var cy = Math.Clamp(y, area.Y, Math.Max(area.Y, area.Bottom - card.Height));
        return new Rect(cx, cy, card.Width, card.Height);
    }

    private static (double x, double y, string suffix)? TryOutsideCandidates(Rect sel, Rect area, Size size)
    {
        foreach (var c in new[]
        {
            (x: sel.Right + ScreenMargin, y: sel.Bottom - size.Height, suffix: "RightBottom"),
            (x: sel.Right - size.Width, y: sel.Bottom + ScreenMargin, suffix: "BelowRight"),
            (x: sel.X - size.Width - ScreenMargin, y: sel.Bottom - size.Height, suffix: "LeftBottom"),
            (x: sel.Right - size.Width, y: sel.Y - size.Height - ScreenMargin, suffix: "AboveRight"),
        })
        {
            // A candidate is rejected, not clamped, unless the whole card fits inside the work
            // area.
            if (c.x < area.X || c.y < area.Y ||
                c.x + size.Width > area.Right || c.y + size.Height > area.Bottom)
                continue;
            // A spot that would still cover the selection is rejected.
            if (Intersects(new Rect(c.x, c.y, size.Width, size.Height), sel)) continue;
            return c;
        }
        return null;
    }
}
