using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using static ThaiGameTranslator.Mac.Services.Document.DocNative;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>
/// Draws a rebuilt translation into a PDF context. A line whose Thai is set
/// in a font other than Thonburi is drawn glyph by glyph from its outlines.
/// Each outline is cached in a layer, and the real text is laid over the
/// outlines invisibly so that it can still be selected and searched. Every
/// other line is drawn as ordinary text.
/// </summary>
internal sealed class PdfGlyphStamps : IDisposable
{
    private readonly IntPtr _context;
    private IntPtr _invisibleFont;
    private double _invisibleFontSize;

    private readonly Dictionary<string, (IntPtr Layer, CGRect Box)> _stamps = new(StringComparer.Ordinal);
    private readonly Dictionary<IntPtr, (string Key, bool BundledThai)> _fonts = new();
    private readonly HashSet<string> _families = new(StringComparer.Ordinal);

    private const double Pad = 1.0;
    private static readonly char[] LineEnds = { '\n', '\r', '\u2028', '\u2029' };
    private const string ZeroWidthSpace = "\u200B";

    public PdfGlyphStamps(IntPtr pdfContext) => _context = pdfContext;

    public int OutlinedLines { get; private set; }
    public int PlainLines { get; private set; }
    public int StampCount => _stamps.Count;
    public string Families => string.Join(",", _families.OrderBy(f => f, StringComparer.Ordinal));

    /// <summary>Draws the lines that fit and returns the length of the visible string range.</summary>
    public int Draw(CtText text, double x, double yBottom, double width, double height, int start)
    {
        var frame = text.CreateFrame(x, yBottom, width, height, start);
        if (frame == IntPtr.Zero)
            return 0;
        try
        {
            var lines = CTFrameGetLines(frame);
            var count = (int)CFArrayGetCount(lines);
            if (count > 0)
            {
                var origins = new CGPoint[count];
                // A zero-length range asks for the origins of every line in the frame.
                CTFrameGetLineOrigins(frame, new CFRange(0, 0), origins);
                for (var i = 0; i < count; i++)
                {
                    var line = CFArrayGetValueAtIndex(lines, i);
                    // Line origins are relative to the frame, so the frame's position is added to
                    // reach page coordinates.
                    var baselineX = x + origins[i].X;
                    var baselineY = yBottom + origins[i].Y;
                    var range = CTLineGetStringRange(line);
                    var chars = Slice(text.Text, (int)range.Location, (int)range.Length);

                    if (NeedsOutline(line, chars, text.Text))
                        DrawOutlined(line, chars, baselineX, baselineY, text.FontSize);
                    else
                        DrawPlain(line, baselineX, baselineY);
                }
            }

            // The visible range length lets the caller continue the next page from start plus this
            // value.
            return (int)CTFrameGetVisibleStringRange(frame).Length;
        }
        finally
        {
            Release(frame);
        }
    }

    private static string Slice(string s, int start, int length)
    {
        // An out-of-range start or empty length yields an empty string instead of throwing; a
        // length running past the end is clipped.
        if (start < 0 || start >= s.Length || length <= 0)
            return string.Empty;
        return s.Substring(start, Math.Min(length, s.Length - start));
    }

    private static bool HasThai(string s)
    {
        foreach (var c in s)
            if (c is >= '\u0E00' and <= '\u0E7F')
                return true;
        return false;
    }

    private unsafe bool NeedsOutline(IntPtr line, string chars, string all)
    {
        // A line without Thai is drawn as it is
        if (!HasThai(chars))
            return false;

        var runs = CTLineGetGlyphRuns(line);
        var fontKey = Global("kCTFontAttributeName");
        var count = CFArrayGetCount(runs);
        for (nint i = 0; i < count; i++)
        {
            var run = CFArrayGetValueAtIndex(runs, i);
            var range = CTRunGetStringRange(run);
            if (!HasThai(Slice(all, (int)range.Location, (int)range.Length)))
                continue;

            // Only runs that themselves hold Thai decide the path, so Latin text in another font
            // on a Thai line does not force outlining.
            var font = CFDictionaryGetValue(CTRunGetAttributes(run), fontKey);
            // A font that cannot be read errs toward the plain path
            if (font != IntPtr.Zero && !FontInfo(font).BundledThai)
                return true;
        }

        return false;
    }

