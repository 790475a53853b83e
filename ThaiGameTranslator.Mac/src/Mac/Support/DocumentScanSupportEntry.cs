/*
 * Runs one document through the macOS scan pipeline from the command line and logs each stage with
 * a per-run marker. RunAsync may first copy the input into an --out directory. It then either
 * renders a single page, or builds a preview, scans, logs the scan report and then takes at most
 * one of these branches: deep rescan, overlay test, translation or format conversion. Flags that
 * can spend credits need a restored signed-in session, and paid steps go ahead only with --yes.
 * Exit code 2 means a missing input and 3 means no session; otherwise the code is 0, 1 or the
 * failure count.
 */
using System.Globalization;
using Avalonia.Controls.ApplicationLifetimes;
using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Document;
using DocTexts = ThaiGameTranslator.Mac.Services.Document.DocTexts;
using MacDocFonts = ThaiGameTranslator.Mac.Services.Document.MacDocFonts;
using MacImageIO = ThaiGameTranslator.Mac.Services.Document.MacImageIO;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// macOS document path for --document-scan: runs the DocumentScanner, the
/// translation job and DocumentOutput from the command line and reports every
/// step through the host logger.
/// </summary>
public sealed class DocumentScanSupportEntry : ISupportEntry
{
    /// <summary>
    /// The same flag both selects this entry and carries the input path as its value.
    /// </summary>
    public string Flag => "--document-scan";

    public bool Matches(string[] args)
    {
        var value = ISupportEntry.ValueAfter(args, Flag);
        // Matches only when the flag has a value that does not begin with "--", so
        // "--document-scan --yes" is not taken as a request for a file named "--yes".
        return value is not null && !value.StartsWith("--");
    }

