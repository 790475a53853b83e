namespace ThaiGameTranslator.App.Services;

/// <summary>
/// One place that owns the "what does short OCR/status mean" mapping for the speech bubble and
/// session diagnostics. It never contains OCR/chat/page text. Keep this deterministic and allocation-light.
/// </summary>
public static class MascotShortStatus
{
    public const int MaxBubbleChars = 28;

    public static string? ToShort(string? raw)
    {
        // Null or blank input means no bubble.
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var status = raw.Trim();

        // Never let diagnostic/raw rows leak into the user-facing bubble.
        if (status.Contains("OCR raw=", StringComparison.Ordinal) ||
            status.Contains("[TGT PERF]", StringComparison.Ordinal) ||
            status.Contains("OCRBudget", StringComparison.Ordinal) ||
            status.Contains("realtime cycle:", StringComparison.Ordinal))
            return null;

        // Checks run in order and the first match wins, so a status holding several phrases maps
        // to the earliest one listed.
        if (status.Contains("กำลังจับภาพ", StringComparison.Ordinal)) return "กำลังจับภาพ...";
        if (status.Contains("กำลังตรวจจับข้อความ", StringComparison.Ordinal)) return "กำลังตรวจจับข้อความ...";
        if (status.Contains("กำลังอ่านข้อความ", StringComparison.Ordinal)) return "กำลังอ่านข้อความ...";
        if (status.Contains("กำลังอ่านย่อหน้า", StringComparison.Ordinal)) return "กำลังอ่านย่อหน้า...";
        if (status.Contains("กำลังแปล", StringComparison.Ordinal)) return "กำลังแปล...";
        if (status.Contains("กำลังปรับสำนวน", StringComparison.Ordinal)) return "กำลังปรับสำนวน...";
        if (status.StartsWith("แปลเสร็จ", StringComparison.Ordinal)) return "เสร็จแล้ว";
        if (status.StartsWith("หยุดการแปล", StringComparison.Ordinal)) return "หยุดแล้ว";
        if (status.Contains("ไม่พบข้อความ", StringComparison.Ordinal) ||
            status.Contains("ไม่พบย่อหน้าใหม่", StringComparison.Ordinal))
            return "ไม่พบข้อความ";
        if (status.Contains("OCR อ่านไม่ออก", StringComparison.Ordinal)) return "OCR อ่านไม่ออก";

        // Anything unmatched is shown verbatim only if it fits the 28-character bubble, otherwise
        // a generic message replaces it.
        if (status.Length <= MaxBubbleChars) return status;
        return "กำลังประมวลผล...";
    }
}
