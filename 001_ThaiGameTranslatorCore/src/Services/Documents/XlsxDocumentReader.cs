using System.IO.Compression;
using System.Xml.Linq;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .xlsx — หนึ่งตาราง (<see cref="DocBlockKind.Table"/>) ต่อชีต ตามลำดับใน workbook;
/// ค่าข้อความจาก sharedStrings / inlineStr, ตัวเลขตามที่เก็บ</summary>
public static class XlsxDocumentReader
{
    private static readonly XNamespace S = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
    private static readonly XNamespace R = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
    private static readonly XNamespace Rel = "http://schemas.openxmlformats.org/package/2006/relationships";

    public static DocScanResult Read(string path, DocReadOptions options)
    {
        var result = new DocScanResult { SourceFile = path, Format = "xlsx" };
        using var zip = ZipFile.OpenRead(path);
        var shared = Load(zip, "xl/sharedStrings.xml")?.Root?.Elements(S + "si")
            .Select(si => string.Concat(si.Descendants(S + "t").Select(t => t.Value))).ToList() ?? [];
        var rels = Load(zip, "xl/_rels/workbook.xml.rels")?.Descendants(Rel + "Relationship")
            .ToDictionary(r => (string)r.Attribute("Id")!, r => (string)r.Attribute("Target")!) ?? new Dictionary<string, string>();
        var sheets = Load(zip, "xl/workbook.xml")?.Descendants(S + "sheet")
            .Select(s => (string?)s.Attribute(R + "id"))
            .Where(id => id is not null && rels.ContainsKey(id))
            .Select(id => rels[id!].StartsWith('/') ? rels[id!].TrimStart('/') : "xl/" + rels[id!])
            .ToList() ?? [];

        foreach (var sheetPath in sheets)
        {
            var rows = new List<List<string>>();
            foreach (var row in Load(zip, sheetPath)?.Descendants(S + "row") ?? [])
            {
                var cells = new List<string>();
                foreach (var cell in row.Elements(S + "c"))
                {
                    // Empty columns before a cell keep their place, so columns line up across rows.
                    var column = Column((string?)cell.Attribute("r"));
                    while (column > cells.Count) cells.Add(string.Empty);
                    cells.Add(Value(cell, shared));
                }
                if (cells.Any(c => c.Length > 0)) rows.Add(cells);
            }
            if (rows.Count > 0) result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Table, TableRows = rows });
        }
        result.PageCount = sheets.Count;
        return result;
    }

    private static string Value(XElement cell, List<string> shared)
    {
        var type = (string?)cell.Attribute("t");
        if (type == "inlineStr") return string.Concat(cell.Descendants(S + "t").Select(t => t.Value));
        var raw = (string?)cell.Element(S + "v") ?? string.Empty;
        return type == "s" && int.TryParse(raw, out var i) && i >= 0 && i < shared.Count ? shared[i] : raw;
    }

    /// <summary>Zero-based column of a reference like "C7"; -1 when there is none.</summary>
    private static int Column(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return -1;
        var column = 0;
        foreach (var ch in reference.TakeWhile(char.IsLetter)) column = column * 26 + (char.ToUpperInvariant(ch) - 'A' + 1);
        return column - 1;
    }

    private static XDocument? Load(ZipArchive zip, string name)
    {
        var entry = zip.GetEntry(name);
        if (entry is null) return null;
        using var stream = entry.Open();
        return XDocument.Load(stream);
    }
}
