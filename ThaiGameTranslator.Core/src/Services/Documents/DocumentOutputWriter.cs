/*
 * Writes a scanned document to a new file beside the source, or in a chosen folder, with a
 * "_<lang>" or "_converted" suffix so the source is never overwritten. Write chooses one writer
 * from the requested DocOutputFormat and the source format. Subtitles go to SubtitleDocuments and
 * .docx output goes to DocxDocumentWriter. Markdown, RTF, EPUB and plain text are built here from
 * the same ordered block list. The text and Markdown writers save image bytes into a sibling
 * "_images" folder and report it in WriteOutcome. RTF writes no images, and EPUB packs its images
 * inside its zip, so neither reports a folder.
 */
using System.Text;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>เขียนของที่แปล/แปลงแล้ว ลง Output — ชื่อตามแบบเดียวกับเกม (ใส่ <c>_th</c> ท้าย, **ห้ามเขียนทับต้นฉบับ**)</summary>
public static class DocumentOutputWriter
{
    public sealed record WriteOutcome(string TextFilePath, string? ImagesFolder, int ImagesWritten);

    public static WriteOutcome Write(DocScanResult scan, bool translated, decimal totalCreditsUsed,
        string? outputDirectory = null, DocOutputFormat format = DocOutputFormat.Auto, string? fontFamily = null,
        string targetLangCode = "th")
    {
        var dir = outputDirectory ?? Path.GetDirectoryName(scan.SourceFile) ?? ".";
        var baseName = Path.GetFileNameWithoutExtension(scan.SourceFile);
        // Example: "intro.docx" translated to "th" gives the base name "intro_th", and an
        // untranslated run gives "intro_converted"; each branch below adds its own extension.
        var suffix = translated ? $"_{targetLangCode}" : "_converted";       // ไม่เขียนทับต้นฉบับเด็ดขาด

        var sub = SubtitleDocuments.Formats.Contains(scan.Format);            // ซับไตเติล: คงรูปแบบเดิม
        // An explicit Srt, Vtt or Sbv always uses the subtitle writer, even for a non-subtitle
        // source. Auto keeps the source format only when the source is a subtitle. Every other
        // case gives null and falls through.
        var subKind = format switch { DocOutputFormat.Srt => "srt", DocOutputFormat.Vtt => "vtt", DocOutputFormat.Sbv => "sbv", DocOutputFormat.Auto when sub => scan.Format, _ => null };
        if (subKind is not null)
        {
            var subPath = Path.Combine(dir, baseName + suffix + "." + subKind);
            SubtitleDocuments.Write(scan, subPath, subKind);
            return new WriteOutcome(subPath, null, 0);
        }

        // This runs after the subtitle check, so Auto turns an xlsx source into .docx, while any
        // other non-subtitle source under Auto ends as .txt.
        if (format == DocOutputFormat.Docx || (format == DocOutputFormat.Auto && scan.Format == "xlsx"))
        {
            var docxPath = Path.Combine(dir, baseName + suffix + ".docx");
            DocxDocumentWriter.Write(scan, docxPath, fontFamily);              // ของ xlsx ที่เลือก .docx ก็เขียนเป็น .docx
            return new WriteOutcome(docxPath, null, 0);
        }
        if (format == DocOutputFormat.Md) return WriteMarkdown(scan, dir, baseName + suffix);
        if (format == DocOutputFormat.Rtf) return WriteRtf(scan, dir, baseName + suffix, fontFamily);
        // The EPUB language is the target code when translated, otherwise the detected source
        // language, otherwise "th".
        if (format == DocOutputFormat.Epub) return WriteEpub(scan, dir, baseName + suffix, fontFamily, translated ? targetLangCode : scan.DetectedLang ?? "th");

        var textPath = Path.Combine(dir, baseName + suffix + ".txt");
        var imagesFolderName = baseName + suffix + "_images";
        var imagesDir = Path.Combine(dir, imagesFolderName);

        var text = new StringBuilder();
        var imageCount = 0;

        foreach (var block in scan.Blocks)
        {
            // An image block without bytes falls through to the text branch, so only its caption,
            // if any, is kept. The images folder is created only when the first image is saved.
            if (block.Kind == DocBlockKind.Image && block.ImageBytes is not null)
            {
                Directory.CreateDirectory(imagesDir);
                // The fallback name counts saved images, so a third unnamed image becomes
                // img003.png; a block with its own name keeps it.
                var imageName = block.ImageName ?? $"img{imageCount + 1:000}.png";
                File.WriteAllBytes(Path.Combine(imagesDir, imageName), block.ImageBytes);
                imageCount++;
                if (!string.IsNullOrWhiteSpace(block.Text)) text.AppendLine(block.Text.Trim());  // คำอธิบาย/OCR ของรูป
                text.AppendLine();
            }
            else if (block.Kind == DocBlockKind.Table && block.TableRows is { } rows)
            {
                foreach (var row in rows)
                    text.AppendLine(string.Join(" | ", row));      // ฉบับข้อความใช้ ' | ' — .docx จะทำเป็นตาราง
                text.AppendLine();
            }
            else if (!string.IsNullOrWhiteSpace(block.Text))
            {
                text.AppendLine(block.Text.Trim());
                text.AppendLine();
            }
        }

        File.WriteAllText(textPath, text.ToString(), new UTF8Encoding(true));
        return new WriteOutcome(textPath, imageCount > 0 ? imagesDir : null, imageCount);
    }

