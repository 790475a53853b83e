/*
 * Volume settings for the original audio track over time, as regions and as fade points, and dub
 * clips placed at times in the source clip. Volume defaults to 1, the unchanged level.
 */
namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>ช่วงหนึ่งของเสียงต้นฉบับ กับระดับเสียงของช่วงนั้น (1 = แบบเดิม)</summary>
public sealed class AudioRegion
{
    public double StartSec { get; set; }
    public double EndSec { get; set; }
    public double Volume { get; set; } = 1.0;
}

/// <summary>จุดเฟดระดับเสียงของเสียงต้นฉบับ ณ เวลาหนึ่ง</summary>
public sealed class AudioFadePoint
{
    public double Sec { get; set; }
    public double Volume { get; set; } = 1.0;
}

/// <summary>คลิปเสียงพากย์ที่วางบนไทม์ไลน์ (เวลาในคลิปต้นฉบับ, ระดับเสียง 0–2)</summary>
public sealed record VoiceClip(string Path, double StartSec, double Volume);
