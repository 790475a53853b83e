/*
 * These records carry a macOS transcription result: a success flag, text, a detail message,
 * optional timed segments and an optional raw error.
 */
namespace ThaiGameTranslator.Mac.Services;

/// <summary>หนึ่งท่อนของข้อความที่ถอดได้ พร้อมช่วงเวลา (วินาทีจากต้นคลิป) ให้ตัววางช่วยเวลาซับไทเติล.</summary>
public sealed record MacTranscriptionSegment(string Text, double StartSec, double EndSec);

public sealed record MacTranscription(
    bool Ok,
    string Text,
    string Detail,
    IReadOnlyList<MacTranscriptionSegment>? Segments = null,
    string? RawError = null);
