/*
 * Holds one realtime voice translation. Its display strings are recomputed from the init-only raw
 * values every time they are read.
 */
using System;
using System.Globalization;
using ThaiGameTranslator.Mac.Services.Overlay; // ← ThaiTextBreaks.InsertBreakOpportunities

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// หนึ่งแถวใน "ประวัติเสียง" — ข้อความต้นฉบับกับข้อความที่แปลแล้ว
/// (ไม่มี bounding box)
/// </summary>
public sealed class VoiceHistoryRow
{
    /// <summary>
    /// Set by VoiceHistoryStore, starting at 1.
    /// </summary>
    public long Index { get; init; }
    public DateTime Timestamp { get; init; } = DateTime.Now;
    public string SourceText { get; init; } = string.Empty;
    public string TranslatedText { get; init; } = string.Empty;
    public string ProviderLabel { get; init; } = string.Empty;
    public long? LatencyMs { get; init; }

    /// <summary>
    /// Uses the current culture, unlike the invariant format in CopyText.
    /// </summary>
    public string TimestampDisplay => Timestamp.ToString("HH:mm:ss");
    public string TypeLabel => "AI";
    public string TypeBadgeBackground => "#0EA5E9";
    public string TypeBadgeForeground => "#0B0F1A";
    /// <summary>
    /// 1234 becomes "1,234 ms" with the current culture's separator; a null latency shows nothing.
    /// </summary>
    public string LatencyDisplay => LatencyMs is { } ms ? $"{ms:N0} ms" : string.Empty;

    // ข้อความที่แทรกจุดตัดบรรทัดแล้ว ใช้ใน UI binding เท่านั้น — CopyText ใช้ข้อความ raw
    public string SourceTextWrapped => ThaiTextBreaks.InsertBreakOpportunities(SourceText);
    /// <summary>
    /// The break insertion runs again on every binding read.
    /// </summary>
    public string TranslatedTextWrapped => ThaiTextBreaks.InsertBreakOpportunities(TranslatedText);

    // ข้อความสำหรับคัดลอก
    public string CopyText
        => $"#{Index}\n" +
           $"Time: {Timestamp.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)}\n" +
           $"Source: {SourceText}\n" +
           $"Translation: {TranslatedText}\n" +
           "Box: x=0, y=0, w=0, h=0, conf=0.00\n" +
           "SourceType: Ai";
}
