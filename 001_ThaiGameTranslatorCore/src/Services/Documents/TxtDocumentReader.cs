using System.Text;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .txt — ย่อหน้าคั่นด้วยบรรทัดว่าง (UTF-8/UTF-16 ตาม BOM)</summary>
public static class TxtDocumentReader
{
    public static DocScanResult Read(string path, DocReadOptions options)
    {
        var result = new DocScanResult { SourceFile = path, Format = "txt", PageCount = 1 };
        foreach (var paragraph in Paragraphs(File.ReadAllText(path, Encoding.UTF8)))
            result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = paragraph });
        return result;
    }

    /// <summary>Splits text at blank lines; line breaks inside a paragraph stay.</summary>
    internal static IEnumerable<string> Paragraphs(string text)
    {
        var current = new StringBuilder();
        foreach (var line in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (line.Trim().Length == 0)
            {
                if (current.Length > 0) yield return current.ToString();
                current.Clear();
                continue;
            }
            if (current.Length > 0) current.Append('\n');
            current.Append(line.TrimEnd());
        }
        if (current.Length > 0) yield return current.ToString();
    }
}
