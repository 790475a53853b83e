using System.Text;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>
/// Reads any supported file into a <see cref="DocScanResult"/> (text-layer PDF, OCR'd image PDF, OCR'd image,
/// or a container format). Pages that are mostly images are OCR'd with Apple's on-device Vision
/// engine (see <see cref="MacVisionOcr"/>), with the API's cloud OCR as a billed option and as the
/// opt-in deep re-OCR.
/// </summary>
public sealed class DocumentScanner
{
    private readonly ThaiTranslatorApiClient _api;
    private readonly Action<string> _log;
    // OCR reads (image bytes, block) the later deep pass can re-OCR with the cloud.
    public List<(byte[] ImageBytes, DocBlock Block)> UncertainTargets { get; } = new();

    public DocumentScanner(ThaiTranslatorApiClient api, Action<string> log)
    {
        _api = api;
        _log = log;
    }

    /// <summary>Status text updates (null = none).</summary>
    public Action<string>? Loading { get; init; }
    /// <summary>Awaited before any cloud OCR that will burn credits (null = allow).</summary>
    public Func<int, Task<bool>>? ConfirmPaidScan { get; init; }
    /// <summary>Cloud credits spent by this scanner so far.</summary>
    public int CloudCreditsUsed { get; set; }

    // --- Format readers that don't need OCR ---

