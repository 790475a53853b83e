using System.Globalization;
using System.Text;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>อ่าน .rtf — ดึงข้อความ (\par = ย่อหน้าใหม่, \'hh ตาม \ansicpg, \uN) ข้ามตารางฟอนต์/สี/รูป</summary>
public static class RtfDocumentReader
{
    private static readonly HashSet<string> SkippedDestinations = new(StringComparer.Ordinal)
    {
        "fonttbl", "colortbl", "stylesheet", "info", "pict", "header", "footer", "headerl", "headerr",
        "footerl", "footerr", "listtable", "listoverridetable", "rsidtbl", "themedata", "datastore",
        "xmlnstbl", "generator", "object", "fldinst",
    };

    public static DocScanResult Read(string path, DocReadOptions options)
    {
        var result = new DocScanResult { SourceFile = path, Format = "rtf", PageCount = 1 };
        foreach (var paragraph in ToText(File.ReadAllText(path, Encoding.Latin1)).Split('\n'))
            if (paragraph.Trim().Length > 0)
                result.Blocks.Add(new DocBlock { Kind = DocBlockKind.Text, Text = paragraph.Trim() });
        return result;
    }

    internal static string ToText(string rtf)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var encoding = Encoding.Latin1;
        var text = new StringBuilder();
        var pending = new List<byte>();
        var skipStack = new Stack<(bool Skip, int UcSkip)>();
        bool skip = false;
        int ucSkip = 1, dropChars = 0;

        void FlushBytes()
        {
            if (pending.Count == 0) return;
            text.Append(encoding.GetString(pending.ToArray()));
            pending.Clear();
        }
        void Emit(string s)
        {
            if (skip) return;
            FlushBytes();
            text.Append(s);
        }

        for (var i = 0; i < rtf.Length; i++)
        {
            var c = rtf[i];
            if (c == '{') { skipStack.Push((skip, ucSkip)); continue; }
            if (c == '}') { FlushBytes(); if (skipStack.Count > 0) (skip, ucSkip) = skipStack.Pop(); continue; }
            if (c is '\r' or '\n') continue;
            if (c != '\\')
            {
                if (dropChars > 0) { dropChars--; continue; }
                Emit(c.ToString());
                continue;
            }
            if (++i >= rtf.Length) break;
            c = rtf[i];
            if (c == '\'' && i + 2 < rtf.Length)
            {
                var hex = rtf.Substring(i + 1, 2);
                i += 2;
                if (dropChars > 0) { dropChars--; continue; }
                if (!skip && byte.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b)) pending.Add(b);
                continue;
            }
            if (c == '*') { skip = true; continue; }
            if (!char.IsLetter(c))
            {
                if (c is '\\' or '{' or '}') Emit(c.ToString());
                else if (c == '~') Emit("\u00a0");
                continue;
            }
            var start = i;
            while (i < rtf.Length && char.IsLetter(rtf[i])) i++;
            var word = rtf[start..i];
            var numStart = i;
            if (i < rtf.Length && (rtf[i] == '-' || char.IsDigit(rtf[i]))) i++;
            while (i < rtf.Length && char.IsDigit(rtf[i])) i++;
            int? arg = i > numStart ? int.Parse(rtf[numStart..i], CultureInfo.InvariantCulture) : null;
            if (i >= rtf.Length || rtf[i] != ' ') i--;   // the space after a control word belongs to it

            if (SkippedDestinations.Contains(word)) { skip = true; continue; }
            switch (word)
            {
                case "par" or "line" or "row" or "sect" or "page": Emit("\n"); break;
                case "tab" or "cell": Emit("\t"); break;
                case "uc": ucSkip = arg ?? 1; break;
                case "u" when arg is { } code:
                    Emit(((char)(code < 0 ? code + 65536 : code)).ToString());
                    dropChars = ucSkip;
                    break;
                case "ansicpg" when arg is { } page:
                    try { encoding = Encoding.GetEncoding(page); } catch (ArgumentException) { }
                    break;
            }
        }
        FlushBytes();
        return text.ToString();
    }
}
