using ThaiGameTranslator.Core.Services;

namespace ThaiGameTranslator.Ocr.Services;

/// <summary>
/// Normalizes raw OCR text before it is classified or keyed: invisible characters are dropped and
/// whitespace runs collapse to one space.
/// </summary>
public sealed class OcrTextNormalizer
{
    public string Normalize(string? text) => CacheKeyNormalizer.Normalize(text);
}
