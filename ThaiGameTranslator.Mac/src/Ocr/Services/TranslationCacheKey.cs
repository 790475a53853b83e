namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Identity of one translation: the same normalized text under another language pair or style is a
/// different entry. <see cref="Key"/> is the same identity as one string.
/// </summary>
public readonly record struct TranslationCacheKey(string TargetLang, string SourceLang, string StyleId, string NormalizedText)
{
    public string Key => $"{TargetLang}|{SourceLang}|{StyleId}|{NormalizedText}";

    /// <summary>Null parts become empty; a blank source language becomes "und".</summary>
    public static TranslationCacheKey Build(string? targetLang, string? sourceLang, string? styleId, string? normalizedText)
        => new(targetLang ?? string.Empty,
            string.IsNullOrWhiteSpace(sourceLang) ? "und" : sourceLang,
            styleId ?? string.Empty,
            normalizedText ?? string.Empty);
}
