using ThaiGameTranslator.Ocr.Models;

namespace ThaiGameTranslator.Mac.Services.Capture;

/// <summary>An OCR'd region with the text the overlay shows over it.</summary>
public sealed record TranslatedRegion(OcrTextRegion Region, string TranslatedText);
