/*
 * A request record whose target language defaults to "th" and whose source type defaults to "ocr".
 */
namespace ThaiGameTranslator.Core.Models;

public sealed record TextAnalysisRequest(
    string Text,
    string SourceLang,
    string TargetLang = "th",
    string SourceType = "ocr",
    string? GameId = null,
    string? StyleId = null);
