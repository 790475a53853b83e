using System.Globalization;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Letter counts per script in one text, with the dominant script. Kanji count toward Japanese
/// once any kana is present.
/// </summary>
public sealed record ScriptAnalysis(
    int ThaiCount,
    int KanaCount,
    int CjkCount,
    int KoreanCount,
    int LatinCount,
    int AccentedLatinCount,
    bool ContainsRareSymbol)
{
    public bool HasThai => ThaiCount > 0;
    public bool HasKana => KanaCount > 0;
    public bool HasCjk => CjkCount > 0;
    public bool HasKorean => KoreanCount > 0;
    public bool HasLatin => LatinCount > 0;

    public ScriptKind DominantScript
    {
        get
        {
            int japanese = KanaCount > 0 ? KanaCount + CjkCount : 0;
            int chinese = KanaCount > 0 ? 0 : CjkCount;
            var best = (Kind: ScriptKind.Unknown, Count: 0);
            foreach (var c in new[] { (ScriptKind.Thai, ThaiCount), (ScriptKind.JapaneseKana, japanese),
                         (ScriptKind.CjkUnified, chinese), (ScriptKind.Korean, KoreanCount), (ScriptKind.Latin, LatinCount) })
                if (c.Item2 > best.Count) best = c;
            return best.Kind;
        }
    }
}

/// <summary>Unicode-block script analysis of OCR text; no word lists.</summary>
public static class TextScriptDetector
{
    public static ScriptAnalysis Analyze(string? text)
    {
        int thai = 0, kana = 0, cjk = 0, korean = 0, latin = 0, accented = 0;
        bool rare = false;
        foreach (char c in text ?? string.Empty)
        {
            if (IsThai(c)) thai++;
            else if (IsKana(c)) kana++;
            else if (IsCjk(c)) cjk++;
            else if (IsHangul(c)) korean++;
            else if (IsLatinLetter(c)) { latin++; if (c > '\u007F') accented++; }
            else if (c > '\u007F' && IsRareSymbol(c)) rare = true;
        }
        return new ScriptAnalysis(thai, kana, cjk, korean, latin, accented, rare);
    }

    public static ScriptKind DetectDominantScript(string? text) => Analyze(text).DominantScript;

    internal static bool IsThai(char c) => c is >= '\u0E00' and <= '\u0E7F';
    internal static bool IsKana(char c) => c is >= '\u3040' and <= '\u30FF' or >= '\u31F0' and <= '\u31FF' or >= '\uFF66' and <= '\uFF9F';
    internal static bool IsCjk(char c) => c is >= '\u4E00' and <= '\u9FFF' or >= '\u3400' and <= '\u4DBF' or >= '\uF900' and <= '\uFAFF';
    internal static bool IsHangul(char c) => c is >= '\uAC00' and <= '\uD7AF' or >= '\u1100' and <= '\u11FF' or >= '\u3130' and <= '\u318F';

    internal static bool IsLatinLetter(char c) =>
        c is >= 'A' and <= 'Z' or >= 'a' and <= 'z'
        || (char.IsLetter(c) && c is >= '\u00C0' and <= '\u024F' or >= '\u1E00' and <= '\u1EFF');

    private static bool IsRareSymbol(char c) => CharUnicodeInfo.GetUnicodeCategory(c) is
        UnicodeCategory.OtherSymbol or UnicodeCategory.ModifierSymbol or UnicodeCategory.MathSymbol
        or UnicodeCategory.PrivateUse or UnicodeCategory.OtherNotAssigned or UnicodeCategory.Control;
}
