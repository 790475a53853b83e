using System.Runtime.InteropServices;
using System.Text;
using static ThaiGameTranslator.Mac.Services.Document.DocNative;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>CGPathElement.type values (CGPathElementType).</summary>
internal static class CGPathElementType
{
    /// <summary>
    /// These match the numeric values of the CoreGraphics element type that AppendElement switches
    /// on.
    /// </summary>
    public const int MoveToPoint = 0, AddLineToPoint = 1, AddQuadCurveToPoint = 2, AddCurveToPoint = 3, CloseSubpath = 4;
}

internal static partial class MacSvgDocumentWriter
{
    /// <summary>
    /// The callback must be a static UnmanagedCallersOnly method, which AppendElement is.
    /// </summary>
    [DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern unsafe void CGPathApply(IntPtr path, IntPtr info, delegate* unmanaged<nint, nint, void> function);

    /// <summary>SVG path data of a laid paragraph whose top-left corner sits at (x, y) on the page:
    /// every glyph's outline, flipped from CoreText's bottom-up space into SVG's top-down one.</summary>
    private static unsafe string Outline(Laid laid, double x, double y)
    {
        var sb = new StringBuilder();
        // A height of at least 1 keeps the frame rect non-empty, even for a zero-height paragraph.
        var height = Math.Max(1, laid.Height);
        var frame = laid.Text.CreateFrame(0, 0, laid.FrameWidth, height);
        if (frame == IntPtr.Zero) return string.Empty;
        // The handle carries the builder through native code into AppendElement. It is freed in
        // finally, even when a CoreText call throws.
        var handle = GCHandle.Alloc(sb);
        try
        {
            var lines = CTFrameGetLines(frame);
            var count = (int)CFArrayGetCount(lines);
            var origins = new CGPoint[count];
            // A zero-length range asks CoreText for the origins of all lines, measured from the
            // frame's bottom-left.
            CTFrameGetLineOrigins(frame, new CFRange(0, 0), origins);
            var fontKey = Global("kCTFontAttributeName");
            for (var i = 0; i < count; i++)
            {
                var runs = CTLineGetGlyphRuns(CFArrayGetValueAtIndex(lines, i));
                for (nint r = 0; r < CFArrayGetCount(runs); r++)
                {
                    var run = CFArrayGetValueAtIndex(runs, r);
                    var font = CFDictionaryGetValue(CTRunGetAttributes(run), fontKey);
                    var glyphCount = (int)CTRunGetGlyphCount(run);
                    if (font == IntPtr.Zero || glyphCount <= 0) continue;
                    var glyphs = new ushort[glyphCount];
                    var positions = new CGPoint[glyphCount];
                    CTRunGetGlyphs(run, new CFRange(0, 0), glyphs);
                    CTRunGetPositions(run, new CFRange(0, 0), positions);
                    for (var g = 0; g < glyphCount; g++)
                    {
                        // D = -1 flips the glyph; the translation puts its origin on the SVG page.
                        var place = new CGAffineTransform
                        {
                            A = 1, D = -1,
                            Tx = x + origins[i].X + positions[g].X,
                            Ty = y + height - (origins[i].Y + positions[g].Y),
                        };
                        var path = CTFontCreatePathForGlyph(font, glyphs[g], ref place);
                        if (path == IntPtr.Zero) continue;
                        CGPathApply(path, GCHandle.ToIntPtr(handle), &AppendElement);
                        CGPathRelease(path);
                    }
                }
            }
        }
        finally
        {
            handle.Free();
            Release(frame);
        }
        return sb.ToString();
    }
}
