/*
 * Wraps text in Core Text objects so it can be measured and drawn into a Core Graphics context,
 * usually a PDF page. CtText.Create builds an attributed string from a font, an sRGB colour and a
 * paragraph style, then makes a framesetter from it. Callers use Measure to find how much text
 * fits a box, then Draw or CreateFrame to lay the text out from a start index, and finally call
 * Dispose. DocNative holds the P/Invoke entry points for CoreFoundation, CoreGraphics, ImageIO and
 * CoreText. It also has helpers that build and read CF strings, numbers, dictionaries, URLs and
 * data, and a lock-guarded cache of exported framework constants.
 */
using System.Runtime.InteropServices;
using ThaiGameTranslator.Mac.Services.Overlay;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>
/// One attributed-string + framesetter: measure first if the caller needs to know
/// how tall the paragraph is before placing it (vector text reflow needs this), then
/// draw at whatever frame the layout chose.
/// </summary>
internal sealed class CtText : IDisposable
{
    /// <summary>
    /// Owned Core Text attributed string, kept alive for the object's lifetime and released in
    /// Dispose.
    /// </summary>
    private readonly IntPtr _attributed;
    public IntPtr Framesetter { get; }
    /// <summary>
    /// Length is taken from the break-augmented string, not the caller's input, so every start and
    /// length passed to Measure, Draw and CreateFrame indexes that longer string.
    /// </summary>
    public int Length { get; }
    public double FontSize { get; }
    public string Text { get; }

    /// <summary>
    /// Takes ownership of both handles; nothing else releases them.
    /// </summary>
    private CtText(IntPtr attributed, IntPtr framesetter, string text, double fontSize)
    {
        _attributed = attributed;
        Framesetter = framesetter;
        Text = text;
        Length = text.Length;
        FontSize = fontSize;
    }

    /// <summary>
    /// Returns null for null or empty text or when any native object fails to build. The default
    /// colour components give opaque black.
    /// </summary>
    public static CtText? Create(string text, string fontFamily, double fontSize,
        bool center = false, double r = 0, double g = 0, double b = 0)
    {
        // Empty text is rejected here because an empty attributed string would give the
        // framesetter nothing to lay out.
        if (string.IsNullOrEmpty(text)) return null;
        // Insert the overlay's Thai break opportunities so the text wraps at the
        // same spots as on screen.
        var breakable = ThaiTextBreaks.InsertBreakOpportunities(text);
        var font = MacDocFonts.CreateFont(fontFamily, fontSize);
        var color = DocNative.CGColorCreateSRGB(r, g, b, 1);
        var paragraph = CreateParagraphStyle(center);
        var str = DocNative.CfString(breakable);
        // These cached framework globals are not owned, so the finally block never releases them.
        var keys = DocNative.Global("kCTFontAttributeName");
        var colorKey = DocNative.Global("kCTForegroundColorAttributeName");
        var paragraphKey = DocNative.Global("kCTParagraphStyleAttributeName");
        // Declared outside the try so the finally block can release it even after an early return.
        IntPtr attrs = IntPtr.Zero;
        try
        {
            // Dictionary yields Zero if any key or value is Zero, so a missing global or a failed
            // font, colour or style ends here as a null result.
            attrs = DocNative.Dictionary(new[] { keys, colorKey, paragraphKey }, new[] { font, color, paragraph });
            if (attrs == IntPtr.Zero) return null;
            // The dictionary uses CFType callbacks and retains its contents, so the finally block
            // can drop the local references to the string, font, colour and style.
            var attributed = DocNative.CFAttributedStringCreate(IntPtr.Zero, str, attrs);
            if (attributed == IntPtr.Zero) return null;
            var framesetter = DocNative.CTFramesetterCreateWithAttributedString(attributed);
            // No CtText will own the attributed string on this path, so it is released here before
            // returning.
            if (framesetter == IntPtr.Zero) { DocNative.CFRelease(attributed); return null; }
            // On success both handles pass to the new instance; the temporaries are still released
            // by the finally block.
            return new CtText(attributed, framesetter, breakable, fontSize);
        }
        finally
        {
            // Runs on every exit path; Release skips Zero handles, so partly failed setups are
            // cleaned up without extra checks.
            DocNative.Release(attrs);
            DocNative.Release(str);
            DocNative.Release(paragraph);
            // Colours go through CGColorRelease instead of the shared Release helper, so the Zero
            // check is written out here.
            if (color != IntPtr.Zero) DocNative.CGColorRelease(color);
            DocNative.Release(font);
        }
    }

