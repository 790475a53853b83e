/*
 * Turns zip-based packages into DocScanResult blocks. Spreadsheets become one table block per
 * worksheet, OpenDocument text becomes text and table blocks in document order, and EPUB books
 * become text and image blocks in spine order. XlsxDocumentReader.Load is the helper all three use
 * to parse a zip entry as XML. Each reader opens the archive read-only for the length of the call.
 */
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .xlsx — แต่ละชีตเป็นก้อนตาราง (ค่าในเซลล์จาก sharedStrings / inline / ตัวเลข)</summary>
public static class XlsxDocumentReader
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";

    /// <summary>
    /// Sheets are read in name order, and empty rows and sheets are dropped. PageCount is the
    /// number of table blocks, but at least 1.
    /// </summary>
    public static DocScanResult Read(string path, DocReadOptions options)
    {
        using var zip = ZipFile.OpenRead(path);
        // Shared strings are indexed by position, and rich-text items with several runs are joined
        // into one string. A workbook without this part gets an empty list.
        var shared = zip.GetEntry("xl/sharedStrings.xml") is { } ss
            ? Load(ss).Descendants(S + "si").Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToList()
            : [];
        var result = new DocScanResult { SourceFile = path, Format = "xlsx" };
        // Ordering by length first puts sheet2.xml before sheet10.xml, which plain ordinal order
        // would reverse.
        foreach (var sheet in zip.Entries.Where(e => e.FullName.StartsWith("xl/worksheets/sheet", StringComparison.OrdinalIgnoreCase)
                                                     && e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                     .OrderBy(e => e.FullName.Length).ThenBy(e => e.FullName, StringComparer.Ordinal))
        {
            var rows = new List<List<string>>();
            foreach (var row in Load(sheet).Descendants(S + "row"))
            {
                var cells = new List<string>();
                foreach (var c in row.Elements(S + "c"))
                {
                    // Cells may skip columns ("A1", "C1"): gaps are kept as empty cells.
                    var col = Column((string?)c.Attribute("r"));
                    while (col > 0 && cells.Count < col - 1) cells.Add(string.Empty);
                    // A missing v element, which is an empty cell, reads as an empty string.
                    var value = (string?)c.Element(S + "v") ?? string.Empty;
                    // t="s" looks up a shared string, falling back to the raw text when the index
                    // is out of range or not a number. Inline strings join their t runs. Every
                    // other type keeps the v text as written.
                    cells.Add((string?)c.Attribute("t") switch
                    {
                        "s" when int.TryParse(value, out var i) && i >= 0 && i < shared.Count => shared[i],
                        "inlineStr" => string.Concat(c.Descendants(S + "t").Select(t => t.Value)),
                        _ => value,
                    });
                }
                // Rows whose cells are all empty are dropped, so row positions in the table are
                // not the sheet's row numbers.
                if (cells.Any(x => x.Length > 0)) rows.Add(cells);
            }
            if (rows.Count > 0) result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Table, TableRows = rows });
        }
        result.PageCount = Math.Max(1, result.Blocks.Count);
        return result;
    }

    /// <summary>"C7" → 3; 0 when there is no reference.</summary>
    private static int Column(string? reference)
        => (reference ?? string.Empty).TakeWhile(char.IsLetter).Aggregate(0, (n, ch) => n * 26 + char.ToUpperInvariant(ch) - 'A' + 1);

    /// <summary>
    /// The entry stream stays open only for the parse, and malformed XML throws XmlException.
    /// </summary>
    internal static XDocument Load(ZipArchiveEntry entry)
    {
        using var s = entry.Open();
        return XDocument.Load(s);
    }
}

/// <summary>อ่าน .odt (OpenDocument) — ย่อหน้า/หัวข้อเป็นก้อนข้อความ ตารางเป็นก้อนตาราง</summary>
public static class OdtDocumentReader
{
    private static readonly XNamespace T = "urn:oasis:names:tc:opendocument:xmlns:text:1.0";
    private static readonly XNamespace Tb = "urn:oasis:names:tc:opendocument:xmlns:table:1.0";

