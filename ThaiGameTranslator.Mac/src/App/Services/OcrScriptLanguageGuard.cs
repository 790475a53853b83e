using ThaiGameTranslator.Ocr.Services;

namespace ThaiGameTranslator.App.Services;

/// <summary>Script shares of a text, for checking an OCR read against its expected language.</summary>
public static class OcrScriptLanguageGuard
{
    public sealed class ScriptRatios
    {
        public int LatinChars { get; init; }
        public int KanaChars { get; init; }
        public int CjkChars { get; init; }
        public int HangulChars { get; init; }
        public int ThaiChars { get; init; }

        /// <summary>Letters of the five scripts counted; the shares below are taken over it.</summary>
        public int TotalChars => LatinChars + KanaChars + CjkChars + HangulChars + ThaiChars;

        public double Latin => Share(LatinChars);
        public double Kana => Share(KanaChars);
        public double Cjk => Share(CjkChars);
        public double Hangul => Share(HangulChars);
        public double Thai => Share(ThaiChars);
        public double NonLatinForeignScripts => Share(KanaChars + CjkChars + HangulChars + ThaiChars);

        private double Share(int n) => TotalChars == 0 ? 0 : (double)n / TotalChars;
    }

    public static ScriptRatios ComputeRatios(string? text)
    {
        var a = TextScriptDetector.Analyze(text);
        return new ScriptRatios
        {
            LatinChars = a.LatinCount, KanaChars = a.KanaCount, CjkChars = a.CjkCount,
            HangulChars = a.KoreanCount, ThaiChars = a.ThaiCount,
        };
    }
}
