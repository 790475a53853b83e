/*
 * Classifies an OCR candidate: TranslatableText marks text to translate, and the other values name
 * reasons such as common UI text, text already in Thai, code, paths, numbers, noise, low
 * confidence or duplicates.
 */
namespace ThaiGameTranslator.Ocr.Models;

public enum OcrCandidateKind
{
    TranslatableText,
    CommonUiText,
    AlreadyThai,
    FileName,
    FilePath,
    CodePath,
    CodeSnippet,
    CodeStringLiteral,
    DevBreadcrumb,
    DevToolText,
    UiLayerName,
    DebugLabel,
    UrlOnly,
    TimeCode,
    NumberOnly,
    SymbolOnly,
    OcrGibberish,
    CorruptedMixedText,
    TooShort,
    LowConfidence,
    TooSmall,
    BrowserChromeNoise,
    Unstable,
    Duplicate,
    UnknownNoise
}
