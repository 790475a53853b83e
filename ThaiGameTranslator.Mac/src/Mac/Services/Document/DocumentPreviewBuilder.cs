namespace ThaiGameTranslator.Mac.Services.Document;

using System.Diagnostics;
using ThaiGameTranslator.Core.Services.Documents;

/// <summary>
/// Builds the document studio's preview column: the rendered first page, the text excerpt, and the
/// detected language the translation pre-fill needs.
/// <para>Pages documents use their embedded PDF when there is one, otherwise their first embedded
/// image and text; Word documents get a QuickLook thumbnail; images are re-encoded through
/// <see cref="MacImageIO"/> when needed and a Vision OCR pass adds text.</para>
/// </summary>
public static class DocumentPreviewBuilder
{
    // Byte magics CoreGraphics can decode for certain (PNG, JPEG, GIF, WebP); anything else is
    // re-encoded instead.
    internal static bool SkiaDecodes(byte[] b) => b.Length > 12
        && ((b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
            || (b[0] == 0xFF && b[1] == 0xD8)
            || (b[0] == 0x47 && b[1] == 0x49 && b[2] == 0x46)
            || (b[0] == 0x52 && b[1] == 0x49 && b[2] == 0x46 && b[3] == 0x46
                && b[8] == 0x57 && b[9] == 0x45 && b[10] == 0x42 && b[11] == 0x50));

    /// <summary>
    /// Converts undecodable image bytes to PNG for display. On any decode failure it logs and
    /// returns the input bytes unchanged, so callers always get a non-null array back.
    /// </summary>
    internal static byte[] ReencodeAsPng(byte[] bytes, Action<string>? log)
    {
        try
        {
            using var bmp = MacImageIO.Redraw(bytes, false, 1d);
            var png = bmp.EncodePng();
            log?.Invoke($"[mac-doc] preview: re-encoded {bytes.Length} bytes → PNG {bmp.Width}x{bmp.Height} for display");
            return png;
        }
        catch (Exception ex)
        {
            log?.Invoke("[mac-doc] preview: ImageIO could not decode the picture (" + ex.Message + ")");
            // Falling back to the original bytes keeps a picture available for the OCR pass even
            // when it cannot be re-encoded.
            return bytes;
        }
    }

    /// <summary>Build the preview + translation prefill for a picked item. Never throws.</summary>
    public static async Task<DocPreview> BuildAsync(string path, Action<string>? log = null)
    {
        // Trims a trailing separator so a package directory picked as "x.pages/" still yields the
        // ".pages" extension.
        path = Path.TrimEndingDirectorySeparator(path);
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var text = "";
        byte[]? image = null;
        // A loose PDF is treated like a package's embedded PDF so it reaches the page render
        // below.
        var embeddedPdf = ext == ".pdf" ? path : null;

        if (ext == ".pages")
        {
            try
            {
                var parsed = await Task.Run(() => MacPagesPackage.Read(path, new DocReadOptions()));
                embeddedPdf = parsed.EmbeddedPdfPath;                    // embedded-PDF path
                if (embeddedPdf == null)                                 // no embedded PDF: image / text path
                {
                    image = parsed.Blocks.FirstOrDefault(b => b.Kind == DocBlockKind.Image)?.ImageBytes;
                    text = DocTexts.ExcerptOf(parsed);
                }
            }
            catch { /* unreadable package → empty preview */ }
        }

        if (DocTexts.ImageExtensions.Contains(ext))                      // loose images
        {
            try { image = await File.ReadAllBytesAsync(path); }
            catch (Exception ex) { log?.Invoke("[mac-doc] preview: could not read the picture (" + ex.Message + ")"); }
            if (image != null && !SkiaDecodes(image))
            {
                // The buffer is copied into a local so the lambda captures a value that the
                // reassignment of image cannot change.
                var raw = image;
                image = await Task.Run(() => ReencodeAsPng(raw, log));   // make it display-friendly
            }
            if (MacVisionOcr.IsSupported && image != null)
            {
                var bytes = image;
                var ocr = await Task.Run(() => MacVisionOcr.Read(bytes, Array.Empty<string>(), autoDetect: true));
                text = ocr.Text;
            }
        }

        // This runs after the image branch, so a .docx thumbnail is never followed by OCR; its
        // text comes from the scanner fallback.
        if (ext == ".docx")                                              // no local renderer
            image = await Task.Run(() => QuickLookFirstPage(path, log));

        // This render runs only when no picture exists yet, so a Pages package's first image takes
        // precedence over its PDF.
        if (image == null && embeddedPdf != null)                        // page render
        {
            // One parse yields page 1's text.
            try
            {
                var pages = await Task.Run(() => MacPdfReader.Read(embeddedPdf, false));
                text = pages?.FirstOrDefault()?.Text ?? "";
                image = await Task.Run(() => MacImageIO.RenderPdfPage(embeddedPdf, 0, 1600));
            }
            catch (Exception ex) { log?.Invoke("[mac-doc] preview: PDF could not be read (" + ex.Message + ")"); }
            // Under 40 characters of extracted text is taken as a scanned page, and OCR of the
            // rendered image replaces it.
            if (text.Length < 40 && image != null && MacVisionOcr.IsSupported)
            {
                var bytes = image;
                var ocr = await Task.Run(() => MacVisionOcr.Read(bytes, Array.Empty<string>(), autoDetect: true));
                text = ocr.Text;
            }
        }
        else if (text.Length == 0)
        {
            try
            {
                var scan = await Task.Run(() => DocumentScanner.ReadTextLikeDocument(path, new DocReadOptions { TrimHeaderFooter = false }));
                if (scan != null) text = DocTexts.ExcerptOf(scan);
            }
            catch (Exception ex) { log?.Invoke("[mac-doc] preview: text could not be read (" + ex.Message + ")"); }
        }

        return new DocPreview(image, text, DocTexts.DetectLang(text));
    }

    /// <summary>QuickLook first-page PNG for formats without a clean text path (.docx). Best-effort
    /// and time-bounded; null on any failure. The output file is found by extension.</summary>
    public static byte[]? QuickLookFirstPage(string path, Action<string>? log = null, int size = 1600)
    {
        // A fresh directory per call keeps concurrent previews apart, and the output is found by
        // extension because its file name is not predicted.
        var dir = Path.Combine(Path.GetTempPath(), "tgt-ql-" + Guid.NewGuid().ToString("N"));
        try
        {
            Directory.CreateDirectory(dir);
            using var p = Process.Start(new ProcessStartInfo("/usr/bin/qlmanage")
            {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, CreateNoWindow = true,
                ArgumentList = { "-t", "-s", size.ToString(System.Globalization.CultureInfo.InvariantCulture), "-o", dir, path }
            });
            if (p == null) return null;
            // Both streams are drained in the background so a full pipe cannot stall the process
            // before the timeout.
            _ = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // After 20 seconds the process is killed, and any PNG already written is still used.
            if (!p.WaitForExit(20_000)) { try { p.Kill(); } catch { } }
            var png = Directory.EnumerateFiles(dir, "*.png").FirstOrDefault();
            return png == null ? null : File.ReadAllBytes(png);
        }
        catch (Exception ex)
        {
            log?.Invoke("[mac-doc] quicklook preview failed: " + ex.Message);
            return null;
        }
        finally { try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch { } }
    }
}
