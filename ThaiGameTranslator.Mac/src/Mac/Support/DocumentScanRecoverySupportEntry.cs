/*
 * Runs five independent checks against the Mac document mode, its scanner and its JPG, SVG and
 * preview writers, and returns how many checks failed. RunAsync builds a probe-mode MainWindow,
 * takes its one DocumentModeView and runs each step in order. A step that throws is recorded as
 * one failure, and the steps after it still run. All steps share one marker-named temp folder,
 * plus the _failures count and the _prefix log tag that Check and Log use. FakeApi and Picture
 * build the fixtures: an API client whose HTTP goes through FakeDocApiHandler, and a small PNG.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;
using Avalonia.Media.Imaging;
using ThaiGameTranslator.Api.Configuration;
using ThaiGameTranslator.Api.Services;
using ThaiGameTranslator.Api.Tokens;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Document;
using ThaiGameTranslator.Mac.Views.Modes;
using ThaiGameTranslator.Translate;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>Runtime proof of these document checks, one case at a time, independent of
/// every other selftest.
/// • A billed translation whose output write fails keeps the translated scan, so the next run
///   writes it without starting (and paying for) a second job.
/// • A deep re-scan that fails part-way keeps only the targets it has not read yet, and the
///   scan's spot count follows them, so a retry quotes what is left.
/// • A picture's unboxed text gets its own .txt beside the JPG and is set below the picture in
///   the SVG; a picture typeset with regions gets no second .txt.
/// • A TIFF scan is shown from the PNG the preview builder decodes it to.
/// • Selecting another file while a job runs is refused and leaves the selection as it was.</summary>
public sealed class DocumentScanRecoverySupportEntry : ISupportEntry
{
    /// <summary>
    /// The command-line switch that selects this entry.
    /// </summary>
    public string Flag => "--document-p5-selftest";

    /// <summary>
    /// Assigned first in RunAsync; Log and Check must not run before that.
    /// </summary>
    private MacAppHost _host = null!;
    /// <summary>
    /// The number of failed checks, which RunAsync returns; zero means every check passed.
    /// </summary>
    private int _failures;
    /// <summary>
    /// Put in front of every log line so lines from different runs can be told apart.
    /// </summary>
    private string _prefix = "";

    private void Log(string line) => _host.Logger.Info(_prefix + line);

    /// <summary>
    /// A failed check only increments _failures. The evidence is logged for passes and failures
    /// alike, so the log shows the observed values either way.
    /// </summary>
    private void Check(string name, bool ok, string evidence)
    {
        if (!ok) _failures++;
        Log($"{(ok ? "PASS" : "FAIL")} {name}: {evidence}");
    }

    public async Task<int> RunAsync(MacAppHost host, string[] args,
        Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        _host = host;
        // Without a "marker" argument, the current time is used; a run at 14:30:05 gets "d143005".
        // The marker names both the log prefix and the temp subfolder.
        var marker = VoiceSelfTestLog.Arg(args, "marker") ?? $"d{DateTime.Now:HHmmss}";
        _prefix = $"[mac-doc] p5-selftest {marker} ";
        var dir = Path.Combine(Path.GetTempPath(), "tgt-doc-p5", marker);
        Directory.CreateDirectory(dir);
        Log($"start out={dir}");

        MainWindow? window = null;
        try
        {
            window = new MainWindow(host) { ProbeMode = true };
            // Single throws unless exactly one DocumentModeView exists. This try has only a
            // finally, so that exception leaves RunAsync after the window's services are released.
            var view = window.Views.OfType<DocumentModeView>().Single();

            // The synchronous steps are wrapped to return Task.CompletedTask, so every step can be
            // awaited the same way.
            foreach (Func<Task> step in new Func<Task>[]
            {
                () => BilledWriteFailureAsync(view, dir),
                () => DeepRescanPartialAsync(dir),
                () => { UnboxedPictureText(dir); return Task.CompletedTask; },
                () => TiffPreviewAsync(dir),
                () => { SelectWhileBusy(view, dir); return Task.CompletedTask; },
            })
            {
                // A crash adds one "step-crashed" failure with the full exception text, and the
                // loop moves on to the next step.
                try { await step(); }
                catch (Exception e) { Check("step-crashed", false, e.ToString()); }
            }
        }
        finally { window?.ReleaseServices(); }

        Log($"done failures={_failures}");
        // Errors from deleting the folder are ignored, so cleanup cannot change the returned
        // failure count.
        try { Directory.Delete(dir, recursive: true); } catch { }
        return _failures;
    }

    // --- Fixtures ---------------------------------------------------------------------------

    private static (ThaiTranslatorApiClient Api, FakeDocApiHandler Fake) FakeApi()
    {
        var fake = new FakeDocApiHandler();
        var tokens = new InMemoryTokenStore();
        // Tokens are stored synchronously before the client exists, so its first request already
        // has an access token.
        tokens.SetTokensAsync("selftest-access", "selftest-refresh").GetAwaiter().GetResult();
        // The options and the HttpClient use the same .invalid base address, and every request is
        // handled by the fake handler.
        var api = new ThaiTranslatorApiClient(
            new ApiOptions { BaseUrl = "http://document.selftest.invalid/api/", Platform = "macos" },
            tokens,
            new HttpClient(fake) { BaseAddress = new Uri("http://document.selftest.invalid/api/") });
        return (api, fake);
    }

    private static byte[] Picture(int w = 400, int h = 160)
    {
        // An opaque light-grey canvas (0.9 gray) with a black 200×30 bar at (20,20). That bar is
        // the same rectangle as the OCR region used in UnboxedPictureText.
        using var bitmap = CgBitmap.Create(w, h, opaque: true);
        bitmap.FillAll(0.9, 0.9, 0.9);
        bitmap.Fill(20, 20, 200, 30, 0, 0, 0, 1);
        return bitmap.EncodePng();
    }

    // --- 1. Billed write failure keeps the real scan ----------------------------------------

    /// <summary>One small text document, translated by the fake server as one billed job. The
    /// first write of the result throws (a full disk); the scan must keep the translated text, so
    /// the next run writes it without starting a second job.</summary>
    private async Task BilledWriteFailureAsync(DocumentModeView view, string dir)
    {
        var (api, fake) = FakeApi();
        var scan = new DocScanResult { SourceFile = Path.Combine(dir, "paid.txt"), Format = "txt" };
        scan.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = "The paid paragraph that must not be translated twice." });

        // Counts calls to the write hook. Only the first call throws, so the second run's write
        // must succeed.
        var writes = 0;
        // The confirmation hook always answers yes, so the runs never stop at a prompt.
        view.ConfirmForTest = () => true;
        view.WriteForTest = s =>
        {
            writes++;
            if (writes == 1) throw new IOException("fake: disk full while writing the output");
            // Later writes join the block texts with newlines into paid-th.txt and report that
            // path in the outcome.
            var path = Path.Combine(dir, "paid-th.txt");
            File.WriteAllText(path, string.Join("\n", s.Blocks.Select(b => b.Text)));
            return Task.FromResult(new DocumentOutputWriter.WriteOutcome(path, null, 0));
        };
        try
        {
            // The first run is expected to return "pending" because its write threw after the job
            // finished.
            var first = await view.TranslateAndWriteForTestAsync(scan, "en", "th", api);
            // The block text is read between the two runs; the check expects it to already start
            // with "แปล:", showing the scan kept the result.
            var textAfterFailure = scan.Blocks[0].Text ?? "";
            // Starts is captured after the first run and must still be 1 after the second run,
            // which proves no second job was started.
            var startsAfterFailure = fake.Starts;
            var second = await view.TranslateAndWriteForTestAsync(scan, "en", "th", api);
            var outPath = Path.Combine(dir, "paid-th.txt");
            var written = File.Exists(outPath) ? File.ReadAllText(outPath) : "";

            Check("billed-write-failure-kept",
                first == "pending" && textAfterFailure.StartsWith("แปล:", StringComparison.Ordinal)
                && startsAfterFailure == 1 && second == "written" && fake.Starts == 1 && writes == 2
                && written.StartsWith("แปล:", StringComparison.Ordinal),
                $"1st: {first} (write threw after the job completed) text=\"{textAfterFailure}\" jobs={startsAfterFailure}; " +
                $"2nd จัดการเอกสาร: {second} jobs={fake.Starts} writes={writes} file=\"{written}\" " +
                "(before: the scan was restored and the next run quoted and billed the document again)");
        }
        finally
        {
            // The hooks are cleared in finally, even on failure, so later steps use the view's
            // normal confirm and write paths.
            view.ConfirmForTest = null;
            view.WriteForTest = null;
        }
    }

    // --- 2. A partial deep re-scan keeps what is left ---------------------------------------

    private async Task DeepRescanPartialAsync(string dir)
    {
        // Three image-only spots; the fake server bills the first cloud read and fails after it.
        var (api, fake) = FakeApi();
        // The fake server lets one cloud OCR read through and fails the reads after it.
        fake.FailCloudOcrAfter = 1;
        var scan = new DocScanResult
        {
            SourceFile = Path.Combine(dir, "three.pdf"), Format = "pdf",
            UncertainSpots = 3, // the original quote; the rescan must retarget it
        };
        var scanner = new DocumentScanner(api, Log);
        // Each of the three image blocks is also registered as an uncertain target with the same
        // bytes, tying the target list to the scan's blocks.
        for (var i = 0; i < 3; i++)
        {
            var image = Picture(400, 160);
            var block = new DocBlock { Kind = DocBlockKind.Image, ImageBytes = image, Text = $"free read {i}", FromOcr = true, PageIndex = i };
            scan.Blocks.Add(block);
            scanner.UncertainTargets.Add((image, block));
        }

        // An exception from the re-scan is expected here; it is caught and becomes part of the
        // check.
        Exception? cancelled = null;
        try
        {
            await scanner.DeepRescanAsync(scan, "en", DocReadingMode.Document);
        }
        catch (Exception e) { cancelled = e; }

        var texts = scanner.UncertainTargets.Select(t => t.Block.Text).ToList();
        // Traced: three targets, one read billed, the second read fails. That should leave
        // CloudCreditsUsed 1, two targets and UncertainSpots 2. The two left still carry their
        // "free read" texts.
        Check("deep-rescan-partial-kept",
            cancelled != null && scanner.CloudCreditsUsed == 1 && scanner.UncertainTargets.Count == 2
            && scan.UncertainSpots == 2 && texts.All(t => t.StartsWith("free read", StringComparison.Ordinal)),
            $"error={cancelled?.GetType().Name}:{cancelled?.Message} billed={scanner.CloudCreditsUsed} left={scanner.UncertainTargets.Count} " +
            $"[{string.Join(", ", texts)}] spots={scan.UncertainSpots} (a retry now quotes 2, not 3)");
    }

    // --- 3. A picture's unboxed text in the JPG and SVG outputs -----------------------------

    private void UnboxedPictureText(string dir)
    {
        // Builds a one-page image scan. With regions true it adds one OCR region over the drawn
        // bar, so the picture counts as typeset.
        DocScanResult Scan(bool regions)
        {
            var scan = new DocScanResult { SourceFile = Path.Combine(dir, "pic.png"), Format = "image", PageCount = 1 };
            scan.Blocks.Add(new DocBlock
            {
                Kind = DocBlockKind.Image, ImageBytes = Picture(400, 160), Text = "คำแปลจากการสแกนละเอียด", FromOcr = true, PageIndex = 0,
                OcrRegions = regions
                    ? new List<DocOcrRegion>
                    {
                        new() { X = 20, Y = 20, Width = 200, Height = 30, SourceText = "x", TranslatedText = "คำแปลจากการสแกนละเอียด" },
                    }
                    : null,
            });
            return scan;
        }

        // Splitting on "<path" gives one more piece than there are occurrences: two paths give
        // three pieces, so the result is 2.
        int Paths(string svg) => svg.Split("<path").Length - 1;

        // Returns the value of the first height=" attribute in the text, or "?" if there is none.
        // 8 is the length of height=" itself.
        string Height(string svg)
        {
            var start = svg.IndexOf("height=\"", StringComparison.Ordinal);
            if (start < 0) return "?";
            var from = start + 8;
            return svg.Substring(from, svg.IndexOf('"', from) - from);
        }

        var jpgDir = Path.Combine(dir, "jpg");
        Directory.CreateDirectory(jpgDir);
        // Without regions, the writer is expected to put the picture's text into pic_th.txt beside
        // the JPG.
        var jpg = MacJpgDocumentWriter.Write(Scan(false), jpgDir, "pic", "_th");
        var txtPath = Path.Combine(jpgDir, "pic_th.txt");
        var txt = File.Exists(txtPath) ? File.ReadAllText(txtPath) : "";
        var jpgRegionsDir = Path.Combine(dir, "jpg-regions");
        Directory.CreateDirectory(jpgRegionsDir);
        MacJpgDocumentWriter.Write(Scan(true), jpgRegionsDir, "pic", "_th");
        // With regions the text is already in the picture, so the check requires that no
        // pic_th.txt is written.
        var duplicateTxt = File.Exists(Path.Combine(jpgRegionsDir, "pic_th.txt"));
        Check("jpg-unboxed-picture-text",
            txt.Contains("คำแปลจากการสแกนละเอียด", StringComparison.Ordinal) && !duplicateTxt,
            $"jpgs={jpg.ImagesWritten} txt=\"{txt.Trim()}\"; typeset picture (regions) → no duplicate .txt={!duplicateTxt}");

        var svgDir = Path.Combine(dir, "svg");
        Directory.CreateDirectory(svgDir);
        MacSvgDocumentWriter.Write(Scan(false), svgDir, "pic", "_th", "Noto Sans Thai", null);
        // The check expects page one of the SVG output to be named with the _p001 suffix.
        var svg = File.ReadAllText(Path.Combine(svgDir, "pic_th_p001.svg"));
        var svgRegionsDir = Path.Combine(dir, "svg-regions");
        Directory.CreateDirectory(svgRegionsDir);
        MacSvgDocumentWriter.Write(Scan(true), svgRegionsDir, "pic", "_th", "Noto Sans Thai", null);
        var svgRegions = File.ReadAllText(Path.Combine(svgRegionsDir, "pic_th_p001.svg"));
        // A page taller than the 160-pixel picture means space was added below it for the text.
        // The height is parsed with invariant culture so the decimal point is read the same on any
        // locale.
        Check("svg-unboxed-picture-text",
            Paths(svg) > 0 && double.TryParse(Height(svg), CultureInfo.InvariantCulture, out var height) && height > 160,
            $"unboxed: glyph paths={Paths(svg)} page height={Height(svg)} (picture 160 px + the text below it); " +
            $"typeset picture: glyph paths={Paths(svgRegions)} height={Height(svgRegions)}");
    }

    // --- 4. A TIFF scan is previewed as PNG -------------------------------------------------

    private async Task TiffPreviewAsync(string dir)
    {
        var png = Path.Combine(dir, "scan.png");
        await File.WriteAllBytesAsync(png, Picture(640, 320));
        var tif = Path.Combine(dir, "scan.tif");
        // Uses macOS sips to convert the PNG into a real TIFF. ArgumentList passes each argument
        // separately, so paths need no quoting.
        var info = new ProcessStartInfo("/usr/bin/sips")
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        foreach (var arg in new[] { "-s", "format", "tiff", png, "--out", tif }) info.ArgumentList.Add(arg);
        using (var process = Process.Start(info)!)
        {
            // Standard output is read to the end before waiting for exit.
            await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
        }
        // Without a TIFF there is nothing to preview, so the check fails and the step stops.
        if (!File.Exists(tif))
        {
            Check("tiff-preview", false, "sips did not write the TIFF");
            return;
        }

        var tiffBytes = await File.ReadAllBytesAsync(tif);
        string skiaRaw;
        try
        {
            // Only records whether Avalonia decodes the raw TIFF; the result appears in the
            // evidence but not in the pass condition.
            using (new Bitmap(new MemoryStream(tiffBytes))) skiaRaw = "decoded";
        }
        catch (Exception e) { skiaRaw = $"refused ({e.GetType().Name})"; }

        var preview = await DocumentPreviewBuilder.BuildAsync(tif, Log);
        string shown;
        try
        {
            using var bitmap = new Bitmap(new MemoryStream(preview.PageImage));
            shown = $"{bitmap.PixelSize.Width}x{bitmap.PixelSize.Height}";
        }
        catch (Exception e) { shown = "FAILED " + e.Message; }

        var page = preview.PageImage;
        // 0x89 is the first byte of the PNG signature. The decoded size must match the 640×320
        // source, showing the preview is the converted page.
        Check("tiff-preview",
            page != null && page.Length > 8 && page[0] == 0x89 && shown == "640x320",
            $"raw TIFF in Avalonia/Skia: {skiaRaw}; preview bytes → {(page != null && page[0] == 0x89 ? "PNG" : "raw")} shown {shown}");
    }

    // --- 5. Selecting a file while a job runs -----------------------------------------------

    private void SelectWhileBusy(DocumentModeView view, string dir)
    {
        var other = Path.Combine(dir, "other.txt");
        File.WriteAllText(other, "another document", Encoding.UTF8);
        // The test hook reports how many selections were refused and whether the selection stayed
        // the same; exactly one refusal passes.
        var (refused, unchanged) = view.TestSelectWhileBusy(other);
        Check("select-while-busy-refused", refused == 1 && unchanged,
            $"refused={refused} selection_unchanged={unchanged} (a picker that returns after ⌃⇧T started a job no longer resets the running job's scan)");
    }
}