    /// <summary>
    /// Reads only content.xml; a missing entry throws InvalidDataException, and PageCount is always
    /// 1.
    /// </summary>
    public static DocScanResult Read(string path, DocReadOptions options)
    {
        using var zip = ZipFile.OpenRead(path);
        var content = XlsxDocumentReader.Load(zip.GetEntry("content.xml")
            ?? throw new InvalidDataException("ไม่พบ content.xml — ไฟล์ .odt ไม่สมบูรณ์"));
        var result = new DocScanResult { SourceFile = path, Format = "odt", PageCount = 1 };
        // Walks office:text when it is present, otherwise the whole document root.
        var body = content.Descendants(XName.Get("text", "urn:oasis:names:tc:opendocument:xmlns:office:1.0")).FirstOrDefault();
        // Descendants are visited in document order, so blocks keep the order of the source.
        foreach (var el in (body ?? content.Root!).Descendants())
        {
            if (el.Name == Tb + "table")
            {
                // Each table-row becomes a list of trimmed cell texts. Rows with no text are left
                // out, and a table with no text rows adds no block.
                var rows = el.Descendants(Tb + "table-row")
                    .Select(r => r.Elements(Tb + "table-cell").Select(c => Text(c).Trim()).ToList())
                    .Where(r => r.Any(c => c.Length > 0)).ToList();
                if (rows.Count > 0) result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Table, TableRows = rows });
            }
            else if ((el.Name == T + "p" || el.Name == T + "h") && !el.Ancestors(Tb + "table").Any()
                     && !el.Ancestors().Any(a => a.Name == T + "p" || a.Name == T + "h") && Text(el).Trim() is { Length: > 0 } text)
                result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = text });
        }
        return result;
    }

    /// <summary>Text of an element: text:s is a space, text:tab a tab, text:line-break a line break.</summary>
    private static string Text(XElement el)
    {
        var sb = new StringBuilder();
        foreach (var node in el.Nodes())
        {
            if (node is XText t) sb.Append(t.Value);
            else if (node is XElement e)
            {
                // text:c gives the number of spaces: text:s with c="3" adds three spaces, and
                // without c it adds one.
                if (e.Name == T + "s") sb.Append(' ', (int?)e.Attribute(T + "c") ?? 1);
                else if (e.Name == T + "tab") sb.Append('\t');
                else if (e.Name == T + "line-break") sb.Append('\n');
                else if (e.Name.Namespace == T && e.Name.LocalName is "note" or "annotation") continue;
                else sb.Append(Text(e));
            }
        }
        return sb.ToString();
    }
}

/// <summary>อ่าน .epub — ตามลำดับ spine: ย่อหน้า/หัวข้อ/รายการเป็นก้อนข้อความ รูปเป็นก้อนรูป</summary>
public static class EpubDocumentReader
{
    private static readonly XNamespace Opf = "http://www.idpf.org/2007/opf";
    private static readonly XNamespace Container = "urn:oasis:names:tc:opendocument:xmlns:container";
    /// <summary>
    /// Block-level tags whose text becomes one block each; a nested tag is folded into its
    /// outermost text tag.
    /// </summary>
    private static readonly HashSet<string> TextTags = ["p", "h1", "h2", "h3", "h4", "h5", "h6", "li", "blockquote", "pre", "td", "th", "dt", "dd"];

