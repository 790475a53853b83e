namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>A text-to-speech voice installed on the machine.</summary>
public sealed record InstalledVoice(string Name, string Language, bool IsAvailable);

/// <summary>Whether the screen reader can speak, in which language, and what to do about it.</summary>
public sealed record ScreenReaderCapabilityResult(
    ScreenReaderReadiness Readiness, bool CanUse, string StatusThai, IReadOnlyList<string> FixStepsThai);

/// <summary>Decides the screen reader's readiness from the installed voices.</summary>
public static class ScreenReaderCapability
{
    /// <summary>Null voices means the speech engine itself could not be used.</summary>
    public static ScreenReaderCapabilityResult Evaluate(IReadOnlyList<InstalledVoice>? voices)
    {
        if (voices is null)
            return new(ScreenReaderReadiness.EngineUnavailable, false, "ใช้โหมดนี้ไม่ได้: ระบบเสียงพูดไม่พร้อม", []);
        var usable = voices.Where(v => v.IsAvailable).ToList();
        if (usable.Any(v => v.Language.StartsWith("th", StringComparison.OrdinalIgnoreCase)))
            return new(ScreenReaderReadiness.ReadyThai, true, "พร้อมอ่านด้วยเสียงภาษาไทย", []);
        return usable.Count > 0
            ? new(ScreenReaderReadiness.ReadyNonThaiOnly, true, "ยังไม่มีเสียงภาษาไทย — อ่านได้เฉพาะภาษาที่มีเสียงในเครื่อง", [])
            : new(ScreenReaderReadiness.NoVoice, false, "ใช้โหมดนี้ไม่ได้: ไม่มีเสียงพูดในเครื่อง", []);
    }

    /// <summary>What the reader says when it is switched on or off.</summary>
    public static string AnnouncementFor(ScreenReaderCapabilityResult result, bool turningOn) =>
        !turningOn ? "ปิดโหมดอ่านหน้าจอแล้ว" : result.CanUse ? "เปิดโหมดอ่านหน้าจอแล้ว" : result.StatusThai;
}

/// <summary>Which language's voice a text should be read with.</summary>
public static class ScreenReaderVoicePicker
{
    /// <summary>th, ko, ja (any kana), zh (Han without kana) or en, by which script has the most letters.</summary>
    public static string PickCulture(string? text)
    {
        int thai = 0, kana = 0, han = 0, hangul = 0, latin = 0;
        foreach (char ch in text ?? string.Empty)
        {
            if (ch is >= '\u0E00' and <= '\u0E7F') thai++;
            else if (ch is >= '\u3040' and <= '\u30FF') kana++;
            else if (ch is >= '\u4E00' and <= '\u9FFF') han++;
            else if (ch is >= '\uAC00' and <= '\uD7A3' or >= '\u1100' and <= '\u11FF') hangul++;
            else if (char.IsLetter(ch)) latin++;
        }
        int max = Math.Max(Math.Max(thai, kana + han), Math.Max(hangul, latin));
        if (max == 0) return "en";
        if (thai == max) return "th";
        if (hangul == max) return "ko";
        if (kana + han == max) return kana > 0 ? "ja" : "zh";
        return "en";
    }

    /// <summary>The language's Thai name, as the target-language menu shows it.</summary>
    public static string LanguageThaiName(string culture) => ScreenReaderRegionWatch.TargetLabelThai(culture);
}
