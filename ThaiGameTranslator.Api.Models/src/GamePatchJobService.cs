using System.Text.Json.Serialization;
using ThaiGameTranslator.Api.Models;

namespace ThaiGameTranslator.Api.Models;

/// <summary>
/// Request payload กำหนดวิธี freeze/replace placeholder ของ file patch map ก่อนส่งให้ worker.
/// </summary>
public sealed record GamePatchJobPatchMapRequest(
    [property: JsonPropertyName("files")] List<GamePatchJobPatchMapFile> Files,
    [property: JsonPropertyName("engine")] string? Engine = null,
    [property: JsonPropertyName("runtime")] string? Runtime = null,
    [property: JsonPropertyName("fontPatch")] GamePatchJobFontPatchMeta? FontPatch = null);

/// <summary>
/// รายการ patch map หนึ่งไฟล์. segment จะใช้ sourceHash/targetHash สำหรับ replace กลับ patched output.
/// </summary>
public sealed record GamePatchJobPatchMapFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("originalFileHash")] string OriginalFileHash,
    [property: JsonPropertyName("segments")] List<GamePatchJobPatchMapSegment> Segments);

/// <summary>
/// ข้อมูล font candidate ระดับ job เพื่อให้ worker ตัดสินว่า apply font metadata หรือไม่.
/// </summary>
public sealed record GamePatchJobFontPatchMeta(
    [property: JsonPropertyName("enabled")] bool Enabled,
    [property: JsonPropertyName("fontFamily")] string FontFamily,
    [property: JsonPropertyName("mode")] string Mode,
    [property: JsonPropertyName("fontFile")] string? FontFile = null);

/// <summary>
/// Response หลังลงทะเบียน patch map.
/// </summary>
public sealed record GamePatchJobPatchMapResponse(
    [property: JsonPropertyName("success")] bool Success,
    [property: JsonPropertyName("fileCount")] int FileCount,
    [property: JsonPropertyName("segmentCount")] int SegmentCount);

/// <summary>
/// ผลลัพธ์ของการส่ง patch map ทีละ chunk เพื่อรองรับ payload ขนาดใหญ่.
/// </summary>
public sealed record GamePatchJobPatchMapChunkResponse(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("acceptedFiles")] int AcceptedFiles,
    [property: JsonPropertyName("fileCount")] int FileCount,
    [property: JsonPropertyName("segmentCount")] int SegmentCount);

/// <summary>
/// รายการ batch ส่งให้ LLM translation endpoint.
/// </summary>
public sealed record GamePatchJobBatchItem(
    [property: JsonPropertyName("segmentId")] string SegmentId,
    [property: JsonPropertyName("sourceHash")] string SourceHash,
    [property: JsonPropertyName("sourceText")] string SourceText,
    [property: JsonPropertyName("charCount")] int CharCount,
    [property: JsonPropertyName("type")] string? Type = null,
    [property: JsonPropertyName("context")] GamePatchAnalyzeContextDto? Context = null);
