using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>
/// SVG page writer. Thai text is shaped by the OS text engine and drawn as path
/// outlines, so stacked vowels and tone marks look the same in any SVG viewer.
/// </summary>
internal static partial class MacSvgDocumentWriter
{
    private const double PageW = 794, PageH = 1123, Margin = 56;
    private const double BodyPx = 14, MinBodyPx = 8, ParaGap = 10;

    public static DocumentOutputWriter.WriteOutcome Write(
        DocScanResult scan, string dir, string baseName, string suffix, string fontFamily,
        IReadOnlyList<byte[]>? pageRasters = null)
    {
        // Only formats that carry page layout keep their source geometry. Everything else flows
        // onto fixed-size pages.
        var pages = (scan.Format is "pdf" or "image" or "pages")
            ? BuildAlignedPages(scan, fontFamily, pageRasters)
            : BuildFlowPages(scan, fontFamily);
        string? first = null;
        for (var i = 0; i < pages.Count; i++)
        {
            // Page numbers are one-based and padded to three digits, so page 1 becomes "_p001.svg"
            // and files sort in page order.
            var path = Path.Combine(dir, $"{baseName}{suffix}_p{i + 1:000}.svg");
            File.WriteAllText(path, pages[i], new UTF8Encoding(false));
            first ??= path;
        }
        // When no file was written, the reported path is still the name the first page would have
        // had.
        return new DocumentOutputWriter.WriteOutcome(first ?? Path.Combine(dir, baseName + suffix + "_p001.svg"), dir, pages.Count);
    }

    /// <summary>Lay out one block of text with real Thai shaping. Callers own the result and Dispose it.</summary>
    private static Laid? Format(string text, string fontFamily, double size, double width, bool center = false)
    {
        var t = CtText.Create(text, fontFamily, size, center);
        // The wrap width is never below ParaGap, so a zero or negative box width still gives a
        // usable frame.
        return t == null ? null : new Laid(t, Math.Max(ParaGap, width));
    }

    /// <summary>A laid-out paragraph plus the width it was wrapped to, so it can be re-measured and redrawn.</summary>
    private sealed class Laid : IDisposable
    {
        public Laid(CtText text, double frameWidth)
        {
            Text = text;
            FrameWidth = frameWidth;
            (Width, Height, _) = text.Measure(frameWidth, 1e7);
        }

        public CtText Text { get; }
        public double Width { get; }
        public double Height { get; }
        public double FrameWidth { get; }

        public void Dispose() => Text.Dispose();
    }

    // ---------------------------------------------- image + native text overlay

