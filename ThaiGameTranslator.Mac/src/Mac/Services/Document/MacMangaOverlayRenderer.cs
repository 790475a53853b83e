using System.Collections.Generic;
using System.Linq;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>
/// A near-white frame that hides the source lettering, with the Thai line
/// autosized to whatever is left of the frame.
///
/// CoreText lays the string out inside a rect, and CoreText knows Thai. We only
/// ever pick a size, then hand the rest to the system. See <see cref="CtText"/>.
/// </summary>
internal static class MacMangaOverlayRenderer
{
    public sealed record RegionLayout(double X, double Y, double Width, double Height,
        double Radius, string Text, double FontSize,
        double TextX, double TextY, double TextWidth, double TextHeight);

    private readonly record struct Box(double X, double Y, double W, double H)
    {
        public double Right => X + W;
        public double Bottom => Y + H;
    }

    private readonly record struct Fit(double Size, double Width, double Height);

    /// <summary>Below this the text stops being readable.</summary>
    private const double MinFontPx = 12.0;

    /// <summary>Returns the redrawn image — filled and lettered — as PNG, or null
    /// when there is nothing to overlay.</summary>
    public static byte[]? RenderOverlay(byte[] imageBytes, IReadOnlyList<DocOcrRegion> regions,
        string fontFamily)
    {
        var targets = Targets(regions);
        if (targets.Count == 0) return null;

        using var bm = MacImageIO.Redraw(imageBytes, overWhite: false);
        var (rgba, stride) = bm.CopyPixels();
        var w = bm.Width;
        var h = bm.Height;

        var layout = LayoutCore(targets, fontFamily, rgba, stride, w, h);
        if (layout.Count == 0) return null;
        var ctx = bm.Context;

        foreach (var p in layout)
        {
            // Flip converts the top-left layout box into the context's coordinates; the same path
            // is used for the fill and then the clip.
            var path = DocNative.CGPathCreateWithRoundedRect(bm.Flip(p.X, p.Y, p.Width, p.Height), p.Radius, p.Radius, System.IntPtr.Zero);
            DocNative.CGContextSaveGState(ctx);
            // Fill is white at about 95% opacity, so the covered lettering is hidden while the art
            // is faintly kept.
            DocNative.CGContextSetRGBFillColor(ctx, 1, 1, 1, 0.9490196078431372);
            DocNative.CGContextAddPath(ctx, path);
            DocNative.CGContextFillPath(ctx);
            // Clip after the fill: a wrapped line's descender must not escape the
            // frame.
            DocNative.CGContextAddPath(ctx, path);
            DocNative.CGContextClip(ctx);
            using var text = CtText.Create(p.Text, fontFamily, p.FontSize, center: true, r: 0, g: 0, b: 0);
            if (text is not null)
            {
                // Two extra pixels of height give the last line's descenders room before the clip
                // cuts them off.
                var tf = bm.Flip(p.TextX, p.TextY, p.TextWidth, p.TextHeight + 2);
                text.Draw(ctx, tf.X, tf.Y, tf.Width, tf.Height, 0);
            }
            // Restoring the saved state drops the clip, so the next bubble is not clipped to this
            // frame.
            DocNative.CGContextRestoreGState(ctx);
            DocNative.CGPathRelease(path);
        }

        return bm.EncodePng();
    }

    /// <summary>The per-bubble frame and solved font size, without drawing. Box
    /// coordinates here are TOP-LEFT; the renderer flips per context.</summary>
    public static List<RegionLayout> Layout(byte[] imageBytes, IReadOnlyList<DocOcrRegion> regions,
        string fontFamily)
    {
        var targets = Targets(regions);
        if (targets.Count == 0) return new List<RegionLayout>();
        using var bm = MacImageIO.Redraw(imageBytes, overWhite: false);
        var (rgba, stride) = bm.CopyPixels();
        return LayoutCore(targets, fontFamily, rgba, stride, bm.Width, bm.Height);
    }

    private static List<DocOcrRegion> Targets(IReadOnlyList<DocOcrRegion> regions) =>
        regions.Where(r => !string.IsNullOrWhiteSpace(r.TranslatedText) &&
                            r.Width > 4 && r.Height > 4).ToList();

    private static List<RegionLayout> LayoutCore(List<DocOcrRegion> targets, string fontFamily,
        byte[] rgba, int stride, int w, int h)
    {
        var result = new List<RegionLayout>(targets.Count);
        foreach (var target in targets)
        {
            // The OCR box is the glyphs, not the inside of the balloon. Pad it
            // first, then grow it further whenever a side is actually bright.
            var pad = System.Math.Max(2, target.Width / 12);
            var padV = System.Math.Max(2, target.Height / 12);
            var frame = Intersect(new Box(target.X - pad, target.Y - padV,
                target.Width + pad * 2, target.Height + padV * 2), new Box(0, 0, w, h));
            // A frame under 6 px on either side, such as a box cut to a sliver by the image edge,
            // gets no overlay.
            if (frame.W < 6 || frame.H < 6) continue;

            var translated = target.TranslatedText.Trim();
            // `inner` is the drawn TEXT frame — inset — not the frame itself.
            // Widen until the line fits or no side can grow any further.
            var inner = InnerOf(frame);
            var fitA = FitText(translated, fontFamily, inner);
            // The guard caps growth at 80 rounds, at most 240 px per side at 3 px a step.
            var guard = 0;
            // Half a pixel of width slack absorbs rounding in the measured line width.
            while ((fitA.Height > inner.H || fitA.Width > inner.W + 0.5) &&
                   guard++ < 80 && TryGrow(ref frame, rgba, stride, w, h))
                fitA = FitText(translated, fontFamily, inner = InnerOf(frame));

            // Corner radius: at most 8, smaller on small frames.
            var inset = System.Math.Min(8.0, System.Math.Min(frame.W, frame.H) / 4);

            // Near-zero area -> leave the box empty rather than draw over the art.
            var usable = InnerOf(frame);
            if (usable.W < 5 || usable.H < 5) continue;

            // The text block is centred vertically; when it overflows it starts at the top instead
            // of above the frame.
            var textY = usable.Y + System.Math.Max(0, (usable.H - fitA.Height) / 2);
            result.Add(new RegionLayout(frame.X, frame.Y, frame.W, frame.H, inset,
                translated, fitA.Size,
                usable.X, textY, usable.W, System.Math.Min(fitA.Height, usable.Bottom - textY)));
        }

        return result;
    }