    /// <summary>Alignment only: left, or centred when asked.</summary>
    private static unsafe IntPtr CreateParagraphStyle(bool center)
    {
        // The alignment value is one byte, which matches the ValueSize of 1 below.
        byte align = center ? DocNative.kCTTextAlignmentCenter : DocNative.kCTTextAlignmentLeft;
        // Value points at the stack local align, so the style must be created inside this method
        // while align is still in scope.
        var setting = new CTParagraphStyleSetting
        {
            Spec = DocNative.kCTParagraphStyleSpecifierAlignment,
            ValueSize = (nuint)1,
            Value = (IntPtr)(&align),
        };
        // The caller owns the returned style; Create releases it once the attribute dictionary
        // holds its own reference.
        return DocNative.CTParagraphStyleCreate(new[] { setting }, 1);
    }

    /// <summary>Natural size for a width, and how many characters that block holds if
    /// capped at <paramref name="maxHeight"/>.</summary>
    public (double width, double height, int rendered) Measure(double width, double maxHeight = 1e7,
        int start = 0, int length = 0)
    {
        // A range length of 0 means from start to the end of the text. Width is clamped to at
        // least 1, and the default maxHeight of 1e7 makes the height practically unbounded.
        // fit.Length counts the characters that fit, so a caller filling a box 50 high can call
        // Measure(w, 50, start) and continue the next box at start + rendered.
        CGSize size = DocNative.CTFramesetterSuggestFrameSizeWithConstraints(
            Framesetter, new CFRange(start, length), IntPtr.Zero,
            new CGSize(Math.Max(1, width), maxHeight), out CFRange fit);
        return (size.Width, size.Height, (int)fit.Length);
    }

    /// <summary>Draws into the currently active PDF page with an identity text matrix;
    /// returns characters actually drawn.</summary>
    public int Draw(IntPtr context, double x, double yBottom, double width, double height, int start = 0)
    {
        // Core Graphics places the origin at the bottom-left, so the rectangle starts at yBottom;
        // both sides are clamped to at least 1 so the path is never empty.
        IntPtr path = DocNative.CGPathCreateWithRect(new CGRect(x, yBottom, Math.Max(1, width), Math.Max(1, height)), IntPtr.Zero);
        // A zero range length lets the frame take as much text from start as fits the rectangle.
        IntPtr frame = DocNative.CTFramesetterCreateFrame(Framesetter, new CFRange(start, 0), path, IntPtr.Zero);
        try
        {
            // If the frame could not be built, nothing is drawn and the finally block still
            // releases the path.
            if (frame == IntPtr.Zero) return 0;
            // Resets any text matrix left on the context, which would otherwise skew or move the
            // glyphs Core Text draws.
            DocNative.CGContextSetTextMatrix(context, CGAffineTransform.Identity);
            DocNative.CTFrameDraw(frame, context);
            // The visible range length is the count of characters that fitted, so overflow can be
            // drawn into another box starting at start plus this value.
            return (int)DocNative.CTFrameGetVisibleStringRange(frame).Length;
        }
        finally { DocNative.Release(frame); DocNative.CGPathRelease(path); }
    }

    /// <summary>
    /// Lays out the same frame as Draw but does not draw it; the caller owns the returned frame,
    /// which may be Zero, and must release it.
    /// </summary>
    public IntPtr CreateFrame(double x, double yBottom, double width, double height, int start = 0)
    {
        IntPtr path = DocNative.CGPathCreateWithRect(new CGRect(x, yBottom, Math.Max(1, width), Math.Max(1, height)), IntPtr.Zero);
        try { return DocNative.CTFramesetterCreateFrame(Framesetter, new CFRange(start, 0), path, IntPtr.Zero); }
        finally { DocNative.CGPathRelease(path); }
    }

    /// <summary>
    /// Releases the framesetter before the attributed string it was built from. The handles are not
    /// cleared afterwards, so call this only once.
    /// </summary>
    public void Dispose() { DocNative.Release(Framesetter); DocNative.Release(_attributed); }
}

