namespace ThaiGameTranslator.Core.Services.Video;

/// <summary>คำหนึ่งคำในท่อนซับ พร้อมเวลาที่พูด</summary>
public sealed record SubtitleWord(string Text, double StartSec, double EndSec)
{
    public double DurationSec => EndSec - StartSec;
}

/// <summary>ท่อนซับหนึ่งท่อน — เวลา ข้อความ เวลาระดับคำ และเอฟเฟกต์เฉพาะท่อน (ถ้ามี)</summary>
public sealed class SubtitleCue
{
    public double StartSec { get; set; }
    public double EndSec { get; set; }
    public string Text { get; set; } = string.Empty;
    public List<SubtitleWord> Words { get; set; } = [];

    /// <summary>ผู้พูด (null = ไม่ทราบ)</summary>
    public int? Speaker { get; set; }

    /// <summary>พรีเซ็ตเฉพาะท่อนนี้ (null = ตามทั้งคลิป)</summary>
    public string? FxPresetId { get; set; }

    /// <summary>แอนิเมชันเฉพาะท่อนนี้ (null = ตามทั้งคลิป/พรีเซ็ต)</summary>
    public SubtitleAnimation? FxAnimation { get; set; }

    /// <summary>เสียงพากย์ของท่อนนี้ (null = ไม่มี)</summary>
    public string? VoiceAudioPath { get; set; }

    /// <summary>"rec" = อัดเอง, "tts" = เสียงสังเคราะห์</summary>
    public string? VoiceSource { get; set; }

    public double VoiceVolume { get; set; } = 1.0;

    public double DurationSec => EndSec - StartSec;
}

/// <summary>แทร็กซับหนึ่งภาษา</summary>
public sealed class SubtitleTrack
{
    public string LanguageCode { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;

    /// <summary>แทร็กต้นฉบับ (ถอดเสียง) — แทร็กแปลเป็น false</summary>
    public bool IsSource { get; set; }

    /// <summary>ฝังแทร็กนี้ลงวิดีโอตอนส่งออก</summary>
    public bool Burn { get; set; }

    public List<SubtitleCue> Cues { get; set; } = [];

    /// <summary>ความคืบหน้าการแปลแทร็กนี้ (%) ระหว่างแปล — null = ไม่ได้แปลอยู่</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public int? TranslateProgress { get; set; }
}

/// <summary>ตัวเลือกการรวมคำเป็นท่อนของ <see cref="SubtitleCueBuilder.Build"/></summary>
public sealed class CueBuildOptions
{
    /// <summary>ช่องว่างระหว่างคำ (วินาที) ที่ขึ้นท่อนใหม่</summary>
    public double GapSec { get; init; } = 0.8;

    /// <summary>ความกว้าง (ช่องตัวอักษร) ที่ขึ้นท่อนใหม่</summary>
    public int MaxChars { get; init; } = 42;

    public double MaxDurationSec { get; init; } = 6.0;
    public double MinDurationSec { get; init; } = 1.0;
}
