/*
 * Reads a PDF's text layer through PDFKit by sending Objective-C messages, and returns one
 * MacPdfPage per page. It returns null if PDFKit cannot be loaded, the file is missing, the
 * document will not open, or any exception is thrown. Read always takes each page's plain string
 * and flags pages whose text looks undecoded. When geometry is requested and the page has text,
 * PageParagraphs turns PDFKit's per-line selections into top-left-origin line boxes and merges
 * them into paragraph boxes. When paragraphs are found, their joined text replaces the raw page
 * string.
 */
using ThaiGameTranslator.Core.Services.Documents;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// อ่าน text layer + พิกัดของ PDF ผ่าน PDFKit — เทียบ Windows `PdfTextExtractor.Parse` แต่บน Mac อ่านได้เฉพาะ text layer (ไม่มี OCR ภาพ).
/// คืน null เมื่อไฟล์อ่านไม่ได้.
/// </summary>
public static class MacPdfReader
{
    /// <summary>
    /// The framework load runs once, on first use of IsSupported, and its result is cached for the
    /// process.
    /// </summary>
    private static readonly Lazy<bool> Loaded = new(() => MacObjc.TryLoadFramework("PDFKit"));

    [StructLayout(LayoutKind.Sequential)]
    private struct NsRect
    {
        public double X, Y, Width, Height;
    }

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern NsRect SendRectLong(nint receiver, nint selector, nint arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern NsRect SendRectPtr(nint receiver, nint selector, nint arg);

    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern nint SendPtrRect(nint receiver, nint selector, NsRect rect);

    public static bool IsSupported => Loaded.Value && MacObjc.objc_getClass("PDFDocument") != IntPtr.Zero;

    /// <summary>read returns one entry per page; withGeometry gives width/height and lines.</summary>
    public static List<MacPdfPage>? Read(string path, bool withGeometry = false)
    {
        if (!IsSupported || !File.Exists(path)) return null;
        // The pool wraps every native call below, so objects PDFKit autoreleases are freed when
        // the finally block pops it, including on the early null returns.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var url = MacObjc.FileUrl(path);
            if (url == IntPtr.Zero) return null;
            var alloc = MacObjc.Send(MacObjc.objc_getClass("PDFDocument"), MacObjc.Sel("alloc"));
            var doc = MacObjc.SendPtr(alloc, MacObjc.Sel("initWithURL:"), url);
            // initWithURL: returns nil for files PDFKit cannot parse, and that becomes a null
            // result rather than an empty list.
            if (doc == IntPtr.Zero) return null;
            var pages = new List<MacPdfPage>();
            try
            {
                var count = MacObjc.SendLong(doc, MacObjc.Sel("pageCount"));
                var selPageAt = MacObjc.Sel("pageAtIndex:");
                var selString = MacObjc.Sel("string");
                for (nint i = 0; i < count; i++)
                {
                    var page = MacObjc.SendPtrLong(doc, selPageAt, i);
                    // A missing page still gets an entry, so list positions keep matching page
                    // indices.
                    if (page == IntPtr.Zero) { pages.Add(new MacPdfPage((int)i, string.Empty, 0, 0)); continue; }
                    var text = MacObjc.ToManaged(MacObjc.Send(page, selString)) ?? string.Empty;
                    var garbled = LooksUndecoded(text);
                    // Geometry is skipped for whitespace-only pages, and they get zero width and
                    // height just like calls made without withGeometry.
                    if (!withGeometry || text.Trim().Length == 0)
                    {
                        pages.Add(new MacPdfPage((int)i, NormalizeText(text), 0, 0, null, garbled));
                        continue;
                    }
                    // Box 0 is the media box, whose origin and size are used to move every line
                    // rectangle into page-relative coordinates.
                    var media = SendRectLong(page, MacObjc.Sel("boundsForBox:"), 0); // kPDFDisplayBoxMediaBox
                    var (paras, lineBoxes) = PageParagraphs(page, media);
                    // If PageParagraphs yields nothing, the normalized raw string is used and the
                    // paragraph list stays null.
                    var cleaned = paras is { Count: > 0 }
                        ? string.Join("\n", paras.Select(p => p.Text))
                        : NormalizeText(text);
                    pages.Add(new MacPdfPage((int)i, cleaned, media.Width, media.Height, paras, garbled, lineBoxes));
                }
            }
            finally { MacObjc.CFRelease(doc); }
            return pages;
        }
        catch (Exception) { return null; }
        finally { MacObjc.objc_autoreleasePoolPop(pool); }
    }

    /// <summary>
    /// Unifies CRLF and CR line endings to LF, trims trailing spaces, and drops blank lines, so "a
    /// \r\n\r\nb" becomes "a\nb".
    /// </summary>
    private static string NormalizeText(string text) =>
        string.Join("\n", text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n')
            .Select(l => l.TrimEnd()).Where(l => l.Trim().Length > 0));

    /// <summary>
    /// PDFKit คืน U+FFFD (หรือ PUA) แทนตัวอักษรที่ถอดรหัสไม่ได้.
    /// นับเฉพาะความหนาแน่น: PDF ภาษาอื่นอาจมี FFFD เล็กน้อย แต่ไทย undecoded เกือบทั้งไฟล์.
    /// </summary>
    private static bool LooksUndecoded(string text)
    {
        // Both conditions must hold. With 100 chars, 5 bad gives 5*20=100>=100 and is flagged,
        // while 4 bad is not. With 40 chars, 2 bad passes the ratio but fails the minimum of 3.
        if (text.Length == 0) return false;
        var bad = text.Count(c => c == '\uFFFD' || (c >= '\uE000' && c <= '\uF8FF'));
        return bad >= 3 && bad * 20 >= text.Length;     // ≳5% จุด + อย่างน้อย 3 จุด = undecoded
    }

