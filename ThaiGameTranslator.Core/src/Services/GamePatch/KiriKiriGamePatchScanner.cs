/*
 * Detects whether a folder is shaped like a KiriKiri game and, when loose .ks scripts sit under a
 * fixed set of scenario roots, reads and parses each one with KiriKiriKagLineParser and totals its
 * segments and characters. Scan is the main path. It validates the folder, gathers XP3 archives,
 * .ks and .tjs files, then returns one of three results: unsupported shape, OCR fallback when no
 * loose scripts exist, or a full result with per-file SHA-256 hashes. A folder fingerprint hashes
 * the sorted archive and script paths with their sizes, and the game key is a lower-case slug of
 * the folder name. Most file-system errors become empty lists, placeholders, false or null; Scan
 * throws only for a blank or missing folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Recognises a KiriKiri-shaped game folder (`*.xp3` archives + optional
/// loose `scenario/*.ks` files). When loose `.ks` files are present they
/// are parsed with <see cref="KiriKiriKagLineParser"/> and returned for
/// fingerprinting. Encrypted or baked XP3 payloads are still reported
/// so the pipeline can decide whether OCR fallback applies; the scanner
/// never extracts XP3.
/// </summary>
public sealed class KiriKiriGamePatchScanner
{
    /// <summary>
    /// Every use is null-conditional, so a null logger simply silences output.
    /// </summary>
    private readonly Action<string>? _logger;

    /// <summary>
    /// Known scenario root folders, relative to the game folder, that are
    /// searched for loose <c>.ks</c> files.
    /// </summary>
    private static readonly string[] s_ScenarioSearchRoots =
    {
        "scenario",
        Path.Combine("data", "scenario"),
        Path.Combine("data", "scenarios"),
        "Scenario"
    };

    /// <summary>
    /// Construct a scanner. The optional <paramref name="logger"/> takes
    /// one human-readable line per scan event; pass <c>null</c> in tests
    /// when no log output is needed.
    /// </summary>
    public KiriKiriGamePatchScanner(Action<string>? logger = null)
    {
        _logger = logger;
    }

    /// <summary>
    /// Probe whether the folder looks like a KiriKiri game: at least two of
    /// a top-level XP3 archive, <c>Config.tjs</c> / <c>startup.tjs</c>, a
    /// scenario folder and a <c>system</c> folder must be present.
    /// </summary>
    public bool LooksLikeKiriKiri(string gameFolder)
    {
        try
        {
            // A blank or missing path gives false rather than an exception.
            if (string.IsNullOrWhiteSpace(gameFolder) || !Directory.Exists(gameFolder))
                return false;
            // Only archives directly in the folder count; nested XP3 files add nothing to the
            // score.
            bool hasXp3 = Directory
                .EnumerateFiles(gameFolder, "*.xp3", SearchOption.TopDirectoryOnly)
                .Any();
            bool hasConfig = File.Exists(Path.Combine(gameFolder, "Config.tjs"))
                || File.Exists(Path.Combine(gameFolder, "startup.tjs"));
            // Only the scenario and data/scenario roots score here; data/scenarios and Scenario
            // from the search list do not.
            bool hasScenarioRoot =
                Directory.Exists(Path.Combine(gameFolder, "scenario"))
                || Directory.Exists(Path.Combine(gameFolder, "data", "scenario"));
            bool hasSystemTjs = Directory.Exists(Path.Combine(gameFolder, "system"));

            int shapeScore = 0;
            if (hasXp3)
                shapeScore++;
            if (hasConfig)
                shapeScore++;
            if (hasScenarioRoot)
                shapeScore++;
            if (hasSystemTjs)
                shapeScore++;

            // Example: one top-level .xp3 plus a system folder scores 2, so true; a lone XP3
            // scores 1, so false.
            return shapeScore >= 2;
        }
        catch
        {
            // Any I/O or permission exception while probing is reported as not KiriKiri.
            return false;
        }
    }

    /// <summary>
    /// Returns true when <paramref name="gameFolder"/> contains loose
    /// <c>.ks</c> scenario files, false when none were found (e.g. XP3-only
    /// bake), and <c>null</c> when the folder is missing or could not be read.
    /// </summary>
    public static bool? HasLooseKsScripts(string gameFolder)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(gameFolder) || !Directory.Exists(gameFolder))
                return null;
            // Roots are tried in list order, and the first root holding any .ks file ends the
            // search with true.
            foreach (string root in s_ScenarioSearchRoots)
            {
                string scenarioDir = Path.Combine(gameFolder, root);
                if (!Directory.Exists(scenarioDir))
                    continue;
                try
                {
                    if (Directory
                        .EnumerateFiles(scenarioDir, "*.ks", SearchOption.AllDirectories)
                        .Any())
                    {
                        return true;
                    }
                }
                catch
                {
                    // A failure enumerating one root makes the whole answer null, even if a later
                    // root would have held scripts.
                    return null;
                }
            }
            // Reached when every existing root was enumerated without a match, including when none
            // of the roots exist.
            return false;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Convenience overload that parses with the parser's default options.
    /// </summary>
    public KiriKiriScanResult Scan(string gameFolder)
        => Scan(gameFolder, KiriKiriKagLineParser.ParseOptions.Default);

    public KiriKiriScanResult Scan(string gameFolder, KiriKiriKagLineParser.ParseOptions parseOptions)
    {
        if (string.IsNullOrWhiteSpace(gameFolder))
            throw new ArgumentException("gameFolder is required", nameof(gameFolder));
        if (!Directory.Exists(gameFolder))
            throw new DirectoryNotFoundException("game folder does not exist: " + gameFolder);
        // A null options argument is replaced, so the parser always receives options.
        parseOptions ??= KiriKiriKagLineParser.ParseOptions.Default;

        // The title is the folder's last path segment, or "unknown-game" if DirectoryInfo throws.
        string detectedTitle = SafeFolderName(gameFolder);
        var xp3Archives = SafeEnumerateFiles(gameFolder, "*.xp3", SearchOption.TopDirectoryOnly);

        var looseKsFiles = new List<string>();
        foreach (string root in s_ScenarioSearchRoots)
        {
            string scenarioDir = Path.Combine(gameFolder, root);
            if (Directory.Exists(scenarioDir))
                looseKsFiles.AddRange(SafeEnumerateFiles(scenarioDir, "*.ks", SearchOption.AllDirectories));
        }
        // The roots can resolve to the same directory on a case-insensitive file system (scenario
        // and Scenario), so paths differing only by case are merged. They are then sorted so file
        // order and totals stay stable between runs.
        looseKsFiles = looseKsFiles.Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Counted recursively, but only the count reaches the result.
        var tjsFiles = SafeEnumerateFiles(gameFolder, "*.tjs", SearchOption.AllDirectories);
        bool hasConfigTjs = File.Exists(Path.Combine(gameFolder, "Config.tjs"));
        bool hasStartupTjs = File.Exists(Path.Combine(gameFolder, "startup.tjs"));

        // Looser than LooksLikeKiriKiri: any single signal passes. A folder with only a system
        // directory passes here even though it scores 1 there.
        bool looksLikeKiriKiri = xp3Archives.Count > 0
            || hasConfigTjs
            || hasStartupTjs
            || Directory.Exists(Path.Combine(gameFolder, "scenario"))
            || Directory.Exists(Path.Combine(gameFolder, "system"));

        if (!looksLikeKiriKiri)
        {
            _logger?.Invoke($"[kirikiri-scan] folder={gameFolder} not_kirikiri_shape");
            // The unsupported result carries zero counts, an empty hash and an empty parser
            // version, and does not request OCR fallback.
            return KiriKiriScanResult.Unsupported(detectedTitle, gameFolder, "not_kirikiri_shape");
        }

        // With no loose scripts the result asks for OCR fallback, and the fingerprint covers the
        // XP3 list alone.
        if (looseKsFiles.Count == 0)
        {
            _logger?.Invoke(
                $"[kirikiri-scan] folder={gameFolder} xp3={xp3Archives.Count} " +
                $"looseKs=0 tjs={tjsFiles.Count} requires_ocr_fallback=true");
            return new KiriKiriScanResult(
                PatchModeSupported: false,
                RequiresOcrFallback: true,
                DetectedTitle: detectedTitle,
                GameKey: NormaliseTitle(detectedTitle),
                GameFolder: gameFolder,
                Xp3ArchiveCount: xp3Archives.Count,
                LooseKsCount: 0,
                TjsFileCount: tjsFiles.Count,
                HasConfigTjs: hasConfigTjs,
                HasStartupTjs: hasStartupTjs,
                FileListHash: ComputeFolderFingerprint(xp3Archives, looseKsFiles),
                ParserVersion: "kirikiri-kag-v1",
                TranslatableSegmentCount: 0,
                TotalSourceChars: 0,
                RawFileCharsTotal: 0,
                ScenarioFiles: Array.Empty<ScannedKsFile>(),
                Reason: "encrypted_or_baked_xp3_no_loose_scripts");
        }

        var scenarioFiles = new List<ScannedKsFile>(looseKsFiles.Count);
        int totalSegments = 0;
        int totalBillableChars = 0;
        int totalRawChars = 0;

        foreach (var ksPath in looseKsFiles)
        {
            byte[] bytes;
            try
            {
                // An unreadable script is logged and skipped, so it never appears in
                // ScenarioFiles.
                bytes = File.ReadAllBytes(ksPath);
            }
            catch (Exception ex)
            {
                _logger?.Invoke($"[kirikiri-scan] ks_file={ksPath} read_failed err={ex.GetType().Name}");
                continue;
            }
            // The game-relative, forward-slash path is the file's identity inside its segments and
            // the result.
            string relative = NormaliseRelativePath(gameFolder, ksPath);
            // The decoded text is used only for the raw character count and detected encoding;
            // Parse is handed the raw bytes.
            var decoded = KiriKiriKagLineParser.Decode(bytes);
            var segments = KiriKiriKagLineParser.Parse(relative, bytes, parseOptions);
            // Billable characters are the sum of segment CharCount, while raw characters are the
            // full decoded length. Example: segments of 10 and 15 chars in a 400-char file add 25
            // billable and 400 raw.
            int fileBillable = 0;
            foreach (var seg in segments)
                fileBillable += seg.CharCount;
            totalSegments += segments.Count;
            totalBillableChars += fileBillable;
            totalRawChars += decoded.Text.Length;
            // FileHash covers the raw bytes, so any byte change, even one that decodes to the same
            // text, alters it.
            scenarioFiles.Add(new ScannedKsFile(
                Path: relative,
                FileHash: Sha256Hex(bytes),
                Encoding: decoded.Encoding,
                Segments: segments,
                RawFileCharCount: decoded.Text.Length));
        }

        // LooseKsCount counts parsed files and can be lower than the files found when reads
        // failed, yet the fingerprint still lists every file found.
        var result = new KiriKiriScanResult(
            PatchModeSupported: true,
            RequiresOcrFallback: false,
            DetectedTitle: detectedTitle,
            GameKey: NormaliseTitle(detectedTitle),
            GameFolder: gameFolder,
            Xp3ArchiveCount: xp3Archives.Count,
            LooseKsCount: scenarioFiles.Count,
            TjsFileCount: tjsFiles.Count,
            HasConfigTjs: hasConfigTjs,
            HasStartupTjs: hasStartupTjs,
            FileListHash: ComputeFolderFingerprint(xp3Archives, looseKsFiles),
            ParserVersion: "kirikiri-kag-v1",
            TranslatableSegmentCount: totalSegments,
            TotalSourceChars: totalBillableChars,
            RawFileCharsTotal: totalRawChars,
            ScenarioFiles: scenarioFiles,
            Reason: "ok");

        // Only the first ten hex digits of the fingerprint are logged; Math.Min guards a hash
        // shorter than that.
        _logger?.Invoke(
            $"[kirikiri-scan] folder={gameFolder} xp3={xp3Archives.Count} " +
            $"looseKs={scenarioFiles.Count} tjs={tjsFiles.Count} segments={totalSegments} " +
            $"billableChars={totalBillableChars} rawChars={totalRawChars} " +
            $"fileListHash={result.FileListHash[..Math.Min(10, result.FileListHash.Length)]}…");
        return result;
    }

    /// <summary>
    /// ToList forces enumeration inside the try, so errors raised lazily during iteration are
    /// caught too. Any error yields an empty list for the whole root.
    /// </summary>
    private static List<string> SafeEnumerateFiles(string root, string pattern, SearchOption option)
    {
        try
        {
            return Directory.EnumerateFiles(root, pattern, option).ToList();
        }
        catch
        {
            return new List<string>();
        }
    }

    private static string NormaliseRelativePath(string gameFolder, string absPath)
    {
        try
        {
            // Backslashes become forward slashes so stored paths look the same on every platform.
            return Path.GetRelativePath(gameFolder, absPath).Replace('\\', '/');
        }
        catch
        {
            // If no relative path can be formed, the absolute path is kept, with the same slash
            // conversion.
            return absPath.Replace('\\', '/');
        }
    }

    /// <summary>
    /// Each file contributes a line such as "xp3|path|size" or "ks|path|size", with "?" for a size
    /// that cannot be read. Lines are sorted case-insensitively and hashed as UTF-8. Paths are
    /// absolute, so moving the folder changes the hash, and an edit that keeps a file's size does
    /// not.
    /// </summary>
    private static string ComputeFolderFingerprint(
        IReadOnlyList<string> xp3,
        IReadOnlyList<string> ks)
    {
        var sb = new StringBuilder();
        foreach (var p in xp3.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append("xp3|").Append(p);
            try
            {
                sb.Append('|').Append(new FileInfo(p).Length);
            }
            catch
            {
                sb.Append("|?");
            }
            sb.Append('\n');
        }
        foreach (var p in ks.OrderBy(s => s, StringComparer.OrdinalIgnoreCase))
        {
            sb.Append("ks|").Append(p);
            try
            {
                sb.Append('|').Append(new FileInfo(p).Length);
            }
            catch
            {
                sb.Append("|?");
            }
            sb.Append('\n');
        }
        return Sha256Hex(Encoding.UTF8.GetBytes(sb.ToString()));
    }

    /// <summary>
    /// Produces 64 lower-case hex characters, two per byte of the 32-byte digest.
    /// </summary>
    private static string Sha256Hex(byte[] data)
    {
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(data);
        var sb = new StringBuilder(64);
        foreach (byte b in hash)
            sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    private static string SafeFolderName(string p)
    {
        try
        {
            return new DirectoryInfo(p).Name;
        }
        catch
        {
            return "unknown-game";
        }
    }

    /// <summary>
    /// Builds a slug by lower-casing, keeping a-z, 0-9 and underscore, and collapsing each run of
    /// other characters into one dash. Example: "My Game! 2" yields "my-game-2". Non-ASCII letters
    /// are dropped, so a title made only of them becomes "unknown-game".
    /// </summary>
    private static string NormaliseTitle(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "unknown-game";
        var lowered = s.ToLowerInvariant();
        var sb = new StringBuilder(Math.Min(lowered.Length, 128));
        bool lastWasSep = false;
        foreach (char ch in lowered)
        {
            bool isOk = (ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '_';
            if (isOk)
            {
                sb.Append(ch);
                lastWasSep = false;
            }
            else if (!lastWasSep && sb.Length > 0)
            {
                sb.Append('-');
                lastWasSep = true;
            }
        }
        // The sb.Length check already prevents a leading dash; this trim removes a trailing one.
        var trimmed = sb.ToString().Trim('-');
        if (trimmed.Length == 0)
            return "unknown-game";
        // Keys are capped at 128 characters.
        return trimmed.Length <= 128 ? trimmed : trimmed[..128];
    }

    /// <summary>
    /// One parsed scenario file: its path under the game folder, the
    /// raw bytes hash anchor, the detected encoding, and the ordered
    /// list of scan segments.
    /// </summary>
    public sealed record ScannedKsFile(
        string Path,
        string FileHash,
        KiriKiriKagLineParser.SourceEncoding Encoding,
        IReadOnlyList<ScanSegment> Segments,
        int RawFileCharCount);

    /// <summary>
    /// Aggregate outcome of a single <see cref="Scan(string)"/> pass.
    /// When <see cref="RequiresOcrFallback"/> is true the XP3 payload
    /// is encrypted/baked and no loose scripts were found — callers
    /// should fall back to screenshot OCR.
    /// </summary>
    public sealed record KiriKiriScanResult(
        bool PatchModeSupported,
        bool RequiresOcrFallback,
        string DetectedTitle,
        string GameKey,
        string GameFolder,
        int Xp3ArchiveCount,
        int LooseKsCount,
        int TjsFileCount,
        bool HasConfigTjs,
        bool HasStartupTjs,
        string FileListHash,
        string ParserVersion,
        int TranslatableSegmentCount,
        int TotalSourceChars,
        int RawFileCharsTotal,
        IReadOnlyList<ScannedKsFile> ScenarioFiles,
        string Reason)
    {
        /// <summary>
        /// Shared by the not-KiriKiri path, with the game key slugged the same way as in full
        /// results.
        /// </summary>
        public static KiriKiriScanResult Unsupported(string title, string folder, string reason) => new(
            PatchModeSupported: false,
            RequiresOcrFallback: false,
            DetectedTitle: title,
            GameKey: NormaliseTitle(title),
            GameFolder: folder,
            Xp3ArchiveCount: 0,
            LooseKsCount: 0,
            TjsFileCount: 0,
            HasConfigTjs: false,
            HasStartupTjs: false,
            FileListHash: string.Empty,
            ParserVersion: string.Empty,
            TranslatableSegmentCount: 0,
            TotalSourceChars: 0,
            RawFileCharsTotal: 0,
            ScenarioFiles: Array.Empty<ScannedKsFile>(),
            Reason: reason);
    }
}