    /// <summary>
    /// Pages that keep their source layout: the page picture (source image or page raster),
    /// manga bubbles covered with their translation drawn on top (<see cref="MacMangaOverlayRenderer"/>),
    /// positioned text in its original box, and any unplaced paragraphs below.
    /// </summary>
    private static List<string> BuildAlignedPages(DocScanResult scan, string fontFamily, IReadOnlyList<byte[]>? pageRasters)
    {
        // With no blocks, maxPage is -1, so it adds nothing to the page count.
        var maxPage = scan.Blocks.Count == 0 ? -1 : scan.Blocks.Max(b => b.PageIndex);
        // The page count covers blocks indexed past PageCount and is at least one. For example,
        // PageCount 3 with a block on index 4 gives 5 pages.
        var count = Math.Max(Math.Max(scan.PageCount, maxPage + 1), 1);
        var pages = new List<string>(count);

        for (var p = 0; p < count; p++)
        {
            var blocks = scan.Blocks.Where(b => b.PageIndex == p).ToList();
            var svg = new SvgPage();
            var image = blocks.FirstOrDefault(b => b.Kind == DocBlockKind.Image && b.ImageBytes != null);
            var y = Margin;
            var scale = 1.0;

            var regioned = blocks.Where(b => b.Bounds != null && b.Kind == DocBlockKind.Text).ToList();
            scan.PageSizes.TryGetValue(p, out var natural);

            if (image != null)
            {
                // BaseImageBytes is preferred when present. Bubble layout is also computed only
                // from it.
                var bytes = image.BaseImageBytes ?? image.ImageBytes;
                var px = MacImageIO.PixelSize(bytes);
                var (w, h) = px ?? (0, 0);
                if (w > 0) { svg.Size(w, h); svg.Raster(bytes!, w, h); }
                var regions = image.OcrRegions;
                if (regions is { Count: > 0 } && image.BaseImageBytes != null)
                    foreach (var l in MacMangaOverlayRenderer.Layout(image.BaseImageBytes, regions, fontFamily))
                        svg.Bubble(l, fontFamily);
                // Free text starts just below the picture. If the picture size cannot be read, h
                // is 0 and text starts at ParaGap.
                y = h + ParaGap;
            }
            else if (pageRasters != null && p < pageRasters.Count
                                         && pageRasters[p] is { Length: > 0 } page)
            {
                var (w, h) = MacImageIO.PixelSize(page) ?? (0, 0);
                if (w > 0)
                {
                    svg.Size(w, h);
                    svg.Raster(page, w, h);
                    // For example, a 1700 px raster over a 612-unit page gives scale 2.78. Every
                    // box and font size below is multiplied by it.
                    if (natural.Width > 0) scale = w / natural.Width;          // raster px per pdftotext unit
                }
            }
            else if (natural.Width > 0 && natural.Height > 0)
            {
                svg.Size(natural.Width, natural.Height);
            }
            else
            {
                svg.Size(PageW, PageH);
            }

            // Positioned text. Geometry is in pdftotext's space; scale it onto the raster.
            foreach (var block in regioned)
            {
                var r = block.Bounds!;
                var fx = r.X * scale;
                var fy = r.Y * scale;
                var fw = r.Width * scale;
                var fh = r.Height * scale;
                // The scaled font size is never below 8, even for tiny source fonts.
                var px = Math.Max(8, (block.FontPt > 0 ? block.FontPt : BodyPx) * scale);
                using var laid = FitInto(block.Text ?? "", fontFamily, px, fw, fh);
                if (laid != null) svg.Positioned(fx, fy, fw, fh, laid);
            }

            // Paragraphs with no position — each drawn once, never on top of a positioned line.
            var free = blocks
                .Where(b => b.Bounds == null && !(b == image && image.OcrRegions is { Count: > 0 }))
                .SelectMany(Paragraphs).ToList();
            if (free.Count > 0)
            {
                var width = svg.Width - 2 * Margin;
                var room = svg.Height - y - Margin;
                var size = BodyPx;
                // Text set under an image grows the page downward instead of shrinking, so
                // captions keep BodyPx.
                var caption = image != null && y > Margin;   // text set under an image

                List<Laid> laids;
                while (true)
                {
                    laids = free.Select(t => Format(t, fontFamily, size, width)).OfType<Laid>().ToList();
                    // The height needed is the paragraph heights plus one gap between each pair.
                    // For example, three 40 px paragraphs need 140.
                    var need = laids.Sum(f => f.Height) + ParaGap * (laids.Count - 1);
                    if (caption)
                    {
                        if (y + need + Margin > svg.Height) svg.Size(svg.Width, Math.Ceiling(y + need + Margin));
                        break;
                    }
                    // Each attempt is disposed before retrying one pixel smaller. At MinBodyPx the
                    // loop stops and draws even if the text still overflows.
                    if (need > room && size > MinBodyPx) { foreach (var l in laids) l.Dispose(); size--; continue; }
                    break;
                }

                // Each Laid is disposed right after drawing, since Format's callers own the
                // result.
                foreach (var l in laids) { svg.Text(l, Margin, y); y += l.Height + ParaGap; l.Dispose(); }
            }

            pages.Add(svg.ToString());
        }

        return pages;
    }

    /// <summary>One prose page after another — for txt/docx/html/srt and anything page-less.</summary>
    private static List<string> BuildFlowPages(DocScanResult scan, string fontFamily)
    {
        var pages = new List<string>();
        var svg = new SvgPage();
        svg.Size(PageW, PageH);
        var y = Margin;

        void NewPage() { pages.Add(svg.ToString()); svg = new SvgPage(); svg.Size(PageW, PageH); y = Margin; }

        foreach (var block in scan.Blocks)
        {
            if (block.Kind == DocBlockKind.Image && block.ImageBytes != null)
            {
                // An image whose bubbles OCR found gets its own page at pixel size, with the
                // translation drawn over each bubble.
                if (block.OcrRegions is { Count: > 0 } && block.BaseImageBytes != null
                    && MacImageIO.PixelSize(block.BaseImageBytes) is { } full && full.W > 0 && full.H > 0)
                {
                    if (y > Margin) NewPage();
                    svg.Size(full.W, full.H);
                    svg.Raster(block.BaseImageBytes, full.W, full.H);
                    foreach (var l in MacMangaOverlayRenderer.Layout(block.BaseImageBytes, block.OcrRegions, fontFamily))
                        svg.Bubble(l, fontFamily);
                    y = PageH;   // whatever follows starts on a new page
                    continue;
                }
                var srcBytes = block.BaseImageBytes ?? block.ImageBytes;
                // Fit to the page; an image whose bubbles OCR found carries no separate text.
                if (MacImageIO.PixelSize(srcBytes) is { } px && px.W > 0 && px.H > 0)
                {
                    // The fit factor is capped at 1, so images are only ever shrunk. For example,
                    // an image 1364 px wide gets (794 - 112) / 1364 = 0.5.
                    var fit = Math.Min(1d, Math.Min((PageW - 2 * Margin) / px.W, (PageH - 2 * Margin) / px.H));
                    var box = (W: px.W * fit, H: px.H * fit);
                    // A page break happens only when something is already on the page. An item
                    // taller than a page then goes on its own page instead of forcing empty pages
                    // forever.
                    if (y + box.H > PageH - Margin && y > Margin) NewPage();
                    svg.Raster(srcBytes, box.W, box.H, Margin, y);
                    y += box.H + ParaGap;
                }
                if (block.OcrRegions is { Count: > 0 }) continue;   // bubbles carry the text
            }
            foreach (var para in Paragraphs(block))
            {
                var laid = Format(para, fontFamily, BodyPx, PageW - 2 * Margin);
                if (laid == null) continue;

                var size = BodyPx;
                // A paragraph taller than one page body shrinks by 1 px steps down to MinBodyPx.
                // Below that, it is drawn as-is.
                while (laid.Height > PageH - 2 * Margin && size > MinBodyPx)
                {
                    laid.Dispose();
                    laid = Format(para, fontFamily, size -= 1, PageW - 2 * Margin);
                    if (laid == null) break;
                }
                if (laid == null) continue;

                if (y + laid.Height > PageH - Margin && y > Margin) NewPage();
                svg.Text(laid, Margin, y);
                y += laid.Height + ParaGap;
                laid.Dispose();
            }
        }

        pages.Add(svg.ToString());
        return pages;
    }

