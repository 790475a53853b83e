/*
 * Pulls readable content out of a .pages ZIP through three fallbacks, in this order. First it
 * tries paragraph text from a root index.xml. If that gives no text, it extracts an embedded
 * Preview.pdf to a temp file and returns its path. Otherwise it returns the largest preview image
 * as bytes. PageCount is always 1, and the temp PDF is not deleted here.
 */
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Core.Services;

/// <summary>อ่าน .pages (ZIP) — Pages '09 มี index.xml (ย่อหน้า sf:p); รุ่นใหม่เก็บเนื้อหาเป็น IWA จึงใช้
/// QuickLook/Preview.pdf ที่ฝังไว้ (แตกเป็นไฟล์ชั่วคราว → <see cref="DocScanResult.EmbeddedPdfPath"/>) หรือรูปพรีวิว</summary>
public static class PagesDocumentReader
{
    private static readonly XNamespace Sf = "http://developer.apple.com/namespaces/sf";
    /// <summary>
    /// Matches names such as "preview.jpg" or "preview-web.png", either at the archive root or
    /// after a slash.
    /// </summary>
    private static readonly Regex PreviewImage = new(@"(^|/)preview(-\w+)?\.(jpg|jpeg|png)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public static DocScanResult Read(string path, DocReadOptions options)
    {
        var result = new DocScanResult { SourceFile = path, Format = "pages", PageCount = 1 };
        using var zip = ZipFile.OpenRead(path);

        // Only an index.xml at the archive root counts; the name comparison ignores case.
        var index = zip.Entries.FirstOrDefault(e => e.FullName.Equals("index.xml", StringComparison.OrdinalIgnoreCase));
        if (index is not null)
        {
            XDocument doc;
            using (var stream = index.Open()) doc = XDocument.Load(stream);
            foreach (var p in doc.Descendants(Sf + "p"))
            {
                // All text nodes under each sf:p are joined, including nested spans. Paragraphs
                // that are blank after trimming are skipped.
                var text = string.Concat(p.DescendantNodes().OfType<XText>().Select(t => t.Value)).Trim();
                if (text.Length > 0) result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = text });
            }
            // An index.xml with no text falls through to the PDF and image fallbacks.
            if (result.Blocks.Count > 0) return result;
        }

        // EndsWith lets the PDF sit in any folder, for example QuickLook/Preview.pdf.
        var pdf = zip.Entries.FirstOrDefault(e => e.FullName.EndsWith("Preview.pdf", StringComparison.OrdinalIgnoreCase));
        if (pdf is not null)
        {
            // A GUID in the file name keeps separate reads from writing over each other's temp
            // file.
            var temp = Path.Combine(Path.GetTempPath(), $"tgt-pages-{Guid.NewGuid():N}.pdf");
            pdf.ExtractToFile(temp, overwrite: true);
            result.EmbeddedPdfPath = temp;
            return result;
        }

        // Among the matching images, the one with the largest uncompressed length wins.
        var image = zip.Entries.Where(e => PreviewImage.IsMatch(e.FullName)).OrderByDescending(e => e.Length).FirstOrDefault();
        if (image is not null)
        {
            using var ms = new MemoryStream();
            using (var s = image.Open()) s.CopyTo(ms);
            result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Image, ImageBytes = ms.ToArray(), ImageName = Path.GetFileName(image.FullName) });
        }
        // When none of the three sources is found, the result has no blocks and no PDF path.
        return result;
    }
}