    public static DocScanResult ReadTextLikeDocument(string path, DocReadOptions options)
    {
        // A .pages file is a package directory, so a trailing separator would leave GetExtension
        // and GetFileName with nothing to read.
        path = Path.TrimEndingDirectorySeparator(path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        // Image files skip every reader. The whole file becomes one picture block on a single
        // page, and OCR is left to the async path.
        if (DocTexts.ImageExtensions.Contains(ext))
        {
            return new DocScanResult
            {
                SourceFile = path, Format = "image", PageCount = 1,
                Blocks =
                {
                    new DocBlock { Kind = DocBlockKind.Image,
                        ImageBytes = File.ReadAllBytes(path), ImageName = Path.GetFileName(path) },
                },
            };
        }

        return ext switch
        {
            ".docx" => DocxDocumentReader.Read(path, options),
            ".epub" => EpubDocumentReader.Read(path, options),
            ".xlsx" => XlsxDocumentReader.Read(path, options),
            ".srt" => SrtDocumentReader.Read(path, options),
            ".vtt" => VttDocumentReader.Read(path, options),
            ".sbv" => SbvDocumentReader.Read(path, options),
            ".rtf" => RtfDocumentReader.Read(path, options),
            ".odt" => OdtDocumentReader.Read(path, options),
            ".md" => MdDocumentReader.Read(path, options),
            ".pages" => MacPagesPackage.Read(path, options),
            _ => ext == ".pdf" ? null! : TxtDocumentReader.Read(path, options), // PDFs need OCR — handled by the async path
        };
    }

    /// <summary>Text-layer pages of a PDF (public so the UI can reuse them for deep rescan).</summary>
    public static List<MacPdfPage> ReadPdfPages(string pdfPath)
    {
        List<MacPdfPage> pages = MacPdfReader.Read(pdfPath, withGeometry: true);
        // Attach paragraph boxes from the text extractor when it can read the file; any failure
        // there just leaves the plain pages.
        PdfTextExtractor.ExtractResult? engine = null;
        // The extractor is optional. Any ordinary exception leaves engine null, so the plain pages
        // are returned unchanged.
        try { engine = PdfTextExtractor.Extract(File.ReadAllBytes(pdfPath)); }
        catch (Exception ex) when (ex is not OutOfMemoryException and not StackOverflowException) { }
        // If no page has a text layer, the extractor's pages stand in. With neither source the
        // result is an empty list, which the caller treats as an image-only PDF.
        if (pages == null || pages.Count <= 0)
            // no text pages: take the extractor's pages as they are
            return engine?.Pages
                .Select((p, i) => new MacPdfPage(i, p.Text, p.Width, p.Height, p.Paragraphs, p.Uncertain))
                .ToList() ?? new List<MacPdfPage>();

        // Pages are paired by index, so a count mismatch would attach paragraphs to the wrong
        // page.
        if (engine == null || engine.Pages.Count != pages.Count)
            return pages; // extractor missing or page counts differ — keep the plain pages
        var merged = new List<MacPdfPage>(pages.Count);
        for (int i = 0; i < pages.Count; i++)
        {
            PdfTextExtractor.PageText ep = engine.Pages[i];
            List<PdfTextExtractor.TextBox>? paragraphs = ep.Paragraphs;
            // Only merge when the extractor found paragraphs and read the same text.
            if (paragraphs == null || paragraphs.Count <= 0
                || ep.Width <= 0 || !SameText(ep.Text, pages[i].Text))
            {
                merged.Add(pages[i]);
                continue;
            }
            // Null here means the lines could not be assigned cleanly, and the page stays as the
            // reader produced it.
            List<PdfTextExtractor.TextBox>? poured = PourLines(paragraphs, pages[i].Lines);
            if (poured == null)
            {
                merged.Add(pages[i]);
                continue;
            }
            // Each poured paragraph becomes one line of the page text. The scan later matches
            // paragraph boxes against these lines one to one.
            merged.Add(new MacPdfPage(i,
                string.Join("\n", poured.Select(p => p.Text)), ep.Width, ep.Height,
                poured, pages[i].Uncertain, pages[i].Lines));
        }
        return merged;
    }

    /// <summary>Pours <paramref name="lines"/> into the paragraph boxes.
    /// Every line must land in exactly one paragraph and every paragraph must get a line; otherwise
    /// the whole pour returns null so the caller keeps the plain page.</summary>
    private static List<PdfTextExtractor.TextBox>? PourLines(
        IReadOnlyList<PdfTextExtractor.TextBox> paragraphs,
        IReadOnlyList<PdfTextExtractor.TextBox>? lines)
    {
        if (lines == null || lines.Count <= 0) return null;
        var pour = paragraphs.Select(_ => new List<PdfTextExtractor.TextBox>()).ToList();
        foreach (PdfTextExtractor.TextBox line in lines)
        {
            // A line is placed by its vertical midpoint, so a line straddling two paragraphs goes
            // to the one holding its centre.
            double lineMidY = line.Y + line.Height / 2.0;
            int best = -1;
            double bestDist = double.MaxValue;
            for (int i = 0; i < paragraphs.Count; i++)
            {
                PdfTextExtractor.TextBox p = paragraphs[i];
                // With font size 12 the band reaches 6 units above and below the box; below font
                // size 4 it stays at 2.
                double tolerance = Math.Max(2.0, p.FontSize * 0.5); // tolerance grows with font size
                if (lineMidY < p.Y - tolerance || lineMidY > p.Y + p.Height + tolerance) continue; // vertical overflow
                // Line width is floored at 1 so a zero-width line can still hit a box. An overlap
                // of exactly 0 (edges touching) counts as a hit.
                double overlap = Math.Min(line.X + Math.Max(line.Width, 1), p.X + p.Width) - Math.Max(line.X, p.X);
                if (overlap < 0) continue; // horizontal miss
                double dist = Math.Abs(lineMidY - (p.Y + p.Height / 2.0));
                // The strict less-than sends a tie to the earlier paragraph.
                if (dist < bestDist) { bestDist = dist; best = i; }
            }
            // One stray line rejects the whole page rather than dropping text.
            if (best < 0) return null; // line belongs to no paragraph
            pour[best].Add(line);
        }
        var result = new List<PdfTextExtractor.TextBox>(paragraphs.Count);
        for (int p = 0; p < paragraphs.Count; p++)
        {
            // All or nothing: a paragraph with no lines rejects the pour, so no box is left
            // without text.
            if (pour[p].Count == 0) return null; // an empty paragraph can't carry our text
            var sb = new StringBuilder();
            foreach (PdfTextExtractor.TextBox l in pour[p])
            {
                // Lines join with a space except where both the last char so far and the next
                // line's first char are Thai/CJK. Those scripts use no word spaces, so a space
                // there would split a word.
                if (sb.Length > 0
                    && !(IsThaiOrCjk(sb[^1]) && IsThaiOrCjk(l.Text[0])))
                    sb.Append(' '); // join lines with a space, except between Thai/CJK characters
                sb.Append(l.Text);
            }
            // The paragraph keeps its own position and font size; only its text is replaced by the
            // joined reader lines.
            result.Add(paragraphs[p] with { Text = sb.ToString() });
        }
        return result;
    }
    private static bool IsThaiOrCjk(char c)
        => (c >= '฀' && c <= '๿') // Thai block
           || (c >= 0x2E80 && c <= 0x9FFF) || (c >= 0xAC00 && c <= 0xD7AF)
           || (c >= 0xFF00 && c <= 0xFFEF); // CJK, Hangul, fullwidth forms — no inter-word space
    /// <summary>
    /// Treats two texts as the same when at least 90% of their non-space characters match as a
    /// multiset.
    /// </summary>
    public static bool SameText(string a, string b)
    {
        // Compare non-whitespace chars only, so a whitespace-only difference doesn't block the merge.
        var wA = a.Where(ch => !char.IsWhiteSpace(ch)).GroupBy(ch => ch).ToDictionary(g => g.Key, g => g.Count());
        var wB = b.Where(ch => !char.IsWhiteSpace(ch)).GroupBy(ch => ch).ToDictionary(g => g.Key, g => g.Count());
        int total = wA.Values.Sum(), both = wB.Values.Sum();
        // Either side with no visible chars never matches, so an empty extractor page cannot
        // merge.
        if (total == 0 || both == 0) return false;
        // char-count multiset compare: order-insensitive, so text read in a different order still matches.
        int shared = wA.Sum(kv => Math.Min(kv.Value, wB.TryGetValue(kv.Key, out int c) ? c : 0));
        // Example: 100 chars against 105 with 95 shared gives 95 ≥ 94.5, a match. Only 94 shared
        // would fail.
        return shared >= 0.9 * Math.Max(total, both);
    }

    // --- The async scan: text-first, images only where needed ---

    public async Task<DocScanResult?> ScanFileAsync(string path, DocScanSettings s, CancellationToken ct = default)
    {
        path = Path.TrimEndingDirectorySeparator(path);
        string ext = Path.GetExtension(path).ToLowerInvariant();
        var options = new DocReadOptions { TrimHeaderFooter = s.TrimHeaderFooter };

        DocScanResult? scan;
        if (ext == ".pdf")
        {
            scan = await ScanPdfTextFirstAsync(path, path, options, s, ct);
            // Null only comes from a declined paid scan; the caller reads that as "cancelled", not
            // as an error.
            if (scan == null) return null; // paid scan declined — nothing was read
        }
        else
        {
            // ReadTextLikeDocument returns null only for .pdf, so this throw covers that case.
            scan = await Task.Run(() => ReadTextLikeDocument(path, options), ct)
                   ?? throw new InvalidDataException("อ่านไฟล์ไม่ได้");
            // The inner PDF is scanned with the outer file's path as SourceFile, and the
            // container's own blocks are dropped.
            if (scan.EmbeddedPdfPath != null) // container with an inner PDF — scan that, keep the outer path as the label
                return DetectLangFromText(
                    await ScanPdfTextFirstAsync(scan.EmbeddedPdfPath, path, options, s, ct));

            // Top/bottom masking applies only to a lone image file, never to pictures inside
            // container formats.
            if (scan.Format == "image" && (s.TopPct > 0 || s.BottomPct > 0))
                foreach (DocBlock block in scan.Blocks)
                    if (block.Kind == DocBlockKind.Image && block.ImageBytes != null)
                        block.ImageBytes = await Task.Run(() => MacImageIO.Mask(block.ImageBytes!, s.TopPct, s.BottomPct), ct);

            List<DocBlock> images = scan.Blocks.Where(b => b.Kind == DocBlockKind.Image && b.ImageBytes != null).ToList();
            if (images.Count > 0 && !s.SkipOcr)
            {
                // The paid prompt fires once for all images before any OCR. Declining returns null
                // with nothing read or billed.
                if (s.UseCloudOcr && !await ConfirmPaidAsync(images.Count)) return null;
                // A local scan without Vision fails here, before the loop, rather than on the
                // first image.
                if (!s.UseCloudOcr) EnsureLocalOcrAvailable();
                // Language found on the first image carries to the rest through the setLang
                // callbacks, so later images skip auto-detect.
                string? lang = s.KnownLang;
                int done = 0;
                foreach (DocBlock block in images)
                {
                    ct.ThrowIfCancellationRequested();
                    Loading?.Invoke($"กำลังสแกนเอกสาร {++done}/{images.Count}");
                    string text;
                    double conf;
                    List<DocOcrRegion> regions;
                    if (s.UseCloudOcr)
                    {
                        bool cloudWon;
                        (text, conf, regions, cloudWon) =
                            await HybridCloudOcrAsync(block.ImageBytes!, lang, l => lang = l, s.ReadingMode);
                        // A credit is counted only when the cloud produced the text. A local
                        // fallback costs nothing.
                        if (cloudWon) { scan.CloudOcrScans++; CloudCreditsUsed++; }
                    }
                    else
                        (text, conf, regions) = await LocalOcrAsync(block.ImageBytes!, lang, l => lang = l, s.ReadingMode);
                    if (!string.IsNullOrWhiteSpace(text))
                    {
                        block.Text = text;
                        block.FromOcr = true;
                        block.OcrRegions = regions.Count > 0 ? regions : null;
                        // Below 0.75 the block is queued for the deep pass with its own image
                        // bytes.
                        if (conf < 0.75) { scan.UncertainSpots++; UncertainTargets.Add((block.ImageBytes!, block)); }
                    }
                    else if (!s.UseCloudOcr)
                    {
                        // An empty local read is queued for the deep pass. An empty cloud read is
                        // not, since the cloud already returned nothing for that image.
                        scan.UncertainSpots++;
                        UncertainTargets.Add((block.ImageBytes!, block));
                    }
                }
                // ??= keeps a language a reader already set; OCR only fills a gap.
                scan.DetectedLang ??= lang;
            }
        }
        return DetectLangFromText(scan);
    }

    /// <summary>Language detection from extracted text — only when nothing set it yet.</summary>
    private static DocScanResult? DetectLangFromText(DocScanResult? scan)
    {
        if (scan == null) return null;
        if (scan.DetectedLang == null && scan.TextChars > 0)
        {
            // Only the first 50 text blocks go into the sample, which bounds detection cost on
            // long files.
            string sample = string.Concat(
                scan.Blocks.Where(b => b.Text != null).Select(b => b.Text!).Take(50));
            scan.DetectedLang = DocTexts.DetectLang(sample);
        }

        return scan;
    }

    private async Task<DocScanResult?> ScanPdfTextFirstAsync(
        string pdfPath, string labelPath, DocReadOptions options, DocScanSettings s, CancellationToken ct)
    {
        var scan = new DocScanResult { SourceFile = labelPath, Format = "pdf" };
        Loading?.Invoke("กำลังอ่านชั้นข้อความของ PDF…");
        // ReadPdfPages returns text-layer pages; an empty list means no page had usable text.
        List<MacPdfPage> pages = await Task.Run(() => ReadPdfPages(pdfPath), ct);

        // pages that carry no text layer (scans, text-as-curves) get OCR'd picture by picture
        string? lang = s.KnownLang;
        var imagePages = new List<int>();
        for (int i = 0; i < pages.Count; i++)
        {
            // A page under 40 characters counts as a picture page and is OCR'd, even if it has
            // some text layer.
            if (pages[i].Text.Length < 40) imagePages.Add(i);
            else if (pages[i].Uncertain) scan.UncertainSpots++;
        }

        scan.PageCount = pages.Count;
        var rendered = new Dictionary<int, byte[]>();
        // Rendering is skipped entirely for a PDF whose every page has text.
        if (imagePages.Count > 0 || pages.Count == 0)
        {
            Loading?.Invoke("กำลังเรนเดอร์หน้าที่เป็นรูป…");
            if (pages.Count == 0) // image-only PDF → count pages from the renderer
            {
                // The reader gave no pages here, so PageCount from the text pass is 0 and the
                // renderer supplies it. Every page is then OCR'd.
                scan.PageCount = MacImageIO.PdfPageCount(pdfPath);
                imagePages = Enumerable.Range(0, scan.PageCount).ToList();
            }

            // Only the pages to OCR are rendered.
            HashSet<int> wanted = imagePages.ToHashSet();
            // raw is indexed by page number; pages outside the wanted set come back empty.
            List<byte[]> raw = await Task.Run(() => MacImageIO.RenderPdfPages(pdfPath, 1600, 500, wanted), ct);
            for (int i = 0; i < raw.Count; i++)
                if (raw[i].Length != 0) rendered[i] = raw[i];

            // Picture pages exist but none rendered, so the file cannot be read at all.
            if (rendered.Count == 0)
                throw new InvalidDataException("อ่านไฟล์ PDF ไม่ได้ (ไฟล์เสียหรือเข้ารหัส)");

            if (!s.SkipOcr)
            {
                // The prompt is for the number of picture pages, asked once before any page is
                // sent.
                if (s.UseCloudOcr && !await ConfirmPaidAsync(imagePages.Count)) return null;
                if (!s.UseCloudOcr) EnsureLocalOcrAvailable();
            }
        }

        // --- OCR/extract per page into lines ---
        var pageLines = new List<List<string>>();
        var pageWasOcr = new List<bool>();
        var skippedPageImages = new Dictionary<int, byte[]>();
        var ocrPageImages = new Dictionary<int, (byte[] Img, List<DocOcrRegion> Regions, string Txt)>();
        // PageCount may exceed pages.Count for an image-only PDF, hence the bounds check on text
        // access below.
        for (int i = 0; i < scan.PageCount; i++)
        {
            ct.ThrowIfCancellationRequested();
            string text;
            bool wasOcr = false;
            // With SkipOcr, picture pages become masked image blocks with no text, and nothing is
            // billed.
            if (s.SkipOcr && imagePages.Contains(i) && rendered.TryGetValue(i, out var raw))
            {
                skippedPageImages[i] = await Task.Run(
                    () => MacImageIO.Mask(raw, s.TopPct, s.BottomPct), ct);
                text = "";
            }
            else if (imagePages.Contains(i) && rendered.TryGetValue(i, out var pngRaw))
            {
                Loading?.Invoke($"กำลังสแกนหน้า {i + 1}/{scan.PageCount} (โซนรูป)…");
                byte[] png = await Task.Run(() => MacImageIO.Mask(pngRaw, s.TopPct, s.BottomPct), ct);
                string ocrText;
                double conf;
                List<DocOcrRegion> regionBoxes;
                if (s.UseCloudOcr)
                {
                    bool cloudWon;
                    (ocrText, conf, regionBoxes, cloudWon) =
                        await HybridCloudOcrAsync(png, lang, l => lang = l, s.ReadingMode);
                    if (cloudWon) { scan.CloudOcrScans++; CloudCreditsUsed++; }
                }
                else
                    (ocrText, conf, regionBoxes) = await LocalOcrAsync(png, lang, l => lang = l, s.ReadingMode);
                text = ocrText;
                wasOcr = true;
                scan.ImagePagesOcred++;
                // In the PDF path an empty OCR result also counts as uncertain, whichever engine
                // ran.
                if (conf < 0.75 || string.IsNullOrWhiteSpace(ocrText)) scan.UncertainSpots++;
                if (regionBoxes.Count > 0 && !string.IsNullOrWhiteSpace(ocrText))
                {
                    // A page with boxes becomes an image block with text laid over it. Its text is
                    // cleared from pageLines, so header/footer detection never sees it and the
                    // page never reaches the chunk path.
                    ocrPageImages[i] = (png, regionBoxes, ocrText); // typeset over the picture
                    text = "";
                }
            }
            else
            {
                text = i < pages.Count ? pages[i].Text : "";
            }

            pageWasOcr.Add(wasOcr);
            pageLines.Add(text.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim()).Where(l => l.Length > 0).ToList());
        }

        // Header/footer detection works across all pages' lines at once. Stripping edits pageLines
        // in place, so every later step sees only the kept lines.
        if (options.TrimHeaderFooter)
            scan.RemovedHeaderFooter.AddRange(
                HeaderFooterDetector.Strip(pageLines,
                    HeaderFooterDetector.Detect(pageLines.Select(p => (IReadOnlyList<string>)p).ToList())));

        for (int i = 0; i < pageLines.Count; i++)
        {
            if (skippedPageImages.TryGetValue(i, out byte[]? img))
            {
                scan.Blocks.Add(new DocBlock
                {
                    Kind = DocBlockKind.Image, ImageBytes = img, ImageName = $"page{i + 1:000}.png", PageIndex = i,
                });
                continue;
            }
            if (ocrPageImages.TryGetValue(i, out var ocrPage))
            {
                var imgBlock = new DocBlock
                {
                    Kind = DocBlockKind.Image, ImageBytes = ocrPage.Img, ImageName = $"page{i + 1:000}.png",
                    PageIndex = i, Text = ocrPage.Txt, FromOcr = true, OcrRegions = ocrPage.Regions,
                };
                scan.Blocks.Add(imgBlock);
                // Only local reads are queued for the deep pass; a cloud read would just be paid
                // for again.
                if (!s.UseCloudOcr) UncertainTargets.Add((ocrPage.Img, imgBlock));
                continue;
            }
            // text-layer page → one block per paragraph box (bounds + font size) whose text
            // survived the header/footer strip.
            if (!pageWasOcr[i] && i < pages.Count
                && pages[i].Paragraphs is { Count: > 0 } shells)
            {
                // Ordinal exact match against kept lines. Each paragraph's text became a single
                // line in ReadPdfPages, so a stripped header removes exactly its box.
                HashSet<string> lineSet = new(pageLines[i], StringComparer.Ordinal);
                scan.PageSizes[i] = (pages[i].Width, pages[i].Height);
                int added = 0;
                foreach (PdfTextExtractor.TextBox box in shells)
                {
                    if (!lineSet.Contains(box.Text.Trim())) continue; // not among the kept lines
                    scan.Blocks.Add(new DocBlock
                    {
                        Kind = DocBlockKind.Text, Text = box.Text, PageIndex = i,
                        Bounds = new DocRect(box.X, box.Y, box.Width, box.Height),
                        FontPt = box.FontSize,
                    });
                    added++;
                }
                // If every box was stripped or none matched, the page falls back to plain chunks
                // of the kept lines.
                if (added > 0) continue; // else fall through to the chunk path
            }
            // hard-wrap long page text into chunks of at most 800 chars
            bool first = true;
            foreach (string chunk in DocTexts.ChunkLines(pageLines[i], 800))
            {
                var block = new DocBlock
                {
                    Kind = DocBlockKind.Text, Text = chunk, PageIndex = i,
                    FromOcr = pageWasOcr[i],
                };
                scan.Blocks.Add(block);
                // Flag OCR'd pages for the deep pass; the first chunk carries the page image.
                if (first && pageWasOcr[i] && rendered.TryGetValue(i, out var blockImg) && !s.UseCloudOcr)
                    UncertainTargets.Add((blockImg, block));
                first = false;
            }
        }

        // Embedded figures are pulled only when no page was treated as a picture, so a scanned
        // page is not also added as its own figure.
        if (imagePages.Count == 0) // text-only PDF: embedded figures too
        {
            Loading?.Invoke("กำลังแยกรูปภาพฝังใน PDF…");
            byte[] pdfBytes = await File.ReadAllBytesAsync(pdfPath, ct);
            List<PdfEmbeddedImageExtractor.ExtractedImage> embedded =
                await Task.Run(() => PdfEmbeddedImageExtractor.Extract(pdfBytes, 200), ct);
            for (int k = 0; k < embedded.Count; k++)
                scan.Blocks.Add(new DocBlock
                {
                    Kind = DocBlockKind.Image, ImageBytes = embedded[k].Bytes,
                    ImageName = $"img{k + 1:000}{embedded[k].Extension}",
                });
        }

        // Overwrites with the OCR language, which may be null; DetectLangFromText then fills it
        // from the text.
        scan.DetectedLang = lang;
        return scan;
    }

