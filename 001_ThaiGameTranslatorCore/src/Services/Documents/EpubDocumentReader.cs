using System.IO.Compression;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .epub — META-INF/container.xml → OPF → ไล่ spine ตามลำดับ: ย่อหน้า/หัวข้อ/รายการเป็นก้อนข้อความ,
/// &lt;img&gt; เป็นก้อนรูป</summary>
public static class EpubDocumentReader
{
    private static readonly XNamespace Container = "urn:oasis:names:tc:opendocument:xmlns:container";
    private static readonly XNamespace Opf = "http://www.idpf.org/2007/opf";
    private static readonly HashSet<string> BlockTags = new(StringComparer.OrdinalIgnoreCase)
        { "p", "h1", "h2", "h3", "h4", "h5", "h6", "li", "blockquote", "pre", "dt", "dd", "figcaption", "td", "th" };

    public static DocScanResult Read(string path, DocReadOptions options)
    {
        var result = new DocScanResult { SourceFile = path, Format = "epub" };
        using var zip = ZipFile.OpenRead(path);
        var opfPath = (string?)Load(zip, "META-INF/container.xml")?.Descendants(Container + "rootfile").FirstOrDefault()?.Attribute("full-path")
            ?? throw new InvalidDataException("ไม่พบ META-INF/container.xml — ไฟล์ .epub ไม่สมบูรณ์");
        var opf = Load(zip, opfPath) ?? throw new InvalidDataException("ไม่พบไฟล์ OPF ใน .epub");
        var opfDir = Dir(opfPath);
        var manifest = opf.Descendants(Opf + "item")
            .Where(i => i.Attribute("id") is not null && i.Attribute("href") is not null)
            .ToDictionary(i => (string)i.Attribute("id")!, i => Combine(opfDir, Uri.UnescapeDataString((string)i.Attribute("href")!)));
        var imageIndex = 0;
        foreach (var idref in opf.Descendants(Opf + "itemref").Select(i => (string?)i.Attribute("idref")))
        {
            if (idref is null || !manifest.TryGetValue(idref, out var chapter)) continue;
            var doc = Load(zip, chapter);
            var body = doc?.Descendants().FirstOrDefault(e => e.Name.LocalName == "body");
            if (body is null) continue;
            result.PageCount++;
            Walk(zip, Dir(chapter), body, result, ref imageIndex);
        }
        return result;
    }

    private static void Walk(ZipArchive zip, string dir, XElement container, DocScanResult result, ref int imageIndex)
    {
        foreach (var element in container.Elements())
        {
            var name = element.Name.LocalName;
            if (name is "img" or "image")
            {
                AddImage(zip, dir, element, result, ref imageIndex);
            }
            else if (BlockTags.Contains(name) && !element.Elements().Any(e => BlockTags.Contains(e.Name.LocalName)))
            {
                foreach (var img in element.Descendants().Where(e => e.Name.LocalName is "img" or "image"))
                    AddImage(zip, dir, img, result, ref imageIndex);
                var text = Inline(element).Trim();
                if (text.Length > 0) result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = text });
            }
            else if (name is not ("script" or "style")) Walk(zip, dir, element, result, ref imageIndex);
        }
    }

    private static string Inline(XElement element)
    {
        var sb = new StringBuilder();
        foreach (var node in element.Nodes())
        {
            if (node is XText t) sb.Append(t.Value.Replace('\n', ' ').Replace('\r', ' '));
            else if (node is XElement e && e.Name.LocalName == "br") sb.Append('\n');
            else if (node is XElement inner && inner.Name.LocalName is not ("script" or "style")) sb.Append(Inline(inner));
        }
        return sb.ToString();
    }

    private static void AddImage(ZipArchive zip, string dir, XElement img, DocScanResult result, ref int imageIndex)
    {
        var src = (string?)img.Attribute("src") ?? img.Attributes().FirstOrDefault(a => a.Name.LocalName == "href")?.Value;
        var entry = src is null ? null : zip.GetEntry(Combine(dir, Uri.UnescapeDataString(src)));
        if (entry is null) return;
        using var ms = new MemoryStream();
        using (var s = entry.Open()) s.CopyTo(ms);
        imageIndex++;
        var ext = Path.GetExtension(entry.FullName);
        result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Image, ImageBytes = ms.ToArray(), ImageName = $"img{imageIndex:000}{(ext.Length > 0 ? ext : ".png")}" });
    }

    private static string Dir(string entryPath)
    {
        var slash = entryPath.LastIndexOf('/');
        return slash < 0 ? string.Empty : entryPath[..slash];
    }

    /// <summary>Resolves "../x" and "./x" against a folder inside the zip.</summary>
    private static string Combine(string dir, string href)
    {
        var parts = new List<string>(dir.Length == 0 ? [] : dir.Split('/'));
        foreach (var part in href.Split('#')[0].Split('/'))
        {
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (part is not ("." or "")) parts.Add(part);
        }
        return string.Join("/", parts);
    }

    private static XDocument? Load(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        // XHTML chapters may declare a DOCTYPE; it is ignored rather than resolved.
        using var reader = XmlReader.Create(stream, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore });
        return XDocument.Load(reader);
    }
}