    public async Task<int> RunAsync(MacAppHost host, string[] args, IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Yielding first lets the caller get the task back before any of the work below runs.
        await Task.Yield();
        // The default marker is the local time as HHmmss, for example 14:03:07 gives "140307", so
        // lines from separate runs can be told apart in a shared log.
        var marker = ISupportEntry.ValueAfter(args, "--marker")
                     ?? DateTime.Now.ToString("HHmmss", CultureInfo.InvariantCulture);
        // Strips an existing "[mac-doc] " prefix (10 characters) so it is not doubled, e.g.
        // "[mac-doc] x" is logged as "[mac-doc] 140307 x".
        void Log(string line) => host.Logger.Info("[mac-doc] " + marker + " " +
            (line.StartsWith("[mac-doc] ") ? line[10..] : line));
        void Step(string s) => Log("step: " + s);
        // Routes the static font logger into this run's log; it stays assigned after the run ends.
        MacDocFonts.Log = l => Log(l);

        // Counts failed conversions and caught exceptions; it becomes the exit code at the end.
        var failures = 0;
        try
        {
            // Never null here, because Matches already required a value after the flag.
            var path = ISupportEntry.ValueAfter(args, Flag)!;
            var outDir = ISupportEntry.ValueAfter(args, "--out");
            if (outDir is not null)
            {
                Directory.CreateDirectory(outDir);
                // A .pages package is a directory, so a trailing separator would make GetFileName
                // return an empty name.
                path = Path.TrimEndingDirectorySeparator(path);
                var copy = Path.Combine(outDir, Path.GetFileName(path));
                // Skips the copy when the input already sits in outDir, so a file is never copied
                // onto itself; the ordinal comparison treats paths that differ only in case as
                // different.
                if (!string.Equals(Path.GetFullPath(copy), Path.GetFullPath(path), StringComparison.Ordinal))
                {
                    if (MacPagesPackage.IsPackage(path))
                        MacPagesPackage.Copy(path, copy);
                    else
                        File.Copy(path, copy, overwrite: true);
                }
                // From here on, every output named after path lands in outDir, not beside the
                // original input.
                path = copy;
            }

            // A package is a directory, so File.Exists alone would reject it.
            if (!File.Exists(path) && !MacPagesPackage.IsPackage(path))
            {
                Log("FAIL no such file " + path);
                return 2;
            }
            Log($"input {path} package={MacPagesPackage.IsPackage(path)}");
            // True page rendering: --render-page N [--out DIR] writes one book page
            // as PNG (MacImageIO.RenderPdfPage) — the real pipeline's render step
            // without the rest of the scan.
            if (HasFlag(args, "--render-page"))
            {
                // The page number on the command line starts at 1; a missing or non-numeric value
                // parses to 0 and is clamped to 1, then passed on as a zero-based index.
                var page = Math.Max(1, ParseInt(args, "--render-page"));
                var png = MacImageIO.RenderPdfPage(path, page - 1, 1000);
                // With the extension removed, "/out/book.pdf" and page 3 give
                // "/out/book_page3.png".
                var pngPath = Path.ChangeExtension(path, null) + $"_page{page}.png";
                if (png is not null)
                    File.WriteAllBytes(pngPath, png);
                Log($"render-page {page}/{MacImageIO.PdfPageCount(path)} → {(png is null ? "none" : pngPath)}");
                return png is null ? 1 : 0;
            }
            var yes = HasFlag(args, "--yes");
            // A missing or unrecognized --kind falls back to Document.
            var readingMode = ISupportEntry.ValueAfter(args, "--kind") switch
            {
                "manga" => DocReadingMode.MangaRtl,
                "webtoon" => DocReadingMode.WebtoonTtb,
                "comic" => DocReadingMode.ComicLtr,
                _ => DocReadingMode.Document
            };
            var cloud = HasFlag(args, "--cloud");
            var deepRescan = HasFlag(args, "--deep-rescan");
            var translateTo = ISupportEntry.ValueAfter(args, "--translate");
            // Any of these three flags can spend credits, so the session is restored first, with a
            // ten-second cap on the attempt.
            if (cloud || translateTo is not null || deepRescan)
            {
                using var restore = new CancellationTokenSource(TimeSpan.FromSeconds(10));
                var restored = await host.Session.TryRestoreAsync(restore.Token);
                Log($"session restored={restored} authenticated={host.Session.IsAuthenticated}");
                if (!host.Session.IsAuthenticated)
                {
                    Log("FAIL paid path needs a signed-in session");
                    return 3;
                }
            }

            // One stopwatch times the preview and is restarted later for the scan and for the
            // conversion.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            var preview = await DocumentPreviewBuilder.BuildAsync(path, m => Log(m));
            Log("preview image=" +
                (preview.PageImage is null ? "none" : $"{preview.PageImage.Length}B {MacImageIO.PixelSize(preview.PageImage)}") +
                $" chars={preview.Text.Length} lang={preview.Lang ?? "-"} ms={sw.ElapsedMilliseconds}" +
                $" excerpt=\"{Excerpt(preview.Text)}\"");
            // Vision level A/B: re-recognize the raw page at two levels and log the
            // confidence distribution of each — the fast-vs-accurate decision stops
            // being a hunch. (Language list is also varied when --ocr-conf is set.)
            if (DocTexts.IsImage(path) && HasFlag(args, "--ocr-conf"))
            {
                var raw = await File.ReadAllBytesAsync(path);
                // Two passes: one with an empty language list, and one with the languages for the
                // preview's detected language; the third argument is true only on the empty pass.
                foreach (var langs in new[] { Array.Empty<string>(), MacVisionOcr.LanguagesFor(preview.Lang) })
                {
                    var conf = MacVisionOcr.Read(raw, langs, langs.Length == 0);
                    // Missing OCR lines count as an empty list.
                    var lines = conf.Lines ?? [];
                    // Logs a histogram of line confidence rounded to one decimal; confidences
                    // 0.84, 0.86 and 0.91 log as "0.8x1 0.9x2".
                    Log($"vision-conf langs=[{string.Join(",", langs)}] lines={lines.Count}" +
                        $" avg={conf.AverageConfidence:0.00} " +
                        string.Join(" ", lines.GroupBy(l => Math.Round(l.Confidence, 1))
                            .OrderBy(g => g.Key)
                            .Select(g => $"{g.Key:0.0}x{g.Count()}")));
                }
            }

            // Cloud OCR needs both --cloud and --yes; missing --top/--bottom give 0; --known-lang
            // defaults to the preview's language, "none" clears it, and any other tag is used as
            // given.
            var settings = new DocScanSettings
            {
                UseCloudOcr = cloud && yes,
                TrimHeaderFooter = HasFlag(args, "--trim"),
                TopPct = ParseInt(args, "--top"),
                BottomPct = ParseInt(args, "--bottom"),
                ReadingMode = readingMode,
                KnownLang = ISupportEntry.ValueAfter(args, "--known-lang") switch
                {
                    null => preview.Lang,
                    "none" => null,
                    var tag => tag
                }
            };

            // Without a signed-in session the scanner gets a null API client.
            var scanner = new DocumentScanner(host.Session.IsAuthenticated ? host.ApiClient : null, m => Log(m))
            {
                Loading = m => Log("loading: " + m),
                // Non-interactive CLI probes: a paid cloud scan runs only with --yes.
                ConfirmPaidScan = n =>
                {
                    // The answer to the paid-scan prompt is simply whether --yes was given.
                    Log($"paid-scan confirm n={n} → {(yes ? "yes" : "no")}");
                    return Task.FromResult(yes);
                }
            };
            sw.Restart();
            var scan = await scanner.ScanFileAsync(path, settings);
            // A declined scan exits with 0 and is not counted as a failure.
            if (scan is null)
            {
                Log("scan declined");
                return 0;
            }
            // Blocks with no OCR regions count as zero.
            var ocrRegions = scan.Blocks.Sum(b => b.OcrRegions?.Count ?? 0);
            Log($"scan format={scan.Format} pages={scan.PageCount} blocks={scan.Blocks.Count}" +
                $" text={scan.TextBlockCount} images={scan.ImageCount} tables={scan.TableCount}" +
                $" ocrPages={scan.ImagePagesOcred} regions={ocrRegions}" +
                $" chars={scan.TextChars} uncertain={scan.UncertainSpots}" +
                $" targets={scanner.UncertainTargets.Count}" +
                $" lang={scan.DetectedLang ?? "-"} cloud={scanner.CloudCreditsUsed}" +
                $" bounds={scan.Blocks.Count(b => b.Bounds is not null)}" +
                $" removedHF={scan.RemovedHeaderFooter.Count} ms={sw.ElapsedMilliseconds}");
            // The Prepare-screen battle report verbatim (DocTexts.ScanReport): the
            // same diagnosis whether it is read by the user or this log.
            foreach (var line in DocTexts.ScanReport(scan, scan.DetectedLang ?? preview.Lang,
                         scanner.UncertainTargets.Count).Split('\n'))
                Log("report| " + line);
            // Only the first six blocks are logged; bounds and font size appear only when a block
            // has bounds.
            foreach (var block in scan.Blocks.Take(6))
                Log($"block| {block.Kind} p{block.PageIndex} ocr={block.FromOcr}" +
                    $" regions={block.OcrRegions?.Count ?? 0} " +
                    (block.Bounds is { } rb ? $"bounds={rb.X:0},{rb.Y:0},{rb.Width:0},{rb.Height:0} pt={block.FontPt:0.#} " : "") +
                    $"\"{Excerpt(block.Text)}\"");
            // The first six OCR regions, taken across blocks in block order.
            foreach (var region in scan.Blocks.SelectMany(b => b.OcrRegions ?? []).Take(6))
                Log($"region| x={region.X} y={region.Y} w={region.Width} h={region.Height} \"{Excerpt(region.SourceText)}\"");
            // Dialog content preview: exactly the rows the confirm dialog would
            // show for this scan with a zero quote (units/minimum; balance unknown
            // offline → balance row omitted) — the internal preview of the dialog
            // before anything is billed.
            foreach (var srow in DocTexts.SummaryRows(scan, 0m, null, null))
                Log($"confirm-row| {srow.Label} = {srow.Value} ({srow.Kind})");

            // Deep-pass CLI probe for Manga/Webtoon without the UI: rescan every
            // uncertain spot through DeepRescanAsync and log the billed and empty
            // counts together with the credit balance before and after.
            if (deepRescan)
            {
                var targets = scanner.UncertainTargets.Count;
                // No rescan runs without targets or without --yes, so nothing is billed in that
                // case.
                if (targets == 0 || !yes)
                {
                    Log($"deep-rescan skipped targets={targets} yes={yes}");
                    return 0;
                }
                // A second scanner with the API client carries over the first scan's targets and
                // credit total, so the logged credits continue from the scan.
                var resumed = new DocumentScanner(host.ApiClient, m => Log(m))
                {
                    Loading = m => Log("loading: " + m)
                };
                resumed.UncertainTargets.AddRange(scanner.UncertainTargets);
                resumed.CloudCreditsUsed = scanner.CloudCreditsUsed;
                // A balance that cannot be fetched is null and is logged as "?".
                var balanceBefore = await host.TryGetCreditBalanceAsync();
                var (billedRescan, emptyRescan) = await resumed.DeepRescanAsync(
                    scan, scan.DetectedLang ?? preview.Lang, readingMode);
                var balanceAfter = await host.TryGetCreditBalanceAsync();
                Log($"deep-rescan targets={targets} billed={billedRescan} empty={emptyRescan}" +
                    $" cloudCredits={resumed.CloudCreditsUsed}" +
                    $" cloudScans={scan.CloudOcrScans} balance {balanceBefore?.ToString() ?? "?"} → {balanceAfter?.ToString() ?? "?"}");
                return 0;
            }

            // Output round-trip probe (converter end-to-end, no UI): write the
            // scanned document in the --format given, the same way the UI does.
            // Runs without --translate.
            var probeFont = ISupportEntry.ValueAfter(args, "--font");
            // Parsed even when --format is absent; the overlay test turns an Auto result into Pdf.
            var probeFormat = DocTexts.FormatFromTag(ISupportEntry.ValueAfter(args, "--format"));

            // Manga overlay probe: stamp bundled Thai onto the translated boxes
            // and write the output — no credits.
            if (HasFlag(args, "--overlay-test"))
            {
                // Overwrites each region's translation with fixed Thai test text that includes the
                // source length, so box layout can be checked at varying text lengths without any
                // translation call.
                foreach (var region in scan.Blocks.SelectMany(b => b.OcrRegions ?? []))
                    region.TranslatedText = "คำแปลทดสอบ " + region.SourceText.Length + " ตัวอักษร สำหรับตรวจการจัดวาง";
                var painted = DocumentOutput.ApplyMangaOverlays(scan, probeFont ?? "Noto Sans Thai", "th",
                    m => Log(m));
                Log($"overlay-test painted={painted} noto={MacDocFonts.NotoAvailable}");
                var artifact = DocumentOutput.Write(scan, true, 0m,
                    probeFormat == DocOutputFormat.Auto ? DocOutputFormat.Pdf : probeFormat,
                    probeFont ?? "Noto Sans Thai", "th", m => Log(m), m => Log(m));
                Log($"overlay-test wrote {artifact.TextFilePath} extra={artifact.ImagesWritten}");
                // failures is still zero on this path, because only the catch block and the
                // conversion branch increment it.
                return failures;
            }

            // Translation probe: --translate <lang> runs the whole DocumentTranslationJob;
            // the quote is confirmed only together with --yes (the CLI confirm gate).
            if (translateTo is not null)
            {
                var source = scan.DetectedLang ?? preview.Lang;
                // A Thai source, or a source equal to the target, exits with 0 before any quote is
                // requested.
                if (source == "th" || source == translateTo)
                {
                    Log($"translate refused (source={source} target={translateTo})" +
                        " — Thai→Thai / same language is never billed");
                    return 0;
                }
                // Confirm logs the quote as the same summary rows the dialog shows and approves
                // only with --yes; Progress logs done/total counts.
                var job = new DocumentTranslationJob(host.ApiClient, host.DeviceId, host.DataDirectory,
                    m => Log(m))
                {
                    Step = Step,
                    Confirm = (quote, note) =>
                    {
                        foreach (var row in DocTexts.SummaryRows(scan, (decimal)quote.EstimatedCredits, translateTo, quote.BalanceAfter))
                            Log($"quote-row| {row.Label} = {row.Value} ({row.Kind})");
                        Log("quote-note| " + note.Replace('\n', ' '));
                        return Task.FromResult(yes);
                    },
                    Progress = (d, t) => Log($"progress {d}/{t}")
                };
                var overlayFont = probeFont ?? "Noto Sans Thai";
                var style = ISupportEntry.ValueAfter(args, "--style") ?? "general";
                var result = await job.RunAsync(scan, path, source, translateTo, style);
                Log($"translate result declined={result.Declined} noUnits={result.NoUnits}" +
                    $" lines={result.TranslatedLines}/{result.Units}" +
                    $" used={result.UsedCredits} refunded={result.RefundedCredits} job={result.JobId ?? "-"}");
                // No output is written when the quote is declined or there is nothing to
                // translate.
                if (result.Declined || result.NoUnits)
                    return 0;
                var painted = DocumentOutput.ApplyMangaOverlays(scan, overlayFont, translateTo, m => Log(m));
                // Unlike the overlay test, probeFormat is passed as parsed, Auto included.
                var artifact = DocumentOutput.Write(scan, true, result.UsedCredits, probeFormat, overlayFont, translateTo,
                    m => Log(m), m => Log(m));
                Log($"translated output={artifact.TextFilePath} painted={painted}");
                foreach (var block in scan.Blocks.Take(4))
                    Log($"translated| \"{Excerpt(block.Text)}\"");
                return 0;
            }

            // Conversion runs only when --format was given and no earlier branch has returned.
            if (ISupportEntry.ValueAfter(args, "--format") is not null)
            {
                sw.Restart();
                var artifact = DocumentOutput.Write(scan, false,
                    scanner.CloudCreditsUsed, probeFormat, probeFont, "th",
                    m => Log(m), m => Log(m));
                // A missing output file counts as 0 bytes and adds a failure.
                var bytes = File.Exists(artifact.TextFilePath) ? new FileInfo(artifact.TextFilePath).Length : 0;
                Log($"converted {probeFormat} → {artifact.TextFilePath} ({bytes} bytes, extra={artifact.ImagesWritten}, ms={sw.ElapsedMilliseconds})");
                if (bytes == 0)
                    failures++;
            }
        }
        catch (Exception ex)
        {
            // The exception and its stack trace, flattened to one line, are logged; the run then
            // falls through to the final line with the failure counted.
            host.Logger.Info($"[mac-doc] {marker} FAIL {ex.GetType().Name}: {ex.Message}");
            host.Logger.Info($"[mac-doc] {marker} stack {ex.StackTrace?.Replace('\n', ' ')}");
            failures++;
        }
        // Early returns skip this closing line, so it appears only after the conversion path or an
        // exception.
        host.Logger.Info($"[mac-doc] {marker} done failures={failures}");
        return failures;
    }

    private static bool HasFlag(string[] args, string flag) => ISupportEntry.IndexOfFlag(args, flag) >= 0;

    /// <summary>
    /// Returns 0 when the flag or its value is absent or non-numeric.
    /// </summary>
    private static int ParseInt(string[] args, string flag) =>
        int.TryParse(ISupportEntry.ValueAfter(args, flag), out var value) ? value : 0;

    private static string Excerpt(string text)
    {
        if (string.IsNullOrEmpty(text))
            return "";
        // Newlines become "⏎" and carriage returns become spaces so each excerpt stays on one log
        // line; text longer than 110 characters is cut to 110 and given "…".
        var single = text.Replace('\n', '⏎').Replace('\r', ' ');
        return single.Length <= 110 ? single : single[..110] + "…";
    }
}