    /// <summary>
    /// With no handler set, paid scans go ahead without asking.
    /// </summary>
    private async Task<bool> ConfirmPaidAsync(int count) =>
        ConfirmPaidScan == null || await ConfirmPaidScan(count);

    public static void EnsureLocalOcrAvailable()
    {
        if (!MacVisionOcr.IsSupported)
            // no bundled OCR engine on Mac — Vision is required for local scans
            throw new InvalidOperationException(
                "ตัวสแกนในเครื่องไม่พร้อมใช้งาน — macOS รุ่นนี้ไม่มี Vision สำหรับอ่านข้อความ "
                + "หรือเลือกโหมดสแกนละเอียด");
    }

    /// <summary>On-device Vision OCR for one image, returning the text plus where every line sits on
    /// the page (image-pixel top-left coords). One pass when the language is known; otherwise an
    /// auto-detect pass, then a second pass with the detected language's hints.</summary>
    public async Task<(string text, double conf, List<DocOcrRegion> regions)> LocalOcrAsync(
        byte[] imageBytes, string? lang, Action<string> setLang, DocReadingMode mode)
    {
        EnsureLocalOcrAvailable();

        // A known language gives one pass with its hints and no auto-detect.
        if (lang != null)
            return await Task.Run(() => VisionRead(imageBytes, MacVisionOcr.LanguagesFor(lang), autoDetect: false, mode));

        (string text, double conf, List<DocOcrRegion> regions) first =
            await Task.Run(() => VisionRead(imageBytes, Array.Empty<string>(), autoDetect: true, mode));
        string? detected = DocTexts.DetectLang(first.text);
        // setLang is called even with null, so the caller keeps auto-detecting on later images.
        setLang(detected!);
        if (detected == null) return first;

        (string text, double conf, List<DocOcrRegion> regions) second =
            await Task.Run(() => VisionRead(imageBytes, MacVisionOcr.LanguagesFor(detected), autoDetect: false, mode));
        // The hinted pass wins unless it lost over half the text. Example: first pass 200 chars,
        // second 100 is kept, 99 falls back.
        return second.text.Length >= first.text.Length / 2 ? second : first;
    }