    /// <summary>
    /// ยุบรายบรรทัดของ PDFKit เป็นย่อหน้าให้ตรงกับ Windows: บรรทัดต่อเนื่องกันภายใน PDF line-height เท่านั้น
    /// — ขนาดตัวอักษรใกล้กันและชิดคอลัมน์เดียวกัน (ซ้ายหรือขวาตรงกัน).
    /// </summary>
    private static unsafe (List<PdfTextExtractor.TextBox> Paragraphs, List<PdfTextExtractor.TextBox> Lines) PageParagraphs(nint page, NsRect media)
    {
        // A degenerate media box would make the coordinate flip meaningless, so no geometry is
        // produced.
        if (media.Width <= 0 || media.Height <= 0) return (null, null);
        var sel = SendPtrRect(page, MacObjc.Sel("selectionForRect:"), media);
        if (sel == IntPtr.Zero) return (null, null);
        var lines = MacObjc.Send(sel, MacObjc.Sel("selectionsByLine"));
        if (lines == IntPtr.Zero) return (null, null);

        var raw = new List<Line>();
        var n = MacObjc.SendLong(lines, MacObjc.Sel("count"));
        var selAt = MacObjc.Sel("objectAtIndex:");
        var selString = MacObjc.Sel("string");
        var selBounds = MacObjc.Sel("boundsForPage:");
        for (nint i = 0; i < n; i++)
        {
            var line = MacObjc.SendPtrLong(lines, selAt, i);
            if (line == IntPtr.Zero) continue;
            // Runs of whitespace inside a line collapse to single spaces before the emptiness
            // check.
            var text = Regex.Replace(MacObjc.ToManaged(MacObjc.Send(line, selString)) ?? string.Empty, @"\s+", " ").Trim();
            if (text.Length == 0) continue;
            var b = SendRectPtr(line, selBounds, page);
            if (b.Width <= 0 || b.Height <= 0) continue;
            // PDFKit rectangles have a bottom-left origin, and this flips them to top-down. With
            // media Y=0 and Height=842, a line at Y=700 with Height=12 gets top 130 and bottom
            // 142.
            var top = media.Y + media.Height - (b.Y + b.Height);
            var bottom = top + b.Height;
            raw.Add(new Line(text,
                Math.Max(0, b.X - media.X), b.X - media.X + b.Width,
                top, bottom,
                Math.Max(4, b.Height / 1.2)));
        }
        if (raw.Count == 0) return (null, null);

        // Tops are bucketed in 2pt steps so lines on roughly the same baseline sort left to right.
        // Tops 130.4 and 130.8 both round to bucket 65.
        var sorted = raw.OrderBy(l => Math.Round(l.Top / 2)).ThenBy(l => l.X).ToList();
        var lineBoxes = sorted.Select(l => new PdfTextExtractor.TextBox(l.Text, l.X, l.Top, Math.Max(0, l.Right - l.X), Math.Max(0, l.Bottom - l.Top), l.Fs)).ToList();

        var result = new List<PdfTextExtractor.TextBox>();
        var para = new List<Line>();

        void Flush()
        {
            if (para.Count == 0) return;
            var fs = para.Max(l => l.Fs);
            var x = para.Min(l => l.X);
            var right = Math.Min(media.Width, para.Max(l => l.Right));
            var top = para.Min(l => l.Top);
            var bottom = para.Max(l => l.Bottom);
            var sb = new System.Text.StringBuilder();
            foreach (var l in para)
            {
                // A space is inserted between lines unless both sides of the join are Thai, CJK,
                // Hangul or full-width characters, which are written without spaces.
                if (sb.Length > 0 && !(IsThaiOrCjk(sb[^1]) && IsThaiOrCjk(l.Text[0]))) sb.Append(' ');
                sb.Append(l.Text);
            }
            result.Add(new PdfTextExtractor.TextBox(sb.ToString(), x, top, Math.Max(right - x, fs), Math.Max(bottom - top, fs), fs));
            para.Clear();
        }

        foreach (var line in sorted)
        {
            if (para.Count > 0)
            {
                var last = para[^1];
                var gap = line.Top - last.Top;
                var sameStyle = Math.Abs(last.Fs - line.Fs) <= Math.Max(last.Fs, line.Fs) * 0.25;
                var alignedCol = Math.Abs(last.X - line.X) <= line.Fs * 2 || Math.Abs(last.Right - line.Right) <= line.Fs * 2;
                // A line continues the paragraph only when it sits below the previous line by at
                // most 1.9 line heights. It must also have a font size within 25% of the previous
                // one and share its left or right edge within 2 font sizes. Fs 10 and 12 pass,
                // since 2<=3, and a gap of 22 passes, since 22<=22.8.
                var continues = gap > 0 && gap <= 1.9 * Math.Max(last.Fs, line.Fs) && sameStyle && alignedCol;
                if (!continues) Flush();
            }
            para.Add(line);
        }
        // Without this final flush, the last paragraph on the page would be lost.
        Flush();
        return (result, lineBoxes);
    }

    private static bool IsThaiOrCjk(char c) => c is >= '\u0E00' and <= '\u0E7F' or >= '\u2E80' and <= '\u9FFF' or >= '\uAC00' and <= '\uD7AF' or >= '\uFF00' and <= '\uFFEF';

    private sealed record Line(string Text, double X, double Right, double Top, double Bottom, double Fs);
}
