using System.Text.RegularExpressions;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Character counts of one text per script, for the fast language rules. LetterTotal counts every
/// letter, of these scripts or any other; Placeholder counts format tokens such as {0}, %s or
/// &lt;br&gt;, whose characters are not counted as symbols.
/// </summary>
internal readonly record struct ScriptStats(
    int Thai, int Hiragana, int Katakana, int Cjk, int Hangul, int Latin,
    int LetterTotal, int Digits, int Symbols, int Placeholder)
{
    private static readonly Regex PlaceholderRx = new(@"\{[^{}]*\}|%\d*\$?[sdif@]|<[^<>]*>", RegexOptions.Compiled);

    public static ScriptStats From(string text)
    {
        int placeholders = PlaceholderRx.Matches(text).Count;
        text = PlaceholderRx.Replace(text, " ");
        int thai = 0, hira = 0, kata = 0, cjk = 0, hangul = 0, latin = 0, letters = 0, digits = 0, symbols = 0;
        foreach (char c in text)
        {
            if (char.IsDigit(c)) { digits++; continue; }
            if (char.IsPunctuation(c) || char.IsSymbol(c)) { symbols++; continue; }
            if (char.IsLetter(c) || TextScriptDetector.IsThai(c)) letters++;
            else continue;
            if (TextScriptDetector.IsThai(c)) thai++;
            else if (c is >= '\u3040' and <= '\u309F') hira++;
            else if (TextScriptDetector.IsKana(c)) kata++;
            else if (TextScriptDetector.IsCjk(c)) cjk++;
            else if (TextScriptDetector.IsHangul(c)) hangul++;
            else if (TextScriptDetector.IsLatinLetter(c)) latin++;
        }
        return new(thai, hira, kata, cjk, hangul, latin, letters, digits, symbols, placeholders);
    }
}