    private static (string text, double conf, List<DocOcrRegion> regions) VisionRead(
        byte[] imageBytes, string[] languages, bool autoDetect, DocReadingMode mode)
    {
        MacOcrResult result = MacVisionOcr.Read(imageBytes, languages, autoDetect);
        // A failed or empty Vision read returns confidence 0, so the caller flags it as uncertain.
        if (!result.Ok || result.Lines is not { Count: > 0 }) return ("", 0, new List<DocOcrRegion>());

        // Vision's line confidence runs low even on clean text, so a line at or above 0.5 counts as
        // fully confident; lower values pull the average down and keep the spot flagged.
        double conf = result.Lines.Average(l => l.Confidence >= 0.5 ? 1.0 : l.Confidence);

        // Vision reports corners 0..1, bottom-left origin. Flip Y, then scale into the page pixels.
        (int w, int h) = MacImageIO.PixelSize(imageBytes) ?? (0, 0);
        // Without pixel size, boxes can't be placed. The text is returned without regions, so it
        // ends up as a paragraph.
        if (w <= 0 || h <= 0) return (result.Text, conf, new List<DocOcrRegion>());

        var boxed = result.Lines
            .Select(l => new DocOcrRegion
            {
                X = (int)Math.Round(l.X * w),
                Y = (int)Math.Round((1 - l.Y - l.Height) * h),
                Width = (int)Math.Round(l.Width * w),
                Height = (int)Math.Round(l.Height * h),
                SourceText = l.Text,
            })
            .OrderBy(r => r.Y).ThenBy(r => r.X)
            .ToList();
        string text = string.Join("\n", boxed.Select(r => r.SourceText));

        // Same bubble-clustering / reading-order pass the cloud path runs: lines of one balloon
        // fuse into a single box and the boxes read in order.
        List<DocOcrRegion> regions = DocOcrRegionClusterer.OrderForReading(
            DocOcrRegionClusterer.Cluster(boxed, 0.7), mode);
        // When clustering yields regions, the text is rebuilt in their reading order so text and
        // boxes agree.
        if (regions.Count > 0) text = string.Join("\n", regions.Select(b => b.SourceText));
        return (text, conf, regions);
    }