    public static DocScanResult Read(string path, DocReadOptions options)
    {
        using var zip = ZipFile.OpenRead(path);
        // META-INF/container.xml names the package document, and its rootfile full-path is the OPF
        // location inside the zip.
        var opfPath = (string?)XlsxDocumentReader.Load(zip.GetEntry("META-INF/container.xml")
                ?? throw new InvalidDataException("ไม่พบ META-INF/container.xml — ไฟล์ .epub ไม่สมบูรณ์"))
            .Descendants(Container + "rootfile").FirstOrDefault()?.Attribute("full-path")
            ?? throw new InvalidDataException("container.xml ไม่ได้ชี้ไปที่ไฟล์ .opf");
        var opf = XlsxDocumentReader.Load(zip.GetEntry(opfPath) ?? throw new InvalidDataException("ไม่พบ " + opfPath));
        // Manifest hrefs are relative to the OPF's folder; OEBPS/content.opf, for example, gives
        // OEBPS/.
        var baseDir = opfPath.Contains('/') ? opfPath[..(opfPath.LastIndexOf('/') + 1)] : string.Empty;
        // Maps each manifest id to its href; ToDictionary throws ArgumentException if two items
        // share an id.
        var manifest = opf.Descendants(Opf + "item").ToDictionary(i => (string?)i.Attribute("id") ?? "", i => (string?)i.Attribute("href") ?? "");
        var result = new DocScanResult { SourceFile = path, Format = "epub" };
        var images = 0;
        // Spine itemrefs give the reading order. An idref missing from the manifest, or an href
        // with no zip entry, is skipped.
        foreach (var idref in opf.Descendants(Opf + "itemref").Select(r => (string?)r.Attribute("idref") ?? ""))
        {
            if (!manifest.TryGetValue(idref, out var href) || zip.GetEntry(Resolve(baseDir, href)) is not { } entry) continue;
            XDocument page;
            // A spine document that is not well-formed XML is skipped rather than failing the
            // whole book.
            try { page = XlsxDocumentReader.Load(entry); }
            catch (System.Xml.XmlException) { continue; }
            // Image src values resolve against the page's own folder, not the OPF folder.
            var pageDir = Resolve(baseDir, href) is var full && full.Contains('/') ? full[..(full.LastIndexOf('/') + 1)] : string.Empty;
            foreach (var el in page.Descendants())
            {
                var tag = el.Name.LocalName.ToLowerInvariant();
                // An img whose target is missing from the zip is ignored. Image blocks are
                // numbered across the whole book (img001.jpg, img002.png, ...) and keep the source
                // extension.
                if (tag == "img" && (string?)el.Attribute("src") is { } src && zip.GetEntry(Resolve(pageDir, src)) is { } img)
                {
                    using var ms = new MemoryStream();
                    using (var s = img.Open()) s.CopyTo(ms);
                    images++;
                    result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Image, ImageBytes = ms.ToArray(),
                        ImageName = $"img{images:000}{Path.GetExtension(src)}" });
                }
                else if (TextTags.Contains(tag) && !el.Ancestors().Any(a => TextTags.Contains(a.Name.LocalName.ToLowerInvariant()))
                         && string.Join(" ", el.Value.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)) is { Length: > 0 } text)
                    result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = text });
            }
            // PageCount counts the spine documents that were parsed, whether or not they yielded
            // blocks.
            result.PageCount++;
        }
        return result;
    }

    /// <summary>"OEBPS/" + "../images/a.png" → "images/a.png"; fragments and URL escapes are removed.</summary>
    private static string Resolve(string baseDir, string href)
    {
        // For "OEBPS/text/" + "../img/a%20b.png#f", "#f" is dropped, the name is unescaped to "a
        // b.png" and ".." removes "text", giving "OEBPS/img/a b.png". A ".." at the top is
        // ignored, and empty or "." segments vanish.
        var parts = new List<string>();
        foreach (var part in (baseDir + Uri.UnescapeDataString(href.Split('#')[0])).Split('/'))
        {
            if (part == "..") { if (parts.Count > 0) parts.RemoveAt(parts.Count - 1); }
            else if (part is not ("" or ".")) parts.Add(part);
        }
        return string.Join('/', parts);
    }
}
