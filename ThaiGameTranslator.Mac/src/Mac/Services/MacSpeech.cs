/*
 * Holds one macOS text-to-speech voice and the outcome of one speaking attempt as immutable
 * records. The voice record works out Siri and Thai flags from its identifier, name and language,
 * and builds its display text from them.
 */
namespace ThaiGameTranslator.Mac.Services;

/// <summary>เสียงพูด TTS หนึ่งเสียงของ macOS</summary>
public sealed record MacVoice(string Identifier, string Name, string Language, int Quality)
{
    public bool IsSiri =>
        Identifier.Contains("siri", StringComparison.OrdinalIgnoreCase)
        || Name.Contains("siri", StringComparison.OrdinalIgnoreCase);

    public bool IsThai => Language.StartsWith("th", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A quality of 3 or more reads as premium and exactly 2 as high. Every other value, including
    /// 1, 0 and negatives, falls to standard.
    /// </summary>
    public string QualityLabel => Quality switch
    {
        >= 3 => "พรีเมียม",
        2    => "คุณภาพสูง",
        _    => "มาตรฐาน",
    };

    public string Describe => IsSiri ? "Siri (" + Name + ")" : Name + " · " + QualityLabel;

    public string DisplayName => IsThai ? Describe : Describe + " [" + Language + "]";
}

/// <summary>ผลของการพูดหนึ่งครั้ง: พูดออกหรือไม่, เสียงที่ใช้, เหตุผล และเวลาที่ใช้ (มิลลิวินาที)</summary>
public sealed record MacSpeakOutcome(bool Spoken, MacVoice? Voice, string Reason, long Ms);
