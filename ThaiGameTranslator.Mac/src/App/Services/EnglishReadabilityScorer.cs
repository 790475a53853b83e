namespace ThaiGameTranslator.App.Services;

/// <summary>
/// Scores how much a line reads as English: the share of its words found in the English
/// dictionary, weighed with the OCR confidence. A line is readable when most of its letters form
/// dictionary words.
/// </summary>
public static class EnglishReadabilityScorer
{
    public const double MinDictionaryCoverage = 0.6;
    public const double MinOcrConfidence = 0.5;

    public readonly record struct Readability(double DictionaryWordCoverage, double LetterRatio, bool IsReadable);

    public static Readability Score(string? text, double rawOcrConfidence)
    {
        if (string.IsNullOrWhiteSpace(text)) return new(0, 0, false);
        var dict = PostOcrEnglishSpacingRepair.Dictionary;
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)
            .Select(w => w.Trim('.', ',', ':', ';', '!', '?', '"', '\'', '(', ')', '[', ']', '…', '-'))
            .Where(w => w.Length > 0 && w.All(c => char.IsLetter(c) || c == '\''))
            .ToList();
        int nonSpace = text.Count(c => !char.IsWhiteSpace(c));
        double letterRatio = nonSpace == 0 ? 0 : (double)text.Count(char.IsLetter) / nonSpace;
        double coverage = words.Count == 0 ? 0 : (double)words.Count(dict.Contains) / words.Count;
        bool readable = coverage >= MinDictionaryCoverage && letterRatio >= 0.6 && rawOcrConfidence >= MinOcrConfidence;
        return new(coverage, letterRatio, readable);
    }
}
