/*
 * Immutable record for one text segment found in a game file, located by two file paths and a JSON
 * path, with its hash and kind; field name and event, page and command indices default to null.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch.RpgMakerMz;

public sealed record RpgMakerScanSegment(
    string FilePath,
    string RelativeFilePath,
    string JsonPath,
    string SegmentId,
    string SourceText,
    string SourceHash,
    RpgMakerSegmentKind Kind,
    string? FieldName = null,
    int? EventId = null,
    int? PageIndex = null,
    int? CommandIndex = null);
