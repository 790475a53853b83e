/*
 * One scenario file's path, format and codec codes, segment and character counts, and hash.
 */
namespace ThaiGameTranslator.Api.Models;

public sealed record GamePatchAnalyzeScenarioFileDto(
    string Path,
    int Format,
    int CharCodec,
    int SegmentCount,
    int TotalChars,
    string Sha256);
