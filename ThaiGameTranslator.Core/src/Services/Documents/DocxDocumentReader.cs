/*
 * Reads a .docx zip into a DocScanResult of ordered text and image blocks. Read loads
 * word/document.xml, throwing InvalidDataException if it is absent, and loads the relationship
 * map. It then handles header parts, the body and footer parts, in that order. Header and footer
 * text become blocks unless TrimHeaderFooter is set, in which case it is only recorded in
 * RemovedHeaderFooter. WalkBlock turns paragraphs into text blocks split around pictures and turns
 * table rows into ' | ' lines, and AddImage resolves each picture's relationship id to its zip
 * entry. A single imageIndex passed by ref numbers the images across the whole body.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .docx (OpenXML) — ดึงย่อหน้าจาก w:p, รูปจาก w:drawing/a:blip แล้วอ้าง rId → word/media/imageN.png</summary>
public static class DocxDocumentReader
{
    /// <summary>
    /// Namespaces for WordprocessingML elements (w:), the r:embed attribute and DrawingML a:blip.
    /// </summary>
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace A = "http://schemas.openxmlformats.org/drawingml/2006/main";

    public static DocScanResult Read(string path, DocReadOptions options)
    {
        var result = new DocScanResult { SourceFile = path, Format = "docx" };
        using var zip = ZipFile.OpenRead(path);

        var document = LoadXml(zip.GetEntry("word/document.xml")
            ?? throw new InvalidDataException("ไม่พบ word/document.xml — ไฟล์ .docx ไม่สมบูรณ์"));
        var rels = LoadRelationships(zip, "word/_rels/document.xml.rels");

        // header/footer อยู่ในไฟล์แยก (header1.xml …) — ต้องอ่านเพิ่มแล้ว "ตัดทิ้ง" หรือ "รวมเข้าเอกสาร"
        if (!options.TrimHeaderFooter) AppendPartText(zip, "header", result);
        else RecordHeaderFooterPreview(zip, "header", result);

        var imageIndex = 0;
        var body = document.Root?.Element(W + "body");
        if (body is not null) WalkBlock(zip, rels, body, result, ref imageIndex);

        if (!options.TrimHeaderFooter) AppendPartText(zip, "footer", result);
        else RecordHeaderFooterPreview(zip, "footer", result);
        // PageCount is set to 1 for every .docx.
        result.PageCount = 1;
        return result;
    }

    private static void WalkBlock(ZipArchive zip, Dictionary<string, string> rels, XElement container, DocScanResult result,
        ref int imageIndex)
    {
        // Only direct w:p and w:tbl children are handled; any other child element is skipped.
        foreach (var element in container.Elements())
        {
            if (element.Name == W + "p")
            {
                var text = new StringBuilder();
                // Descendants arrive in document order, so text before a picture is flushed first.
                // "Hello [picture] world" gives a text block "Hello", an image block, then
                // "world". w:br and w:cr become newlines inside a block.
                foreach (var node in element.Descendants())
                {
                    if (node.Name == W + "t") text.Append(node.Value);
                    else if (node.Name == W + "tab") text.Append('\t');
                    else if (node.Name == W + "br" || node.Name == W + "cr") text.Append('\n');
                    else if (node.Name == A + "blip")
                    {
                        FlushText(text, result);
                        AddImage(zip, rels, (string?)node.Attribute(R + "embed"), result, ref imageIndex);
                    }
                }
                FlushText(text, result);
            }
            else if (element.Name == W + "tbl")
            {
                // รวมเนื้อในตารางเป็นรายการ (แยกด้วย |) — กัน "ตัวหายในตาราง" และรองรับการแปล
                foreach (var row in element.Elements(W + "tr"))
                {
                    // Empty cells are dropped before joining, so cells "a", "", "c" give "a | c".
                    // Rows are added as Text blocks, not Table blocks, and a row's pictures follow
                    // its line.
                    var cells = row.Elements(W + "tc").Select(tc =>
                        SpacedText(tc))
                        .Where(s => s.Length > 0);
                    var line = string.Join(" | ", cells);
                    if (line.Length > 0) result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = line });
                    foreach (var blip in row.Descendants(A + "blip"))
                        AddImage(zip, rels, (string?)blip.Attribute(R + "embed"), result, ref imageIndex);
                }
            }
        }
    }

    /// <summary>
    /// Trimming and clearing the buffer lets the text after a picture start fresh; whitespace-only
    /// text adds no block.
    /// </summary>
    private static void FlushText(StringBuilder sb, DocScanResult result)
    {
        var text = sb.ToString().Trim();
        sb.Clear();
        if (text.Length > 0) result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = text });
    }

    /// <summary>The text of an element with a space at each paragraph or line break.</summary>
    private static string SpacedText(XElement element)
    {
        var sb = new StringBuilder();
        foreach (var node in element.Descendants())
        {
            // A w:p is reached before its runs, so its space comes first and the final Trim
            // removes the leading one. Tabs are not kept.
            if (node.Name == W + "t") sb.Append(node.Value);
            else if (node.Name == W + "p" || node.Name == W + "br" || node.Name == W + "cr") sb.Append(' ');
        }
        return sb.ToString().Trim();
    }

    private static void AddImage(ZipArchive zip, Dictionary<string, string> rels, string? relId, DocScanResult result,
        ref int imageIndex)
    {
        // A missing or unknown relationship id adds no block and does not advance imageIndex.
        if (relId is null || !rels.TryGetValue(relId, out var target)) return;
        // Relative targets resolve under word/, so media/image1.png becomes word/media/image1.png.
        // A leading '/' means the path starts at the package root.
        var fullPath = target.StartsWith("/", StringComparison.Ordinal) ? target.TrimStart('/') : "word/" + target;
        var entry = zip.GetEntry(fullPath);
        if (entry is null) return;
        using var ms = new MemoryStream();
        using (var s = entry.Open()) s.CopyTo(ms);
        imageIndex++;
        var ext = Path.GetExtension(fullPath);
        if (string.IsNullOrEmpty(ext)) ext = ".png";
        // The name comes from the counter, not from the source part, so a second picture from
        // word/media/image7.jpeg becomes img002.jpeg.
        result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Image, ImageBytes = ms.ToArray(), ImageName = $"img{imageIndex:000}{ext}" });
    }

    /// <summary>ต่อเนื้อหา header (หรือ footer) ของ .docx เข้าเป็นก้อนข้อความ</summary>
    private static void AppendPartText(ZipArchive zip, string prefix, DocScanResult result)
    {
        foreach (var text in PartTexts(zip, prefix))
            result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = text });
    }

    /// <summary>เก็บ header/footer ที่ตัดทิ้งไว้แค่ทำ "พรีวิว" — ไม่ใส่เข้า blocks</summary>
    private static void RecordHeaderFooterPreview(ZipArchive zip, string prefix, DocScanResult result)
    {
        foreach (var text in PartTexts(zip, prefix))
            result.RemovedHeaderFooter.Add(text);
    }

    private static IEnumerable<string> PartTexts(ZipArchive zip, string prefix)
    {
        // Entries match word/header*.xml (or footer) case-insensitively and are sorted ordinally,
        // so header1.xml comes before header2.xml, and header10.xml also comes before header2.xml.
        // The sequence is lazy and reads entries from the open zip, so it must be used up inside
        // Read.
        foreach (var entry in zip.Entries.Where(e => e.FullName.StartsWith("word/" + prefix, StringComparison.OrdinalIgnoreCase)
                                                     && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                 .OrderBy(e => e.FullName, StringComparer.Ordinal))
        {
            var doc = LoadXml(entry);
            var content = doc.Root is null ? string.Empty : SpacedText(doc.Root);
            if (content.Length > 0) yield return content;
        }
    }

    /// <summary>อ่าน word/_rels/document.xml.rels → match rId → Target (เช่น media/image1.png)</summary>
    private static Dictionary<string, string> LoadRelationships(ZipArchive zip, string relsPath)
    {
        var dict = new Dictionary<string, string>(StringComparer.Ordinal);
        var entry = zip.GetEntry(relsPath);
        // Without a rels part the map is empty, and AddImage then skips every picture.
        if (entry is null) return dict;

        XNamespace ns = "http://schemas.openxmlformats.org/package/2006/relationships";
        var doc = LoadXml(entry);
        foreach (var rel in doc.Descendants(ns + "Relationship"))
        {
            var id = (string?)rel.Attribute("Id");
            var target = (string?)rel.Attribute("Target");
            // A repeated Id keeps the last Target; ids match case-sensitively.
            if (id is not null && target is not null) dict[id] = target;
        }
        return dict;
    }

    private static XDocument LoadXml(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }
}
