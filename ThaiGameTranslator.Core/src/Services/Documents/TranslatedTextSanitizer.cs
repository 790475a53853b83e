using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services.Documents;

/// <summary>ล้างข้อความแปลก่อนเขียนผลลัพธ์: เครื่องหมายแบ่งกลุ่ม ⟦n⟧ ที่หลุดมากับคำแปล, อักขระควบคุม/BOM,
/// ช่องว่างท้ายบรรทัด — ทั้งในย่อหน้า เซลล์ตาราง และกรอบคำแปลบนรูป</summary>
public static class TranslatedTextSanitizer
{
    /// <summary>
    /// One following whitespace character is removed with the marker, so "⟦3⟧ Hello" becomes
    /// "Hello".
    /// </summary>
    private static readonly Regex GroupMarker = new(@"⟦\s*\d+\s*⟧\s?", RegexOptions.CultureInvariant);
    /// <summary>
    /// Tab, line feed and carriage return lie outside these ranges and are kept.
    /// </summary>
    private static readonly Regex Invisible = new(@"\uFEFF|[\x00-\x08\x0B\x0C\x0E-\x1F]", RegexOptions.CultureInvariant);
    private static readonly Regex TrailingSpace = new(@"[ \t]+\n", RegexOptions.CultureInvariant);

    /// <summary>Does nothing for an untranslated conversion, so a source is written as it was read.</summary>
    public static void Sanitize(DocScanResult scan, bool translated)
    {
        if (!translated) return;
        foreach (var block in scan.Blocks)
        {
            if (block.Text is not null) block.Text = Clean(block.Text);
            if (block.TableRows is { } rows)
                foreach (var row in rows)
                    for (var i = 0; i < row.Count; i++) row[i] = Clean(row[i]);
            if (block.OcrRegions is { } regions)
                foreach (var region in regions)
                    if (region.TranslatedText is not null) region.TranslatedText = Clean(region.TranslatedText);
        }
    }

    /// <summary>
    /// CRLF is folded first so TrailingSpace sees "\n", and markers go before trailing spaces: "x
    /// ⟦2⟧ \nY" becomes "x \nY", then "x\nY".
    /// </summary>
    public static string Clean(string text) =>
        TrailingSpace.Replace(Invisible.Replace(GroupMarker.Replace(text.Replace("\r\n", "\n"), string.Empty), string.Empty), "\n").Trim();
}