    /// <summary>Cloud OCR with local fallback: the cloud and the on-device OCR start together; cloud
    /// text wins whenever there is some, and the local result is then only logged for comparison.
    /// Without cloud text the local text is used. Returns whether the cloud produced the text — the
    /// caller bills a credit only for cloud reads.</summary>
    public async Task<(string text, double conf, List<DocOcrRegion> regions, bool cloudWon)>
        HybridCloudOcrAsync(byte[] imageBytes, string? lang, Action<string> setLang, DocReadingMode mode)
    {
        // Both reads start before either is awaited, so the local read runs during the cloud round
        // trip.
        Task<(string text, List<DocOcrRegion> boxes)> cloudTask = CloudOcrAsync(imageBytes, lang, mode);
        Task<(string text, double conf, List<DocOcrRegion> regions)>? localTask =
            MacVisionOcr.IsSupported ? LocalOcrAsync(imageBytes, lang, setLang, mode) : null;
        string cloudText = ""; List<DocOcrRegion> cloudBoxes = new(); Exception? cloudError = null;
        try { (cloudText, cloudBoxes) = await cloudTask; }
        catch (Exception ex) { cloudError = ex; }
        if (!string.IsNullOrWhiteSpace(cloudText))
        {
            // local may still be running — log its result when it lands, without blocking the cloud result
            if (localTask != null)
            {
                int cloudChars = cloudText.Length;
                // The local result is only logged; the returned discard means nothing waits for it
                // or sees its errors.
                _ = localTask.ContinueWith(t =>
                {
                    if (t.IsCompletedSuccessfully)
                        _log?.Invoke($"[mac-doc] ocr-hybrid compare(late) cloudChars={cloudChars} localChars={t.Result.text.Length}");
                    // faulted/cancelled: stays silent
                }, TaskScheduler.Default);
            }
            _log?.Invoke($"[mac-doc] ocr-hybrid cloud_won chars={cloudText.Length}");
            // Cloud text reports confidence 1, so a cloud read is never flagged as uncertain.
            return (cloudText, 1, cloudBoxes, true);
        }
        string localText = ""; double localConf = 0; List<DocOcrRegion> localBoxes = new();
        if (localTask != null)
        {
            try { (localText, localConf, localBoxes) = await localTask; }
            catch (Exception ex) { _log?.Invoke("[mac-doc] ocr-hybrid local_failed " + ex.GetType().Name + ": " + ex.Message); }
        }
        _log?.Invoke($"[mac-doc] ocr-hybrid compare cloudChars=0 localChars={localText.Length}" +
            (cloudError != null ? " cloudError=" + cloudError.GetType().Name : ""));
        if (!string.IsNullOrWhiteSpace(localText))
            return (localText, localConf, localBoxes, false);
        // A cloud error surfaces only when local OCR also gave nothing; otherwise local text hides
        // it.
        if (cloudError != null) throw cloudError;
        // Both sides empty with no error: empty text at confidence 1, and cloudWon false, so no
        // credit is counted.
        return ("", 1, new List<DocOcrRegion>(), false);
    }