    private static IEnumerable<string> Paragraphs(DocBlock block)
    {
        if (block.TableRows is { Count: > 0 })
        {
            // Table rows become a single paragraph, one line per row, with cells joined by " | ".
            yield return string.Join("\n", block.TableRows.Select(r => string.Join(" | ", r)));
            yield break;
        }
        // An image whose bubbles were OCR'd yields no paragraphs, because the bubble overlay shows
        // its text.
        if (block.Kind == DocBlockKind.Image && block.OcrRegions is { Count: > 0 }) yield break;

        var t = block.Text?.Trim();
        if (string.IsNullOrWhiteSpace(t)) yield break;
        // Paragraphs split on blank lines. Empty pieces are dropped and each piece is trimmed.
        foreach (var p in t.Split("\n\n", StringSplitOptions.RemoveEmptyEntries)) yield return p.Trim();
    }

    /// <summary>
    /// Wrap text to its source box at the original size, then shrink until it roughly
    /// fits the box height. Returns null when the text cannot be shaped.
    /// </summary>
    private static Laid? FitInto(string text, string fontFamily, double fontPx, double boxW, double boxH)
    {
        // The box is widened by 2%, with a floor of 20, so text at its original size wraps the way
        // it did in the source.
        var width = Math.Max(20, boxW * 1.02);
        var laid = Format(text.Trim(), fontFamily, fontPx, width);
        var px = fontPx;
        // A height up to 15% over the box is accepted. Shrinking stops at 6 px even if the text
        // still overflows.
        while (laid != null && laid.Height > boxH * 1.15 && px > 6) { laid.Dispose(); laid = Format(text.Trim(), fontFamily, px -= 1, width); }
        return laid;
    }

    /// <summary>Path-walk callback: one path element becomes SVG path data.</summary>
    [UnmanagedCallersOnly]
    private static unsafe void AppendElement(nint info, nint elementPtr)
    {
        // info is a GCHandle to the StringBuilder that collects path data for this walk.
        var sb = (StringBuilder)GCHandle.FromIntPtr(info).Target!;
        var element = (CGPathElement*)elementPtr;
        var p = (CGPoint*)element->Points;
        var inv = CultureInfo.InvariantCulture;
        switch (element->Type)
        {
            // Invariant culture keeps '.' as the decimal point. "0.##" rounds coordinates to two
            // places.
            case CGPathElementType.MoveToPoint: sb.Append(inv, $"M{p->X:0.##} {p->Y:0.##}"); break;
            case CGPathElementType.AddLineToPoint: sb.Append(inv, $"L{p->X:0.##} {p->Y:0.##}"); break;
            // A quad curve supplies a control point followed by an end point, and a cubic supplies
            // two controls and an end.
            case CGPathElementType.AddQuadCurveToPoint: sb.Append(inv, $"Q{p->X:0.##} {p->Y:0.##} {p[1].X:0.##} {p[1].Y:0.##}"); break;
            case CGPathElementType.AddCurveToPoint: sb.Append(inv, $"C{p->X:0.##} {p->Y:0.##} {p[1].X:0.##} {p[1].Y:0.##} {p[2].X:0.##} {p[2].Y:0.##}"); break;
            case CGPathElementType.CloseSubpath: sb.Append('Z'); break;
        }
    }

