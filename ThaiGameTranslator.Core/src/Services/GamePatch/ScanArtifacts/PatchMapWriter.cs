/*
 * Flattens the segments of every scanned scenario file into one JSON patch map, writes it to disk
 * and returns how many segments it wrote. Write turns each segment's type and replace mode into
 * wire strings, using TranslationPayloadWriter.TypeToWire and ReplaceModeToWire. It then wraps the
 * list in a PatchMapDocument with the version, the hashes and a UTC timestamp. The two records fix
 * the JSON key names, and the shared serializer options decide escaping and which null fields are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch.ScanArtifacts;

/// <summary>
/// Writes patch_map.json — the patcher's hash join map.
/// Format:
/// {
///   "patchMapVersion": 1,
///   "scanVersion": "v2",
///   "createdAt": "...",
///   "appAsarHash": "sha256:...",
///   "fileListHash": "sha256:...",
///   "segmentCount": 123456,
///   "segments": [
///     {
///       "segmentId": "...",
///       "type": "line_text_with_speaker",
///       "filePath": "game/scenario/date/abc.txt.rpy",
///       "line": 12,
///       "occurrenceIndex": 0,
///       "replaceMode": "speaker_line_after_hash",
///       "rawLineHash": "sha256:...",
///       "sourceText": "text",
///       "sourceHash": "sha256:..."
///     }
///   ]
/// }
/// </summary>
public static class PatchMapWriter
{
    /// <summary>
    /// Format number stamped into every document, independent of the scanner version passed to
    /// Write.
    /// </summary>
    public const int PatchMapVersion = 1;

    static readonly JsonSerializerOptions JsonOpts = new()
    {
        WriteIndented               = true,
        Encoder                     = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        DefaultIgnoreCondition      = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Overwrites any existing file; the return value equals the segmentCount written.
    /// </summary>
    public static int Write(string outputPath,
                            IEnumerable<ScannedScenarioFile> scenarioFiles,
                            string parserVersion,
                            string appAsarHash,
                            string fileListHash)
    {
        // Only these two arguments are checked; a null parserVersion or hash is not rejected, and
        // its key is just absent from the output.
        if (string.IsNullOrEmpty(outputPath)) throw new ArgumentException("outputPath required", nameof(outputPath));
        if (scenarioFiles is null) throw new ArgumentNullException(nameof(scenarioFiles));

        var outputDir = Path.GetDirectoryName(outputPath);
        // A bare file name has no directory part, so nothing is created and the file is written
        // relative to the current directory.
        if (!string.IsNullOrEmpty(outputDir)) Directory.CreateDirectory(outputDir);

        // Order is kept: files as enumerated, then each file's segments in order, with no
        // deduplication by segmentId.
        var segments = new List<MapSegment>();
        foreach (var file in scenarioFiles)
        {
            foreach (var s in file.Segments)
            {
                segments.Add(new MapSegment(
                    SegmentId:       s.SegmentId,
                    Type:            TranslationPayloadWriter.TypeToWire(s.Type),
                    FilePath:        s.FilePath,
                    Line:            s.LineNumber,
                    OccurrenceIndex: s.OccurrenceIndex,
                    ReplaceMode:     ReplaceModeToWire(s.ReplaceMode),
                    RawLineHash:     s.RawLineHash,
                    SourceText:      s.SourceText,
                    SourceHash:      s.SourceHash,
                    Prefix:          s.Prefix,
                    Suffix:          s.Suffix,
                    TagName:         s.TagName,
                    Attribute:       s.Attribute,
                    AnchorBeforeHash: s.AnchorBeforeHash,
                    AnchorAfterHash: s.AnchorAfterHash));
            }
        }

        // CreatedAt is second-precision UTC text with a literal T and Z, formatted with the
        // invariant culture so separators do not depend on the machine's locale.
        var doc = new PatchMapDocument(
            PatchMapVersion:     PatchMapVersion,
            ScanVersion:         parserVersion,
            CreatedAt:           DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            AppAsarHash:         appAsarHash,
            FileListHash:        fileListHash,
            SegmentCount:        segments.Count,
            Segments:            segments);

        var json = JsonSerializer.Serialize(doc, JsonOpts);
        // UTF-8 without BOM.
        File.WriteAllText(outputPath, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
        return segments.Count;
    }

    /// <summary>
    /// Several enum values share a string. TagAttribute and TagAttributeText both become
    /// tag_attribute_text, while WholeLine and any unlisted value become
    /// line_text_preserve_inline_tags, so the map holds at most three distinct modes.
    /// </summary>
    public static string ReplaceModeToWire(SegmentReplaceMode mode) => mode switch
    {
        // The legacy whole-line mode is not written; it maps to line_text_preserve_inline_tags.
        SegmentReplaceMode.SpeakerLineAfterHash        => "speaker_line_after_hash",
        SegmentReplaceMode.LineTextPreserveInlineTags  => "line_text_preserve_inline_tags",
        SegmentReplaceMode.TagAttributeText            => "tag_attribute_text",
        SegmentReplaceMode.TagAttribute                => "tag_attribute_text",
        SegmentReplaceMode.WholeLine                   => "line_text_preserve_inline_tags",
        _                                              => "line_text_preserve_inline_tags",
    };

    /// <summary>
    /// Write fills SegmentCount from Segments.Count, so the two agree in every document it creates.
    /// </summary>
    public sealed record PatchMapDocument(
        [property: JsonPropertyName("patchMapVersion")]       int PatchMapVersion,
        [property: JsonPropertyName("scanVersion")]           string ScanVersion,
        [property: JsonPropertyName("createdAt")]             string CreatedAt,
        [property: JsonPropertyName("appAsarHash")]           string AppAsarHash,
        [property: JsonPropertyName("fileListHash")]          string FileListHash,
        [property: JsonPropertyName("segmentCount")]          int SegmentCount,
        [property: JsonPropertyName("segments")]              List<MapSegment> Segments);

    /// <summary>
    /// One entry per scanned segment. The nullable members are omitted from the JSON when null, so
    /// which keys appear depends on what the scanner filled in.
    /// </summary>
    public sealed record MapSegment(
        [property: JsonPropertyName("segmentId")]             string SegmentId,
        [property: JsonPropertyName("type")]                  string Type,
        [property: JsonPropertyName("filePath")]              string FilePath,
        [property: JsonPropertyName("line")]                  int Line,
        [property: JsonPropertyName("occurrenceIndex")]       int OccurrenceIndex,
        [property: JsonPropertyName("replaceMode")]           string ReplaceMode,
        [property: JsonPropertyName("rawLineHash")]           string? RawLineHash,
        [property: JsonPropertyName("sourceText")]            string SourceText,
        [property: JsonPropertyName("sourceHash")]            string SourceHash,
        [property: JsonPropertyName("prefix")]                string? Prefix,
        [property: JsonPropertyName("suffix")]                string? Suffix,
        [property: JsonPropertyName("tagName")]               string? TagName,
        [property: JsonPropertyName("attribute")]             string? Attribute,
        [property: JsonPropertyName("anchorBeforeHash")]      string? AnchorBeforeHash,
        [property: JsonPropertyName("anchorAfterHash")]       string? AnchorAfterHash);
}
