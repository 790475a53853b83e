namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>Which capture translations may be kept in the translation LRU for later cycles.</summary>
internal static class TranslationCacheInsertPolicy
{
    /// <summary>Below this OCR confidence the source text may be a misread, so its translation is not kept.</summary>
    public const double MinConfidence = 0.5;

    public static bool ShouldInsert(double confidence, string? translated) =>
        confidence >= MinConfidence && !string.IsNullOrWhiteSpace(translated) && translated.Trim() != "-";
}
