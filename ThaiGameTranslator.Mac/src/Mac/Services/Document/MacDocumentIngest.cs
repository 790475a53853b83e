/*
 * Handles the macOS native side of document work. It lists and creates fonts, including a bundled
 * Thai font that is extracted to disk and registered for this process. It also decodes, masks,
 * resizes and encodes images, renders PDF pages to PNG, and writes the scanned blocks out as JPEG
 * files plus a UTF-8 text file. MacDocFonts keeps its family list and Noto descriptor in static
 * caches that are filled once under a single lock. MacImageIO draws every redraw and page render
 * into a CgBitmap, which it either disposes or hands to the caller to dispose. PrepareForCloud
 * tries pass-through first, then a full-size JPEG, then smaller PNG or JPEG renders, until the
 * bytes fit under a size cap.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document;

internal static class MacDocFonts
{
    public const string NotoThaiName = "Noto Sans Thai";
    public const string BundledThaiFamily = "CyvoVik Noto Sans Thai";
    public const string SystemThaiDefault = "Thonburi";

    private const string NotoResource = "CyvoVik.Document.CyvoVikNotoSansThai-Regular.ttf";
    private static readonly object Gate = new();
    /// <summary>
    /// Retained CTFontDescriptor for the bundled font. It stays zero when extraction or descriptor
    /// creation failed.
    /// </summary>
    private static nint _notoDescriptor;
    /// <summary>
    /// Set before the load is attempted, so a failed load is never retried and NotoDescriptor keeps
    /// returning zero for the rest of the process.
    /// </summary>
    private static bool _notoTried;
    /// <summary>
    /// Null until the first Families call. After that the same list is returned, even when it came
    /// out empty because the native query threw.
    /// </summary>
    private static List<string>? _families;

    /// <summary>
    /// Optional sink for diagnostic messages. When it is null, failures are silent.
    /// </summary>
    public static System.Action<string>? Log { get; set; }

    /// <summary>
    /// Goes through the Objective-C runtime to NSFontManager. The autorelease pool push here and
    /// the pop in finally drain the autoreleased array and strings the calls produce.
    /// </summary>
    public static unsafe IReadOnlyList<string> Families()
    {
        lock (Gate)
        {
            if (_families != null) return _families;
            var names = new List<string>();
            nint pool = 0;
            try
            {
                pool = MacObjc.objc_autoreleasePoolPush();
                MacObjc.TryLoadFramework("AppKit");
                var fm = MacObjc.Send(MacObjc.objc_getClass("NSFontManager"), MacObjc.Sel("sharedFontManager"));
                var list = fm == nint.Zero ? nint.Zero : MacObjc.Send(fm, MacObjc.Sel("availableFontFamilies"));
                if (list != nint.Zero)
                {
                    var count = MacObjc.SendLong(list, MacObjc.Sel("count"));
                    var sel = MacObjc.Sel("objectAtIndex:");
                    for (nint i = 0; i < count; i++)
                    {
                        var name = MacObjc.ToManaged(MacObjc.SendPtrLong(list, sel, i));
                        // Blank names are dropped, and so are dot-prefixed names, which macOS uses
                        // for internal system families that should not appear in a picker.
                        if (!string.IsNullOrWhiteSpace(name) && !name.StartsWith('.')) names.Add(name);
                    }
                }
            }
            catch (System.Exception ex)
            {
                Log?.Invoke("[mac-doc] font list failed: " + ex.Message);
            }
            finally
            {
                if (pool != 0) MacObjc.objc_autoreleasePoolPop(pool);
            }

            // Duplicates that differ only by case collapse to the first one seen, and the result
            // is sorted case-insensitively. The list is cached even after an exception, so a
            // failed query gives an empty list for the life of the process.
            _families = names.Distinct(System.StringComparer.OrdinalIgnoreCase).OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();
            return _families;
        }
    }

    // glyph ทดสอบต่อภาษา
    public static char ProbeCharFor(string targetLang)
    {
        // Any language code not listed here falls back to Latin 'A', so for those languages a font
        // passes the glyph test whenever it has a Latin capital A.
        return targetLang switch
        {
            "th" => 'ก',
            "ja" => 'あ',
            "ko" => '한',
            "zh" => '中',
            _ => 'A',
        };
    }

    // font ที่ระบบช่วยหา ไม่มี glyph ต้อง fallback (Arial) ถือว่า "ไม่มีอักษร" — เทียบ family จริง
    // ภาษาไทยใช้ NotoSansThai โหลดเอง จึงยอมรับร่วม
    public static bool Supports(string familyName, string targetLang)
    {
        // CreateFont returns a +1 font, which the finally below releases on every path that got
        // past this check.
        var font = CreateFont(familyName, 12);
        if (font == nint.Zero) return false;
        try
        {
            // CoreText hands back a substitute font when the requested name is unknown. Reading
            // the resolved family name exposes that: a request for "Foo" that resolves to another
            // family fails here.
            var cf = DocNative.CTFontCopyFamilyName(font);
            var family = DocNative.FromCfString(cf);
            DocNative.Release(cf);
            // NotoThaiName skips the name match because CreateFont builds it from the bundled file
            // or from SystemThaiDefault, and neither family name need equal NotoThaiName. The
            // glyph probe alone decides for it.
            if (familyName != NotoThaiName && !string.Equals(family, familyName, System.StringComparison.OrdinalIgnoreCase)) return false;

            var glyphs = new ushort[1];
            // Both checks must pass: the lookup call must succeed and the glyph must be nonzero.
            // Glyph 0 is the missing-glyph slot, so a zero means the font lacks the probe
            // character.
            return DocNative.CTFontGetGlyphsForCharacters(font, new[] { ProbeCharFor(targetLang) }, glyphs, 1) != 0 && glyphs[0] != 0;
        }
        finally
        {
            DocNative.CFRelease(font);
        }
    }

    /// <summary>สร้าง font ตามชื่อ family — "Noto Sans Thai" ใช้ของที่ bundle มาเอง, ไม่พบจริง → ใช้ตัว default</summary>
    public static nint CreateFont(string? familyName, double size)
    {
        // A null or blank name becomes Thonburi. The returned CTFont is owned by the caller and
        // must be CFReleased, as Supports does.
        var family = string.IsNullOrWhiteSpace(familyName) ? SystemThaiDefault : familyName;
        nint descriptor;
        if (family == NotoThaiName)
        {
            descriptor = NotoDescriptor();
            if (descriptor != nint.Zero) return DocNative.CTFontCreateWithFontDescriptor(descriptor, size, nint.Zero);
        }

        var cf = DocNative.CfString(family == NotoThaiName ? SystemThaiDefault : family);
        try
        {
            return DocNative.CTFontCreateWithName(cf, size, nint.Zero);
        }
        finally
        {
            DocNative.CFRelease(cf);
        }
    }

    /// <summary>
    /// Reading this property triggers the one-time extraction and load on first access.
    /// </summary>
    public static bool NotoAvailable => NotoDescriptor() != nint.Zero;
    /// <summary>
    /// True only after process-scope registration succeeded. Registration is separate from
    /// descriptor creation, so the font can still be drawn through CreateFont when this is false.
    /// </summary>
    public static bool BundledRegistered { get; private set; }

    private static nint NotoDescriptor()
    {
        lock (Gate)
        {
            // After the first attempt, the cached result is returned whether it succeeded or not.
            if (_notoTried) return _notoDescriptor;
            _notoTried = true;
            try
            {
                using var res = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(NotoResource);
                if (res == null) { Log?.Invoke("[mac-doc] font: Noto Sans Thai resource missing"); return nint.Zero; }

                // The resource is copied to a real file because both the CoreText descriptor and
                // registration calls take a file URL.
                var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), "Library", "Application Support", "CyvoVik", "fonts");
                System.IO.Directory.CreateDirectory(dir);
                var path = System.IO.Path.Combine(dir, "CyvoVikNotoSansThai-Regular.ttf");
                // The file is rewritten only when it is missing or its length differs from the
                // embedded resource. A file with the same length is reused as is.
                if (!System.IO.File.Exists(path) || new FileInfo(path).Length != res.Length)
                {
                    using var fs = System.IO.File.Create(path);
                    res.CopyTo(fs);
                }

                var url = DocNative.FileUrl(path);
                try
                {
                    // descriptor จาก URL ตรงๆ (ใช้ตอนสร้าง font) + register scope process (ให้ picker เห็น)
                    var descriptors = DocNative.CTFontManagerCreateFontDescriptorsFromURL(url);
                    if (descriptors != nint.Zero && DocNative.CFArrayGetCount(descriptors) > 0)
                    {
                        // The array does not own the value it hands out, so the descriptor is
                        // retained before the array is released; otherwise it would die with the
                        // array.
                        _notoDescriptor = DocNative.CFRetain(DocNative.CFArrayGetValueAtIndex(descriptors, 0));
                        DocNative.CFRelease(descriptors);
                    }
                    // Registration result and error are handled independently of the descriptor.
                    // Any returned CFError is released here so it does not leak.
                    var regOk = DocNative.CTFontManagerRegisterFontsForURL(url, DocNative.kCTFontManagerScopeProcess, out var err);
                    BundledRegistered = regOk != 0;
                    if (err != nint.Zero) DocNative.CFRelease(err);
                }
                finally
                {
                    DocNative.CFRelease(url);
                }
            }
            catch (System.Exception ex)
            {
                Log?.Invoke("[mac-doc] font: Noto Sans Thai load failed: " + ex.Message);
            }
            // Every failure path reaches this line with zero, so callers test for nint.Zero
            // instead of catching.
            return _notoDescriptor;
        }
    }
}

// วาดลง CGBitmapContext ของเราเอง (DeviceRGB/RGBA) — เลี่ยงปัญหา color space ของภาพที่ decode มา
internal sealed class CgBitmap : System.IDisposable
{
    /// <summary>
    /// Native CGContext owned by this instance. Dispose releases it, and it must not be used
    /// afterwards.
    /// </summary>
    public nint Context { get; }
    public int Width { get; }
    public int Height { get; }

    private CgBitmap(nint context, int width, int height)
    {
        Context = context;
        Width = width;
        Height = height;
    }

    /// <summary>
    /// Builds an 8-bit-per-channel RGBA context. Passing 0 bytes-per-row lets CoreGraphics choose
    /// the stride, which is why CopyPixels reads the stride back instead of assuming Width*4.
    /// </summary>
    public static CgBitmap Create(int width, int height, bool opaque = false)
    {
        if (width <= 0 || height <= 0) throw new System.ArgumentException("ขนาดรูปไม่ถูกต้อง");
        var space = DocNative.CGColorSpaceCreateDeviceRGB();
        try
        {
            // Opaque bitmaps use no-alpha-skip-last, so the fourth byte is ignored. Otherwise
            // alpha is premultiplied. Big-endian 32-bit order keeps bytes in R,G,B,A order in
            // memory.
            var info = (uint)((opaque ? DocNative.kCGImageAlphaNoneSkipLast : DocNative.kCGImageAlphaPremultipliedLast) | DocNative.kCGBitmapByteOrder32Big);
            var ctx = DocNative.CGBitmapContextCreate(nint.Zero, width, height, 8, 0, space, info);
            if (ctx == nint.Zero) throw new System.InvalidOperationException("สร้างพื้นที่วาดรูปไม่สำเร็จ");
            // High interpolation matters when DrawImage scales a source into a smaller bitmap, as
            // Redraw does for downsizing.
            DocNative.CGContextSetInterpolationQuality(ctx, DocNative.kCGInterpolationHigh);
            return new CgBitmap(ctx, width, height);
        }
        finally
        {
            DocNative.CGColorSpaceRelease(space);
        }
    }

    /// <summary>พิกัด y แบบ top-left → flipped context</summary>
    public CGRect Flip(double x, double yTop, double width, double height) => new(x, Height - yTop - height, width, height);

    /// <summary>
    /// Coordinates are top-left based and converted by Flip. With Height 100, Fill(0, 10, w, 20)
    /// becomes a CoreGraphics rect at y = 100 - 10 - 20 = 70.
    /// </summary>
    public void Fill(double x, double yTop, double width, double height, double r = 1, double g = 1, double b = 1, double a = 1)
    {
        DocNative.CGContextSetRGBFillColor(Context, r, g, b, a);
        DocNative.CGContextFillRect(Context, Flip(x, yTop, width, height));
    }

    /// <summary>
    /// Defaults to opaque white. PDF rendering and JPEG flattening use it to clear the background.
    /// </summary>
    public void FillAll(double r = 1, double g = 1, double b = 1) => Fill(0, 0, Width, Height, r, g, b);

    /// <summary>
    /// With no size given, the image is stretched to the whole bitmap regardless of its aspect
    /// ratio. Redraw relies on this to apply its scale.
    /// </summary>
    public void DrawImage(nint image, double x = 0, double yTop = 0, double? width = null, double? height = null)
        => DocNative.CGContextDrawImage(Context, Flip(x, yTop, width ?? Width, height ?? Height), image);

    /// <summary>
    /// Returns a +1 CGImage snapshot that the caller must release, as EncodePng and EncodeJpeg do
    /// in finally.
    /// </summary>
    public nint CreateImage() => DocNative.CGBitmapContextCreateImage(Context);

    /// <summary>
    /// Copies stride*Height bytes from the context's backing store. Each row may include padding
    /// beyond Width*4 bytes.
    /// </summary>
    public (byte[] Bytes, int Stride) CopyPixels()
    {
        var data = DocNative.CGBitmapContextGetData(Context);
        var stride = (int)DocNative.CGBitmapContextGetBytesPerRow(Context);
        var bytes = new byte[stride * Height];
        System.Runtime.InteropServices.Marshal.Copy(data, bytes, 0, bytes.Length);
        return (bytes, stride);
    }

    public byte[] EncodePng()
    {
        var image = CreateImage();
        try { return MacImageIO.Encode(image, "public.png"); }
        finally { DocNative.CGImageRelease(image); }
    }

    public byte[] EncodeJpeg(double quality)
    {
        var image = CreateImage();
        try { return MacImageIO.Encode(image, "public.jpeg", quality); }
        finally { DocNative.CGImageRelease(image); }
    }

    public void Dispose()
    {
        DocNative.CGContextRelease(Context);
    }
}

/// <summary>ImageIO ล้วน — decode/encode/redraw/mask/resize/render</summary>
internal static class MacImageIO
{
    /// <summary>
    /// Largest encoded payload PrepareForCloud will return from its checked stages.
    /// </summary>
    public const int CloudMaxRequestBytes = 1_900_000;
    /// <summary>
    /// Longest side targeted by the first downscale attempt.
    /// </summary>
    public const int CloudMaxSidePx = 2200;
    /// <summary>
    /// Images whose longest side exceeds this are never sent or re-encoded at full size.
    /// </summary>
    public const int CloudMaxPassThroughSidePx = 12_000;

    /// <summary>
    /// Scale is the ratio of the sent image's size to the original, for example 0.55 when a 4000 px
    /// side was reduced to 2200.
    /// </summary>
    public readonly record struct CloudPrepared(byte[] Bytes, double Scale, string Format);

    /// <summary>decode เป็น CGImage — ผู้เรียก release</summary>
    public static nint Decode(byte[] bytes)
    {
        // Empty input and failed CFData or source creation all return zero instead of throwing.
        // Only the first frame of the source is decoded.
        if (bytes.Length == 0) return nint.Zero;
        var data = DocNative.CFDataCreate(nint.Zero, bytes, bytes.Length);
        if (data == nint.Zero) return nint.Zero;
        var source = DocNative.CGImageSourceCreateWithData(data, nint.Zero);
        try
        {
            return source == nint.Zero ? nint.Zero : DocNative.CGImageSourceCreateImageAtIndex(source, 0, nint.Zero);
        }
        finally
        {
            DocNative.Release(source);
            DocNative.Release(data);
        }
    }

    public static (int W, int H)? PixelSize(byte[] bytes)
    {
        // The whole image is decoded just to read its dimensions. Null signals undecodable bytes.
        var image = Decode(bytes);
        if (image == nint.Zero) return null;
        try { return ((int)DocNative.CGImageGetWidth(image), (int)DocNative.CGImageGetHeight(image)); }
        finally { DocNative.CGImageRelease(image); }
    }

    public static byte[] Encode(nint image, string uti, double? quality = null)
    {
        var data = DocNative.CFDataCreateMutable(nint.Zero, 0);
        var type = DocNative.CfString(uti);
        var dest = DocNative.CGImageDestinationCreateWithData(data, type, 1, nint.Zero);
        nint props = nint.Zero, qNum = nint.Zero;
        try
        {
            // The null check happens inside try so the CFData and UTI string are still released
            // when destination creation fails.
            if (dest == nint.Zero) throw new System.InvalidOperationException("เข้ารหัสรูปไม่สำเร็จ");
            // The lossy quality property is attached only when a quality is given, so PNG encoding
            // passes a zero properties pointer.
            if (quality is { } q)
            {
                qNum = DocNative.NumberDouble(q);
                props = DocNative.Dictionary(
                    new[] { DocNative.Global("kCGImageDestinationLossyCompressionQuality") },
                    new[] { qNum });
            }
            DocNative.CGImageDestinationAddImage(dest, image, props);
            if (DocNative.CGImageDestinationFinalize(dest) == 0) throw new System.InvalidOperationException("เข้ารหัสรูปไม่สำเร็จ");
            // The bytes are copied out before finally releases the backing CFData.
            return DocNative.CopyData(data);
        }
        finally
        {
            DocNative.Release(props);
            DocNative.Release(qNum);
            DocNative.Release(dest);
            DocNative.Release(type);
            DocNative.Release(data);
        }
    }

    /// <summary>วาดใหม่: ตัด EXIF/ICC, flatten พื้นขาว (JPEG), scale ได้</summary>
    public static CgBitmap Redraw(byte[] bytes, bool overWhite, double scale = 1)
    {
        // Drawing the decoded pixels into a fresh bitmap drops metadata and embedded profiles. The
        // caller owns and must dispose the returned bitmap.
        var image = Decode(bytes);
        if (image == nint.Zero) throw new System.IO.InvalidDataException("อ่านรูปไม่ได้");
        try
        {
            var w = (int)DocNative.CGImageGetWidth(image);
            var h = (int)DocNative.CGImageGetHeight(image);
            // For example, w=3000 at scale 0.6 gives 1800. Max(1, …) stops tiny scales from
            // rounding to 0, which Create would reject.
            var outW = System.Math.Max(1, (int)System.Math.Round(w * scale));
            var outH = System.Math.Max(1, (int)System.Math.Round(h * scale));
            var bitmap = CgBitmap.Create(outW, outH, overWhite);
            // The white fill goes in before drawing, so transparent areas end up white rather than
            // black once the alpha channel is discarded.
            if (overWhite) bitmap.FillAll();
            bitmap.DrawImage(image);
            return bitmap;
        }
        finally
        {
            DocNative.CGImageRelease(image);
        }
    }

    /// <summary>ปิด % บน/ล่างของภาพด้วยสีขาว แล้วคืนเป็น PNG</summary>
    public static byte[]? Mask(byte[] imageBytes, int topPct, int bottomPct)
    {
        // When nothing is masked, the original bytes come back unchanged rather than as PNG, so
        // the output format matches the input.
        if (topPct <= 0 && bottomPct <= 0) return imageBytes;
        using var bitmap = Redraw(imageBytes, false);
        var h = bitmap.Height;
        var w = bitmap.Width;
        // Integer percentages: h=1000 with top 10 gives 100 px. Bottom is clamped to what remains,
        // so top 70 and bottom 50 give bottom 300 and the bands never overlap.
        var topPx = System.Math.Clamp(h * topPct / 100, 0, h);
        var bottomPx = System.Math.Clamp(h * bottomPct / 100, 0, h - topPx);
        if (topPx > 0) bitmap.Fill(0, 0, w, topPx);
        if (bottomPx > 0) bitmap.Fill(0, h - bottomPx, w, bottomPx);
        return bitmap.EncodePng();
    }

    public static byte[] ToJpeg(byte[] imageBytes, double quality = 0.92)
    {
        using var bitmap = Redraw(imageBytes, true);
        return bitmap.EncodeJpeg(quality);
    }

    /// <summary>เตรียมรูปส่งคลาวด์: ผ่านตรง > JPEG ขนาดเดิม > ย่อเป็น PNG/JPEG</summary>
    public static CloudPrepared PrepareForCloud(byte[] imageBytes)
    {
        var size = PixelSize(imageBytes) ?? throw new System.IO.InvalidDataException("อ่านรูปไม่ได้");
        var maxSide = System.Math.Max(size.W, size.H);
        // Only the first two PNG signature bytes are checked. Any other format is labelled "jpeg"
        // when passed through.
        var isPng = imageBytes.Length > 4 && imageBytes[0] == 0x89 && imageBytes[1] == 0x50;

        // Stage one: send the original untouched when it is within both the byte cap and the
        // pass-through side limit.
        if (imageBytes.Length <= CloudMaxRequestBytes && maxSide <= CloudMaxPassThroughSidePx)
            return new CloudPrepared(imageBytes, 1, isPng ? "png" : "jpeg");
        // Stage two: re-encode at full size as JPEG, first at quality 0.88 and then at 0.80,
        // redrawing for each attempt.
        if (maxSide <= CloudMaxPassThroughSidePx)
        {
            foreach (var jq in new[] { 0.88, 0.80 })
            {
                using var j = Redraw(imageBytes, overWhite: true);
                var jpe = j.EncodeJpeg(jq);
                if (jpe.Length <= CloudMaxRequestBytes) return new CloudPrepared(jpe, 1, "jpeg");
            }
        }
        // Stage three shrinks the longest side to each target in turn, trying PNG before JPEG at
        // every size. A 4000 px side gives scales 0.55, 0.45 and 0.35. Min(1, …) keeps small
        // images from being enlarged: a 1500 px side gives scales 1, 1 and 0.933.
        foreach (var target in new[] { System.Math.Min(maxSide, CloudMaxSidePx), 1800, 1400 })
        {
            var s = System.Math.Min(1d, (double)target / maxSide);
            using var bitmap = Redraw(imageBytes, overWhite: false, scale: s);
            var png = bitmap.EncodePng();
            if (png.Length <= CloudMaxRequestBytes) return new CloudPrepared(png, s, "png");
            using var j = Redraw(imageBytes, true, scale: s);
            var jpe = j.EncodeJpeg(0.88);
            if (jpe.Length <= CloudMaxRequestBytes) return new CloudPrepared(jpe, s, "jpeg");
        }
        // Last resort: a 1200 px JPEG at quality 0.80, returned without checking its size against
        // the cap.
        var scale = System.Math.Min(1d, 1200d / maxSide);
        using var last = Redraw(imageBytes, true, scale: scale);
        return new CloudPrepared(last.EncodeJpeg(0.80), scale, "jpeg");
    }

    public static int PdfPageCount(string pdfPath)
    {
        var url = DocNative.FileUrl(pdfPath);
        var doc = url == nint.Zero ? nint.Zero : DocNative.CGPDFDocumentCreateWithURL(url);
        DocNative.Release(url);
        // A missing or unreadable PDF reports 0 pages instead of throwing.
        if (doc == nint.Zero) return 0;
        try { return (int)DocNative.CGPDFDocumentGetNumberOfPages(doc); }
        finally { DocNative.CGPDFDocumentRelease(doc); }
    }

    /// <summary>render หน้า PDF เป็น PNG ให้ครบทุกหน้า (CPU) — onlyPages ถ้าให้มา จะ render เฉพาะหน้าที่ระบุ (หน้าอื่น = ว่างเปล่า)
    /// → OCR หน้าเดียว/บางหน้าเร็วขึ้น</summary>
    public static List<byte[]> RenderPdfPages(string pdfPath, int widthPx = 1600, int maxPages = 500, ISet<int>? onlyPages = null)
    {
        // Result index i is 0-based page i. Pages that are skipped or unavailable keep their slot
        // as an empty array, so callers can index by page number.
        var result = new List<byte[]>();
        var url = DocNative.FileUrl(pdfPath);
        var doc = url == nint.Zero ? nint.Zero : DocNative.CGPDFDocumentCreateWithURL(url);
        DocNative.Release(url);
        if (doc == nint.Zero) return result;
        try
        {
            // maxPages caps how many pages are visited. RenderPdfPage uses it to stop right after
            // its target page.
            var count = System.Math.Min((int)DocNative.CGPDFDocumentGetNumberOfPages(doc), maxPages);
            for (var i = 0; i < count; i++)
            {
                if (onlyPages != null && !onlyPages.Contains(i)) { result.Add(System.Array.Empty<byte>()); continue; }
                // CGPDF page numbers start at 1, hence i + 1.
                var page = DocNative.CGPDFDocumentGetPage(doc, i + 1);
                result.Add(page == nint.Zero ? System.Array.Empty<byte>() : RenderPage(page, widthPx));
            }
        }
        finally
        {
            DocNative.CGPDFDocumentRelease(doc);
        }
        return result;
    }

    /// <summary>render หน้าเดียว (0-based) เป็น PNG</summary>
    public static byte[]? RenderPdfPage(string pdfPath, int index, int widthPx = 1600)
    {
        var pages = RenderPdfPages(pdfPath, widthPx, index + 1, new HashSet<int> { index });
        // Returns null when the index is beyond the document or the page rendered to nothing.
        return index < pages.Count && pages[index].Length > 0 ? pages[index] : null;
    }

    private static byte[] RenderPage(nint page, int widthPx)
    {
        var box = DocNative.CGPDFPageGetBoxRect(page, DocNative.kCGPDFCropBox);
        // The crop box is preferred. The media box is used when the crop box is degenerate.
        if (box.Width <= 0 || box.Height <= 0) box = DocNative.CGPDFPageGetBoxRect(page, DocNative.kCGPDFMediaBox);
        // Normalizes the angle into 0..359, so -90 becomes 270. Quarter turns then swap width and
        // height.
        var rotation = ((DocNative.CGPDFPageGetRotationAngle(page) % 360) + 360) % 360;
        var w = box.Width;
        var h = box.Height;
        var rotated = rotation == 90 || rotation == 270;
        if (rotated) (w, h) = (h, w);
        if (w <= 0 || h <= 0) return System.Array.Empty<byte>();

        // Scale is derived from the width only. A 612×792 pt page at 1600 px gives a scale of
        // about 2.614 and an output height of round(2070.6) = 2071.
        var scale = widthPx / System.Math.Max(1d, w);
        var outW = System.Math.Max(1, (int)System.Math.Round(w * scale));
        var outH = System.Math.Max(1, (int)System.Math.Round(h * scale));

        var bitmap = CgBitmap.Create(outW, outH, opaque: true);
        try
        {
            bitmap.FillAll();
            DocNative.CGContextSaveGState(bitmap.Context);
            DocNative.CGContextScaleCTM(bitmap.Context, scale, scale);
            // The drawing transform fits the page's crop box, including its rotation, into the
            // point-sized rect. The earlier scale CTM then maps those points to pixels.
            var transform = DocNative.CGPDFPageGetDrawingTransform(
                page, DocNative.kCGPDFCropBox,
                new CGRect(0, 0, w, h), 0, 1);
            DocNative.CGContextConcatCTM(bitmap.Context, transform);
            DocNative.CGContextDrawPDFPage(bitmap.Context, page);
            // Restoring the state undoes the scale and page transform before the bitmap is
            // encoded.
            DocNative.CGContextRestoreGState(bitmap.Context);
            return bitmap.EncodePng();
        }
        finally
        {
            // The bitmap is disposed even when encoding throws, because the PNG bytes are all that
            // is returned.
            bitmap.Dispose();
        }
    }
}

internal static class MacJpgDocumentWriter
{
    /// <summary>
    /// First writes each decodable image block as a numbered JPEG, then gathers the remaining text
    /// and table content into one text file beside them.
    /// </summary>
    public static DocumentOutputWriter.WriteOutcome Write(DocScanResult scan, string dir, string baseName, string suffix)
    {
        int saved = 0; string? first = null;
        foreach (var b in scan.Blocks)
        {
            // Undecodable images are skipped before the counter increments, so numbering stays
            // contiguous: if the third image fails, the files are _001, _002 and _003, taken from
            // images 1, 2 and 4.
            if (b.Kind != DocBlockKind.Image || b.ImageBytes == null) continue;
            byte[] jpg;
            try { jpg = MacImageIO.ToJpeg(b.ImageBytes); }
            catch (System.IO.InvalidDataException) { continue; }
            saved++;
            var file = System.IO.Path.Combine(dir, $"{baseName}{suffix}_{saved:000}.jpg");
            System.IO.File.WriteAllBytes(file, jpg);
            first ??= file;
        }

        var sb = new StringBuilder();
        foreach (var b in scan.Blocks)
        {
            // Image blocks that carry OCR regions are left out of the text file. Table rows become
            // cells joined by " | ", with a blank line after each block.
            if (b.Kind == DocBlockKind.Image && b.OcrRegions is { Count: > 0 }) continue;
            if (b.TableRows is { Count: > 0 } rows)
            {
                foreach (var row in rows) sb.AppendLine(string.Join(" | ", row));
                sb.AppendLine();
                continue;
            }
            if (string.IsNullOrWhiteSpace(b.Text)) continue;
            sb.AppendLine(b.Text.Trim());
            sb.AppendLine();
        }
        string? txt = null;
        if (sb.Length > 0)
        {
            txt = System.IO.Path.Combine(dir, baseName + suffix + ".txt");
            // UTF8Encoding(true) writes a byte-order mark at the start of the text file.
            System.IO.File.WriteAllText(txt, sb.ToString(), new UTF8Encoding(true));
        }
        // The path reported is the first JPEG, else the text file, else the text-file path even
        // though nothing was written there. The directory is returned only when at least one image
        // was saved.
        var rel = first ?? txt ?? System.IO.Path.Combine(dir, baseName + suffix + ".txt");
        return new DocumentOutputWriter.WriteOutcome(rel, saved > 0 ? dir : null, saved);
    }
}
