using System;
using System.Globalization;
using System.IO;

namespace ThaiGameTranslator.Mac.Services.Voice;

/// <summary>
/// หนึ่งแถวในตาราง "ประวัติการประชุม" — metadata จาก
/// <c>GET /api/v1/meeting-sessions</c> แบบ read-only
/// (ต่างจาก <see cref="VoiceHistoryRow"/> ที่เป็นผลแปล realtime)
/// </summary>
public sealed class MeetingHistoryRow
{
    /// <summary>
    /// Also the base of all three cache file names, so it must not contain path separators.
    /// </summary>
    public string Id { get; init; } = string.Empty;

    /// <remarks>
    /// ชื่อ raw จากเซิร์ฟเวอร์ — สำหรับแสดงผลใช้ <see cref="TitleDisplay"/>
    /// </remarks>
    public string Title { get; init; } = "การประชุม";

    public DateTime StartedAt { get; init; }

    public bool HasAudio { get; init; }
    public bool HasTranscript { get; init; }
    public bool HasOriginal { get; init; }

    public string Status { get; init; } = string.Empty;

    /// <summary>พาธ cache ของ transcript ไทย</summary>
    public string ThCachePath { get; init; } = string.Empty;

    /// <summary>พาธ cache ของ transcript ต้นฉบับ</summary>
    public string OriginalCachePath { get; init; } = string.Empty;

    /// <summary>
    /// พาธ cache ของไฟล์เสียง — นามสกุลอิงชื่อไฟล์หรือ MIME จาก server (default .mp3)
    /// </summary>
    public string AudioCachePath { get; init; } = string.Empty;

    /// <summary>โฟลเดอร์ที่เก็บ transcript ไทยใน cache</summary>
    public string Folder
    {
        get
        {
            string path = ThCachePath;
            // An empty ThCachePath gives null from GetDirectoryName, which is mapped to an empty
            // string here.
            return System.IO.Path.GetDirectoryName(path) ?? string.Empty;
        }
    }

    public string TitleDisplay
    {
        get
        {
            // Underscores become spaces for display; a blank title falls back to the default label
            // rather than showing nothing.
            if (!string.IsNullOrWhiteSpace(Title))
                return Title.Replace('_', ' ').Trim();
            return "การประชุม";
        }
    }

    /// <summary>
    /// Invariant culture keeps the date digits and separators the same regardless of the user's
    /// locale.
    /// </summary>
    public string DateDisplay => StartedAt
        .ToString("yyyy-MM-dd  HH:mm", CultureInfo.InvariantCulture);
}
