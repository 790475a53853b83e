/*
 * Matches translated rows to segments of a patch map, groups them into replace operations per game
 * file, and gives each file's original bytes to TyranoPatchApplier, returning patched bytes and
 * counts without writing to disk. Run checks that both input files exist, loads them with
 * LoadPatchMap and LoadTranslationResults, then passes the data to RunInMemory, which callers can
 * also use directly with data they already loaded. Each row is matched by segment id first and by
 * source hash second. Rows that match neither are listed as unmatched, and files that the caller's
 * reader cannot supply are reported as failed.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using static ThaiGameTranslator.Core.Services.GamePatch.ScanArtifacts.PatchMapWriter;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Takes an intermediate output folder (patch_map.json +
/// translation_result.jsonl + a reader for the original game files) and
/// produces patched output bytes in memory without writing anything.
/// Caller decides whether to write the result to disk or to a backup folder.
/// </summary>
public sealed class LocalPatchWriter
{
    /// <summary>
    /// Optional. It is handed to each TyranoPatchApplier that RunInMemory creates.
    /// </summary>
    private readonly Action<string>? _logger;

    public LocalPatchWriter(Action<string>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>Load patch_map.json + translation_result.jsonl from disk and apply.</summary>
    public RunResult Run(
        string patchMapJsonPath,
        string translationResultJsonlPath,
        Func<string, byte[]?> readOriginalBytes)
    {
        // Checking both paths before loading means a missing file raises FileNotFoundException
        // with its path, so neither file is parsed unless both are present.
        if (!File.Exists(patchMapJsonPath))
            throw new FileNotFoundException("patch_map.json not found", patchMapJsonPath);
        if (!File.Exists(translationResultJsonlPath))
            throw new FileNotFoundException("translation_result.jsonl not found", translationResultJsonlPath);

        var map = LoadPatchMap(patchMapJsonPath);
        var results = LoadTranslationResults(translationResultJsonlPath);

        return RunInMemory(map, results, readOriginalBytes);
    }

    /// <summary>In-memory variant — caller has already loaded map + results.</summary>
    public RunResult RunInMemory(
        PatchMapDocument map,
        IEnumerable<TranslationResultRecord> results,
        Func<string, byte[]?> readOriginalBytes)
    {
        ArgumentNullException.ThrowIfNull(map);
        ArgumentNullException.ThrowIfNull(results);
        ArgumentNullException.ThrowIfNull(readOriginalBytes);

        // Index map segments by (segmentId) and (sourceHash).
        var bySegmentId = new Dictionary<string, MapSegment>(StringComparer.Ordinal);
        // Segment ids are compared case-sensitively and hashes case-insensitively. If two segments
        // share an id, the later one replaces the earlier. A hash bucket keeps every segment with
        // that hash, in map order.
        var bySourceHash = new Dictionary<string, List<MapSegment>>(StringComparer.OrdinalIgnoreCase);
        foreach (var seg in map.Segments)
        {
            if (!string.IsNullOrEmpty(seg.SegmentId))
                bySegmentId[seg.SegmentId] = seg;
            if (!string.IsNullOrEmpty(seg.SourceHash))
            {
                if (!bySourceHash.TryGetValue(seg.SourceHash, out var bucket))
                {
                    bucket = new List<MapSegment>();
                    bySourceHash[seg.SourceHash] = bucket;
                }
                bucket.Add(seg);
            }
        }

        // Build per-file op lists.
        var opsByFile = new Dictionary<string, List<Models.TjpReplaceSegmentOp>>(StringComparer.Ordinal);
        var unmatchedSegmentIds = new List<string>();
        var matched = 0;
        foreach (var tr in results)
        {
            MapSegment? seg = null;
            // The id takes priority. If the id is empty or not in the map, the lookup falls back
            // to the hash, and on a hash collision the first segment in map order wins.
            if (!string.IsNullOrEmpty(tr.SegmentId) && bySegmentId.TryGetValue(tr.SegmentId, out var bySeg))
                seg = bySeg;
            else if (!string.IsNullOrEmpty(tr.SourceHash) && bySourceHash.TryGetValue(tr.SourceHash, out var byHash))
                seg = byHash[0]; // first match; collisions are upstream concern

            if (seg is null)
            {
                // The unmatched entry is the segment id, or the hash if the id is null, or
                // "<unknown>" if both are null. An empty id is not null, so it is recorded as an
                // empty string.
                unmatchedSegmentIds.Add(tr.SegmentId ?? tr.SourceHash ?? "<unknown>");
                continue;
            }
            // A row counts as matched as soon as it finds a segment, even if its op later fails to
            // apply.
            matched++;

            // Ops are grouped by the map segment's FilePath, compared case-sensitively. Within a
            // file they keep the order of the result rows.
            if (!opsByFile.TryGetValue(seg.FilePath, out var list))
            {
                list = new List<Models.TjpReplaceSegmentOp>();
                opsByFile[seg.FilePath] = list;
            }
            // Everything except the text comes from the map segment, not from the row. A null
            // translation becomes an empty string rather than skipping the op.
            list.Add(new Models.TjpReplaceSegmentOp
            {
                SegmentId = seg.SegmentId,
                SourceHash = seg.SourceHash,
                AnchorBeforeHash = seg.AnchorBeforeHash,
                AnchorAfterHash = seg.AnchorAfterHash,
                TranslatedText = tr.TranslatedText ?? string.Empty,
                ReplaceMode = seg.ReplaceMode,
                Prefix = seg.Prefix,
                Suffix = seg.Suffix,
                TagName = seg.TagName,
                Attribute = seg.Attribute,
                RawLineHash = seg.RawLineHash
            });
        }

        // Apply per-file ops, read original bytes via caller's reader.
        var applier = new TyranoPatchApplier(_logger);
        var fileResults = new List<FileResult>(opsByFile.Count);
        foreach (var (filePath, fileOps) in opsByFile)
        {
            // The caller's reader is called once per file that has at least one matched op.
            var originalBytes = readOriginalBytes(filePath);
            if (originalBytes is null)
            {
                // A null from the reader means the file is not patched. Every op is marked failed
                // with the same reason, so OpsFailed equals the file's op count.
                fileResults.Add(new FileResult(
                    Path: filePath,
                    Success: false,
                    PatchedBytes: null,
                    OpsApplied: 0,
                    OpsFailed: fileOps.Count,
                    OpResults: fileOps.Select(o => new TyranoPatchApplier.ApplyOpResult(
                        o.SegmentId, false, "original_bytes_unavailable")).ToList(),
                    SafetyFailureReason: "original_bytes_unavailable"));
                continue;
            }

            var tjpFile = new Models.TjpFileOps { Path = filePath, Operations = fileOps };
            var applied = applier.ApplyToFile(originalBytes, tjpFile);
            // The applier's result is copied field by field into the public FileResult shape.
            fileResults.Add(new FileResult(
                applied.Path,
                applied.Success,
                applied.PatchedBytes,
                applied.OpsApplied,
                applied.OpsFailed,
                applied.OpResults,
                applied.SafetyFailureReason));
        }

        // UnmatchedOps always equals the length of UnmatchedSegmentIds.
        return new RunResult(
            Files: fileResults,
            MatchedOps: matched,
            UnmatchedOps: unmatchedSegmentIds.Count,
            UnmatchedSegmentIds: unmatchedSegmentIds);
    }

    /// <summary>Load patch_map.json from disk.</summary>
    public static PatchMapDocument LoadPatchMap(string path)
    {
        var json = File.ReadAllText(path);
        // A document that deserializes to null raises InvalidDataException. JSON that cannot be
        // parsed still raises the serializer's JsonException.
        return JsonSerializer.Deserialize<PatchMapDocument>(json, LoadOpts)
            ?? throw new InvalidDataException("patch_map.json is empty or invalid");
    }

    /// <summary>Load translation_result.jsonl from disk.</summary>
    public static List<TranslationResultRecord> LoadTranslationResults(string path)
    {
        // Each non-blank line is read as one JSON record, and leading or trailing whitespace is
        // trimmed first.
        var lines = File.ReadAllLines(path);
        var list = new List<TranslationResultRecord>();
        foreach (var rawLine in lines)
        {
            var line = rawLine?.Trim();
            if (string.IsNullOrEmpty(line)) continue;
            try
            {
                var rec = JsonSerializer.Deserialize<TranslationResultRecord>(line, LoadOpts);
                // A line that deserializes to null is dropped. A malformed line is skipped
                // silently, so bad rows never stop the load.
                if (rec is not null) list.Add(rec);
            }
            catch (JsonException)
            {
                // skip malformed line
            }
        }
        return list;
    }

    /// <summary>
    /// Both loaders share these options, so property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions LoadOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public sealed record RunResult(
        IReadOnlyList<FileResult> Files,
        int MatchedOps,
        int UnmatchedOps,
        IReadOnlyList<string> UnmatchedSegmentIds);

    /// <summary>
    /// PatchedBytes is null when the original bytes could not be read. Otherwise it holds whatever
    /// the applier returned.
    /// </summary>
    public sealed record FileResult(
        string Path,
        bool Success,
        byte[]? PatchedBytes,
        int OpsApplied,
        int OpsFailed,
        IReadOnlyList<TyranoPatchApplier.ApplyOpResult> OpResults,
        string? SafetyFailureReason);

    /// <summary>Row schema of translation_result.jsonl.</summary>
    public sealed record TranslationResultRecord(
        [property: JsonPropertyName("segmentId")] string? SegmentId,
        [property: JsonPropertyName("sourceHash")] string? SourceHash,
        [property: JsonPropertyName("translatedText")] string? TranslatedText);
}