    /// <summary>
    /// Ask the cloud for the text and the item boxes. The boxes are clustered into bubbles and put in
    /// reading order (see <see cref="DocOcrRegionClusterer"/>).
    /// </summary>
    public async Task<(string text, List<DocOcrRegion> boxes)> CloudOcrAsync(
        byte[] imageBytes, string? lang, DocReadingMode mode)
    {
        // A missing client means the user is not signed in; this fails before any image work.
        ThaiTranslatorApiClient api = _api
            ?? throw new InvalidOperationException("ต้องเข้าสู่ระบบก่อนใช้โหมดสแกนละเอียด");
        // Prepare the image for the request; log when it had to be shrunk or re-encoded.
        MacImageIO.CloudPrepared prep = await Task.Run(() => MacImageIO.PrepareForCloud(imageBytes));
        // Logs only when the request image differs from the source in scale or size.
        if (prep.Scale < 1.0 || prep.Bytes.Length != imageBytes.Length)
            _log?.Invoke($"[mac-doc] cloud-ocr request_downscaled scale={prep.Scale:0.###} format={prep.Format} bytes={imageBytes.Length}->{prep.Bytes.Length}");

        async Task<CloudVisionOcrResponse> Ask(string m) => await api.PostCloudVisionOcrAsync(new CloudVisionOcrRequest
        {
            ImageBase64 = Convert.ToBase64String(prep.Bytes),
            ImageFormat = prep.Format,
            Mode = m,
            LanguageHints = lang == null ? null : new[] { lang },
        });

        // On an empty read, retry once with the narrower "text" mode.
        CloudVisionOcrResponse res = await Ask("document_text");
        // Retried only for the "ocr_empty" code, and only once; other errors go straight to the
        // check below.
        if (!res.Ok && res.ErrorCode == "ocr_empty")
        {
            _log?.Invoke("[mac-doc] cloud-ocr document_text empty — retrying mode=text");
            res = await Ask("text");
        }

        if (!res.Ok)
        {
            // Empty is not a failure: a clean image with no readable text just yields an image block.
            if (res.ErrorCode == "ocr_empty")
            {
                _log?.Invoke("[mac-doc] cloud-ocr no text in image — kept as picture");
                return ("", new List<DocOcrRegion>());
            }
            throw new InvalidOperationException("สแกนละเอียดล้มเหลว: " + (res.Message ?? res.ErrorCode ?? "unknown"));
        }

                 // Sorted top-to-bottom then left-to-right before blanks are removed; this order
                 // is the text used when no regions form.
                 var ordered = res.Items
                    .OrderBy(i => i.Y).ThenBy(i => i.X)
                    .Where(i => !string.IsNullOrWhiteSpace(i.Text))
                    .ToList();
                string text = string.Join("\n", ordered.Select(i => i.Text));

                 // Cluster into bubbles: lines that belong to one balloon fuse into one box, and the
                 // bubbles are read in their own order.
                 List<DocOcrRegion> regions = CloudBoxes(ordered, prep.Scale, mode, _log);
                if (regions.Count > 0) text = string.Join("\n", regions.Select(b => b.SourceText));
                return (text, regions);
    }

