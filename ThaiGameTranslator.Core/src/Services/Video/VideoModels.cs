namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>ข้อมูลไฟล์ต้นฉบับจาก ffprobe — DurationSec ของทั้งไฟล์, VideoDurationSec ของสตรีมภาพ (0 = ไม่ทราบ)</summary>
public sealed record VideoSourceInfo(int Width, int Height, double Fps, double DurationSec, bool HasAudio)
{
    public double VideoDurationSec { get; init; }
}

/// <summary>การจัดเฟรมตอนส่งออก: รูปทรง ซูม (≥ 1) และการเลื่อน (-1..1)</summary>
public sealed class VideoFraming
{
    public VideoAspect Aspect { get; set; } = VideoAspect.Source;
    /// <summary>
    /// Nothing in this class enforces the ranges given in the summary.
    /// </summary>
    public double Zoom { get; set; } = 1.0;
    public double PanX { get; set; }
    public double PanY { get; set; }
}

/// <summary>สิ่งที่ผู้ใช้เลือกสำหรับไฟล์ที่ส่งออก</summary>
public sealed class VideoExportSpec
{
    public string OutputPath { get; init; } = string.Empty;
    public ExportQuality Quality { get; set; } = ExportQuality.FullHd1080;
    public VideoFraming Framing { get; init; } = new();

    /// <summary>ช่วงที่ตัด (วินาทีในต้นฉบับ) — null = ตั้งแต่ต้น / จนจบ</summary>
    public double? TrimStartSec { get; init; }
    /// <summary>
    /// Nothing here checks that TrimEndSec is after TrimStartSec or inside the source duration.
    /// </summary>
    public double? TrimEndSec { get; set; }

    /// <summary>เฟรมเรตเอาต์พุต — null = ตามต้นฉบับ</summary>
    public double? Fps { get; init; }
}
