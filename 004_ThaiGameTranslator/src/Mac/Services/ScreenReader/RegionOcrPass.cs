namespace ThaiGameTranslator.Mac.Services.ScreenReader;

/// <summary>
/// One OCR read of the watched rect with one recognition setting: the text joined on one line and
/// line by line, and the mean confidence of the regions that carried text.
/// </summary>
public sealed record RegionOcrPass(string RecModel, string Text, double MeanConfidence, int RegionCount, string Lines);