    private void DrawPlain(IntPtr line, double ox, double oy)
    {
        PlainLines++;
        CGContextSetTextMatrix(_context, CGAffineTransform.Identity);
        CGContextSetTextPosition(_context, ox, oy);
        CTLineDraw(line, _context);
    }

    private unsafe void DrawOutlined(IntPtr line, string chars, double ox, double oy, double fontSize)
    {
        OutlinedLines++;

        var runs = CTLineGetGlyphRuns(line);
        var fontKey = Global("kCTFontAttributeName");
        var runCount = CFArrayGetCount(runs);
        for (nint r = 0; r < runCount; r++)
        {
            var run = CFArrayGetValueAtIndex(runs, r);
            var font = CFDictionaryGetValue(CTRunGetAttributes(run), fontKey);
            if (font == IntPtr.Zero)
                continue;

            var count = (int)CTRunGetGlyphCount(run);
            if (count <= 0)
                continue;

            var glyphs = new ushort[count];
            var positions = new CGPoint[count];
            CTRunGetGlyphs(run, new CFRange(0, 0), glyphs);
            CTRunGetPositions(run, new CFRange(0, 0), positions);

            var info = FontInfo(font);
            for (var i = 0; i < count; i++)
            {
                // Stamps are keyed per font and glyph, so a repeated glyph on any page draws the
                // same cached layer.
                var (layer, box) = Stamp(font, info.Key, glyphs[i]);
                if (layer == IntPtr.Zero)
                    continue;

                CGContextDrawLayerAtPoint(_context, new CGPoint
                {
                    X = ox + positions[i].X + box.X,
                    Y = oy + positions[i].Y + box.Y,
                }, layer);
            }
        }

        // The invisible copy is drawn after the outlines so the selectable text covers the stamps.
        DrawInvisible(line, chars, ox, oy, fontSize);
    }

    /// <summary>
    /// The outline once per glyph, keyed by font and glyph id. A glyph without
    /// ink is cached as an empty stamp so it is not measured again.
    /// </summary>
    private (IntPtr Layer, CGRect Box) Stamp(IntPtr font, string fontKey, ushort glyph)
    {
        // The font key already holds PostScript name and point size, so the same glyph id at two
        // sizes gets two stamps.
        var key = fontKey + "#" + glyph;
        if (_stamps.TryGetValue(key, out var found))
            return found;

        var ids = new[] { glyph };
        var rects = new CGRect[1];
        var ink = CTFontGetBoundingRectsForGlyphs(font, 0, ids, rects, 1);

        (IntPtr Layer, CGRect Box) stamp = default;
        if (ink.Width > 0 && ink.Height > 0)
        {
            var size = new CGSize(Math.Ceiling(ink.Width) + 2, Math.Ceiling(ink.Height) + 2);
            var layer = CGLayerCreateWithContext(_context, size, IntPtr.Zero);
            if (layer != IntPtr.Zero)
            {
                var draw = CGLayerGetContext(layer);
                // The path is shifted by the ink origin plus Pad so the glyph's lower-left ink
                // corner lands one unit inside the layer; the extra 2 in the size leaves one unit
                // of margin on each side.
                var move = new CGAffineTransform { A = 1, D = 1, Tx = -ink.X + Pad, Ty = -ink.Y + Pad };
                var path = CTFontCreatePathForGlyph(font, glyph, ref move);
                if (path != IntPtr.Zero)
                {
                    CGContextAddPath(draw, path);
                    CGContextFillPath(draw);
                    CGPathRelease(path);
                }

                // The box records where the layer's origin sits relative to the glyph origin, so
                // drawing at position plus box.X and box.Y puts the ink back in place. For ink at
                // X 0.4 and width 5.2, the layer is 8 wide and its origin sits at -0.6.
                stamp = (layer, new CGRect(ink.X - Pad, ink.Y - Pad, size.Width, size.Height));
            }
        }

        // Failed or inkless glyphs are stored as a zero layer too, so a space or a layer that
        // could not be made is tried only once.
        _stamps[key] = stamp;
        return stamp;
    }