    // ── Markdown: รูป ![alt](รูป_th_images/imgNNN.png) ข้อบรรทัดเป็นย่อหน้า ตารางเป็น Markdown table ──
    private static WriteOutcome WriteMarkdown(DocScanResult scan, string dir, string baseName)
    {
        var mdPath = Path.Combine(dir, baseName + ".md");
        var folder = baseName + "_images";
        var imagesDir = Path.Combine(dir, folder);
        var text = new StringBuilder();
        var n = 0;
        // Blocks keep the same order and blank-line separation as the plain-text writer. A table
        // with no rows fails the Count pattern and goes to the text branch instead.
        foreach (var block in scan.Blocks)
        {
            if (block.Kind == DocBlockKind.Image && block.ImageBytes is not null)
            {
                Directory.CreateDirectory(imagesDir);
                var name = block.ImageName ?? $"img{n + 1:000}.png";
                File.WriteAllBytes(Path.Combine(imagesDir, name), block.ImageBytes);
                n++;
                text.AppendLine($"![{name}]({folder}/{name})");
                if (!string.IsNullOrWhiteSpace(block.Text)) text.AppendLine(block.Text.Trim());
                text.AppendLine();
            }
            else if (block.Kind == DocBlockKind.Table && block.TableRows is { Count: > 0 } rows)
            {
                // The column count is the longest row's length. Row pads short rows with empty
                // cells and escapes '|'. For example, rows [a,b] and [c] give "| a | b |", "| ---
                // | --- |", "| c |  |". The first row is always used as the header, which a
                // Markdown table needs before its separator line.
                var cols = rows.Max(r => r.Count);
                string Row(IReadOnlyList<string> r) => "| " + string.Join(" | ", Enumerable.Range(0, cols)
                    .Select(i => (i < r.Count ? r[i] : "").Replace("|", "\\|"))) + " |";
                text.AppendLine(Row(rows[0]));
                text.AppendLine("|" + string.Concat(Enumerable.Repeat(" --- |", cols)));
                foreach (var r in rows.Skip(1)) text.AppendLine(Row(r));
                text.AppendLine();
            }
            else if (!string.IsNullOrWhiteSpace(block.Text)) { text.AppendLine(block.Text.Trim()); text.AppendLine(); }
        }
        File.WriteAllText(mdPath, text.ToString(), new UTF8Encoding(true));
        return new WriteOutcome(mdPath, n > 0 ? imagesDir : null, n);
    }

    // ── RTF: ไม่มี library ในตัว → สร้าง {\rtf1} เอง (ตาราง → ข้อความ ' | ' ; อักษรนอก ASCII ใช้ \uN?) ──
    private static WriteOutcome WriteRtf(DocScanResult scan, string dir, string baseName, string? fontFamily)
    {
        var path = Path.Combine(dir, baseName + ".rtf");
        var fam = string.IsNullOrWhiteSpace(fontFamily) ? "Leelawadee UI" : fontFamily;
        var sb = new StringBuilder();
        void Line(string text)
        {
            foreach (var ch in text)
            {
                if (ch is '\\' or '{' or '}') sb.Append('\\').Append(ch);
                else if (ch < 128) sb.Append(ch);
                else sb.Append("\\u").Append((int)ch).Append('?');   // Thai → \uNNNN?
            }
            sb.Append(@"\par ");
        }
        // The header sets RTF 1 with ANSI, font 0 as the default, a one-entry font table, and
        // \fs24, which is 12 pt because sizes are in half-points.
        sb.Append(@"{\rtf1\ansi\deff0{\fonttbl{\f0 ").Append(fam).Append(@";}}\f0\fs24 ");
        foreach (var block in scan.Blocks)
        {
            // Each table row becomes one ' | ' line. Image blocks have no branch here, so only
            // their caption reaches the text branch.
            if (block.Kind == DocBlockKind.Table && block.TableRows is { } rows)
            { foreach (var row in rows) Line(string.Join(" | ", row)); continue; }
            // The extra \par leaves an empty paragraph between blocks, like the blank line in the
            // text writer.
            if (!string.IsNullOrWhiteSpace(block.Text)) { Line(block.Text.Trim()); sb.Append(@"\par "); }
        }
        sb.Append('}');
        File.WriteAllText(path, sb.ToString(), Encoding.ASCII);
        return new WriteOutcome(path, null, 0);
    }

