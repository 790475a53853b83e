using ThaiGameTranslator.Core.Services.Documents;

namespace ThaiGameTranslator.Mac.Services.Document;

/// <summary>One piece of a scan to translate: reads the current text and writes the translation
/// back into the field it came from.</summary>
public sealed class DocTranslationUnit
{
    private readonly Func<string> _get;
    private readonly Action<string> _set;

    public DocTranslationUnit(Func<string> get, Action<string> set)
    {
        _get = get;
        _set = set;
    }

    public string Get() => _get();

    public void Set(string text) => _set(text);
}

/// <summary>Collects the translation units of a scan in reading order: each text block (split at
/// line breaks into pieces of at most maxChars), each non-empty table cell, and for a picture either
/// its OCR regions (typeset over the picture) or, without regions, its read text.</summary>
public static class DocumentTranslationUnits
{
    public static List<DocTranslationUnit> Collect(DocScanResult scan, int maxChars)
    {
        var units = new List<DocTranslationUnit>();
        foreach (var block in scan.Blocks)
        {
            if (block.Kind == DocBlockKind.Table && block.TableRows is { } rows)
            {
                foreach (var row in rows)
                    for (var c = 0; c < row.Count; c++)
                    {
                        if (string.IsNullOrWhiteSpace(row[c])) continue;
                        var cells = row;
                        var index = c;
                        units.Add(new DocTranslationUnit(() => cells[index], t => cells[index] = t));
                    }
            }
            else if (block.Kind == DocBlockKind.Image && block.OcrRegions is { Count: > 0 } regions)
            {
                foreach (var region in regions.Where(r => !string.IsNullOrWhiteSpace(r.SourceText)))
                    units.Add(new DocTranslationUnit(() => region.TranslatedText ?? region.SourceText,
                        t => region.TranslatedText = t));
            }
            else if (!string.IsNullOrWhiteSpace(block.Text))
            {
                var pieces = Split(block.Text, maxChars);
                for (var i = 0; i < pieces.Count; i++)
                {
                    var index = i;
                    units.Add(new DocTranslationUnit(() => pieces[index], t =>
                    {
                        pieces[index] = t;
                        block.Text = string.Join("\n", pieces);
                    }));
                }
            }
        }
        return units;
    }

    private static List<string> Split(string text, int maxChars)
    {
        if (text.Length <= maxChars) return [text];
        var lines = new List<string>();
        foreach (var line in text.Split('\n'))
            for (var at = 0; at < Math.Max(1, line.Length); at += maxChars)
                lines.Add(line.Length <= maxChars ? line : line.Substring(at, Math.Min(maxChars, line.Length - at)));
        return DocTexts.ChunkLines(lines, maxChars).ToList();
    }
}
