using System.Runtime.InteropServices;
using System.Text;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// Self-test for the document fixes: Thai text in exported PDFs must copy and search back as
/// written, chosen fonts must cover their script, a read whose boxes come back empty must keep its
/// text, a deep rescan must hand its read text on for translation, and a failed translation must
/// leave the scan as it was.
/// <c>dotnet run --project apps/ThaiGameTranslator.Mac -- --document-fixes-selftest</c>
/// </summary>
public sealed class DocumentFixesSupportEntry : ISupportEntry
{
    private const string ThaiParagraph =
        "สีน้ำตาล น้ำ ค่ำ ทำ กำลัง ทั้ง นี้ ข้าม ป่า ปั่นจักรยาน ฝั่งแม่น้ำ ฟื้นฟู ก็ได้ " +
        "เก้าอี้ แก้ว โต๊ะ ใหญ่ ไก่ ญี่ปุ่น กรุงเทพฯ ฤๅษี " +
        "การแปลเอกสารภาษาไทยต้องคัดลอกและค้นหาได้ถูกต้อง Hello world 123.";

    private int _failures;
    private string _prefix = "";
    private MacAppHost _host = null!;

    public string Flag => "--document-fixes-selftest";

    private void Log(string line) => _host.Logger.Info(_prefix + line);

    private bool Check(string name, bool ok, string evidence)
    {
        // Failures are counted instead of thrown so every check runs and logs its evidence.
        if (!ok) _failures++;
        Log($"{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
        return ok;
    }

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? "d" + DateTime.Now.ToString("HHmmss");
        _prefix = "[mac-doc] fixes-selftest " + marker + " ";
        var dir = VoiceSelfTestLog.Arg(args, "out")
                  ?? Path.Combine(Path.GetTempPath(), "tgt-doc-fixes", marker);
        Directory.CreateDirectory(dir);
        Log("start out=" + dir);

        // a throw inside one step must not swallow the others
        foreach (var step in new Func<Task>[]
                 {
                     () => { PdfThaiCopy(dir, "Noto Sans Thai", expectOutlined: true); return Task.CompletedTask; },
                     () => { PdfThaiCopy(dir, "Thonburi", expectOutlined: false); return Task.CompletedTask; },
                     () => { PdfOldPathControl(dir); return Task.CompletedTask; },
                     () => { PdfLatinOnly(dir); return Task.CompletedTask; },
                     () => { FontSupport(); return Task.CompletedTask; },
                     () => CloudOcrZeroBoxesAsync(dir),
                     () => DeepRescanParagraphAsync(dir),
                     () => FailedTranslationRestoresAsync(dir),
                 })
        {
            // Each step has its own try, so a crash counts as one failure and the steps after it
            // still run.
            try { await step(); }
            catch (Exception ex) { Check("step-crashed", false, ex.ToString()); }
        }

        Log($"done failures={_failures}");
        // The exit code is the number of failed checks, so 0 means every check passed.
        return _failures;
    }

    // ─── write → read back → compare ──────────────────────────────────────────