/// <summary>
/// Field order and double-sized fields follow the native 64-bit CGRect, CGSize and CFRange layouts,
/// which the P/Invoke calls pass by value.
/// </summary>
internal struct CGRect { public double X, Y, Width, Height; public CGRect(double x, double y, double width, double height) { X = x; Y = y; Width = width; Height = height; } }
internal struct CGSize { public double Width, Height; public CGSize(double width, double height) { Width = width; Height = height; } }
internal struct CFRange { public nint Location, Length; public CFRange(nint location, nint length) { Location = location; Length = length; } }
internal struct CGAffineTransform
{
    public double A, B, C, D, Tx, Ty;
    /// <summary>
    /// Fields left unset default to 0, giving the matrix [1 0 0 1 0 0], which leaves coordinates
    /// unchanged.
    /// </summary>
    public static CGAffineTransform Identity => new() { A = 1, D = 1 };
}

/// <summary>
/// Native bindings and small CF helpers shared by the document services; handles returned by the
/// Create and Copy functions belong to the caller.
/// </summary>
internal static class DocNative
{
    /// <summary>
    /// Absolute framework paths let DllImport and NativeLibrary load the system frameworks
    /// directly.
    /// </summary>
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string ImageIO = "/System/Library/Frameworks/ImageIO.framework/ImageIO";
    private const string CoreText = "/System/Library/Frameworks/CoreText.framework/CoreText";
    /// <summary>
    /// Gate serialises every read and write of Globals.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly Dictionary<string, IntPtr> Globals = new(StringComparer.Ordinal);

    /// <summary>
    /// Constant values passed straight to the native APIs; they must equal the frameworks' own
    /// values.
    /// </summary>
    public const nint kCFNumberIntType = 9, kCFNumberDoubleType = 13;
    public const uint kCGImageAlphaPremultipliedLast = 1, kCGImageAlphaNoneSkipLast = 5;
    public const uint kCGBitmapByteOrder32Big = 16384;
    public const int kCGPDFMediaBox = 0, kCGPDFCropBox = 1;
    public const int kCGInterpolationHigh = 3;
    public const uint kCTParagraphStyleSpecifierAlignment = 0;
    /// <summary>
    /// Single-byte alignment values used by CreateParagraphStyle.
    /// </summary>
    public const byte kCTTextAlignmentLeft = 0, kCTTextAlignmentCenter = 2;
    public const int kCTFontManagerScopeProcess = 1;

