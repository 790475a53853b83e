namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .md — ย่อหน้าคั่นด้วยบรรทัดว่าง; รูป ![..](ไฟล์) ที่อยู่ข้างไฟล์ต้นฉบับเป็นก้อนรูป</summary>
public static class MdDocumentReader
{
    private static readonly System.Text.RegularExpressions.Regex ImageLine =
        new(@"^!\[[^\]]*\]\(([^)\s]+)[^)]*\)$", System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    public static DocScanResult Read(string path, DocReadOptions options)
    {
        var result = new DocScanResult { SourceFile = path, Format = "md", PageCount = 1 };
        var folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? ".";
        foreach (var paragraph in TxtDocumentReader.Paragraphs(File.ReadAllText(path)))
        {
            var image = ImageLine.Match(paragraph.Trim());
            var imagePath = image.Success ? Path.Combine(folder, Uri.UnescapeDataString(image.Groups[1].Value)) : null;
            if (imagePath is not null && File.Exists(imagePath))
                result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Image, ImageBytes = File.ReadAllBytes(imagePath), ImageName = Path.GetFileName(imagePath) });
            else
                result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = paragraph });
        }
        return result;
    }
}
