namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Result shape returned by <see cref="ILanguageDetectionService.DetectAsync"/>.
/// The boolean flags let consumers target each case (Thai target, source
/// language, ambiguous script, garbage) explicitly.
/// </summary>
/// <param name="LanguageCode">ISO 639-1 principal language code, or "und" when undefined.</param>
/// <param name="Confidence">[0.0, 1.0] — 1.0 is absolute certainty.</param>
/// <param name="IsReliable">True when Confidence clears the reliability threshold.</param>
/// <param name="IsTargetThai">True when LanguageCode is "th" — will skip downstream translation.</param>
/// <param name="IsSourceLanguage">True when the text is in a language to translate from.</param>
/// <param name="LooksLikeGarbage">True when no usable language is detectable (e.g. random digits, noise).</param>
/// <param name="IsTranslatable">True when the sample is a candidate for translation routing.</param>
/// <param name="IsAmbiguous">True when the script alone cannot decide the language (e.g. Han-only text, zh or ja).</param>
/// <param name="Reason">Free-text audit string explaining the verdict.</param>
public sealed record LanguageDetectionResult(
    string? LanguageCode,
    double Confidence,
    bool IsReliable,
    bool IsTargetThai,
    bool IsSourceLanguage,
    bool LooksLikeGarbage,
    bool IsTranslatable = true,
    bool IsAmbiguous = false,
    string Reason = "")
{
    /// <summary>
    /// Shared instance returned for null or blank input; it marks the text as garbage and not
    /// translatable.
    /// </summary>
    public static LanguageDetectionResult Unknown { get; } = new(
        LanguageCode: "und",
        Confidence: 0.0,
        IsReliable: false,
        IsTargetThai: false,
        IsSourceLanguage: false,
        LooksLikeGarbage: true,
        IsTranslatable: false,
        IsAmbiguous: false,
        Reason: "Unknown");
}
