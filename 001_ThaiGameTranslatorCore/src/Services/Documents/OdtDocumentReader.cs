using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .odt (OpenDocument) — content.xml: ย่อหน้า/หัวข้อ, ตาราง (แถวละรายการ), รูปใน Pictures/</summary>
public static class OdtDocumentReader
{
    private static readonly XNamespace Office = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private static readonly XNamespace Text = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Table = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";
    private static readonly XNamespace Draw = "urn:oasis:names:tc:opendocument:xmlns:drawing:1.0";
    private static readonly XNamespace XLink = "http://www.w3.org/1999/xlink";

    public static DocScanResult Read(string path, DocReadOptions options)
    {
        var result = new DocScanResult { SourceFile = path, Format = "odt", PageCount = 1 };
        using var zip = ZipFile.OpenRead(path);
        var entry = zip.GetEntry("content.xml") ?? throw new InvalidDataException("ไม่พบ content.xml — ไฟล์ .odt ไม่สมบูรณ์");
        XDocument doc;
        using (var stream = entry.Open()) doc = XDocument.Load(stream);
        var body = doc.Descendants(Office + "text").FirstOrDefault();
        if (body is not null) Walk(zip, body, result);
        return result;
    }

    private static void Walk(ZipArchive zip, XElement container, DocScanResult result)
    {
        foreach (var element in container.Elements())
        {
            if (element.Name == Text + "p" || element.Name == Text + "h")
            {
                foreach (var image in element.Descendants(Draw + "image")) AddImage(zip, image, result);
                var text = InlineText(element).Trim();
                if (text.Length > 0) result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = text });
            }
            else if (element.Name == Table + "table")
            {
                var rows = element.Descendants(Table + "table-row")
                    .Select(r => r.Elements(Table + "table-cell").Select(c => string.Join("\n",
                        c.Elements(Text + "p").Select(p => InlineText(p).Trim()))).ToList())
                    .Where(r => r.Any(c => c.Length > 0))
                    .ToList();
                if (rows.Count > 0) result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Table, TableRows = rows });
            }
            else Walk(zip, element, result);   // text:list, text:section, ...
        }
    }

    private static string InlineText(XElement paragraph)
    {
        var sb = new StringBuilder();
        foreach (var node in paragraph.Nodes())
        {
            if (node is XText t) sb.Append(t.Value);
            else if (node is XElement e)
            {
                if (e.Name == Text + "s") sb.Append(' ', (int?)e.Attribute(Text + "c") ?? 1);
                else if (e.Name == Text + "tab") sb.Append('\t');
                else if (e.Name == Text + "line-break") sb.Append('\n');
                else if (e.Name.Namespace != Draw) sb.Append(InlineText(e));
            }
        }
        return sb.ToString();
    }

    private static void AddImage(ZipArchive zip, XElement image, DocScanResult result)
    {
        var href = (string?)image.Attribute(XLink + "href");
        var entry = href is null ? null : zip.GetEntry(href.TrimStart('.', '/'));
        if (entry is null) return;
        using var ms = new MemoryStream();
        using (var s = entry.Open()) s.CopyTo(ms);
        result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Image, ImageBytes = ms.ToArray(), ImageName = Path.GetFileName(entry.FullName) });
    }
}
