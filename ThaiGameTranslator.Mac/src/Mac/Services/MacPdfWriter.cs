/*
 * Lays out a DocScanResult as a fresh multi-page PDF through Core Graphics and returns the number
 * of pages begun. BuildItems first flattens the blocks into an ordered list of image bytes and
 * strings. Write then walks that list with a shared "used" vertical offset that BeginPage resets.
 * Images are scaled to fit the margins and pushed to a new page when they do not fit. Text is
 * drawn in chunks by PdfGlyphStamps, which returns how many characters fit, and the remainder
 * continues on the next page. The stamper's line counts are published in LastTextStats after the
 * document closes.
 */
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Services;

/// <summary>
/// เขียน PDF ด้วย Core Graphics (CGPDFContext) — ข้อความจัดวางด้วย CoreText (CtText) แล้ววาดผ่าน PdfGlyphStamps
/// ส่วนรูปภาพวาดด้วย CGContextDrawImage; ขึ้นหน้าใหม่เมื่อพื้นที่ไม่พอ.
/// </summary>
public static class MacPdfWriter
{
    private const double PageWidth = 595.28;
    private const double PageHeight = 841.89;
    private const double Margin = 43.2;
    private const double ParaGap = 7.2;
    private const double BodyPt = 11;

    public static bool IsSupported => OperatingSystem.IsMacOS();

    /// <summary>
    /// Holds counts from the most recent successful Write only, since it is assigned after
    /// CGPDFContextClose.
    /// </summary>
    internal static (int Mutable, int Immutable, int Stamps, string Families) LastTextStats { get; private set; }

    public static int Write(DocScanResult scan, string outputPath, string? fontFamily = null)
    {
        var items = BuildItems(scan);
        var urlNs = DocNative.FileUrl(outputPath);
        if (urlNs == IntPtr.Zero) throw new InvalidOperationException("สร้าง path ของไฟล์ PDF ไม่ได้");
        var media = new CGRect(0, 0, PageWidth, PageHeight);
        var ctx = DocNative.CGPDFContextCreateWithURL(urlNs, ref media, IntPtr.Zero);
        // The URL is released right after context creation, and the context is released in the
        // outer finally.
        DocNative.Release(urlNs);
        if (ctx == IntPtr.Zero) throw new InvalidOperationException("สร้างไฟล์ PDF ไม่ได้");

        var pages = 0;
        var pageOpen = false;
        double used = 0;

        void BeginPage() { DocNative.CGPDFContextBeginPage(ctx, IntPtr.Zero); pageOpen = true; pages++; used = 0; }
        void EndPage() { if (pageOpen) { DocNative.CGPDFContextEndPage(ctx); pageOpen = false; } }

        using var stamper = new PdfGlyphStamps(ctx);
        try
        {
            BeginPage();
            foreach (var item in items)
            {
                if (item is byte[] imgBytes)
                {
                    var img = MacImageIO.Decode(imgBytes);
                    if (img == IntPtr.Zero) continue;
                    try
                    {
                        var w = DocNative.CGImageGetWidth(img);
                        var h = DocNative.CGImageGetHeight(img);
                        if (w <= 0 || h <= 0) continue;
                        const double maxW = PageWidth - Margin * 2;
                        // Pixel sizes become points at 72/96 and are clamped to the text width. A
                        // 960x480 image gives min(720, 508.88)=508.88 wide and 254.44 tall.
                        var imgW = Math.Min(w * 72.0 / 96, maxW);
                        var imgH = imgW * h / w;
                        const double maxH = PageHeight - Margin * 2;
                        if (imgH > maxH) { imgH = maxH; imgW = imgH * w / h; }
                        // An image moves to a new page only when the current page already has
                        // content, so an oversized image on an empty page is still drawn there.
                        if (imgH > maxH - used && used > 0) { EndPage(); BeginPage(); }
                        // The y value is measured from the bottom, because PDF space grows upward.
                        var y = PageHeight - Margin - used - imgH;
                        DocNative.CGContextDrawImage(ctx, new CGRect(Margin, y, imgW, imgH), img);
                        used += imgH + ParaGap;
                    }
                    finally { DocNative.CGImageRelease(img); }
                    continue;
                }
                var ct = CtText.Create((string)item, fontFamily, BodyPt);
                try
                {
                    if (ct == null) continue;
                    var start = 0;
                    // The guard caps the loop at 10000 passes in case Draw keeps making no
                    // progress.
                    for (var guard = 0; start < ct.Length && guard++ < 10000;)
                    {
                        var avail = (PageHeight - Margin * 2) - used;
                        // Under 1.6 body lines of room (17.6pt), a new page is started before
                        // drawing.
                        if (avail < BodyPt * 1.6) { EndPage(); BeginPage(); continue; }
                        var count = stamper.Draw(ct, Margin, Margin, PageWidth - Margin * 2, avail, start);
                        // Zero characters drawn on an empty page means the text can never fit, so
                        // the item is abandoned instead of looping through new pages.
                        if (count <= 0) { if (used == 0) break; EndPage(); BeginPage(); continue; }
                        var (_, h, _) = ct.Measure(PageWidth - Margin * 2, avail, start, count);
                        start += count;
                        used += h;
                        // Any leftover characters mean the page is full, so they continue on the
                        // next page.
                        if (start < ct.Length) { EndPage(); BeginPage(); }
                    }
                    used += ParaGap;
                }
                finally { ct?.Dispose(); }
            }
            EndPage();
            DocNative.CGPDFContextClose(ctx);
            LastTextStats = (stamper.OutlinedLines, stamper.PlainLines, stamper.StampCount, stamper.Families);
        }
        finally { DocNative.CGContextRelease(ctx); }

        if (!File.Exists(outputPath)) throw new InvalidOperationException("เขียนไฟล์ PDF ไม่สำเร็จ");
        return Math.Max(1, pages);
    }

    /// <summary>
    /// Produces byte[] items for images and string items for text, which Write tells apart by type.
    /// Blocks with neither usable content are dropped.
    /// </summary>
    private static List<object> BuildItems(DocScanResult scan)
    {
        var items = new List<object>();
        foreach (var b in scan.Blocks)
        {
            if (b.Kind == DocBlockKind.Image && b.ImageBytes != null)
            {
                items.Add(b.ImageBytes);
                // The caption text is added only when the image has no OCR regions.
                var ocr = b.OcrRegions;
                if ((ocr is not { Count: > 0 }) && !string.IsNullOrWhiteSpace(b.Text)) items.Add(b.Text.Trim());
            }
            else if (b.Kind == DocBlockKind.Table && b.TableRows is { Count: > 0 } tableRows)
            { // one line per row, cells joined by " | ".
                items.Add(string.Join("\n", tableRows.Select(r => string.Join(" | ", r))));
            }
            else if (!string.IsNullOrWhiteSpace(b.Text))
            {
                items.Add(b.Text.Trim());
            }
        }
        return items;
    }
}