    // ── EPUB 3 (มาตรฐาน เปิดในหนังสือทุกเครื่อง): รูป + ทุกภาษา (Thai ได้) — ใช้ ZipArchive ในตัว ──
    private static WriteOutcome WriteEpub(DocScanResult scan, string dir, string baseName, string? fontFamily, string lang)
    {
        var path = Path.Combine(dir, baseName + ".epub");
        // แยก "ตอน" เมื่อเนื้อหาเกิน ~30,000 ตัวอักษร — กันหน้าใหญ่เกินไปสำหรับโปรแกรมอ่าน
        var images = new List<(string Name, string Media, byte[] Bytes)>();
        var chapters = new List<string>();
        var body = new StringBuilder();
        void CloseChapter() { if (body.Length > 0) { chapters.Add(body.ToString()); body.Clear(); } }
        // Each non-blank line becomes its own escaped <p>; trimming each line also drops a
        // trailing '\r'.
        void Paragraphs(string text)
        {
            foreach (var ln in text.Trim().Split('\n'))
                if (ln.Trim().Length > 0) body.Append("<p>").Append(sa(ln.Trim())).Append("</p>\n");
        }
        foreach (var block in scan.Blocks)
        {
            // The size check runs before each block, so a chapter can overrun by one block. At
            // 29,990 characters, a 5,000-character block makes 34,990, and the next block starts a
            // new chapter.
            if (body.Length > 30_000) CloseChapter();
            if (block.Kind == DocBlockKind.Image && block.ImageBytes is not null)
            {
                // The stored name is renumbered by image count and keeps the lower-cased
                // extension, so a first image named "Cover.JPG" becomes img001.jpg with
                // image/jpeg. A null name, or one with no extension, gives .png.
                var lower = Path.GetExtension(block.ImageName ?? ".png").ToLowerInvariant();
                var mime = lower switch { ".jpg" or ".jpeg" => "image/jpeg", ".gif" => "image/gif", ".webp" => "image/webp", ".svg" => "image/svg+xml", _ => "image/png" };
                var fileName = $"img{images.Count + 1:000}{(lower.Length > 1 ? lower : ".png")}";
                images.Add((fileName, mime, block.ImageBytes));
                body.Append("<p><img src=\"images/").Append(fileName).Append("\" alt=\"").Append(fileName).Append("\"/></p>\n");
                if (!string.IsNullOrWhiteSpace(block.Text)) Paragraphs(block.Text); // คำบรรยาย/OCR (เช่น ภาพนิยาย)
            }
            else if (block.Kind == DocBlockKind.Table && block.TableRows is { } rows)
            {
                body.Append("<table>\n");
                foreach (var r in rows) body.Append("<tr>").Append(string.Concat(r.Select(c => "<td>" + sa(c ?? "") + "</td>"))).Append("</tr>\n");
                body.Append("</table>\n");
            }
            else if (!string.IsNullOrWhiteSpace(block.Text)) Paragraphs(block.Text);
        }
        CloseChapter();
        // An empty document still gets one chapter, so the spine and contents list are never
        // empty.
        if (chapters.Count == 0) chapters.Add("<p></p>");
        var title = sa(baseName);
        var fontCss = string.IsNullOrWhiteSpace(fontFamily) ? "" : "body{font-family:'" + sa(fontFamily) + "';}";
        // manifest รวม: nav + chapters + images
        var manifest = new StringBuilder("<item id=\"nav\" href=\"nav.xhtml\" media-type=\"application/xhtml+xml\" properties=\"nav\"/>\n");
        var spine = new StringBuilder();
        var toc = new StringBuilder();
        // Each chapter is listed three times under matching names: a manifest item chN for
        // chapterNNN.xhtml, a spine itemref that sets reading order, and a numbered nav link.
        for (var i = 0; i < chapters.Count; i++)
        { manifest.Append($"<item id=\"ch{i + 1}\" href=\"chapter{i + 1:000}.xhtml\" media-type=\"application/xhtml+xml\"/>\n"); spine.Append($"<itemref idref=\"ch{i + 1}\"/>\n"); toc.Append($"<li><a href=\"chapter{i + 1:000}.xhtml\">ตอนที่ {i + 1}</a></li>\n"); }
        for (var i = 0; i < images.Count; i++) manifest.Append($"<item id=\"im{i + 1}\" href=\"images/{images[i].Name}\" media-type=\"{images[i].Media}\"/>\n");
        // Each call uses a new GUID, so rewriting the same book gives it a new identifier.
        // dcterms:modified is UTC in invariant yyyy-MM-ddTHH:mm:ssZ form.
        var opf = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<package xmlns=\"http://www.idpf.org/2007/opf\" version=\"3.0\" unique-identifier=\"uid\">\n" +
                  "<metadata xmlns:dc=\"http://purl.org/dc/elements/1.1/\">\n" +
                  $"<dc:identifier id=\"uid\">urn:uuid:{Guid.NewGuid()}</dc:identifier>\n<dc:title>{title}</dc:title>\n<dc:language>{lang}</dc:language>\n" +
                  "<meta property=\"dcterms:modified\">" + DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture) + "</meta>\n" +
                  $"</metadata>\n<manifest>\n{manifest}</manifest>\n<spine>\n{spine}</spine>\n</package>";
        var nav = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<html xmlns=\"http://www.w3.org/1999/xhtml\" xmlns:epub=\"http://www.idpf.org/2007/ops\">\n" +
                  $"<head><title>สารบัญ</title></head>\n<body><nav epub:type=\"toc\"><ol>\n{toc}</ol></nav></body>\n</html>";
        // FileMode.Create replaces an existing output file. zip is declared after fs, so it is
        // disposed first and finishes the archive before the file stream closes.
        using var fs = new FileStream(path, FileMode.Create);
        using var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create);
        // mimetype is created before any other entry because the EPUB container format requires it
        // to be the first entry.
        using (var ms = zip.CreateEntry("mimetype", System.IO.Compression.CompressionLevel.NoCompression).Open())
        { var b = Encoding.ASCII.GetBytes("application/epub+zip"); ms.Write(b, 0, b.Length); }   // ต้อง stored ไม่บีบ — ข้อบังคับ EPUB
        void AddText(string path, string content)
        { using var es = zip.CreateEntry(path).Open(); var b = new UTF8Encoding(false).GetBytes(content); es.Write(b, 0, b.Length); }
        string ChapterDoc(string html) => "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<html xmlns=\"http://www.w3.org/1999/xhtml\" xml:lang=\"" + lang + "\">\n"
            + $"<head><title>{title}</title><style>{fontCss}img{{max-width:100%;}}"
            + "table,td{border:1px solid #999;border-collapse:collapse;padding:2px 6px;}</style></head>\n<body>\n" + html + "</body>\n</html>";
        // container.xml points to OEBPS/package.opf. Hrefs in the OPF and nav are relative to
        // OEBPS, which matches the entry paths written below.
        AddText("META-INF/container.xml", "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<container version=\"1.0\" xmlns=\"urn:oasis:names:tc:opendocument:xmlns:container\">\n" +
            "<rootfiles><rootfile full-path=\"OEBPS/package.opf\" media-type=\"application/oebps-package+xml\"/></rootfiles>\n</container>");
        AddText("OEBPS/package.opf", opf);
        AddText("OEBPS/nav.xhtml", nav);
        for (var i = 0; i < chapters.Count; i++) AddText($"OEBPS/chapter{i + 1:000}.xhtml", ChapterDoc(chapters[i]));
        foreach (var (iName, _, iBytes) in images)
        { using var es = zip.CreateEntry("OEBPS/images/" + iName).Open(); es.Write(iBytes, 0, iBytes.Length); }
        return new WriteOutcome(path, null, 0);
    }
    /// <summary>
    /// sa escapes XML special characters for element text and double-quoted attributes. '&amp;' is
    /// replaced first so the entities added afterwards are not escaped again: a&lt;b&amp;"c becomes
    /// a&amp;lt;b&amp;amp;&amp;quot;c.
    /// </summary>
    internal static string sa(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

}