    [DllImport(CoreFoundation)] public static extern void CFRelease(IntPtr cf);
    [DllImport(CoreFoundation)] public static extern IntPtr CFRetain(IntPtr cf);
    [DllImport(CoreFoundation)] public static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, nint length);
    [DllImport(CoreFoundation)] public static extern IntPtr CFDataCreateMutable(IntPtr allocator, nint capacity);
    [DllImport(CoreFoundation)] public static extern nint CFDataGetLength(IntPtr data);
    [DllImport(CoreFoundation)] public static extern IntPtr CFDataGetBytePtr(IntPtr data);
    /// <summary>
    /// Unicode marshalling passes the string as UTF-16, the unit this function counts in numChars.
    /// </summary>
    [DllImport(CoreFoundation, CharSet = CharSet.Unicode)] public static extern IntPtr CFStringCreateWithCharacters(IntPtr allocator, string chars, nint numChars);
    [DllImport(CoreFoundation)] public static extern nint CFStringGetLength(IntPtr str);
    /// <summary>
    /// [Out] copies the filled characters back into the managed buffer.
    /// </summary>
    [DllImport(CoreFoundation, CharSet = CharSet.Unicode)] public static extern void CFStringGetCharacters(IntPtr str, CFRange range, [Out] char[] buffer);
    [DllImport(CoreFoundation)] public static extern IntPtr CFNumberCreate(IntPtr allocator, nint type, ref double value);
    [DllImport(CoreFoundation)] public static extern IntPtr CFNumberCreate(IntPtr allocator, nint type, ref int value);
    [DllImport(CoreFoundation)] public static extern IntPtr CFAttributedStringCreate(IntPtr allocator, IntPtr str, IntPtr attributes);
    [DllImport(CoreFoundation)] public static extern nint CFArrayGetCount(IntPtr array);
    [DllImport(CoreFoundation)] public static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, nint index);
    [DllImport(CoreFoundation)] public static extern IntPtr CFDictionaryGetValue(IntPtr dict, IntPtr key);
    [DllImport(CoreFoundation, CharSet = CharSet.Ansi)] public static extern IntPtr CFURLCreateFromFileSystemRepresentation(IntPtr allocator, byte[] buffer, nint length, byte isDirectory);

    [DllImport(CoreGraphics)] public static extern IntPtr CGColorSpaceCreateDeviceRGB();
    [DllImport(CoreGraphics)] public static extern void CGColorSpaceRelease(IntPtr space);
    [DllImport(CoreGraphics)] public static extern IntPtr CGBitmapContextCreate(IntPtr data, nint width, nint height, nint bitsPerComponent, nint bytesPerRow, IntPtr space, uint bitmapInfo);
    [DllImport(CoreGraphics)] public static extern IntPtr CGBitmapContextCreateImage(IntPtr context);
    [DllImport(CoreGraphics)] public static extern IntPtr CGBitmapContextGetData(IntPtr context);
    [DllImport(CoreGraphics)] public static extern nint CGBitmapContextGetBytesPerRow(IntPtr context);
    [DllImport(CoreGraphics)] public static extern void CGContextRelease(IntPtr context);
    [DllImport(CoreGraphics)] public static extern void CGContextSaveGState(IntPtr context);
    [DllImport(CoreGraphics)] public static extern void CGContextRestoreGState(IntPtr context);
    [DllImport(CoreGraphics)] public static extern void CGContextSetRGBFillColor(IntPtr context, double r, double g, double b, double a);
    [DllImport(CoreGraphics)] public static extern void CGContextFillRect(IntPtr context, CGRect rect);
    [DllImport(CoreGraphics)] public static extern void CGContextAddPath(IntPtr context, IntPtr path);
    [DllImport(CoreGraphics)] public static extern void CGContextFillPath(IntPtr context);
    [DllImport(CoreGraphics)] public static extern void CGContextClip(IntPtr context);
    [DllImport(CoreGraphics)] public static extern void CGContextDrawImage(IntPtr context, CGRect rect, IntPtr image);
    [DllImport(CoreGraphics)] public static extern void CGContextConcatCTM(IntPtr context, CGAffineTransform transform);
    [DllImport(CoreGraphics)] public static extern void CGContextTranslateCTM(IntPtr context, double tx, double ty);
    [DllImport(CoreGraphics)] public static extern void CGContextScaleCTM(IntPtr context, double sx, double sy);
    [DllImport(CoreGraphics)] public static extern void CGContextSetInterpolationQuality(IntPtr context, int quality);
    [DllImport(CoreGraphics)] public static extern void CGContextSetTextMatrix(IntPtr context, CGAffineTransform transform);
    [DllImport(CoreGraphics)] public static extern void CGContextSetShouldAntialias(IntPtr context, byte value);
    [DllImport(CoreGraphics)] public static extern nint CGImageGetWidth(IntPtr image);
    [DllImport(CoreGraphics)] public static extern nint CGImageGetHeight(IntPtr image);
    [DllImport(CoreGraphics)] public static extern void CGImageRelease(IntPtr image);
    [DllImport(CoreGraphics)] public static extern IntPtr CGPathCreateWithRect(CGRect rect, IntPtr transform);
    [DllImport(CoreGraphics)] public static extern IntPtr CGPathCreateWithRoundedRect(CGRect rect, double cornerWidth, double cornerHeight, IntPtr transform);
    [DllImport(CoreGraphics)] public static extern void CGPathRelease(IntPtr path);
    [DllImport(CoreGraphics)] public static extern IntPtr CGColorCreateSRGB(double r, double g, double b, double a);
    [DllImport(CoreGraphics)] public static extern void CGColorRelease(IntPtr color);
    [DllImport(CoreGraphics)] public static extern IntPtr CGPDFDocumentCreateWithURL(IntPtr url);
    [DllImport(CoreGraphics)] public static extern void CGPDFDocumentRelease(IntPtr document);
    [DllImport(CoreGraphics)] public static extern nint CGPDFDocumentGetNumberOfPages(IntPtr document);
    [DllImport(CoreGraphics)] public static extern IntPtr CGPDFDocumentGetPage(IntPtr document, nint pageNumber);
    [DllImport(CoreGraphics)] public static extern CGRect CGPDFPageGetBoxRect(IntPtr page, int box);
    [DllImport(CoreGraphics)] public static extern int CGPDFPageGetRotationAngle(IntPtr page);
    [DllImport(CoreGraphics)] public static extern CGAffineTransform CGPDFPageGetDrawingTransform(IntPtr page, int box, CGRect rect, int rotate, byte preserveAspectRatio);
    [DllImport(CoreGraphics)] public static extern void CGContextDrawPDFPage(IntPtr context, IntPtr page);
    /// <summary>
    /// The media box is passed by reference, as the native function takes a pointer to it.
    /// </summary>
    [DllImport(CoreGraphics)] public static extern IntPtr CGPDFContextCreateWithURL(IntPtr url, ref CGRect mediaBox, IntPtr auxiliaryInfo);
    [DllImport(CoreGraphics)] public static extern void CGPDFContextBeginPage(IntPtr context, IntPtr pageInfo);
    [DllImport(CoreGraphics)] public static extern void CGPDFContextEndPage(IntPtr context);
    [DllImport(CoreGraphics)] public static extern void CGPDFContextClose(IntPtr context);

    [DllImport(ImageIO)] public static extern IntPtr CGImageSourceCreateWithData(IntPtr data, IntPtr options);
    [DllImport(ImageIO)] public static extern IntPtr CGImageSourceCreateImageAtIndex(IntPtr source, nint index, IntPtr options);
    [DllImport(ImageIO)] public static extern IntPtr CGImageSourceCreateThumbnailAtIndex(IntPtr source, nint index, IntPtr options);
    [DllImport(ImageIO)] public static extern nint CGImageSourceGetCount(IntPtr source);
    [DllImport(ImageIO)] public static extern IntPtr CGImageDestinationCreateWithData(IntPtr data, IntPtr type, nint count, IntPtr options);
    [DllImport(ImageIO)] public static extern void CGImageDestinationAddImage(IntPtr destination, IntPtr image, IntPtr properties);
    [DllImport(ImageIO)] public static extern byte CGImageDestinationFinalize(IntPtr destination);

    [DllImport(CoreText)] public static extern IntPtr CTFontCreateWithName(IntPtr name, double size, IntPtr matrix);
    [DllImport(CoreText)] public static extern IntPtr CTFontCreateWithFontDescriptor(IntPtr descriptor, double size, IntPtr matrix);
    [DllImport(CoreText)] public static extern IntPtr CTFontCopyFamilyName(IntPtr font);
    [DllImport(CoreText, CharSet = CharSet.Unicode)] public static extern byte CTFontGetGlyphsForCharacters(IntPtr font, char[] characters, [Out] ushort[] glyphs, nint count);
    [DllImport(CoreText)] public static extern IntPtr CTFontCreatePathForGlyph(IntPtr font, ushort glyph, ref CGAffineTransform matrix);
    [DllImport(CoreText)] public static extern IntPtr CTFramesetterCreateWithAttributedString(IntPtr attributedString);
    [DllImport(CoreText)] public static extern CGSize CTFramesetterSuggestFrameSizeWithConstraints(IntPtr framesetter, CFRange stringRange, IntPtr frameAttributes, CGSize constraints, out CFRange fitRange);
    [DllImport(CoreText)] public static extern IntPtr CTFramesetterCreateFrame(IntPtr framesetter, CFRange stringRange, IntPtr path, IntPtr frameAttributes);
    [DllImport(CoreText)] public static extern void CTFrameDraw(IntPtr frame, IntPtr context);
    [DllImport(CoreText)] public static extern CFRange CTFrameGetVisibleStringRange(IntPtr frame);
    [DllImport(CoreText)] public static extern IntPtr CTFrameGetLines(IntPtr frame);
    [DllImport(CoreText)] public static extern void CTFrameGetLineOrigins(IntPtr frame, CFRange range, [Out] CGPoint[] origins);
    [DllImport(CoreText)] public static extern IntPtr CTLineGetGlyphRuns(IntPtr line);
    [DllImport(CoreText)] public static extern nint CTRunGetGlyphCount(IntPtr run);
    [DllImport(CoreText)] public static extern void CTRunGetGlyphs(IntPtr run, CFRange range, [Out] ushort[] buffer);
    [DllImport(CoreText)] public static extern void CTRunGetPositions(IntPtr run, CFRange range, [Out] CGPoint[] buffer);
    [DllImport(CoreText)] public static extern IntPtr CTRunGetAttributes(IntPtr run);
    [DllImport(CoreText)] public static extern IntPtr CTParagraphStyleCreate(CTParagraphStyleSetting[] settings, nuint settingCount);
    [DllImport(CoreText)] public static extern byte CTFontManagerRegisterFontsForURL(IntPtr fontUrl, int scope, out IntPtr error);
    [DllImport(CoreText)] public static extern IntPtr CTFontManagerCreateFontDescriptorsFromURL(IntPtr fileUrl);
    [DllImport(CoreText)] public static extern IntPtr CTFontManagerCopyAvailableFontFamilyNames();

    /// <summary>
    /// Resolves an exported framework constant, such as a Core Text attribute key, to the object it
    /// points to. It searches the frameworks in a fixed order and the first export found wins.
    /// Results are cached by exact symbol name, misses included, and the returned pointer is not
    /// owned, so callers never release it.
    /// </summary>
    public static IntPtr Global(string symbol)
    {
        lock (Gate)
        {
            if (Globals.TryGetValue(symbol, out var cached)) return cached;
            foreach (var library in new[] { CoreText, ImageIO, CoreGraphics, CoreFoundation })
            {
                // A framework that fails to load is skipped and the search continues with the next
                // one.
                if (!NativeLibrary.TryLoad(library, out var handle)) continue;
                if (!NativeLibrary.TryGetExport(handle, symbol, out var address) || address == IntPtr.Zero) continue;
                // The export is the address of the global; the object is stored there.
                var value = Marshal.ReadIntPtr(address);
                Globals[symbol] = value;
                return value;
            }
            // The miss is cached as Zero, so later lookups of the same symbol return at once
            // without loading any framework.
            Globals[symbol] = IntPtr.Zero;
            return IntPtr.Zero;
        }
    }

    /// <summary>
    /// Length is counted in UTF-16 units, matching CFStringCreateWithCharacters; the caller owns
    /// and releases the result.
    /// </summary>
    public static IntPtr CfString(string value) => CFStringCreateWithCharacters(IntPtr.Zero, value, value.Length);
    /// <summary>
    /// Zero gives null and a zero-length string gives an empty string; otherwise every UTF-16 unit
    /// is copied. The input is not released here.
    /// </summary>
    public static string? FromCfString(IntPtr str)
    {
        if (str == IntPtr.Zero) return null;
        nint length = CFStringGetLength(str);
        if (length <= 0) return string.Empty;
        char[] chars = new char[length];
        CFStringGetCharacters(str, new CFRange(0, length), chars);
        return new string(chars);
    }
    /// <summary>
    /// The path is made absolute and encoded as UTF-8, and the URL is flagged as not a directory;
    /// the caller releases it.
    /// </summary>
    public static IntPtr FileUrl(string path)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(Path.GetFullPath(path));
        return CFURLCreateFromFileSystemRepresentation(IntPtr.Zero, bytes, bytes.Length, 0);
    }
    /// <summary>
    /// keys.Length is used as the entry count, so values must have at least as many entries. The
    /// CFType callbacks make the dictionary retain every key and value, so callers may release
    /// their own references after this returns.
    /// </summary>
    public static IntPtr Dictionary(IntPtr[] keys, IntPtr[] values)
    {
        // Any Zero key or value makes the whole call return Zero instead of building a partial
        // dictionary.
        if (Array.IndexOf(keys, IntPtr.Zero) >= 0 || Array.IndexOf(values, IntPtr.Zero) >= 0) return IntPtr.Zero;
        return MacObjc.CFDictionaryCreate(IntPtr.Zero, keys, values, keys.Length,
            MacObjc.Dlsym(MacObjc.RtldDefault, "kCFTypeDictionaryKeyCallBacks"),
            MacObjc.Dlsym(MacObjc.RtldDefault, "kCFTypeDictionaryValueCallBacks"));
    }
    /// <summary>
    /// Both number helpers return a new CFNumber that the caller must release.
    /// </summary>
    public static IntPtr NumberDouble(double value) => CFNumberCreate(IntPtr.Zero, kCFNumberDoubleType, ref value);
    public static IntPtr NumberInt(int value) => CFNumberCreate(IntPtr.Zero, kCFNumberIntType, ref value);
    /// <summary>
    /// Copies the CF data's bytes into a new managed array. Empty data gives an empty array, and
    /// the length is cast to int.
    /// </summary>
    public static byte[] CopyData(IntPtr data)
    {
        int length = (int)CFDataGetLength(data);
        byte[] bytes = new byte[length];
        if (length > 0) Marshal.Copy(CFDataGetBytePtr(data), bytes, 0, length);
        return bytes;
    }
    /// <summary>
    /// Null-tolerant CFRelease, used for handles that may have failed to be created.
    /// </summary>
    public static void Release(IntPtr cf) { if (cf != IntPtr.Zero) CFRelease(cf); }
}