    /// <summary>An SVG page: a raster background (kept first) with paths inline-drawn on top.</summary>
    private sealed class SvgPage
    {
        private readonly StringBuilder _raster = new(), _defs = new(), _covers = new(), _text = new();
        private int _clipId;

        public double Width { get; private set; } = PageW;
        public double Height { get; private set; } = PageH;
        public void Size(double w, double h) { Width = w; Height = h; }

        public void Raster(byte[] bytes, double w, double h, double x = 0, double y = 0)
        {
            // Bytes starting FF D8 are treated as JPEG. Anything else is labelled PNG.
            var mime = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? "image/jpeg" : "image/png";
            _raster.Append(CultureInfo.InvariantCulture,
                $"    <image x=\"{x:0.##}\" y=\"{y:0.##}\" width=\"{w:0.##}\" height=\"{h:0.##}\" ")
                .Append("xlink:href=\"data:").Append(mime).Append(";base64,")
                .Append(Convert.ToBase64String(bytes)).Append("\"/>\n");
        }

        public void Bubble(MacMangaOverlayRenderer.RegionLayout l, string fontFamily)
        {
            // The counter gives each bubble a clip id that is unique within this page's SVG.
            var clip = $"clip{++_clipId}";
            _defs.Append(CultureInfo.InvariantCulture,
                $"    <clipPath id=\"{clip}\"><rect x=\"{l.X:0.##}\" y=\"{l.Y:0.##}\" width=\"{l.Width:0.##}\" height=\"{l.Height:0.##}\" rx=\"{l.Radius:0.##}\" ry=\"{l.Radius:0.##}\"/></clipPath>\n");
            // A near-opaque rounded cover hides the original lettering inside the bubble.
            _covers.Append(CultureInfo.InvariantCulture,
                $"    <rect x=\"{l.X:0.##}\" y=\"{l.Y:0.##}\" width=\"{l.Width:0.##}\" height=\"{l.Height:0.##}\" rx=\"{l.Radius:0.##}\" ry=\"{l.Radius:0.##}\" fill=\"#ffffff\" fill-opacity=\"0.95\"/>\n");

            // The translation is clipped to the bubble shape, so any overflow never spills past
            // the bubble.
            using var laid = Format(l.Text, fontFamily, l.FontSize, l.TextWidth, center: true);
            if (laid == null) return;
            _text.Append("    <g clip-path=\"url(#").Append(clip).Append(")\">\n");
            AppendPath(Outline(laid, l.TextX, l.TextY), "      ");
            _text.Append("    </g>\n");
        }

        public void Text(Laid laid, double x, double y) => AppendPath(MacSvgDocumentWriter.Outline(laid, x, y), "    ");

        /// <summary>
        /// A paragraph at a known source position: a white cover over anything that sits
        /// there in the image, then the text laid into its original line box. x/y/w/h are
        /// already mapped onto the raster (see the caller's scale).
        /// </summary>
        public void Positioned(double x, double y, double w, double h, Laid laid)
        {
            // The cover spans the larger of the source box and the laid text, so text that still
            // overflows after shrinking never sits over original print.
            var cover = Math.Max(h, laid.Height);
            _covers.Append(CultureInfo.InvariantCulture,
                $"    <rect x=\"{x:0.##}\" y=\"{y:0.##}\" width=\"{Math.Max(w, laid.Width):0.##}\" height=\"{cover:0.##}\" fill=\"#ffffff\"/>\n");
            AppendPath(Outline(laid, x, y), "    ");
        }

        private void AppendPath(string d, string indent)
        {
            // Empty path data adds no element.
            if (d.Length == 0) return;
            _text.Append(indent).Append("<path fill=\"#000000\" fill-rule=\"nonzero\" d=\"").Append(d).Append("\"/>\n");
        }

        public override string ToString()
        {
            var doc = new StringBuilder();
            doc.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            doc.Append(CultureInfo.InvariantCulture,
                $"<svg xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" width=\"{Width:0.##}\" height=\"{Height:0.##}\" viewBox=\"0 0 {Width:0.##} {Height:0.##}\">\n");
            // Defs come first so clip ids exist before they are referenced.
            if (_defs.Length > 0) doc.Append("  <defs>\n").Append(_defs).Append("  </defs>\n");
            // Output order sets the stacking: raster, then covers, then text paths. Later groups
            // paint over earlier ones.
            if (_raster.Length > 0) doc.Append("  <g id=\"page-raster\">\n").Append(_raster).Append("  </g>\n");
            if (_covers.Length > 0) doc.Append("  <g id=\"covers\">\n").Append(_covers).Append("  </g>\n");
            // The text group is always written, even when it is empty.
            doc.Append("  <g id=\"text-paths\">\n").Append(_text).Append("  </g>\n");
            doc.Append("</svg>\n");
            return doc.ToString();
        }
    }
}