    /// <summary>Intersection of two boxes, clamped to nothing when they do not touch.</summary>
    private static Box Intersect(Box a, Box b)
    {
        var l = System.Math.Max(a.X, b.X);
        var t = System.Math.Max(a.Y, b.Y);
        var r = System.Math.Min(a.Right, b.Right);
        var bo = System.Math.Min(a.Bottom, b.Bottom);
        return new Box(l, t, System.Math.Max(0, r - l), System.Math.Max(0, bo - t));
    }

    /// <summary>The drawn text frame for a box, inset from the edges. One definition,
    /// so the probe and the Layout coordinates cannot drift.</summary>
    private static Box InnerOf(Box frame)
    {
        // The inset is a twentieth of each side with a 3 px minimum: a 200×60 frame loses 10 px
        // and 3 px per side.
        var ixSide = System.Math.Max(3, frame.W / 20);
        var iySide = System.Math.Max(3, frame.H / 20);
        return new Box(frame.X + ixSide, frame.Y + iySide,
            System.Math.Max(0, frame.W - ixSide * 2), System.Math.Max(0, frame.H - iySide * 2));
    }

    /// <summary>Grow a box outward by one step on every side whose adjoining strip is
    /// still bright, so the Thai can widen instead of the source lettering showing from
    /// under it. Stops at the canvas edge; returns false when no side could grow.</summary>
    private static bool TryGrow(ref Box frame, byte[] rgba, int stride, int w, int h)
    {
        // Each successful side moves out by exactly 3 px; the width or height grows by the same
        // amount.
        const int step = 3;
        var grew = false;
        var nx = frame.X - step;
        // Left and top growth also move X or Y, so the far edge stays put.
        if (nx >= 0 && StripBright(rgba, stride, (int)(nx), (int)frame.Y, step, (int)frame.H))
        { frame = frame with { X = nx, W = frame.W + step }; grew = true; }
        // The right edge is read after the left may have moved, so frame.Right already includes
        // that growth.
        if (frame.Right + step <= w &&
            StripBright(rgba, stride, (int)(frame.Right), (int)frame.Y, step, (int)frame.H))
        { frame = frame with { W = frame.W + step }; grew = true; }
        var ny = frame.Y - step;
        if (ny >= 0 && StripBright(rgba, stride, (int)(frame.X), (int)ny, (int)frame.W, step))
        { frame = frame with { Y = ny, H = frame.H + step }; grew = true; }
        if (frame.Bottom + step <= h &&
            StripBright(rgba, stride, (int)(frame.X), (int)(frame.Bottom), (int)frame.W, step))
        { frame = frame with { H = frame.H + step }; grew = true; }
        return grew;
    }

    /// <summary>True when at least 93% of the pixels of a strip are clearly light
    /// (every channel above 215).</summary>
    private static bool StripBright(byte[] rgba, int stride, int x, int y, int sw, int sh)
    {
        long total = 0, light = 0;
        for (var yy = y; yy < y + sh; yy++)
            for (var xx = x; xx < x + sw; xx++)
            {
                var o = yy * stride + xx * 4;
                // Any pixel outside the buffer makes the whole strip count as not bright, which
                // stops growth at the edge.
                if (o < 0 || o + 2 >= rgba.Length) return false;
                total++;
                if (rgba[o] > 215 && rgba[o + 1] > 215 && rgba[o + 2] > 215) light++;
            }
        // The check uses whole-number arithmetic: 93 light pixels out of 100 pass, 92 do not. An
        // empty strip never passes.
        return total > 0 && light * 100 >= total * 93;
    }

    /// <summary>Largest size that fits the inner frame (down to <see cref="MinFontPx"/>),
    /// else the last size tried with the extent it needed — the caller sees the
    /// overflow and grows the frame.
    ///
    /// CoreText lays the string out inside the frame's width, so wrapping is the
    /// platform's job here; this only chooses a size.</summary>
    private static Fit FitText(string text, string fontFamily, Box inner)
    {
        // Probe at the size that would FILL the frame vertically and walk DOWN.
        var start = System.Math.Clamp(inner.H * 0.9, MinFontPx, 72);
        // If no size is measured, the fallback reports the minimum size at exactly the frame's
        // extent, which reads as a fit.
        var fallback = new Fit(MinFontPx, inner.W, inner.H);

        for (var fontPx = System.Math.Floor(start); fontPx >= MinFontPx; fontPx -= 1)
        {
            using var probe = CtText.Create(text, fontFamily, fontPx, center: true, r: 0, g: 0, b: 0);
            // When the text object cannot be created, the search stops and the last fallback is
            // returned.
            if (probe is null) break;
            var (width, height, visible) = probe.Measure(inner.W);
            fallback = new Fit(fontPx, width, height);
            // A wrap that could not place every character does not fit, even
            // though its own width never exceeds the frame.
            if (height <= inner.H && width <= inner.W + 0.5 && visible >= probe.Length)
                return fallback;
        }

        return fallback;
    }
}
