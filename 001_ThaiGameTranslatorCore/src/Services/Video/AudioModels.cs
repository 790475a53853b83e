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

/// <summary>คลิปเสียงพากย์ที่วางบนไทม์ไลน์ (เวลาในคลิปต้นฉบับ)</summary>
public sealed class VoiceClip
{
    public string Path { get; set; } = string.Empty;
    public double StartSec { get; set; }
    public double Volume { get; set; } = 1.0;
}
