/*
 * Decides whether a game folder holds an Electron-packaged TyranoScript game and, if so, builds a
 * GameScanResult with archive hashes, scenario files and segment and character totals. Scan checks
 * the folder, looks for an Electron marker file and a resources app.asar, validates and hashes the
 * archive, then reads it through AsarInspector and TyranoScriptScanner. If AsarInspector throws
 * AsarReadException, ScanViaCliFallback lists and extracts the archive with AsarReaderFallback and
 * parses the extracted .ks files from disk. Each failed detection step returns an Unsupported
 * result, while a fallback that cannot help rethrows the original reader error.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using ThaiGameTranslator.Core.Services.GamePatch.Models;

namespace ThaiGameTranslator.Core.Services.GamePatch;

public sealed class GamePatchScanner
{
    /// <summary>Electron common files. Any one of them marks an Electron install.</summary>
    private static readonly string[] ElectronCommonFiles = new[]
    {
        "chrome_100_percent.pak",
        "chrome_200_percent.pak",
        "snapshot_blob.bin",
        "v8_context_snapshot.bin",
        "icudtl.dat",
    };

    /// <summary>
    /// Acceptable relative paths to a TyranoScript app.asar inside a
    /// game folder. Both capitalisations of the resources folder are checked.
    /// </summary>
    private static readonly string[] AppAsarRelativePaths = new[]
    {
        "resources/app.asar",
        "Resources/app.asar",
    };

    private readonly TyranoScriptScanner _tyranoScanner;
    private readonly Action<string>? _logger;

    /// <summary>
    /// Both dependencies are optional: a null scanner is replaced with a new TyranoScriptScanner,
    /// and a null logger turns every log call into a no-op through the null-conditional invokes.
    /// </summary>
    public GamePatchScanner(
        TyranoScriptScanner? tyranoScanner = null,
        Action<string>? logger = null)
    {
        _tyranoScanner = tyranoScanner ?? new TyranoScriptScanner();
        _logger = logger;
    }

    /// <summary>
    /// Convenience overload that scans with the parser's default options.
    /// </summary>
    public GameScanResult Scan(string gameFolder)
        => Scan(gameFolder, KsScenarioParser.ParseOptions.Default);

    public GameScanResult Scan(
        string gameFolder,
        KsScenarioParser.ParseOptions parseOptions)
    {
        if (string.IsNullOrWhiteSpace(gameFolder))
            throw new ArgumentException("gameFolder is required", nameof(gameFolder));
        if (!Directory.Exists(gameFolder))
            throw new DirectoryNotFoundException(
                $"game folder does not exist: {gameFolder}");
        // A caller that passes null explicitly still gets defaults, so
        // parseOptions.TranslateSpeakerNames can be read safely later.
        parseOptions ??= KsScenarioParser.ParseOptions.Default;

        // The folder name labels Unsupported results and becomes the title whenever no better one
        // is detected.
        var gameFolderName = SafeFolderName(gameFolder);
        var normalisedTitle = NormaliseTitle(gameFolderName);

        if (!LooksLikeElectronInstall(gameFolder))
        {
            return GameScanResult.Unsupported(gameFolderName, normalisedTitle);
        }

        // LooksLikeElectronInstall already required an app.asar, so this lookup is only expected
        // to miss if the file disappears between the two calls.
        var asarPath = FindAppAsar(gameFolder);
        if (asarPath is null)
        {
            return GameScanResult.Unsupported(gameFolderName, normalisedTitle);
        }

        // This runs outside the try below, so any exception it throws leaves Scan directly instead
        // of triggering the fallback.
        AsarInspector.ValidateFile(asarPath);
        var appAsarHash = HashFile(asarPath);

        // Primary path: full AsarInspector-based scan. If the inspector refuses
        // a particular archive, we fall back to AsarReaderFallback, which
        // lists and extracts the archive so the plain files can be parsed.
        AsarInspector? inspector = null;
        // Only AsarReadException switches to the fallback reader; any other exception from the
        // constructor propagates to the caller.
        try
        {
            inspector = new AsarInspector(asarPath);
        }
        catch (AsarReadException ex)
        {
            _logger?.Invoke(
                $"[asar] primary_reader_failed error={ex.Code}: {ex.Message}");
            return ScanViaCliFallback(asarPath, gameFolder, appAsarHash, parseOptions, ex);
        }
        // Disposes the inspector when Scan returns by any path, including the Unsupported return
        // just below.
        using var ownedInspector = inspector;
        if (!_tyranoScanner.LooksLikeTyranoScript(inspector))
        {
            return GameScanResult.Unsupported(gameFolderName, normalisedTitle);
        }

        var fileListHash = _tyranoScanner.ComputeFileListHash(inspector);
        // DetectTitle returning null falls back to the folder name, and the game key is always
        // derived from whichever title was chosen.
        var title = _tyranoScanner.DetectTitle(inspector) ?? gameFolderName;
        var normalised = NormaliseTitle(title);
        var scenarioFiles = _tyranoScanner.ScanScenarios(inspector, parseOptions);

        // billableChars sums each segment's CharCount, while rawChars sums each whole file's
        // character count, so rawChars also includes markup that is not translated.
        int totalSegs = 0, billableChars = 0, rawChars = 0;
        foreach (var file in scenarioFiles)
        {
            rawChars += file.RawFileCharCount;
            foreach (var seg in file.Segments)
            {
                totalSegs++;
                billableChars += seg.CharCount;
            }
        }

        _logger?.Invoke(
            $"[patch-scan] engine=TyranoScript appAsar=true " +
            $"scenarioFiles={scenarioFiles.Count} segments={totalSegs} " +
            $"billableChars={billableChars} rawChars={rawChars} " +
            $"translateSpeakerNames={parseOptions.TranslateSpeakerNames} " +
            $"appAsarHash={appAsarHash[..10]}…");

        return new GameScanResult(
            PatchModeSupported: true,
            Engine: "TyranoScript",
            Runtime: "Electron",
            DetectedTitle: title,
            GameKey: normalised,
            AppAsarHash: appAsarHash,
            FileListHash: fileListHash,
            ParserVersion: "tyrano-ks-v3",
            ScenarioFileCount: scenarioFiles.Count,
            TranslatableSegmentCount: totalSegs,
            TotalSourceChars: billableChars,
            ScenarioFiles: scenarioFiles,
            RawFileCharsTotal: rawChars);
    }

    /// <summary>
    /// Requires both an app.asar and at least one Electron marker file directly in the game folder.
    /// Any exception, such as an access error while probing, is treated as "not Electron" rather
    /// than being raised.
    /// </summary>
    public bool LooksLikeElectronInstall(string gameFolder)
    {
        try
        {
            if (!Directory.Exists(gameFolder)) return false;
            if (FindAppAsar(gameFolder) == null) return false;
            foreach (var marker in ElectronCommonFiles)
            {
                if (File.Exists(Path.Combine(gameFolder, marker))) return true;
            }
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The lowercase path is probed first and the first existing file wins. On a case-insensitive
    /// file system the first probe matches either spelling.
    /// </summary>
    private static string? FindAppAsar(string gameFolder)
    {
        foreach (var rel in AppAsarRelativePaths)
        {
            var full = Path.Combine(
                gameFolder,
                rel.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(full)) return full;
        }
        return null;
    }

    /// <summary>
    /// Streams the file through SHA-256 without loading it whole and returns 64 lowercase hex
    /// characters. Scan's log lines print only the first 10 of them.
    /// </summary>
    private static string HashFile(string path)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var bytes = sha.ComputeHash(fs);
        var sb = new StringBuilder(64);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// An exception from DirectoryInfo for an unusual path yields the same placeholder that
    /// NormaliseTitle uses for empty input.
    /// </summary>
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
    /// Builds a slug from ASCII letters, digits and underscores, collapsing each run of other
    /// characters into one dash. For example, "My Game: Part 2!" becomes "my-game-part-2". Leading
    /// separators are dropped because a dash is only added once sb already has content. A title
    /// made only of non-ASCII characters, such as Thai text, yields "unknown-game".
    /// </summary>
    private static string NormaliseTitle(string s)
    {
        if (string.IsNullOrEmpty(s)) return "unknown-game";
        var lower = s.ToLowerInvariant();
        var sb = new StringBuilder(System.Math.Min(lower.Length, 128));
        bool lastDash = false;
        foreach (var c in lower)
        {
            bool keep =
                (c >= 'a' && c <= 'z') ||
                (c >= '0' && c <= '9') ||
                c == '_';
            if (keep)
            {
                sb.Append(c);
                lastDash = false;
            }
            else if (!lastDash && sb.Length > 0)
            {
                sb.Append('-');
                lastDash = true;
            }
        }
        // Trailing dashes are trimmed before the 128-character cap is applied.
        var trimmed = sb.ToString().Trim('-');
        return trimmed.Length == 0
            ? "unknown-game"
            : (trimmed.Length > 128 ? trimmed[..128] : trimmed);
    }

    // ------------------------------------------------------------
    //  Fallback: extract via AsarReaderFallback then parse plain files
    // ------------------------------------------------------------

    private GameScanResult ScanViaCliFallback(
        string asarPath,
        string gameFolder,
        string appAsarHash,
        KsScenarioParser.ParseOptions parseOptions,
        AsarReadException primaryError)
    {
        var fallback = new AsarReaderFallback(_logger);
        var listing = fallback.TryListFiles(asarPath);
        // A failed or empty listing gives nothing to parse, so the original inspector error is
        // rethrown instead of a new one.
        if (!listing.Success || listing.Files.Count == 0)
        {
            // The fallback path can't help either. Re-throw the primary error
            // so the caller's UX surfaces the original diagnostic.
            throw primaryError;
        }

        // Computed from the listing rather than an inspector, because no AsarInspector exists on
        // this path.
        var fileListHash = ComputeFileListHashFromEntries(listing.Files);
        _logger?.Invoke($"[patch-scan] appAsarHash={appAsarHash}");
        _logger?.Invoke($"[patch-scan] fileListHash={fileListHash} " +
                        $"fileCount={listing.Files.Count}");

        // Pre-filter to ks scenarios, sorted by path.
        var ksCandidates = listing.Files
            .Where(e => AsarPathNormalizer.IsTyranoScenarioKs(e.Path))
            .Select(e => e.Path)
            .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
            .ToList();

        // The archive is readable but contains no TyranoScript scenario, so extraction is skipped
        // and the primary error is surfaced.
        if (ksCandidates.Count == 0)
        {
            // ASAR readable but the file set doesn't look like a TyranoScript
            // game. Surface the original primary error rather than a
            // spurious success.
            _logger?.Invoke("[patch-scan] fallback_engine_unknown reason=no_scenario_ks_in_listing");
            throw primaryError;
        }

        // Extraction comes only after the cheap listing checks pass. A failed extraction throws
        // before the try below, so Cleanup is not called for it.
        var extract = fallback.ExtractToTemp(asarPath, gameFolder);
        if (!extract.Success || string.IsNullOrEmpty(extract.ExtractDir))
        {
            throw primaryError;
        }

        // The finally block removes the extracted folder on both the success return and any
        // exception thrown while parsing.
        try
        {
            _logger?.Invoke($"[patch-scan] ks_files_to_parse={ksCandidates.Count}");
            var files = new System.Collections.Generic.List<ScannedScenarioFile>(ksCandidates.Count);
            int totalSegs = 0, billableChars = 0, rawChars = 0;

            foreach (var rel in ksCandidates)
            {
                var diskPath = Path.Combine(
                    extract.ExtractDir,
                    rel.Replace('/', Path.DirectorySeparatorChar));
                // Files that are missing or unreadable are logged and skipped rather than failing
                // the scan, so ScenarioFileCount can be lower than ksCandidates.Count.
                if (!File.Exists(diskPath))
                {
                    _logger?.Invoke($"[patch-scan] ks_file={rel} missing_in_extract");
                    continue;
                }
                byte[] rawBytes;
                try { rawBytes = File.ReadAllBytes(diskPath); }
                catch (Exception ex)
                {
                    _logger?.Invoke($"[patch-scan] ks_file={rel} read_failed err={ex.GetType().Name}");
                    continue;
                }
                string text;
                // The UTF-8 byte order mark is stripped so it is not counted as a character. For
                // example, a 10-byte file made of a BOM and 7 ASCII bytes gives text.Length 7.
                if (rawBytes.Length >= 3
                    && rawBytes[0] == 0xEF && rawBytes[1] == 0xBB && rawBytes[2] == 0xBF)
                {
                    text = Encoding.UTF8.GetString(rawBytes, 3, rawBytes.Length - 3);
                }
                else
                {
                    text = Encoding.UTF8.GetString(rawBytes);
                }
                // The parser receives the raw bytes, BOM included. The decoded text is used only
                // for the character counts.
                var segs = KsScenarioParser.Parse(rel, rawBytes, parseOptions);
                rawChars += text.Length;
                totalSegs += segs.Count;
                foreach (var seg in segs) billableChars += seg.CharCount;

                _logger?.Invoke(
                    $"[patch-scan] ks_file={rel} chars={text.Length} segments={segs.Count}");

                // This per-file hash covers the raw bytes as read, including any BOM.
                string fileHash;
                using (var sha = SHA256.Create())
                {
                    var bytes = sha.ComputeHash(rawBytes);
                    var sb = new StringBuilder(64);
                    foreach (var b in bytes) sb.Append(b.ToString("x2"));
                    fileHash = sb.ToString();
                }
                files.Add(new ScannedScenarioFile(rel, fileHash, segs, text.Length));
            }

            // The title comes from the string "name" property in the extracted package.json. Parse
            // or read errors are swallowed, and the folder name is used instead.
            string? title = null;
            try
            {
                var pkgPath = Path.Combine(extract.ExtractDir, "package.json");
                if (File.Exists(pkgPath))
                {
                    using var pkg = System.Text.Json.JsonDocument.Parse(File.ReadAllText(pkgPath));
                    if (pkg.RootElement.TryGetProperty("name", out var nameEl)
                        && nameEl.ValueKind == System.Text.Json.JsonValueKind.String)
                        title = nameEl.GetString();
                }
            }
            catch { /* best-effort only */ }
            // An empty "name" string is kept as the title, and NormaliseTitle then turns it into
            // "unknown-game" for the game key.
            if (title is null) title = SafeFolderName(gameFolder);

            _logger?.Invoke($"[patch-scan] engine=TyranoScript appAsar=true mode=fallback_extract " +
                            $"scenarioFiles={files.Count} segments={totalSegs} " +
                            $"billableChars={billableChars} rawChars={rawChars} " +
                            $"translateSpeakerNames={parseOptions.TranslateSpeakerNames} " +
                            $"appAsarHash={appAsarHash[..10]}…");

            // The distinct ParserVersion value lets results from this path be told apart from the
            // inspector path's "tyrano-ks-v3".
            return new GameScanResult(
                PatchModeSupported: true,
                Engine: "TyranoScript",
                Runtime: "Electron",
                DetectedTitle: title,
                GameKey: NormaliseTitle(title),
                AppAsarHash: appAsarHash,
                FileListHash: fileListHash,
                ParserVersion: "tyrano-ks-v3-fallback",
                ScenarioFileCount: files.Count,
                TranslatableSegmentCount: totalSegs,
                TotalSourceChars: billableChars,
                ScenarioFiles: files,
                RawFileCharsTotal: rawChars);
        }
        finally
        {
            fallback.Cleanup(extract.ExtractDir);
        }
    }

    /// <summary>
    /// Normalizes each path, drops empty ones, removes duplicates and sorts ordinally, so listing
    /// order does not affect the hash. For example, entries b.ks, a.js and b.ks hash the UTF-8
    /// string "a.js\nb.ks".
    /// </summary>
    private static string ComputeFileListHashFromEntries(
        System.Collections.Generic.IReadOnlyList<AsarFileEntry> entries)
    {
        var paths = entries
            .Select(e => AsarPathNormalizer.Normalize(e.Path))
            .Where(p => !string.IsNullOrEmpty(p))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(p => p, StringComparer.Ordinal)
            .ToList();
        var joined = string.Join("\n", paths);
        using var sha = SHA256.Create();
        var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(joined));
        var sb = new StringBuilder(64);
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
