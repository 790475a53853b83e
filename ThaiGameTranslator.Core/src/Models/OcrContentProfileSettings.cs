/*
 * Holds the scale, preprocessing switches and log key that OcrContentProfileMap.For assigns to one
 * content profile.
 */
namespace ThaiGameTranslator.Core.Models;

public sealed record OcrContentProfileSettings(
    OcrContentProfile Profile,
    int Scale,
    bool UseGrayscale,
    bool AdaptiveThreshold,
    bool Sharpen,
    bool ContrastBoost,
    bool PreserveColor,
    bool UseBubbleSegmenter,
    bool UseMangaEngine,
    string LogKey);