    /// <summary>
    /// The real text, drawn invisibly and stretched over the width of the
    /// outlined line. Without it there is nothing to select or search: the
    /// stamps carry no text at all.
    ///
    /// Drawing mode 3 neither fills nor strokes, and the text is set in
    /// Thonburi at the line's font size. The horizontal scale is the ratio of
    /// the visible line's width to the invisible line's, both without
    /// trailing whitespace, and falls back to one when either is not positive.
    /// </summary>
    private void DrawInvisible(IntPtr visibleLine, string chars, double ox, double oy, double fontSize)
    {
        // Zero-width spaces are removed and trailing line breaks trimmed so the searchable text
        // matches what the reader sees and ends on the line.
        var text = chars.Replace(ZeroWidthSpace, string.Empty).TrimEnd(LineEnds);
        if (text.Length == 0)
            return;

        var font = InvisibleFont(fontSize);
        if (font == IntPtr.Zero)
            return;

        var cfText = CfString(text);
        var keys = new[] { Global("kCTFontAttributeName") };
        var vals = new[] { font };
        var attrs = Dictionary(keys, vals);
        var astr = attrs == IntPtr.Zero ? IntPtr.Zero : CFAttributedStringCreate(IntPtr.Zero, cfText, attrs);
        var built = astr == IntPtr.Zero ? IntPtr.Zero : CTLineCreateWithAttributedString(astr);
        try
        {
            if (built == IntPtr.Zero)
                return;

            // Trailing whitespace is left out of both widths so stretching aligns the inked part
            // of the line rather than spaces at its end.
            var want = CTLineGetTypographicBounds(visibleLine, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)
                       - CTLineGetTrailingWhitespaceWidth(visibleLine);
            var have = CTLineGetTypographicBounds(built, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero)
                       - CTLineGetTrailingWhitespaceWidth(built);
            // A scale of one is used when either width is zero or negative, which avoids a
            // division by zero or a mirrored line.
            var scale = want > 0 && have > 0 ? want / have : 1;

            // Drawing mode and text matrix are saved and restored so the next plain line is not
            // drawn invisible or stretched.
            CGContextSaveGState(_context);
            CGContextSetTextDrawingMode(_context, 3);
            // Only the horizontal axis is scaled; the vertical stays at one so the invisible text
            // keeps the line's height.
            CGContextSetTextMatrix(_context, new CGAffineTransform { A = scale, D = 1 });
            CGContextSetTextPosition(_context, ox, oy);
            CTLineDraw(built, _context);
            CGContextRestoreGState(_context);
        }
        finally
        {
            Release(built);
            Release(astr);
            Release(attrs);
            Release(cfText);
        }
    }

    /// <summary>
    /// Thonburi at the requested size, kept until a different size is asked for.
    /// </summary>
    private nint InvisibleFont(double size)
    {
        // The cached font is reused when the size differs by less than 0.001, so tiny floating
        // differences do not rebuild it.
        if (_invisibleFont != IntPtr.Zero && Math.Abs(_invisibleFontSize - size) < 0.001)
            return _invisibleFont;

        // The old font is released before the new one replaces it; a failed creation leaves the
        // field zero and the next call tries again.
        Release(_invisibleFont);
        _invisibleFont = MacDocFonts.CreateFont("Thonburi", size);
        _invisibleFontSize = size;
        return _invisibleFont;
    }

    private (string Key, bool BundledThai) FontInfo(IntPtr font)
    {
        if (_fonts.TryGetValue(font, out var found))
            return found;

        var nameRef = CTFontCopyPostScriptName(font);
        var familyRef = CTFontCopyFamilyName(font);
        try
        {
            var name = FromCfString(nameRef) ?? "?";
            var family = FromCfString(familyRef) ?? string.Empty;
            // Every family seen is recorded, including an empty name when the family cannot be
            // read.
            _families.Add(family);

            // Point size is part of the key because one line can hold runs
            // of different sizes, each with its own ink shape. The family
            // test ignores case.
            found = (name + "@" + CTFontGetSize(font).ToString("R", CultureInfo.InvariantCulture),
                family.Equals("Thonburi", StringComparison.OrdinalIgnoreCase));
        }
        finally
        {
            Release(nameRef);
            Release(familyRef);
        }

        // The font is retained because its pointer is the dictionary key; were it freed and its
        // address reused by another font, the lookup would return the wrong name and size. Dispose
        // balances this retain.
        CFRetain(font);
        _fonts[font] = found;
        return found;
    }

