/*
 * Defines JSON records for analyzed game patch data: a scenario file holds its path, hash and
 * segments, and each segment carries its source text plus a context locating it.
 */
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Speaker and Line must be passed but may be null; the last three parameters default to null, so
/// callers can leave them out.
/// </summary>
public sealed record GamePatchAnalyzeContextDto(
    [property: JsonPropertyName("speaker")] string? Speaker,
    [property: JsonPropertyName("file")] string File,
    [property: JsonPropertyName("line")] int? Line,
    [property: JsonPropertyName("jsonPath")] string? JsonPath = null,
    [property: JsonPropertyName("eventId")] int? EventId = null,
    [property: JsonPropertyName("commandIndex")] int? CommandIndex = null
);

public sealed record GamePatchAnalyzeSegmentDto(
    [property: JsonPropertyName("segmentId")] string SegmentId,
    [property: JsonPropertyName("sourceHash")] string SourceHash,
    [property: JsonPropertyName("sourceText")] string SourceText,
    [property: JsonPropertyName("charCount")] int CharCount,
    [property: JsonPropertyName("context")] GamePatchAnalyzeContextDto Context
);

public sealed record GamePatchAnalyzeScenarioFileDto(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("fileHash")] string FileHash,
    [property: JsonPropertyName("segments")] List<GamePatchAnalyzeSegmentDto> Segments
);
