/*
 * Runs a document-mode self-test when "--document" is followed by a path. A folder is enumerated
 * into jobs unless it is a Pages package; any other path becomes one job keyed by its lowercased
 * extension. Each job is scanned, split into translation units and written untranslated, and its
 * counts are logged. The first three readable results are kept, and when a folder yields at least
 * two of them they are merged and written once per output format. Failures are logged per file,
 * per format or for the whole run, and the method returns 0 in every case.
 */
#pragma warning restore IDE0060

using ThaiGameTranslator.Core.Services;
using ThaiGameTranslator.Core.Services.Documents;
using ThaiGameTranslator.Mac.Services;
using ThaiGameTranslator.Mac.Services.Document;

namespace ThaiGameTranslator.Mac.Support;

/// <summary>
/// self-test โหมดเอกสาร — สแกนไฟล์หรือโฟลเดอร์ แล้วรายงาน
/// จำนวน unit + ไฟล์ผลลัพธ์
/// </summary>
public sealed class DocumentSupportEntry : ISupportEntry
{
    public string Flag => "--document";

    public bool Matches(string[] args)
    {
        var v = ISupportEntry.ValueAfter(args, Flag);
        // A following token that starts with "--" is another flag rather than a path, so
        // "--document --x" does not match.
        return v is not null && !v.StartsWith("--");
    }

    public async Task<int> RunAsync(
        MacAppHost host, string[] args, Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        // Yield makes the method return to its caller before any scanning starts.
        await Task.Yield();
        var target = ISupportEntry.ValueAfter(args, Flag);
        var log = host.Logger;
        // Sends font-resolution messages into the same log as the rest of the test.
        MacDocFonts.Log = log.Info;
        try
        {
            // อินพุต: ไฟล์เดี่ยว หรือโฟลเดอร์
            var jobs = Directory.Exists(target!) && !MacPagesPackage.IsPackage(target!)
                ? MacDocumentService.Enumerate(target!)
                : new List<MacDocumentJob> { new(target!, Path.GetExtension(target!).ToLowerInvariant()) };

            log.Info($"[document] {jobs.Count} ไฟล์ · รองรับ " +
                     $"{string.Join(" ", MacDocumentService.SupportedExtensions)} + รูปภาพ " +
                     $"{string.Join(" ", MacDocumentService.ImageExtensions)} · Vision OCR={MacVisionOcr.IsSupported} · " +
                     $"PDFKit={MacPdfReader.IsSupported}");
            // ผังไฟล์ — ยืนยันโครงสร้างก่อนวัด UI
            if (Directory.Exists(target!))
            {
                // Only folders get a tree, and only its first eight rows are logged, so large
                // folders keep the log short.
                var tree = MacDocumentService.BuildTree(target!);
                log.Info($"[document] tree rows={tree.Count} (folders={tree.Count(r => r.IsFolder)} files={tree.Count(r => !r.IsFolder)})");
                foreach (var r in tree.Take(8)) log.Info("[document] tree| " + r.Label);
            }

            var settings = new DocScanSettings();
            var parts = new List<DocScanResult>();
            foreach (var job in jobs)
            {
                try
                {
                    // Each job gets a fresh scanner, so nothing carries over from one file to the
                    // next.
                    var scanner = new DocumentScanner(host.ApiClient, log.Info);
                    var r = await scanner.ScanFileAsync(job.Path, settings, CancellationToken.None);
                    // A null result means the file could not be read; it is skipped and is never
                    // added to the merge list.
                    if (r is null)
                    {
                        log.Info($"[document] {job.FileName}: อ่านไม่ได้");
                        continue;
                    }
                    // Units are collected only so their count can appear in the log line below.
                    var units = DocumentTranslationUnits.Collect(r, 7000);
                    // Output is written untranslated with zero credits and the default format, and
                    // its text file name closes the log line.
                    var outc = DocumentOutput.Write(r, translated: false,
                        totalCreditsUsed: 0m, format: default, fontFamily: null);
                    log.Info($"[document] {job.FileName}: format={r.Format} pages={r.PageCount} " +
                             $"blocks={r.Blocks.Count} ocrPages={r.ImagePagesOcred} " +
                             $"regions={r.Blocks.Sum(b => b.OcrRegions?.Count ?? 0)} " +
                             $"units={units.Count} chars={r.TextChars} lang={r.DetectedLang ?? "-"} " +
                             $"uncertain={r.UncertainSpots} -> {Path.GetFileName(outc.TextFilePath)}");
                    // Only the first three readable results are kept; for example, a folder with
                    // five readable files yields a merge of 3.
                    if (parts.Count < 3) parts.Add(r);
                }
                catch (Exception ex)
                {
                    log.Info($"[document] {job.FileName}: ล้มเหลว — {ex.Message}");
                }
            }
            // รวมรายงาน ≥2 ไฟล์ แล้วเขียนออกทุกรูปแบบผลลัพธ์
            if (Directory.Exists(target!) && parts.Count >= 2)
            {
                // Each format has its own try block, so a failure in one format still lets the
                // rest be written.
                foreach (var fmt in new[] { DocOutputFormat.Txt, DocOutputFormat.Docx,
                                            DocOutputFormat.Epub, DocOutputFormat.Pdf,
                                            DocOutputFormat.Rtf,
                                            DocOutputFormat.Jpg, DocOutputFormat.Svg, DocOutputFormat.Md })
                {
                    try
                    {
                        // All formats share one temp folder, and each merge is built from the same
                        // kept results.
                        var mtmp = Path.Combine(Path.GetTempPath(), "tgt-doc-merge");
                        Directory.CreateDirectory(mtmp);
                        var o = DocumentOutput.Write(MacDocumentService.Merge(parts, Path.Combine(mtmp, "merged.x")),
                            translated: false, totalCreditsUsed: 0m, format: fmt, fontFamily: null);
                        // A missing text file is reported as 0 bytes rather than throwing.
                        var sz = File.Exists(o.TextFilePath) ? new FileInfo(o.TextFilePath).Length : 0;
                        log.Info($"[document] merge {parts.Count} ไฟล์ → {fmt}: {Path.GetFileName(o.TextFilePath)} ({sz} bytes, extra={o.ImagesWritten})");
                    }
                    catch (Exception ex) { log.Info($"[document] merge → {fmt}: ล้มเหลว — {ex.Message}"); }
                }
            }
            log.Info("[document] self-test finished");
        }
        catch (Exception ex)
        {
            log.Info("[document] self-test failed: " + ex.Message);
        }
        // The exit code is 0 even after failures; only the log shows what went wrong.
        return 0;
    }
}
