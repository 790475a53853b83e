using System;
using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Core.Services;

/// <summary>
/// Classifies a candidate line as a paid/free price chip.
///
/// Recognised paid forms:
///   a number (optionally prefixed by “≈”) followed by “เครดิต” or “บาท”, with an optional
///   per-unit suffix (“/1,000 ตัว”, “ต่อ 1,000 ตัว”, “ต่อประโยค”, “ต่อประโยคสั้น”, “/ประโยค”,
///   “/ครั้ง”, “ต่อครั้ง”, “/หน้า”, “ต่อหน้า”, “/รูป”, “ต่อรูป”), plus “คิดเครดิต”,
///   “คิดเครดิตตามโหมดแปลที่เลือก”, “คิดเครดิตตามตัวอักษร”, “คิดตามตัวอักษร” and “คิดค่าแปล”.
///
/// Recognised free / charges-omitted chips:
///   “ฟรี”, “ฟรีทั้งหมด”, “0 เครดิต”, “ไม่เสียเครดิต”, “ไม่คิดเครดิต”, “ไม่คิดค่าแปล”,
///   “ไม่คิดซ้ำ”, “ไม่คิดเงิน”, “ไม่มีค่าใช้จ่าย”.
///
/// A bare “บาท” without a number is not a price line.
/// </summary>
public static class PriceLineClassifier
{
    /// <summary>
    /// Single combined paid/free regex. Matches the FREE forms when groups["free"] succeeds,
    /// the paid forms otherwise. Not anchored: a match anywhere in the line counts.
    /// </summary>
    public static readonly Regex Price = new(
        @"(?<free>ฟรี(?:ทั้งหมด)?|ไม่คิด(?:ค่าแปล|เครดิต|ซ้ำ|เงิน)|ไม่เสียเครดิต|ไม่มีค่าใช้จ่าย|0\s*เครดิต)|" +
        @"≈?\d[\d,\.]*\s*(?:เครดิต|บาท)(?:/1,000\s*ตัว\S*|ต่อ\s*1,000\s*ตัว\S*|ต่อประโยค(?:สั้น)?|/ประโยค|/ครั้ง|ต่อครั้ง|/หน้า|ต่อหน้า|/รูป|ต่อรูป)?|" +
        @"คิดเครดิต(?:ตามโหมดแปลที่เลือก|ตามตัวอักษร)?|คิดตามตัวอักษร|คิดค่าแปล",
        RegexOptions.Compiled);

    /// <summary>
    /// Classify <paramref name="text"/> as a price chip. Any paid match makes the line
    /// <see cref="PriceLineKind.Paid"/>; otherwise a free match makes it
    /// <see cref="PriceLineKind.Free"/>. Returns null when the text is a normal translator line.
    /// </summary>
    public static PriceLineKind? Classify(string? text)
    {
        // Empty text is not a price line. Whitespace-only text simply finds no match and also
        // gives null.
        if (string.IsNullOrEmpty(text)) return null;
        PriceLineKind? sawFreeChip = null;
        // Matching does not stop at the first free chip, because a later paid form in the same
        // line must still win.
        foreach (Match m in Price.Matches(text))
        {
            // Example: "ฟรี 5 บาท" matches free first and paid second, so the line is Paid.
            if (!m.Groups["free"].Success)
                return PriceLineKind.Paid;
            sawFreeChip = PriceLineKind.Free;
        }
        return sawFreeChip;
    }
}