    /// <summary>
    /// Turns the cloud items into overlay regions in page pixels, clustered and ordered for reading.
    /// If any item came back without a box, no regions are returned, so the text is kept as a
    /// paragraph instead of being typeset on the picture.
    /// </summary>
    internal static List<DocOcrRegion> CloudBoxes(
        IReadOnlyList<CloudVisionOcrItem> ordered, double requestScale, DocReadingMode mode, Action<string>? log)
    {
        var boxed = ordered.Where(i => i.Width > 0 && i.Height > 0).ToList();
        // All or nothing: one box-less item drops every region so the text stays in one consistent
        // form.
        if (boxed.Count < ordered.Count)
        {
            if (log != null)
                log($"[mac-doc] cloud-ocr {ordered.Count - boxed.Count}/{ordered.Count} items have no box (0-size) — " +
                    "text kept as a paragraph, not typeset on the picture");
            return new List<DocOcrRegion>();
        }

        if (boxed.Count == 0) return new List<DocOcrRegion>();
        // Boxes come back in request-image pixels. Example: scale 0.5 gives invScale 2, so X 100
        // maps to 200. A scale of 0 or less is treated as 1.
        double invScale = requestScale <= 0 ? 1 : 1.0 / requestScale;
        // map the boxes back from the request image to the original image size
        var shifted = boxed.Select(i => new DocOcrRegion
        {
            X = (int)Math.Round(i.X * invScale),
            Y = (int)Math.Round(i.Y * invScale),
            Width = (int)Math.Round(i.Width * invScale),
            Height = (int)Math.Round(i.Height * invScale),
            SourceText = i.Text,
        }).ToList();
        return DocOcrRegionClusterer.OrderForReading(DocOcrRegionClusterer.Cluster(shifted, 0.7), mode);
    }

