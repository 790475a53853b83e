namespace ThaiGameTranslator.Speech.Services;

/// <summary>
/// Helpers for the status string the SubtitleOverlay displays ("กำลังฟังเสียง...").
/// Pure mapping logic lives here so it's testable without Avalonia.
/// </summary>
public static class RealtimeSubtitleStatusExtensions
{
    /// <summary>
    /// Thai status text for the subtitle overlay. Empty == "don't show the
    /// status line".
    /// </summary>
    public static string ToThaiText(this RealtimeSubtitleStatus s) => s switch
    {
        RealtimeSubtitleStatus.Connecting            => "กำลังเชื่อมต่อระบบแปลเสียง...",
        RealtimeSubtitleStatus.ListeningForAudio     => "เชื่อมต่อแล้ว กำลังฟังเสียง...",
        RealtimeSubtitleStatus.Translating           => "กำลังแปลเสียงจากหน้าต่างที่เลือก",
        RealtimeSubtitleStatus.NoSpeechDetected      => "ยังไม่พบเสียงพูด",
        RealtimeSubtitleStatus.Stopped               => "หยุดแปลเสียงแล้ว",
        RealtimeSubtitleStatus.AudioFormatInvalid    => "เสียงที่ส่งผิดรูปแบบ กรุณาลองใหม่",
        RealtimeSubtitleStatus.SpeechGateListening   => "กำลังฟังเสียง...",
        RealtimeSubtitleStatus.SpeechGateActive      => "ตรวจพบเสียงพูด กำลังรอคำแปล...",
        RealtimeSubtitleStatus.SpeechGatePaused      => "หยุดส่งเสียงชั่วคราว เพราะไม่พบเสียงพูด",
        RealtimeSubtitleStatus.Idle                  => string.Empty,
        _                                            => string.Empty,
    };
}
