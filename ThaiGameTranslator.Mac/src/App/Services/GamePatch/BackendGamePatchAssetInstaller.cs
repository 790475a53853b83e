/*
 * Downloads the replacement assets a backend bundle lists and checks each one against its declared
 * byte count and SHA-256. It then either writes them into a temp staging folder or applies them to
 * a game folder. Installing first requires one of the bundle's expected executables to sit at the
 * top of the game folder. Each entry is then kept as a local copy under .thaigamepatch/assets and
 * either overwrites a same-sized entry inside an FPAC archive in place or writes a file under the
 * game folder. Before each change the prior bytes are saved and an AppliedBackup is appended to a
 * shared list, which an exception replays in reverse. After all entries succeed, a JSON manifest
 * is written beside the local copies.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using ThaiGameTranslator.Api.Models;
using ThaiGameTranslator.Api.Services;

namespace ThaiGameTranslator.App.Services.GamePatch;

/// <summary>
/// Backend-delivered replacement assets for game patch installs.  A bundle can either be staged
/// into a temporary folder as-is, or installed into the game folder: binary FPAC entries and plain
/// file copies are applied with rollback and a small local manifest.
/// </summary>
public sealed class BackendGamePatchAssetInstaller
{
    /// <summary>
    /// Used only to fetch each entry's raw bytes by its download URL; the constructor rejects null.
    /// </summary>
    private readonly ThaiTranslatorApiClient _apiClient;
    /// <summary>
    /// Optional progress sink; every log call is null-conditional, so leaving it out only silences
    /// the messages.
    /// </summary>
    private readonly Action<string>? _logger;

    public BackendGamePatchAssetInstaller(
        ThaiTranslatorApiClient apiClient,
        Action<string>? logger = null)
    {
        _apiClient = apiClient ?? throw new ArgumentNullException(nameof(apiClient));
        _logger = logger;
    }

    /// <summary>
    /// False for a null bundle or a null or empty Entries list, which makes StageEngineBundleAsync
    /// return null and InstallAsync succeed with zero counts.
    /// </summary>
    public static bool HasInstallableAssets(GamePatchBackendAssetBundleDto? assets)
    {
        var entries = assets?.Entries;
        return entries is { Count: > 0 };
    }

    /// <summary>FDK bundle — use backend-populated <c>engine: falcom-fdk</c>, <c>runtime: FPAC</c> or FPAC entry install modes.</summary>
    public static bool IsFalcomFdkBundle(GamePatchBackendAssetBundleDto? assets)
    {
        if (assets is null) return false;
        if (string.Equals(assets.Engine, "falcom-fdk", StringComparison.OrdinalIgnoreCase))
            return true;
        if (string.Equals(assets.Runtime, "FPAC", StringComparison.OrdinalIgnoreCase))
            return true;
        // Bundle-level engine and runtime are checked first; otherwise one matching entry is
        // enough. A blank entry install mode normalizes to fpac_entry, so an entry with no mode
        // also makes this true.
        var entries = assets.Entries;
        return entries is { Count: > 0 }
            && entries.Any(e =>
                string.Equals(e.Engine, "falcom-fdk", StringComparison.OrdinalIgnoreCase)
                || IsFpacInstallMode(e.InstallMode));
    }

    /// <summary>
    /// Stage the replacement bundle under <c>TMPDIR/CyvoVik_YurisBundle_&lt;id&gt;/</c>.
    /// Relative paths of the entries are preserved inside the staging folder.
    /// </summary>
    public async Task<string?> StageEngineBundleAsync(
        GamePatchBackendAssetBundleDto assets,
        CancellationToken ct = default)
    {
        if (!HasInstallableAssets(assets)) return null;
        // The folder name takes the first non-null of manifest id, exe name and game key, then
        // passes through SafeName, so "ys x/1" becomes "ys_x_1".
        var bundleName = SafeName(
            assets.AssetManifestId
            ?? assets.MatchedExeName
            ?? assets.GameKey
            ?? "bundle");
        var staging = Path.Combine(Path.GetTempPath(), $"CyvoVik_YurisBundle_{bundleName}");
        try
        {
            // A folder left from an earlier staging run is removed so old files do not mix with
            // the new bundle; a failed delete is ignored and staging continues.
            if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        }
        catch
        {
        }

        Directory.CreateDirectory(staging);
        var stagingFull = Path.GetFullPath(staging);
        var count = 0;
        foreach (var entry in assets.Entries!)
        {
            ct.ThrowIfCancellationRequested();
            // The id only labels errors; count + 1 gives a 1-based fallback such as "asset-3" for
            // the third entry.
            var entryId = string.IsNullOrWhiteSpace(entry.Id) ? $"asset-{count + 1}" : entry.Id!;
            var relative = entry.RelativePath ?? entry.Path ?? entry.FileName ?? entry.Id!;
            if (string.IsNullOrWhiteSpace(relative))
                throw new InvalidOperationException($"asset {entryId} has no relativePath");
            // Backslashes become forward slashes and the path is made absolute, so ".." segments
            // are collapsed before the result is compared with the staging root.
            var dest = Path.GetFullPath(Path.Combine(staging, relative.Replace('\\', '/')));
            if (!dest.StartsWith(stagingFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException($"asset {entryId} relativePath escapes bundle: {relative}");

            if (string.IsNullOrWhiteSpace(entry.DownloadUrl))
                throw new InvalidOperationException($"asset {entryId} has no downloadUrl");
            Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
            // The download happens only after the path checks pass, and ValidateBlob runs before
            // the write, so a mismatched download is never written.
            var bytes = await _apiClient.FetchRawBytesAsync(entry.DownloadUrl!, ct).ConfigureAwait(false);
            ValidateBlob(entry, bytes, entryId);
            await File.WriteAllBytesAsync(dest, bytes, ct).ConfigureAwait(false);
            count++;
        }

        _logger?.Invoke($"[backend-assets] staged yuris bundle entries={count} dir={staging}");
        return staging;
    }

    public async Task<BackendGamePatchAssetInstallResult> InstallAsync(
        string gameFolder,
        GamePatchBackendAssetBundleDto? assets,
        string? patchManifestId = null,
        CancellationToken ct = default)
    {
        // Problems with the folder are returned as a Fail result rather than thrown.
        if (string.IsNullOrWhiteSpace(gameFolder))
            return BackendGamePatchAssetInstallResult.Fail("game folder required");
        if (!Directory.Exists(gameFolder))
            return BackendGamePatchAssetInstallResult.Fail($"game folder not found: {gameFolder}");
        if (!HasInstallableAssets(assets))
            return BackendGamePatchAssetInstallResult.Ok(0, 0, null, null, Array.Empty<BackendGamePatchInstalledAsset>());

        // The executable check runs before any folder is created in the game directory.
        var exeCheck = CheckExecutableMatch(gameFolder, assets!);
        if (!exeCheck.ok)
            return BackendGamePatchAssetInstallResult.Fail(exeCheck.reason);

        // Unlike staging, the caller's patch manifest id is preferred over the matched exe name.
        var safeBundleName = SafeName(assets!.AssetManifestId
                                      ?? patchManifestId
                                      ?? assets.MatchedExeName
                                      ?? "backend-assets");
        var assetRoot = Path.Combine(gameFolder, ".thaigamepatch", "assets", safeBundleName);
        // Each run gets its own backup folder named by the UTC time to the second in
        // yyyyMMdd-HHmmss form.
        var backupRoot = Path.Combine(
            gameFolder,
            ".thaigamepatch",
            "backups",
            "assets",
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
        Directory.CreateDirectory(assetRoot);
        Directory.CreateDirectory(backupRoot);

        var installed = new List<BackendGamePatchInstalledAsset>();
        // Shared with the two Install helpers, which append a record before they modify the game,
        // so RollBack sees every change that was attempted, including one whose write failed.
        var backups = new List<AppliedBackup>();
        // Anonymous records of every download, serialized into the install manifest as they are.
        var downloadedFiles = new List<object>();
        _logger?.Invoke(
            $"[backend-assets] install_start manifestId={assets.AssetManifestId ?? "(none)"} " +
            $"patchManifestId={patchManifestId ?? "(none)"} engine={assets.Engine ?? "(none)"} " +
            $"matchedExe={exeCheck.matchedExe ?? "(none)"} entries={assets.Entries!.Count}");

        try
        {
            foreach (var entry in assets.Entries!)
            {
                ct.ThrowIfCancellationRequested();
                // Every handled entry adds one item to installed, skipped ones too, so
                // installed.Count + 1 is the entry's 1-based position.
                var entryId = string.IsNullOrWhiteSpace(entry.Id) ? $"asset-{installed.Count + 1}" : entry.Id!;
                if (string.IsNullOrWhiteSpace(entry.DownloadUrl))
                    throw new InvalidOperationException($"asset {entryId} has no downloadUrl");

                // The three-digit sequence prefix keeps two entries with the same name apart,
                // giving names such as "001-font.bin" and "002-font.bin".
                var localFile = Path.Combine(assetRoot, $"{installed.Count + 1:000}-{SafeAssetFileName(entry, installed.Count)}");
                var bytes = await _apiClient.FetchRawBytesAsync(entry.DownloadUrl, ct).ConfigureAwait(false);
                ValidateBlob(entry, bytes, entryId);
                await File.WriteAllBytesAsync(localFile, bytes, ct).ConfigureAwait(false);
                downloadedFiles.Add(new { id = entryId, path = localFile, bytes = bytes.Length, sha256 = Sha256Hex(bytes) });

                // A blank mode becomes fpac_entry; modes match case-insensitively and in
                // underscore or hyphen spelling, and the sidecar spellings go through the same
                // FPAC path.
                var mode = NormalizeInstallMode(entry.InstallMode);
                _logger?.Invoke($"[backend-assets] downloaded id={entryId} mode={mode} " +
                                $"bytes={bytes.Length} sha256={Sha256Hex(bytes)}");
                if (IsFpacInstallMode(mode))
                {
                    installed.Add(InstallFpacEntry(gameFolder, entry, entryId, bytes, localFile, backupRoot, backups));
                }
                else if (string.Equals(mode, "copy_file", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(mode, "copy-file", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(mode, "replace_file", StringComparison.OrdinalIgnoreCase)
                         || string.Equals(mode, "replace-file", StringComparison.OrdinalIgnoreCase))
                {
                    installed.Add(InstallCopyFile(gameFolder, entry, entryId, bytes, localFile, backupRoot, backups));
                }
                else
                {
                    // An unknown mode throws, which lands in the catch below and rolls back the
                    // entries already applied in this run.
                    throw new NotSupportedException($"asset {entryId} installMode not supported: {entry.InstallMode ?? "(null)"}");
                }
            }

            // The manifest is written only after every entry succeeded, and it sits in the same
            // folder as the local copies.
            var localManifestPath = Path.Combine(assetRoot, "install-manifest.json");
            var localManifest = new
            {
                timestamp = DateTimeOffset.UtcNow,
                patchManifestId,
                assets,
                matchedExeName = exeCheck.matchedExe,
                gameFolder,
                assetRoot,
                backupRoot,
                downloadedFiles,
                installed
            };
            // The options use web defaults (camelCase names), indentation and relaxed escaping, so
            // non-ASCII text such as Thai stays readable in the file.
            await File.WriteAllTextAsync(localManifestPath,
                JsonSerializer.Serialize(localManifest, ManifestJsonOptions),
                Encoding.UTF8,
                ct).ConfigureAwait(false);

            _logger?.Invoke($"[backend-assets] install_done installed={installed.Count(x => !x.Skipped)} " +
                            $"skipped={installed.Count(x => x.Skipped)} manifest={localManifestPath}");
            return BackendGamePatchAssetInstallResult.Ok(
                installed.Count(x => !x.Skipped),
                installed.Count(x => x.Skipped),
                backupRoot,
                localManifestPath,
                installed);
        }
        catch (Exception ex)
        {
            _logger?.Invoke($"[backend-assets] install_failed err={ex.GetType().Name}: {ex.Message}");
            // An empty list means every recorded change that had something to restore was
            // restored.
            var rolled = RollBack(backups);
            if (rolled.Count > 0)
            {
                _logger?.Invoke($"[backend-assets] rollback_failed count={rolled.Count} " +
                                $"first={rolled[0]}");
            }
            // backupRoot is still returned so the saved originals can be found after a failure.
            return BackendGamePatchAssetInstallResult.Fail(
                rolled.Count == 0 ? ex.Message : $"{ex.Message} (rollback errors: {rolled.Count})",
                backupRoot);
        }
    }

    /// <summary>
    /// Writes the replacement over an entry's bytes inside the archive; offsets and the directory
    /// are never changed, so the replacement must be exactly the entry's size.
    /// </summary>
    private BackendGamePatchInstalledAsset InstallFpacEntry(
        string gameFolder,
        GamePatchBackendAssetEntryDto spec,
        string entryId,
        byte[] bytes,
        string localFile,
        string backupRoot,
        List<AppliedBackup> backups)
    {
        if (string.IsNullOrWhiteSpace(spec.Archive))
            throw new InvalidOperationException($"asset {entryId} archive required for FPAC entry install");
        if (string.IsNullOrWhiteSpace(spec.Entry))
            throw new InvalidOperationException($"asset {entryId} entry required for FPAC entry install");

        var archivePath = ResolveArchivePath(gameFolder, spec.Archive!);
        if (!File.Exists(archivePath))
            throw new FileNotFoundException($"game archive not found for asset {entryId}", archivePath);

        var entry = FindFpacEntry(archivePath, spec.Entry!);
        if (entry is null)
            throw new InvalidOperationException($"FPAC entry not found: {spec.Entry} in {spec.Archive}");
        // For example, a 4096-byte download fits a 4096-byte entry, while 4100 bytes is rejected
        // before the archive is opened for writing.
        if (bytes.Length != entry.Size)
            throw new InvalidOperationException(
                $"asset {entryId} size mismatch: {bytes.Length} bytes, FPAC entry expects {entry.Size}");

        var before = ReadFpacEntry(archivePath, entry);
        var replacementSha = Sha256Hex(bytes);
        // Identical content is reported as Skipped with no backup, so repeating an install adds no
        // backups and counts nothing as applied.
        if (string.Equals(Sha256Hex(before), replacementSha, StringComparison.OrdinalIgnoreCase))
        {
            _logger?.Invoke($"[backend-assets] already_installed id={entryId} archive={spec.Archive} entry={spec.Entry}");
            return new BackendGamePatchInstalledAsset(
                entryId,
                "fpac_entry",
                archivePath,
                spec.Entry,
                localFile,
                null,
                bytes.Length,
                replacementSha,
                Skipped: true);
        }

        // Backup name is built from the sanitized archive and entry names plus ".before".
        var backupPath = Path.Combine(
            backupRoot,
            "fpac",
            $"{SafeName(spec.Archive!)}__{SafeName(spec.Entry!)}.before");
        Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
        File.WriteAllBytes(backupPath, before);
        // The record is added before the write so that a failed write is still rolled back; the
        // offset and size let RollBack rewrite exactly the same byte range.
        backups.Add(new AppliedBackup("fpac_entry", archivePath, backupPath, entry.Offset, entry.Size, CreatedNew: false));

        WriteFpacEntry(archivePath, entry, bytes);
        // Reads the range back and compares hashes; a mismatch throws, and the rollback then
        // writes the saved bytes back.
        var verify = ReadFpacEntry(archivePath, entry);
        if (!string.Equals(Sha256Hex(verify), replacementSha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"asset {entryId} write verification failed");

        _logger?.Invoke($"[backend-assets] applied id={entryId} mode=fpac_entry archive={spec.Archive} " +
                        $"entry={spec.Entry} backup={backupPath}");
        return new BackendGamePatchInstalledAsset(
            entryId,
            "fpac_entry",
            archivePath,
            spec.Entry,
            localFile,
            backupPath,
            bytes.Length,
            replacementSha,
            Skipped: false);
    }

    /// <summary>
    /// Writes a whole file under the game folder, backing up an existing file first or recording
    /// that the file is new.
    /// </summary>
    private BackendGamePatchInstalledAsset InstallCopyFile(
        string gameFolder,
        GamePatchBackendAssetEntryDto spec,
        string entryId,
        byte[] bytes,
        string localFile,
        string backupRoot,
        List<AppliedBackup> backups)
    {
        // The target comes from RelativePath, then Path, then Archive, trimmed.
        var relativePath = FirstNonBlank(spec.RelativePath, spec.Path, spec.Archive);
        if (string.IsNullOrWhiteSpace(relativePath))
            throw new InvalidOperationException($"asset {entryId} relativePath required for copy_file install");

        // Rejects absolute paths and "." or ".." segments, so the target always stays inside the
        // game folder.
        var targetPath = ResolveUnderRoot(gameFolder, relativePath);
        var replacementSha = Sha256Hex(bytes);
        if (File.Exists(targetPath))
        {
            var before = File.ReadAllBytes(targetPath);
            if (string.Equals(Sha256Hex(before), replacementSha, StringComparison.OrdinalIgnoreCase))
            {
                _logger?.Invoke($"[backend-assets] already_installed id={entryId} path={relativePath}");
                return new BackendGamePatchInstalledAsset(
                    entryId,
                    "copy_file",
                    targetPath,
                    null,
                    localFile,
                    null,
                    bytes.Length,
                    replacementSha,
                    Skipped: true);
            }

            // The backup mirrors the relative path with each segment sanitized, for example
            // "data/font 1.bin" becomes files/data/font_1.bin.
            var backupPath = Path.Combine(backupRoot, "files", SafeRelativePathForBackup(relativePath));
            Directory.CreateDirectory(Path.GetDirectoryName(backupPath)!);
            File.WriteAllBytes(backupPath, before);
            backups.Add(new AppliedBackup("copy_file", targetPath, backupPath, 0, before.Length, CreatedNew: false));
        }
        else
        {
            // No backup exists for a new file; CreatedNew tells RollBack to delete it.
            backups.Add(new AppliedBackup("copy_file", targetPath, null, 0, 0, CreatedNew: true));
        }

        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        File.WriteAllBytes(targetPath, bytes);
        var verify = File.ReadAllBytes(targetPath);
        if (!string.Equals(Sha256Hex(verify), replacementSha, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"asset {entryId} file verification failed");

        _logger?.Invoke($"[backend-assets] applied id={entryId} mode=copy_file path={relativePath}");
        return new BackendGamePatchInstalledAsset(
            entryId,
            "copy_file",
            targetPath,
            null,
            localFile,
            backups.LastOrDefault()?.TargetPath == targetPath ? backups.Last().BackupPath : null,
            bytes.Length,
            replacementSha,
            Skipped: false);
    }

    /// <summary>
    /// Expected names come from four bundle fields and are compared by file name only, ignoring
    /// case. If none are given, the check passes and reports the first top-level exe found, or null
    /// if there is none.
    /// </summary>
    private static (bool ok, string reason, string? matchedExe) CheckExecutableMatch(
        string gameFolder,
        GamePatchBackendAssetBundleDto assets)
    {
        var foundExes = Directory.EnumerateFiles(gameFolder, "*.exe", SearchOption.TopDirectoryOnly)
            .Select(Path.GetFileName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x!)
            .ToList();
        var expected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        AddExe(expected, assets.MatchedExeName);
        AddExes(expected, assets.ExeNames);
        AddExes(expected, assets.ExecutableNames);
        if (assets.Entries is not null)
        {
            foreach (var entry in assets.Entries)
                AddExe(expected, entry.ExeName);
        }

        if (expected.Count == 0)
            return (true, "ok", foundExes.FirstOrDefault());

        // Returns the folder's own spelling, so expecting "game.exe" against a folder holding
        // "Game.EXE" reports "Game.EXE".
        var matched = foundExes.FirstOrDefault(expected.Contains);
        if (matched is not null)
            return (true, "ok", matched);

        return (
            false,
            $"backend asset bundle does not match this game folder. expected exe=[{string.Join(", ", expected)}], found=[{string.Join(", ", foundExes)}]",
            null);
    }

    private static void AddExe(HashSet<string> set, string? value)
    {
        // The value is trimmed and cut to its file name, so "bin/ed9.exe" is stored as "ed9.exe".
        if (!string.IsNullOrWhiteSpace(value)) set.Add(Path.GetFileName(value.Trim()));
    }

    private static void AddExes(HashSet<string> set, IEnumerable<string>? values)
    {
        if (values is null) return;
        foreach (var value in values) AddExe(set, value);
    }

    /// <summary>
    /// Both checks are optional: a null or negative Bytes skips the size check and a blank Sha256
    /// skips the hash check. The hash must be 64 characters and is compared with the computed
    /// lowercase hex, ignoring case.
    /// </summary>
    private static void ValidateBlob(
        GamePatchBackendAssetEntryDto entry,
        byte[] bytes,
        string entryId)
    {
        if (entry.Bytes is { } expectedBytes
            && expectedBytes >= 0
            && bytes.Length != expectedBytes)
        {
            throw new InvalidOperationException(
                $"asset {entryId} bytes mismatch: expected={expectedBytes} actual={bytes.Length}");
        }

        if (!string.IsNullOrWhiteSpace(entry.Sha256))
        {
            var expectedHash = entry.Sha256!.Trim();
            if (expectedHash.Length != 64)
            {
                throw new InvalidOperationException(
                    $"asset {entryId} sha256 must be 64 hex characters");
            }
            var actualHash = Sha256Hex(bytes);
            if (!string.Equals(expectedHash, actualHash, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"asset {entryId} sha256 mismatch: expected={expectedHash} actual={actualHash}");
            }
        }
    }

    /// <summary>
    /// Walks the records newest first, so when two entries changed the same target the oldest
    /// backup (the state before this run) is written last. Each record has its own try, so one
    /// failure does not stop the rest, and the messages are returned.
    /// </summary>
    private static List<string> RollBack(List<AppliedBackup> backups)
    {
        var errors = new List<string>();
        for (var i = backups.Count - 1; i >= 0; i--)
        {
            var item = backups[i];
            try
            {
                if (item.Mode == "fpac_entry")
                {
                    // A record whose backup file is missing is passed over without an error.
                    if (string.IsNullOrWhiteSpace(item.BackupPath) || !File.Exists(item.BackupPath)) continue;
                    var old = File.ReadAllBytes(item.BackupPath);
                    // Only the offset and size matter to WriteFpacEntry, so the index and name
                    // here are placeholders.
                    var entry = new FpacEntry(-1, string.Empty, item.Offset, item.Size);
                    WriteFpacEntry(item.TargetPath, entry, old);
                }
                else if (item.Mode == "copy_file")
                {
                    if (item.CreatedNew)
                    {
                        if (File.Exists(item.TargetPath)) File.Delete(item.TargetPath);
                    }
                    else if (!string.IsNullOrWhiteSpace(item.BackupPath) && File.Exists(item.BackupPath))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(item.TargetPath)!);
                        File.Copy(item.BackupPath, item.TargetPath, overwrite: true);
                    }
                }
            }
            catch (Exception ex)
            {
                errors.Add($"{item.TargetPath}: {ex.Message}");
            }
        }

        return errors;
    }

    private static string NormalizeInstallMode(string? value)
    {
        // A missing mode defaults to an FPAC entry install.
        if (string.IsNullOrWhiteSpace(value)) return "fpac_entry";
        return value.Trim();
    }

    private static bool IsFpacInstallMode(string? value)
    {
        var mode = NormalizeInstallMode(value);
        return string.Equals(mode, "fpac_entry", StringComparison.OrdinalIgnoreCase)
               || string.Equals(mode, "fpac-entry", StringComparison.OrdinalIgnoreCase)
               || string.Equals(mode, "fpac_entry_sidecar", StringComparison.OrdinalIgnoreCase)
               || string.Equals(mode, "fpac-entry-sidecar", StringComparison.OrdinalIgnoreCase);
    }

    private static string ResolveArchivePath(string gameFolder, string archive)
    {
        // An archive name containing a separator is taken as a path relative to the game folder.
        if (archive.IndexOfAny(new[] { '/', '\\' }) >= 0)
            return ResolveUnderRoot(gameFolder, archive);

        // A bare archive basename is looked up under pac/steam/ first, then resolved
        // directly under the game folder.
        var steamRooted = Path.Combine(gameFolder, "pac", "steam", archive);
        if (File.Exists(steamRooted)) return steamRooted;
        return ResolveUnderRoot(gameFolder, archive);
    }

    /// <summary>
    /// Accepts only relative paths that stay inside root. For example "data\text.dat" becomes
    /// root/data/text.dat, "a//b" collapses to root/a/b, and "../x" or "/etc/x" throws.
    /// </summary>
    private static string ResolveUnderRoot(string root, string relativePath)
    {
        var normalized = relativePath.Replace('\\', '/').Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            throw new InvalidOperationException("empty relative path");
        if (Path.IsPathRooted(normalized) || normalized.StartsWith("/", StringComparison.Ordinal)
            || normalized.StartsWith("//", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"absolute path not allowed: {relativePath}");
        }

        var parts = normalized.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Any(p => p == "." || p == ".."))
            throw new InvalidOperationException($"path traversal not allowed: {relativePath}");

        var rootFull = Path.GetFullPath(root);
        var full = Path.GetFullPath(Path.Combine(new[] { rootFull }.Concat(parts).ToArray()));
        // The trailing separator stops a root such as /games/foo from accepting /games/foobar/x.
        var prefix = rootFull.EndsWith(Path.DirectorySeparatorChar)
            ? rootFull
            : rootFull + Path.DirectorySeparatorChar;
        if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"path escapes game folder: {relativePath}");
        }

        return full;
    }

    /// <summary>
    /// Reads a 16-byte header starting with ASCII "FPAC" with a little-endian uint32 entry count at
    /// bytes 4 to 8. Then come 32-byte records, each holding uint64 name offset, size and data
    /// offset at bytes 8, 16 and 24. Names are zero-terminated UTF-8, matched case-sensitively in a
    /// linear scan; the first match wins.
    /// </summary>
    private static FpacEntry? FindFpacEntry(string file, string entryName)
    {
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
        Span<byte> header = stackalloc byte[16];
        ReadExactly(fs, header);
        if (Encoding.ASCII.GetString(header[..4]) != "FPAC")
            throw new InvalidDataException($"not an FPAC archive: {file}");
        var count = System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(header[4..8]);
        Span<byte> record = stackalloc byte[32];
        for (var i = 0; i < count; i++)
        {
            // Record i starts at 16 + 32 * i, so record 2 begins at byte 80; the 32L keeps the
            // product in long arithmetic.
            fs.Position = 16 + i * 32L;
            ReadExactly(fs, record);
            var nameOffset = ToInt64(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(record.Slice(8, 8)), "name offset");
            var size = ToInt64(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(record.Slice(16, 8)), "entry size");
            var offset = ToInt64(System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(record.Slice(24, 8)), "entry offset");
            // This moves the stream, which is why Position is set again for each record.
            var name = ReadCStringAt(fs, nameOffset);
            if (string.Equals(name, entryName, StringComparison.Ordinal))
                return new FpacEntry(i, name, offset, size);
        }
        return null;
    }

    private static byte[] ReadFpacEntry(string archivePath, FpacEntry entry)
    {
        // The checked cast throws for entries above int.MaxValue bytes instead of wrapping to a
        // negative length.
        var bytes = new byte[checked((int)entry.Size)];
        using var fs = new FileStream(archivePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        fs.Position = entry.Offset;
        ReadExactly(fs, bytes);
        return bytes;
    }

    private static void WriteFpacEntry(string archivePath, FpacEntry entry, byte[] bytes)
    {
        if (bytes.Length != entry.Size)
            throw new InvalidOperationException($"FPAC write size mismatch: bytes={bytes.Length} expected={entry.Size}");
        // Opened with no sharing and flushed to disk before returning, so the verification read
        // and any rollback see the written bytes.
        using var fs = new FileStream(archivePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        fs.Position = entry.Offset;
        fs.Write(bytes, 0, bytes.Length);
        fs.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Stream.Read may return fewer bytes than asked, so it loops; a zero return means the stream
    /// ended early.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> buffer)
    {
        var off = 0;
        while (off < buffer.Length)
        {
            var n = stream.Read(buffer[off..]);
            if (n == 0) throw new EndOfStreamException($"short read: {off}/{buffer.Length}");
            off += n;
        }
    }

    /// <summary>
    /// Reads at most max bytes up to a zero byte, failing on end of file or when no terminator is
    /// found.
    /// </summary>
    private static string ReadCStringAt(FileStream fs, long position, int max = 8192)
    {
        fs.Position = position;
        using var ms = new MemoryStream();
        for (var i = 0; i < max; i++)
        {
            var b = fs.ReadByte();
            if (b < 0) throw new EndOfStreamException($"short FPAC name read at {position + i}");
            if (b == 0) return Encoding.UTF8.GetString(ms.ToArray());
            ms.WriteByte((byte)b);
        }

        throw new InvalidDataException($"unterminated FPAC name at {position}");
    }

    /// <summary>
    /// A uint64 field above long.MaxValue is treated as corrupt data instead of being cast to a
    /// negative offset or size.
    /// </summary>
    private static long ToInt64(ulong value, string label)
    {
        if (value > long.MaxValue) throw new InvalidDataException($"{label} too large: {value}");
        return (long)value;
    }

    /// <summary>
    /// The name comes from FileName, then the file part of RelativePath or Path, then the URL, then
    /// Id, then "asset-N.bin" for the 1-based index.
    /// </summary>
    private static string SafeAssetFileName(GamePatchBackendAssetEntryDto entry, int index)
    {
        var fallback = $"asset-{index + 1}.bin";
        var name = FirstNonBlank(
            entry.FileName,
            Path.GetFileName((entry.RelativePath ?? string.Empty).Replace('\\', '/')),
            Path.GetFileName((entry.Path ?? string.Empty).Replace('\\', '/')),
            TryUrlFileName(entry.DownloadUrl),
            entry.Id,
            fallback);
        return SafeName(name!);
    }

    private static string? TryUrlFileName(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        // Query and fragment are dropped first, so a URL ending in /files/font.bin?v=2 yields
        // font.bin.
        var withoutQuery = url.Split('?', '#')[0].Replace('\\', '/');
        return Path.GetFileName(withoutQuery);
    }

    private static string SafeRelativePathForBackup(string relativePath)
    {
        var parts = relativePath.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        return string.Join(Path.DirectorySeparatorChar, parts.Select(SafeName));
    }

    /// <summary>
    /// Characters other than letters, digits, '-', '.' and '_' become underscores and outer
    /// underscores are trimmed, so "my file!" becomes "my_file"; if nothing is left the result is
    /// "asset".
    /// </summary>
    private static string SafeName(string value)
    {
        var safe = new string(value.Select(ch =>
            char.IsLetterOrDigit(ch) || ch == '-' || ch == '.' || ch == '_' ? ch : '_').ToArray()).Trim('_');
        return string.IsNullOrWhiteSpace(safe) ? "asset" : safe;
    }

    /// <summary>
    /// Returns the first value that is not blank, trimmed, or null when all are blank.
    /// </summary>
    private static string? FirstNonBlank(params string?[] values)
        => values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v))?.Trim();

    /// <summary>
    /// Lowercase 64-character hex, the same form used in logs, the manifest and the comparisons.
    /// </summary>
    private static string Sha256Hex(byte[] bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    private static readonly JsonSerializerOptions ManifestJsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    private sealed record FpacEntry(int Index, string Name, long Offset, long Size);
    /// <summary>
    /// Mode selects the restore path; Offset and Size are used only for FPAC entries, and
    /// CreatedNew means the file is deleted instead of restored.
    /// </summary>
    private sealed record AppliedBackup(string Mode, string TargetPath, string? BackupPath, long Offset, long Size, bool CreatedNew);
}