    /// <summary>
    /// The opt-in deep pass. Re-OCR every block the previous scans flagged as uncertain with the
    /// paid cloud model, replacing its text. Returns how many paid calls that cost and how many came
    /// back empty (no readable text), so the UI can say what the extra credit bought.
    /// </summary>
    public async Task<(int billed, int empty)> DeepRescanAsync(
        DocScanResult scan, string? lang, DocReadingMode mode, CancellationToken ct = default)
    {
        // n is fixed before the loop, so progress counts against the queue as it stood at the
        // start.
        int n = UncertainTargets.Count;
        int done = 0, billed = 0, empty = 0;
        bool completed = false;
        try
        {
            // Iterate a snapshot: only targets whose cloud read produced text are removed, so a
            // target whose read fails (quota, network, cancel) stays queued for a retry.
            foreach ((byte[] png, DocBlock block) in UncertainTargets.ToList())
            {
                ct.ThrowIfCancellationRequested();
                Loading?.Invoke($"กำลังสแกนละเอียด {++done}/{n}…");
                (string text, List<DocOcrRegion> regions) = await CloudOcrAsync(png, lang, mode);
                if (!string.IsNullOrWhiteSpace(text))
                {
                    scan.CloudOcrScans++; CloudCreditsUsed++; billed++;
                    // The tuple matches by the same array and block references, removing exactly
                    // this entry.
                    UncertainTargets.Remove((png, block));
                    block.Text = text;
                    block.FromOcr = true;
                    // a block that brought boxes keeps them; one that came back box-less keeps none —
                    // its translation then goes in as a paragraph.
                    if (block.Kind == DocBlockKind.Image)
                    {
                        if (regions.Count == 0 && block.OcrRegions is { Count: > 0 })
                            _log?.Invoke("[mac-doc] deep rescan: cloud read has no usable boxes — picture text written as a paragraph");
                        block.OcrRegions = regions.Count > 0 ? regions : null;
                    }
                }
                else empty++;
            }
            completed = true;
        }
        finally
        {
            // A read can fail mid-sweep. The count is cleared only on a full sweep, otherwise it
            // matches the targets still queued.
            if (completed) { scan.UncertainSpots = 0; UncertainTargets.Clear(); }
            else
            {
                scan.UncertainSpots = UncertainTargets.Count;
                _log?.Invoke($"[mac-doc] deep rescan stopped after {done}/{n} — billed={billed}, {UncertainTargets.Count} target(s) left for a retry");
            }
        }
        _log?.Invoke($"[mac-doc] deep rescan reads={n} billed={billed} empty={empty}");
        return (billed, empty);
    }
}