    public void Dispose()
    {
        foreach (var (layer, _) in _stamps.Values)
            if (layer != IntPtr.Zero)
                CGLayerRelease(layer);
        _stamps.Clear();

        // Each font key was retained once when first cached, so one release per key evens the
        // count.
        foreach (var font in _fonts.Keys)
            CFRelease(font);
        _fonts.Clear();

        Release(_invisibleFont);
        _invisibleFont = IntPtr.Zero;
    }

#region CoreGraphics / CoreText

    private const string CoreGraphicsLib = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreTextLib = "/System/Library/Frameworks/CoreText.framework/CoreText";

    [DllImport(CoreTextLib, EntryPoint = "CTLineGetStringRange")]
    private static extern CFRange CTLineGetStringRange(IntPtr line);

    [DllImport(CoreTextLib, EntryPoint = "CTRunGetStringRange")]
    private static extern CFRange CTRunGetStringRange(IntPtr run);

    [DllImport(CoreTextLib, EntryPoint = "CTLineDraw")]
    private static extern void CTLineDraw(IntPtr line, IntPtr context);

    [DllImport(CoreTextLib, EntryPoint = "CTLineCreateWithAttributedString")]
    private static extern IntPtr CTLineCreateWithAttributedString(IntPtr attributedString);

    // Out parameters are passed as IntPtr so callers can pass IntPtr.Zero
    [DllImport(CoreTextLib, EntryPoint = "CTLineGetTypographicBounds")]
    private static extern double CTLineGetTypographicBounds(IntPtr line, IntPtr ascent, IntPtr descent, IntPtr leading);

    [DllImport(CoreTextLib, EntryPoint = "CTLineGetTrailingWhitespaceWidth")]
    private static extern double CTLineGetTrailingWhitespaceWidth(IntPtr line);

    [DllImport(CoreTextLib, EntryPoint = "CTFontGetBoundingRectsForGlyphs")]
    private static extern CGRect CTFontGetBoundingRectsForGlyphs(
        IntPtr font, uint orientation, ushort[] glyphs, [Out] CGRect[] rects, IntPtr count);

    [DllImport(CoreTextLib, EntryPoint = "CTFontCopyPostScriptName")]
    private static extern IntPtr CTFontCopyPostScriptName(IntPtr font);

    [DllImport(CoreTextLib, EntryPoint = "CTFontGetSize")]
    private static extern double CTFontGetSize(IntPtr font);

    [DllImport(CoreGraphicsLib, EntryPoint = "CGContextSetTextDrawingMode")]
    private static extern void CGContextSetTextDrawingMode(IntPtr context, int mode);

    [DllImport(CoreGraphicsLib, EntryPoint = "CGContextSetTextPosition")]
    private static extern void CGContextSetTextPosition(IntPtr context, double x, double y);

    [DllImport(CoreGraphicsLib, EntryPoint = "CGLayerCreateWithContext")]
    private static extern IntPtr CGLayerCreateWithContext(IntPtr context, CGSize size, IntPtr auxiliaryInfo);

    [DllImport(CoreGraphicsLib, EntryPoint = "CGLayerGetContext")]
    private static extern IntPtr CGLayerGetContext(IntPtr layer);

    [DllImport(CoreGraphicsLib, EntryPoint = "CGContextDrawLayerAtPoint")]
    private static extern void CGContextDrawLayerAtPoint(IntPtr context, CGPoint point, IntPtr layer);

    [DllImport(CoreGraphicsLib, EntryPoint = "CGLayerRelease")]
    private static extern void CGLayerRelease(IntPtr layer);
#endregion
}
