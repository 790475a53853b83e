using System.Diagnostics;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document
{
    /// <summary>Mac document-result output: write into the source file's folder ({name}{suffix}.{ext}) instead of
    /// a Save dialog. Only the file-byte steps (PDF, JPEG, SVG, Finder reveal) are platform code.</summary>
    public static class DocumentOutput
    {
        /// <summary>Write the result beside the source file with a target suffix (_th/_en/…); returns the write outcome.</summary>
        public static DocumentOutputWriter.WriteOutcome Write(DocScanResult scan, bool translated, decimal totalCreditsUsed,
            DocOutputFormat format, string? fontFamily, string targetLangCode = "th", Action<string>? loading = null, Action<string>? log = null)
        {
            // Sanitize runs before any writer so every output format receives the same cleaned
            // text.
            TranslatedTextSanitizer.Sanitize(scan, translated);
            var dir = Path.GetDirectoryName(scan.SourceFile) ?? ".";
            var baseName = Path.GetFileNameWithoutExtension(scan.SourceFile);
            // Convert works for any source language (no forced _th); translate tags with the target
            // language code (_th/_en/_zh/_ja/_ko) so multiple target outputs coexist.
            var suffix = translated ? "_" + targetLangCode : "_converted";
            if (format == DocOutputFormat.Pdf)
            {
                loading?.Invoke("กำลังจัดหน้าและเขียนไฟล์ PDF…");
                var pdfOut = Path.Combine(dir, baseName + suffix + ".pdf");
                int pages = MacPdfWriter.Write(scan, pdfOut, fontFamily);
                log?.Invoke($"[mac-doc] pdf written pages={pages} path={pdfOut}");
                return new DocumentOutputWriter.WriteOutcome(pdfOut, null, 0);
            }
            if (format == DocOutputFormat.Jpg)
            {
                loading?.Invoke("กำลังเขียนไฟล์รูป .jpg…");
                var jpgOut = MacJpgDocumentWriter.Write(scan, dir, baseName, suffix);
                log?.Invoke($"[mac-doc] jpg written images={jpgOut.ImagesWritten} first={jpgOut.TextFilePath}");
                return jpgOut;
            }
            if (format == DocOutputFormat.Svg)
            {
                loading?.Invoke("กำลังเขียนไฟล์ .svg (เวกเตอร์ต่อหน้า)…");
                List<byte[]>? pageRenders = null;
                // Page renders come from the embedded PDF if present, otherwise from the source
                // itself when it is a PDF.
                var pdfPath = scan.EmbeddedPdfPath
                    ?? (scan.SourceFile.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? scan.SourceFile : null);
                // Renders are only needed when blocks carry positions to lay over them; without
                // bounds the SVG is written without page images.
                if (pdfPath != null && File.Exists(pdfPath) && scan.Blocks.Any(b => b.Bounds != null))
                    pageRenders = MacImageIO.RenderPdfPages(pdfPath, 1600, 500, null);
                // A default font is supplied because SVG text needs a named family.
                var svgFont = fontFamily ?? "Noto Sans Thai";
                var svgOut = MacSvgDocumentWriter.Write(scan, dir, baseName, suffix, svgFont, pageRenders);
                log?.Invoke($"[mac-doc] svg written pages={svgOut.ImagesWritten} first={svgOut.TextFilePath}");
                return svgOut;
            }

            // Formats other than PDF, JPG and SVG are written by the shared cross-platform writer.
            return DocumentOutputWriter.Write(scan, translated, totalCreditsUsed, null, format, fontFamily, targetLangCode);
        }
        /// <summary>วาดคำแปลทับในพื้นที่ข้อความจริงของรูปดั้งเดิม (แทนการต่อแถบ
        /// ใต้รูป) — mutates each block's ImageBytes into the overlaid image (original kept via
        /// BaseImageBytes). Returns overlaid block count.</summary>
        public static int ApplyMangaOverlays(DocScanResult scan, string? fontFamily, string targetLang, Action<string>? log = null)
        {
            int done = 0;
            foreach (var b in scan.Blocks)
            {
                if (b.Kind != DocBlockKind.Image || b.ImageBytes == null) continue;
                var regions = b.OcrRegions;
                if (regions == null || regions.Count == 0) continue;
                if (targetLang == "th")
                {
                    foreach (var r in regions)
                    {
                        var t = r.TranslatedText;
                        // target = Thai (U+0E00–U+0E7F) — skip บรรทัดแปลที่ไม่มีตัวไทยเลย
                        if (t != null && !t.Any(c => c >= '\u0e00' && c <= '\u0e7f'))
                            r.TranslatedText = null;
                    }
                }
                try
                {
                    var overlaid = MacMangaOverlayRenderer.RenderOverlay(b.ImageBytes, regions, fontFamily);
                    // A null result leaves the block's image unchanged and it is not counted.
                    if (overlaid != null)
                    {
                        // ??= keeps the very first original, so applying overlays again renders
                        // over the overlaid image but BaseImageBytes still holds the untouched
                        // one.
                        b.BaseImageBytes ??= b.ImageBytes;
                        b.ImageBytes = overlaid;
                        done++;
                    }
                }
                catch (Exception ex) { log?.Invoke("[mac-doc] manga-overlay render failed (" + b.ImageName + "): " + ex.Message); }
            }
            return done;
        }

        /// <summary>Finder: bring the produced file forward with its folder open.</summary>
        public static void Reveal(string path)
        {
            try
            {
                // -R makes the open command select the file in Finder rather than open it;
                // ArgumentList passes the path as one argument even with spaces.
                var psi = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
                psi.ArgumentList.Add("-R");
                psi.ArgumentList.Add(path);
                // The process handle is released immediately; the app does not wait for Finder.
                Process.Start(psi)?.Dispose();
            }
            catch (Exception) { /* file stays where it was written */ }
        }
    }
}