    private static DocScanResult TextScan(string source, IEnumerable<string> paragraphs)
    {
        var scan = new DocScanResult { SourceFile = source, Format = "txt" };
        foreach (var p in paragraphs) scan.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = p });
        return scan;
    }

    /// <summary>The text with whitespace and zero-width marks dropped, so that only the characters
    /// themselves are compared.</summary>
    private static string Squash(string s)
    {
        var b = new StringBuilder(s.Length);
        foreach (var ch in s)
            if (!char.IsWhiteSpace(ch) && ch != '\u200b' && ch != '\uFEFF') b.Append(ch);
        return b.ToString();
    }

    private static int Occurrences(string haystack, string needle)
    {
        var n = 0;
        // The search resumes after the end of each match, so overlapping matches are not counted.
        for (var at = haystack.IndexOf(needle, StringComparison.Ordinal);
             at >= 0;
             at = haystack.IndexOf(needle, at + needle.Length, StringComparison.Ordinal))
            n++;
        return n;
    }

    private void PdfThaiCopy(string dir, string font, bool expectOutlined)
    {
        // Seventy numbered copies spread the paragraph over several pages, so page breaks and
        // per-page extraction are exercised, and the numbers show where a mismatch falls.
        var paragraphs = Enumerable.Range(0, 70)
            .Select(i => $"{i + 1}. {ThaiParagraph}").ToList();
        var scan = TextScan(Path.Combine(dir, "thai.txt"), paragraphs);
        var pdf = Path.Combine(dir, "thai-" + font.Replace(' ', '-') + ".pdf");
        var pages = MacPdfWriter.Write(scan, pdf, font);
        // LastTextStats describes the most recent Write, so it must be read right after that call
        // and before any other export.
        var (outlined, plain, stamps, fonts) = MacPdfWriter.LastTextStats;

        var pdfPages = MacPdfReader.Read(pdf, false);
        var extracted = string.Join("\n", pdfPages?.Select(p => p.Text) ?? Enumerable.Empty<string>());
        var wanted = string.Join("\n", paragraphs);
        // Squash ignores line breaks and spaces the reader inserts at wrapped lines, so only a
        // change in the characters themselves fails the copy check.
        var sameText = Squash(extracted) == Squash(wanted);
        var wantWater = Occurrences(wanted, "น้ำ");
        var gotWater = FindCount(pdf, "น้ำ");
        // A stand-alone U+0E4D in the extracted text means SARA AM was split into its parts on the
        // page, which breaks copy and search even when the glyphs look right.
        var stampsOnPage = extracted.Count(c => c == '\u0E4D');          // NIKHAHIT on its own
        var size = new FileInfo(pdf).Length;

        // where the copy first parts company, down to the character
        var firstDiff = FirstDiff(Squash(wanted), Squash(extracted));

        // Noto Sans Thai is expected to take the outlined path and Thonburi the plain one; either
        // font on the wrong path fails the check even when the text matches.
        Check($"pdf-thai-copy[{font}]",
            sameText && gotWater == wantWater && stampsOnPage == 0 && (expectOutlined ? outlined > 0 : outlined == 0),
            $"pages={pages} bytes={size} outlinedLines={outlined} plainLines={plain} stamps={stamps} fonts=[{fonts}] " +
            $"extracted==source:{sameText} find(น้ำ)={gotWater}/{wantWater} U+0E4D={stampsOnPage}{firstDiff}");

        // the page itself, for eyes on it (a temp artifact, not committed)
        try
        {
            var pngs = MacImageIO.RenderPdfPages(pdf, 1400, 1);
            if (pngs.Count > 0)
            {
                var path = Path.ChangeExtension(pdf, ".page1.png");
                File.WriteAllBytes(path, pngs[0]);
                Log("render page1 → " + path);
            }
        }
        catch (Exception ex) { Log("render failed: " + ex.Message); }
    }

    private static string FirstDiff(string want, string got)
    {
        var limit = Math.Min(want.Length, got.Length);
        for (var i = 0; i < limit; i++)
            if (want[i] != got[i])
                return $" firstDiff@{i} want=\"{want.Substring(i, Math.Min(12, want.Length - i))}\" got=\"{got.Substring(i, Math.Min(12, got.Length - i))}\"";
        // When one text is a prefix of the other, no character differs and only the lengths say
        // where they part.
        if (want.Length != got.Length) return $" lengthDiff want={want.Length} got={got.Length}";
        return "";
    }

    // ─── the old drawing path, as a control ───────────────────────────────────

    /// <summary>The old drawing path, kept so the broken copy can be reproduced without an old build:
    /// the same paragraph through CoreText's CTFrameDraw inside a PDF context, Noto Sans Thai. The
    /// check passes when the text read back from that file comes out wrong.</summary>
    private void PdfOldPathControl(string dir)
    {
        var pdf = Path.Combine(dir, "thai-old-ctframedraw.pdf");
        var url = DocNative.FileUrl(pdf);
        var page = new CGRect(0, 0, 595.28, 841.89);
        var c = DocNative.CGPDFContextCreateWithURL(url, ref page, IntPtr.Zero);
        DocNative.Release(url);
        DocNative.CGPDFContextBeginPage(c, IntPtr.Zero);
        using (var t = CtText.Create(ThaiParagraph, "Noto Sans Thai", 11, false, 0, 0, 0))
            if (t != null) t.Draw(c, 43.2, 43.2, 508, 755, 0);
        DocNative.CGPDFContextEndPage(c);
        DocNative.CGPDFContextClose(c);
        // The context is closed before it is released so the file is complete on disk before it is
        // read back.
        DocNative.CGContextRelease(c);

        var extracted = string.Join("\n", MacPdfReader.Read(pdf, false)?.Select(p => p.Text)
                                          ?? Enumerable.Empty<string>());
        var found = FindCount(pdf, "น้ำ");
        var stamps = extracted.Count(ch => ch == '\u0E4D');
        // This control passes only when the old path is broken; if the old path ever copies
        // correctly, this check fails and the other PDF checks lose their point of comparison.
        Check("pdf-old-path-control",
            stamps > 0 || found < Occurrences(ThaiParagraph, "น้ำ"),
            $"old CTFrameDraw+Noto: find(น้ำ)={found}/{Occurrences(ThaiParagraph, "น้ำ")} U+0E4D={stamps} " +
            $"extracted==source:{Squash(extracted) == Squash(ThaiParagraph)} (expected broken)");
    }

    // ─── no-Thai pages must stay on the plain-draw path ──────────────────────

    private void PdfLatinOnly(string dir)
    {
        var scan = TextScan(Path.Combine(dir, "latin.txt"),
            new[] { "The quick brown fox jumps over the lazy dog.", "Second paragraph 123." });
        var pdf = Path.Combine(dir, "latin-noto.pdf");
        MacPdfWriter.Write(scan, pdf, "Noto Sans Thai");
        var (outlined, plain, _, _) = MacPdfWriter.LastTextStats;
        var back = string.Join("\n", MacPdfReader.Read(pdf, false)?.Select(p => p.Text) ?? []);
        // A page with no Thai must produce no outlined lines even when a Thai font is chosen, and
        // its text must still read back.
        Check("pdf-latin-plain", outlined == 0 && plain > 0 && back.Contains("quick brown fox"),
            $"outlinedLines={outlined} plainLines={plain} bytes={new FileInfo(pdf).Length} text=\"{back.Replace('\n', ' ')}\"");
    }

    // ─── a font must cover the script it is chosen for ───────────────────────

    private void FontSupport()
    {
        var rows = new (string font, string script, bool want)[]
        {
            ("Thonburi", "th", true),
            ("Sukhumvit Set", "th", true),
            ("Thonburi", "ja", false),
            ("Helvetica", "th", false),
            ("Helvetica", "en", true),
            ("No Such Font 123", "th", false),
            ("Noto Sans Thai", "th", true),
        };
        // Each row is checked against its own expectation, so the evidence lists every font/script
        // pair with the wanted value shown only where it differs.
        var results = rows.Select(r => (r, got: MacDocFonts.Supports(r.font, r.script))).ToList();
        Check("font-supports", results.All(r => r.got == r.r.want),
            string.Join(" ", results.Select(r => $"{r.r.font}/{r.r.script}={r.got}{(r.got == r.r.want ? "" : "(want " + r.r.want + ")")}")));
    }

    // ─── PDFKit find ──────────────────────────────────────────────────────────

    private static int FindCount(string pdf, string needle)
    {
        // -1 means the count could not be taken at all; callers compare it with the expected
        // count, so it always fails an equality check and always passes the old-path "found fewer"
        // test.
        if (!MacPdfReader.IsSupported) return -1;
        // The pool drains the autoreleased NSURL, NSString and the selections array; the document
        // itself came from alloc/init, so it is released by hand in the inner finally.
        var pool = MacObjc.objc_autoreleasePoolPush();
        try
        {
            var url = MacObjc.FileUrl(pdf);
            var doc = MacObjc.SendPtr(MacObjc.Send(MacObjc.objc_getClass("PDFDocument"), MacObjc.Sel("alloc")),
                                      MacObjc.Sel("initWithURL:"), url);
            if (doc == IntPtr.Zero) return -1;
            try
            {
                // findString:withOptions: with no options; the answer is an array of selections
                var selections = SendPtrPtrLong(doc, MacObjc.Sel("findString:withOptions:"),
                                                MacObjc.ToNsString(needle), 0);
                // A null array from findString counts as zero matches, so a PDF whose text cannot
                // be found reads as 0 rather than the -1 kept for "cannot ask".
                return selections == IntPtr.Zero
                    ? 0
                    : (int)MacObjc.SendLong(selections, MacObjc.Sel("count"));
            }
            finally { MacObjc.CFRelease(doc); }
        }
        finally { MacObjc.objc_autoreleasePoolPop(pool); }
    }

    // objc_msgSend(obj, sel, NSString*, NSUInteger)
    [DllImport("/usr/lib/libobjc.dylib", EntryPoint = "objc_msgSend")]
    private static extern IntPtr SendPtrPtrLong(IntPtr receiver, IntPtr selector, IntPtr a, nint b);

    // ─── a fake service, the seams, and the flow ─────────────────────────────

    private static (ThaiTranslatorApiClient api, FakeDocApiHandler fake) FakeApi()
    {
        var fake = new FakeDocApiHandler();
        var store = new InMemoryTokenStore();
        // The fake service never checks tokens; they only need to exist so the client sends
        // requests instead of asking for a sign-in.
        store.SetTokensAsync("selftest-access", "selftest-refresh").GetAwaiter().GetResult();
        var api = new ThaiTranslatorApiClient(
            new ApiOptions { BaseUrl = "http://document.selftest.invalid/api/", Platform = "macos" }, store,
            new HttpClient(fake) { BaseAddress = new Uri("http://document.selftest.invalid/api/") });
        return (api, fake);
    }

    private static byte[] Picture(int w = 400, int h = 160)
    {
        using var bmp = CgBitmap.Create(w, h, true);
        bmp.FillAll(0.9, 0.9, 0.9);
        // The fake service answers from this dark area, so a blank picture would not give it
        // anything to read.
        bmp.Fill(20, 20, 200, 30, 0, 0, 0, 1);   // a dark mark for the fake service to answer from
        return bmp.EncodePng();
    }

    /// <summary>The service answers a read with all-zero boxes: the read must keep its text and come
    /// back without boxes, and a picture carrying that read must still export its text to PDF. With
    /// real boxes the read must return them with a size.</summary>
    private async Task CloudOcrZeroBoxesAsync(string dir)
    {
        var (api, fake) = FakeApi();
        var scanner = new DocumentScanner(api, Log);

        // All-zero boxes from the service must be dropped, leaving the text with no regions rather
        // than regions of size zero.
        fake.ZeroBoxes = true;
        var (text, regions) = await scanner.CloudOcrAsync(Picture(), "en", DocReadingMode.Document);
        Check("cloud-ocr-zero-boxes", regions.Count == 0 && text.Contains("ManagementStationSoftware") &&
            text.Contains("Second line"),
            $"boxes={regions.Count} text=\"{text.Replace('\n', '|')}\" (backend answered x=y=w=h=0)");

        fake.ZeroBoxes = false;
        var (text2, regions2) = await scanner.CloudOcrAsync(Picture(), "en", DocReadingMode.Document);
        Check("cloud-ocr-real-boxes", regions2.Count > 0 && regions2.All(b => b.Width > 0 && b.Height > 0),
            $"boxes={regions2.Count} [{string.Join(" ", regions2.Select(b => $"{b.X},{b.Y},{b.Width}x{b.Height}"))}] text=\"{text2.Replace('\n', '|')}\"");

        // the box-less read on a picture, written to PDF — its text must still come back out
        var pic = new DocBlock
        {
            Kind = DocBlockKind.Image, ImageBytes = Picture(),
            Text = text, FromOcr = true, OcrRegions = regions.Count > 0 ? regions : null
        };
        var scan = new DocScanResult { SourceFile = Path.Combine(dir, "zero.png"), Format = "image" };
        scan.Blocks.Add(pic);
        var pdf = Path.Combine(dir, "zero-boxes.pdf");
        MacPdfWriter.Write(scan, pdf, "Noto Sans Thai");
        var back = string.Join("\n", MacPdfReader.Read(pdf, false)?.Select(p => p.Text) ?? []);
        Check("cloud-ocr-zero-boxes-pdf", pic.OcrRegions == null && back.Contains("ManagementStationSoftware"),
            $"regions={pic.OcrRegions?.Count.ToString() ?? "null"} pdfText=\"{back.Replace('\n', '|')}\"");
    }

    /// <summary>A picture that only carries a "free read" box, rescanned while the service answers
    /// with all-zero boxes. The block must lose its boxes and take the read text, and what goes on for
    /// translation must be that text and nothing else.</summary>
    private async Task DeepRescanParagraphAsync(string dir)
    {
        var (api, fake) = FakeApi();
        fake.ZeroBoxes = true;
        var picture = Picture();
        var b = new DocBlock
        {
            Kind = DocBlockKind.Image, ImageBytes = picture,
            Text = "free read", FromOcr = true,
            OcrRegions = new List<DocOcrRegion>
            { new() { X = 20, Y = 20, Width = 200, Height = 30, SourceText = "free read" } }
        };

        // one uncertain spot, the picture as its target
        var scan = new DocScanResult { SourceFile = Path.Combine(dir, "rescan.png"), Format = "image" };
        scan.Blocks.Add(b);
        // The count and the target list go together: the rescan works on UncertainTargets, and the
        // spot count tells it there is work to do.
        scan.UncertainSpots = 1;
        var scanner = new DocumentScanner(api, Log)
        {
            UncertainTargets = { (picture, b) }
        };
        var (billed, empty) = await scanner.DeepRescanAsync(scan, "en", DocReadingMode.Document,
            CancellationToken.None);
        // After the rescan the read text must be the only translation unit, so the text that was
        // paid for is the text that gets translated.
        var units = DocumentTranslationUnits.Collect(scan, 7000);
        Check("deep-rescan-zero-boxes", b.OcrRegions == null && b.Text.Contains("ManagementStationSoftware") &&
            units.Count == 1 && units[0].Get().Contains("ManagementStationSoftware"),
            $"billed={billed} empty={empty} regions={b.OcrRegions?.Count.ToString() ?? "null"} " +
            $"units={units.Count} unit0=\"{(units.Count > 0 ? units[0].Get().Replace('\n', '|') : "")}\" (paid text is what gets translated)");
    }

    private async Task FailedTranslationRestoresAsync(string dir)
    {
        var (api, fake) = FakeApi();
        // With the completion call failing, the job is expected to have already changed fields and
        // to have cancelled once for a refund.
        fake.FailComplete = true;
        var bubble = new DocOcrRegion { X = 10, Y = 10, Width = 120, Height = 24, SourceText = "Speech bubble" };
        var scan = new DocScanResult { SourceFile = Path.Combine(dir, "mixed.docx"), Format = "docx" };
        scan.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = "First paragraph of the source." });
        scan.Blocks.Add(new DocBlock
        {
            Kind = DocBlockKind.Table,
            TableRows = new List<List<string>>
                { new() { "Cell A", "Cell B" }, new() { "Cell C", "" } }
        });
        scan.Blocks.Add(new DocBlock
        {
            Kind = DocBlockKind.Image, ImageBytes = Picture(400, 160), Text = "Speech bubble",
            FromOcr = true, OcrRegions = new List<DocOcrRegion> { bubble }
        });

        // the scan's fields as text, compared before, after the failure and after the restore
        string Fields() => string.Join(" / ", scan.Blocks.Select(blk =>
            blk.Kind == DocBlockKind.Table
                ? string.Join(";", blk.TableRows!.Select(r => string.Join(",", r)))
                : (blk.OcrRegions is { } rs ? blk.Text + "[" + string.Join(",", rs.Select(r => r.TranslatedText ?? "∅")) + "]"
                                           : blk.Text ?? "")));

        var before = Fields();
        // The snapshot is taken before the job runs; taken any later it would capture the
        // half-changed fields and the restore could not be told apart.
        var snapshot = DocScanSnapshot.Capture(scan);

        var job = new DocumentTranslationJob(api, "selftest-device", dir, Log);
        Exception? error = null;
        try { await job.RunAsync(scan, scan.SourceFile, "en", "th", "general"); }
        catch (Exception ex) { error = ex; }
        var afterFailure = Fields();

        var restored = snapshot.Restore(scan);
        var afterRestore = Fields();

        // afterFailure must differ from before, otherwise the restore would pass without having
        // anything to undo.
        Check("failed-translate-restores-scan",
            error != null && afterFailure != before && afterRestore == before && fake.Cancelled == 1,
            $"error={error?.GetType().Name}:{error?.Message} cancelRefund={fake.Cancelled} " +
            $"before=\"{before}\" afterFailure=\"{afterFailure}\" restoredFields={restored} afterRestore=\"{afterRestore}\"");
    }
}
