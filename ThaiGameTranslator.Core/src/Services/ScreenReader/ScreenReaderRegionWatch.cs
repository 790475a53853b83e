namespace ThaiGameTranslator.Core.Services.ScreenReader;

/// <summary>One OCR read of the watched region: engine/model, text (lines joined by spaces and by line breaks), confidence.</summary>
public sealed record RegionOcrPass(string RecModel, string Text, double MeanConfidence, int RegionCount, string Lines);

/// <summary>
/// The screen reader's watch-loop gate: what to do with a new read of the region — skip it (empty,
/// no letters, already read), speak it as it is, or translate it first into the target language.
/// </summary>
public static class ScreenReaderRegionWatch
{
    public static readonly IReadOnlyList<string> TargetLanguages = ["th", "en", "ja", "zh", "ko"];

    /// <summary>A supported target code ("en-US" → "en"); anything else is Thai.</summary>
    public static string NormalizeTarget(string? code)
    {
        var c = (code ?? string.Empty).Trim().ToLowerInvariant();
        if (c.Length > 2 && c[2] is '-' or '_') c = c[..2];
        return TargetLanguages.Contains(c) ? c : "th";
    }

    public static string TargetLabelThai(string code) => NormalizeTarget(code) switch
    {
        "en" => "อังกฤษ",
        "ja" => "ญี่ปุ่น",
        "zh" => "จีน",
        "ko" => "เกาหลี",
        _ => "ไทย",
    };

    /// <summary>Voice language tag for a language code ("ja" → "ja-JP").</summary>
    public static string Bcp47(string? lang) => (lang ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "en" => "en-US",
        "ja" => "ja-JP",
        "zh" => "zh-CN",
        "ko" => "ko-KR",
        "th" or "" => "th-TH",
        var other => other,
    };

    /// <summary>Whitespace runs (line breaks included) become one space; trimmed.</summary>
    public static string Normalize(string? text)
        => string.Join(' ', (text ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>The most confident read; on a tie the one with more regions.</summary>
    public static RegionOcrPass? PickBestPass(IReadOnlyList<RegionOcrPass> passes)
        => passes.OrderByDescending(p => p.MeanConfidence).ThenByDescending(p => p.RegionCount).FirstOrDefault();

    public static RegionWatchDecision DecideWithGuard(string? text, ScreenReaderDuplicateGuard guard,
        string? rememberedLang, string targetLang, bool translate)
        => Decide(text, guard, rememberedLang, targetLang, translate);

    public static RegionWatchDecision Decide(string? text, ScreenReaderDuplicateGuard? guard,
        string? rememberedLang, string targetLang, bool translate)
    {
        var norm = Normalize(text);
        if (norm.Length == 0) return new(RegionWatchAction.Skip, norm, null, rememberedLang, "empty");
        if (!norm.Any(char.IsLetter)) return new(RegionWatchAction.Skip, norm, null, rememberedLang, "no_letters");
        if (guard?.IsDuplicate(norm) == true) return new(RegionWatchAction.Skip, norm, null, rememberedLang, "duplicate");

        var lang = ScriptLanguage(norm, rememberedLang);
        if (lang == NormalizeTarget(targetLang)) return new(RegionWatchAction.SpeakAsIs, norm, lang, lang, "target_language");
        return translate
            ? new(RegionWatchAction.Translate, norm, lang, lang, "translate")
            : new(RegionWatchAction.SpeakAsIs, norm, lang, lang, "no_translate");
    }

    /// <summary>The language the text's letters are written in; Han alone keeps a remembered ja/zh.</summary>
    private static string ScriptLanguage(string text, string? remembered)
    {
        int thai = 0, kana = 0, hangul = 0, han = 0, latin = 0;
        foreach (var ch in text)
        {
            if (ch is >= '\u0E00' and <= '\u0E7F') thai++;
            else if (ch is >= '\u3040' and <= '\u30FF') kana++;
            else if (ch is >= '\uAC00' and <= '\uD7A3' or >= '\u1100' and <= '\u11FF') hangul++;
            else if (ch is >= '\u4E00' and <= '\u9FFF') han++;
            else if (char.IsLetter(ch) && ch < '\u0250') latin++;
        }
        var max = new[] { thai, kana + han, hangul, latin }.Max();
        if (thai == max) return "th";
        if (hangul == max) return "ko";
        if (kana + han == max) return kana > 0 ? "ja" : remembered is "ja" or "zh" ? remembered : "zh";
        return "en";
    }
}
