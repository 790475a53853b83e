/*
 * Immutable records holding a game scan's output: per-file hash and segments, plus a whole-game
 * result with engine details, hashes and totals.
 */
using SysFile = System.IO.File;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ThaiGameTranslator.Core.Services.GamePatch.Models;

public sealed record AsarFileEntry(string Path, long Size, long Offset);

public sealed record ScannedScenarioFile(
    string Path,
    string FileHash,
    IReadOnlyList<ScanSegment> Segments,
    int RawFileCharCount = 0);

public sealed record GameScanResult(
    bool PatchModeSupported,
    string Engine,
    string Runtime,
    string DetectedTitle,
    string GameKey,
    string AppAsarHash,
    string FileListHash,
    string ParserVersion,
    int ScenarioFileCount,
    int TranslatableSegmentCount,
    int TotalSourceChars,
    IReadOnlyList<ScannedScenarioFile> ScenarioFiles,
    int RawFileCharsTotal = 0)
{
    /// <summary>
    /// Builds the result for a game patch mode can't handle: only title and key are kept, engine
    /// and runtime read Unknown, hashes and parser version are empty, every count is zero and the
    /// file list is empty.
    /// </summary>
    public static GameScanResult Unsupported(string detectedTitle, string gameKey) =>
        new(
            false,
            "Unknown",
            "Unknown",
            detectedTitle,
            gameKey,
            string.Empty,
            string.Empty,
            string.Empty,
            0,
            0,
            0,
            new List<ScannedScenarioFile>());
}
