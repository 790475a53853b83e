/*
 * Installs a translation patch into an Electron app.asar and returns a result instead of throwing
 * for most failures. Apply hashes the live archive to score compatibility, backs it up, then reads
 * every entry into memory, runs find/replace operations on each listed file whose SHA-256 matches,
 * and writes a new archive over the original. If the in-process reader rejects the archive format,
 * ApplyViaCli does the same per-file work on a CLI-extracted folder, packs it to a temp file and
 * copies that over the original. Both paths restore the backup when no file was patched or a later
 * step fails, and trim old backups after success.
 */
using System.Security.Cryptography;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// AsarPatchService is the high-level orchestrator. Reads <c>app.asar</c>,
/// parses all matched files, applies TJP <c>find_replace</c> ops, and writes
/// a new app.asar through AsarWriter. Validates compatibility, backs up
/// before touching the archive, and falls back to the backup if anything fails.
///
/// File-level granularity: files whose ops fail are skipped, and the
/// repacked app.asar is written as long as at least one file was patched.
/// If safety is required, the caller can pass
/// <c>RequireExactCompatibility = true</c> to refuse when the live game's
/// <c>app.asar</c> doesn't match the manifest's hash.
/// </summary>
public sealed class AsarPatchService
{
    /// <summary>
    /// Shared collaborators for every call; the backup manager and the restore service work on the
    /// same backup files.
    /// </summary>
    private readonly TyranoPatchApplier _applier;
    private readonly BackupManager _backups;
    private readonly PatchRestoreService _restore;
    private readonly Action<string>? _logger;

    /// <summary>
    /// Any missing collaborator is built here with the same logger; the default restore service is
    /// built from the backup manager already assigned, so backups created and backups restored go
    /// through one instance.
    /// </summary>
    public AsarPatchService(
        TyranoPatchApplier? applier = null,
        BackupManager? backups = null,
        PatchRestoreService? restore = null,
        Action<string>? logger = null)
    {
        _logger = logger;
        _applier = applier ?? new TyranoPatchApplier(logger);
        _backups = backups ?? new BackupManager(logger);
        _restore = restore ?? new PatchRestoreService(_backups, logger);
    }

    /// <summary>
    /// Top-level install pipeline: compatibility check → backup → parse →
    /// apply → repack → write. PRIMARY path uses <see cref="AsarInspector"/> +
    /// <see cref="AsarWriter"/> (in-process). When the primary parser
    /// rejects the archive for a reason other than a tool / IO error,
    /// this method falls back to the <see cref="AsarReaderFallback"/> CLI
    /// bridge (electron_asar_cli).
    ///
    /// onProgress is invoked from this method's thread; implementations
    /// should marshal to UI themselves.
    /// </summary>
    public PatchResult Apply(
        string appAsarPath,
        Models.TjpManifest manifest,
        Models.TjpPatchesDocument patches,
        PatchOptions? options = null,
        Action<PatchProgress>? onProgress = null)
    {
        // These two checks throw rather than return a PatchResult; they run before any file is
        // hashed or copied.
        if (string.IsNullOrWhiteSpace(appAsarPath))
            throw new ArgumentException("appAsarPath required", nameof(appAsarPath));
        if (!File.Exists(appAsarPath))
            throw new FileNotFoundException("app.asar not found", appAsarPath);

        // fileResults collects one entry per patch file and is handed to the CLI path, so both
        // paths report into the same list.
        var opts = options ?? new PatchOptions();
        var fileResults = new List<FileApplyDetail>();

        // ---- 0. Compatibility check (hash + declared score) ----------
        Report(onProgress, "ตรวจสอบความเข้ากันได้กับเกม...", "compatibility check");
        // Hashes the whole archive before the backup; the result is 64 lowercase hex characters,
        // so the ten-character slice in the messages below always has room.
        var liveHash = HashFile(appAsarPath);
        var compatReport = CheckCompatibility(liveHash, manifest);
        // Strict mode rejects any hash difference, even when the declared score would pass the
        // threshold below.
        if (opts.RequireExactCompatibility && !compatReport.ExactMatch)
        {
            return new PatchResult(
                Success: false,
                Message: $"compatibility check failed: {compatReport.Reason} (live={liveHash[..10]}…)",
                BackupPath: null,
                Compatibility: compatReport,
                FileResults: fileResults,
                AutoRestored: false);
        }
        // An exact match scores 100; otherwise the declared score is clamped to 0–99. With the
        // default threshold of 80, a declared 85 passes, a declared 70 fails, and a missing score
        // counts as 0.
        if (compatReport.Score < opts.MinAcceptableCompatibility)
        {
            return new PatchResult(
                Success: false,
                Message: $"compatibility {compatReport.Score} below threshold {opts.MinAcceptableCompatibility}: {compatReport.Reason}",
                BackupPath: null,
                Compatibility: compatReport,
                FileResults: fileResults,
                AutoRestored: false);
        }

        // ---- 1. Backup -----------------------------------------------
        Report(onProgress, "กำลังสำรองไฟล์เดิม...", "backing up original app.asar");
        string backupPath;
        try
        {
            // Nothing in the archive is written before this succeeds; a failed backup returns with
            // BackupPath null and no restore.
            backupPath = _backups.CreateBackup(appAsarPath);
        }
        catch (Exception ex)
        {
            return new PatchResult(false,
                "backup failed: " + ex.Message,
                BackupPath: null,
                Compatibility: compatReport,
                FileResults: fileResults,
                AutoRestored: false);
        }

        // Any exception inside this block, including the rethrown reader errors below, lands in
        // the outer catch, which restores the backup.
        try
        {
            // ---- 2a. Parse + rewrite (PRIMARY) ------------------------
            Report(onProgress, "กำลังแตกไฟล์เกม...", "extracting app.asar");
            List<AsarWriter.FileToPack> rewritten;
            Dictionary<string, int> indexByPath;
            try
            {
                // ToList runs inside the using scope so every entry's bytes are read while the
                // inspector is still open; a lazy sequence would read after disposal.
                using var inspector = new AsarInspector(appAsarPath);
                rewritten = inspector.ListFiles()
                    .Select(e => new AsarWriter.FileToPack(e.Path, inspector.ReadFile(e)))
                    .ToList();
            }
            catch (AsarReadException ex)
            {
                // Tool / IO errors (e.g. the game is locked or the file vanished)
                // surface as normal errors; everything else goes to the fallback bridge.
                if (ex.Code is "file_not_found" or "not_a_file" or "wrong_extension"
                            or "too_small" or "io_error")
                    throw;

                _logger?.Invoke("[patch-asar] primary_repack_failed error=" + ex.GetType().Name + ": " + ex.Message);
                _logger?.Invoke("[patch-asar] fallback_repack=electron_asar_cli start");
                // The fallback takes over the rest of the install with the backup already made;
                // its result is returned directly and none of the steps below run.
                return ApplyViaCli(
                    appAsarPath, manifest, patches, opts, onProgress,
                    backupPath, compatReport, fileResults);
            }

            // ---- 2b. Apply each TJP file (only when primary parsed) ---
            Report(onProgress, "กำลังติดตั้งแพตช์ภาษาไทย...", "applying patch operations");
            // Keys are matched case-insensitively; if two entries differ only in case, the later
            // index wins.
            indexByPath = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < rewritten.Count; i++)
                indexByPath[rewritten[i].Path] = i;

            foreach (var tjpFile in patches.Files)
            {
                if (!indexByPath.TryGetValue(tjpFile.Path, out var idx))
                {
                    // A missing file counts every one of its operations as failed and applies
                    // none.
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, false, 0, tjpFile.Operations.Count, "file not present in asar"));
                    continue;
                }

                var existing = rewritten[idx];
                // The gate hashes the bytes currently in the list, so if the same path appears
                // twice in the patch document, the second entry is checked against the output of
                // the first.
                var origHash = Sha256Hex(existing.Bytes);
                if (!string.Equals(origHash, tjpFile.OriginalFileHash, StringComparison.OrdinalIgnoreCase))
                {
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, false, 0, tjpFile.Operations.Count,
                        $"original_file_hash mismatch (file={origHash[..10]}… expected={tjpFile.OriginalFileHash[..10]}…)"));
                    continue;
                }

                // The applier reports per-operation counts; a file is used only when it reports
                // success and returns bytes, otherwise the original entry stays untouched.
                var apply = _applier.ApplyToFile(existing.Bytes, tjpFile);
                if (!apply.Success || apply.PatchedBytes == null)
                {
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, false, apply.OpsApplied, apply.OpsFailed,
                        apply.SafetyFailureReason ?? "apply failed"));
                    continue;
                }

                // Replacing in place keeps the entry's position, so the repacked archive keeps the
                // original file order.
                rewritten[idx] = new AsarWriter.FileToPack(tjpFile.Path, apply.PatchedBytes);
                fileResults.Add(new FileApplyDetail(tjpFile.Path, true, apply.OpsApplied, apply.OpsFailed, null));
            }

            // Example: three patch files, one hash mismatch and two applied gives patched 2 and
            // failed 1, reported as "installed 2 file(s) (1 skipped)".
            var failed = fileResults.Count(r => !r.Success);
            var patched = fileResults.Count - failed;
            // An empty patch list also reaches this branch. The restore result is not checked
            // here, and AutoRestored is reported true either way.
            if (patched == 0)
            {
                Report(onProgress, "ติดตั้งแพตช์ไม่สำเร็จ — กำลังกู้คืนไฟล์เดิม", "no files patched — restoring");
                _restore.RestoreFrom(appAsarPath, backupPath);
                return new PatchResult(false, "no files were patched successfully — restored backup", backupPath, compatReport, fileResults, AutoRestored: true);
            }

            // ---- 3. Repack + write -------------------------------------
            Report(onProgress, "กำลังแพ็กไฟล์กลับ...", "repacking app.asar");
            // Overwrites the live archive directly; if writing throws, the outer catch restores
            // from the backup.
            AsarWriter.WriteToFile(rewritten, appAsarPath);
            _logger?.Invoke($"[patch-repack] success=true files={rewritten.Count} path={appAsarPath}");
            // Old backups are trimmed only after a successful write, so the backup from this run
            // is still on disk during any restore above.
            _backups.TrimBackups(appAsarPath, opts.KeepBackups);

            Report(onProgress, "ติดตั้งแพตช์สำเร็จ", $"installed patch={manifest.PatchKey} files={patched} failed={failed}");
            return new PatchResult(true, $"installed {patched} file(s) ({failed} skipped)", backupPath, compatReport, fileResults, AutoRestored: false);
        }
        catch (Exception ex)
        {
            Report(onProgress, "ติดตั้งแพตช์ล้มเหลว — กู้คืนไฟล์เดิม", "unexpected: " + ex.GetType().Name + ": " + ex.Message);
            _logger?.Invoke("[patch-repack] success=false error=" + ex.GetType().Name + ": " + ex.Message);
            // AutoRestored mirrors whether the restore actually succeeded, unlike the no-files
            // branch above.
            var restore = _restore.RestoreFrom(appAsarPath, backupPath);
            return new PatchResult(false,
                $"failed mid-apply: {ex.Message} (restored={restore.Success})",
                backupPath, compatReport, fileResults, AutoRestored: restore.Success);
        }
    }

    // ---- CLI bridge fallback (electron_asar_cli) --------------------------

    /// <summary>
    /// Fallback install path used when the primary parser cannot read
    /// the archive. Bridges to the <c>electron_asar_cli</c> tool, performs the
    /// same per-file hash gate + apply as the primary path, then
    /// <c>pack</c>s the result into a temp file and copies it over
    /// <c>appAsarPath</c>.
    ///
    /// The result is tagged in the log as
    /// <c>[patch-repack] ... via=electron_asar_cli</c> so operators can
    /// distinguish in-process from CLI-driven installs.
    /// </summary>
    private PatchResult ApplyViaCli(
        string appAsarPath,
        Models.TjpManifest manifest,
        Models.TjpPatchesDocument patches,
        PatchOptions opts,
        Action<PatchProgress>? onProgress,
        string backupPath,
        CompatibilityReport compat,
        List<FileApplyDetail> fileResults)
    {
        // Checked before extraction; when the tool is missing, the backup is restored even though
        // the archive has not been written yet.
        var cli = new AsarReaderFallback(_logger);
        if (!cli.IsAvailable())
        {
            _logger?.Invoke("[patch-asar] fallback_unavailable tool=electron_asar_cli");
            Report(onProgress, "ติดตั้งแพตช์ล้มเหลว — กู้คืนไฟล์เดิม", "asar CLI unavailable; restoring backup");
            var restore = _restore.RestoreFrom(appAsarPath, backupPath);
            return new PatchResult(false, "ไม่สามารถติดตั้งแพตช์ได้ เพราะเกมนี้ต้องใช้ตัวแพ็ก ASAR แบบ Electron CLI (electron_asar_cli) ที่ยังไม่ได้ติดตั้งบนเครื่อง", backupPath, compat, fileResults, restore.Success);
        }

        // Workspace is two directory levels above app.asar.
        var workspaceDir = Path.GetDirectoryName(Path.GetDirectoryName(appAsarPath))!;
        Report(onProgress, "กำลังแตกไฟล์เกม (asar CLI)...", "extracting app.asar via electron_asar_cli");
        _logger?.Invoke("[patch-asar-cli] extract_start appAsar=" + appAsarPath);
        // A failed extraction returns before the try block, so the finally cleanup below does not
        // run for it.
        var ext = cli.ExtractToTemp(appAsarPath, workspaceDir);
        if (!ext.Success || string.IsNullOrEmpty(ext.ExtractDir))
        {
            _logger?.Invoke("[patch-asar-cli] extract_failed code=" + ext.ErrorCode + " err=" + ext.ErrorMessage);
            var restore = _restore.RestoreFrom(appAsarPath, backupPath);
            return new PatchResult(false, "asar extract failed via CLI: " + ext.ErrorMessage, backupPath, compat, fileResults, restore.Success);
        }
        _logger?.Invoke($"[patch-asar-cli] extract_done files={ext.FileCount}");

        // The finally clause removes the extracted folder on every exit from this block,
        // successful or not.
        try
        {
            Report(onProgress, "กำลังติดตั้งแพตช์ภาษาไทย...", "applying patch operations via CLI");
            _logger?.Invoke($"[patch-asar-cli] apply_operations_start count={patches.Files.Count}");

            // Counts files written back into the extracted tree; the success and failure totals
            // come from fileResults.
            int changedFiles = 0;
            foreach (var tjpFile in patches.Files)
            {
                // Map TJP-style relative path -> extracted absolute path.
                var relUnix = tjpFile.Path.Replace('/', Path.DirectorySeparatorChar);
                // The trailing separator makes the prefix test exact, so a sibling folder whose
                // name starts with the same text, or a path that resolves upward through "..",
                // fails the check.
                var extractRoot = Path.GetFullPath(ext.ExtractDir!).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                var abs = Path.GetFullPath(Path.Combine(ext.ExtractDir!, relUnix));
                if (!abs.StartsWith(extractRoot, StringComparison.OrdinalIgnoreCase))
                {
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, false, 0, tjpFile.Operations.Count, "path outside extracted asar"));
                    continue;
                }
                if (!File.Exists(abs))
                {
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, false, 0, tjpFile.Operations.Count, "file not present in extracted asar"));
                    continue;
                }

                byte[] original;
                // Read errors are recorded against this file only and the loop moves on to the
                // next one.
                try { original = File.ReadAllBytes(abs); }
                catch (Exception ex)
                {
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, false, 0, tjpFile.Operations.Count, "read failed: " + ex.Message));
                    continue;
                }
                var origHash = Sha256Hex(original);
                // Same per-file hash gate as the in-process path, applied to the bytes on disk.
                if (!string.Equals(origHash, tjpFile.OriginalFileHash, StringComparison.OrdinalIgnoreCase))
                {
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, false, 0, tjpFile.Operations.Count,
                        $"original_file_hash mismatch (file={origHash[..10]}… expected={tjpFile.OriginalFileHash[..10]}…)"));
                    continue;
                }

                var apply = _applier.ApplyToFile(original, tjpFile);
                if (!apply.Success || apply.PatchedBytes == null)
                {
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, false, apply.OpsApplied, apply.OpsFailed,
                        apply.SafetyFailureReason ?? "apply failed"));
                    continue;
                }

                try
                {
                    // The patched bytes replace the extracted copy, and the pack step below picks
                    // them up from there.
                    File.WriteAllBytes(abs, apply.PatchedBytes);
                    changedFiles++;
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, true, apply.OpsApplied, apply.OpsFailed, null));
                }
                catch (Exception ex)
                {
                    fileResults.Add(new FileApplyDetail(tjpFile.Path, false, apply.OpsApplied, apply.OpsFailed, "write failed: " + ex.Message));
                }
            }

            _logger?.Invoke($"[patch-asar-cli] apply_operations_done changedFiles={changedFiles}");

            // Write failures are counted as failures, so a file that patched in memory but could
            // not be saved does not count toward patched.
            var failed = fileResults.Count(r => !r.Success);
            var patched = fileResults.Count - failed;
            if (patched == 0)
            {
                _logger?.Invoke("[patch-asar-cli] no_files_patched_restoring");
                Report(onProgress, "ติดตั้งแพตช์ไม่สำเร็จ — กำลังกู้คืนไฟล์เดิม", "no files patched — restoring");
                _restore.RestoreFrom(appAsarPath, backupPath);
                return new PatchResult(false, "no files were patched successfully — restored backup", backupPath, compat, fileResults, AutoRestored: true);
            }

            // ---- Repack via electron_asar_cli into a temp file -----------
            var tempOut = Path.Combine(workspaceDir, ".thaigamepatch", "temp",
                $"app.patched.{Guid.NewGuid():N}.asar");
            Report(onProgress, "กำลังแพ็กไฟล์กลับ...", "repacking via electron_asar_cli");
            _logger?.Invoke("[patch-asar-cli] pack_start input=" + ext.ExtractDir + " output=" + tempOut);
            // Packs the entire extracted tree, including files that were never patched, into the
            // temp file.
            var pack = cli.PackToFile(ext.ExtractDir!, tempOut);
            if (!pack.Success || string.IsNullOrEmpty(pack.OutputPath))
            {
                _logger?.Invoke("[patch-asar-cli] pack_failed code=" + pack.ErrorCode + " err=" + pack.ErrorMessage);
                var restore = _restore.RestoreFrom(appAsarPath, backupPath);
                return new PatchResult(false, "asar pack failed via CLI: " + pack.ErrorMessage, backupPath, compat, fileResults, restore.Success);
            }

            // ---- Swap -------------------------------------------------------
            try
            {
                // Copies over the original rather than moving the file; the temp file is deleted
                // only after the copy and the trim below succeed.
                File.Copy(pack.OutputPath, appAsarPath, overwrite: true);
            }
            catch (Exception ex)
            {
                _logger?.Invoke("[patch-asar-cli] replace_failed err=" + ex.GetType().Name + ": " + ex.Message);
                var restore = _restore.RestoreFrom(appAsarPath, backupPath);
                return new PatchResult(false, "swap failed: " + ex.Message, backupPath, compat, fileResults, restore.Success);
            }
            _logger?.Invoke("[patch-asar-cli] replace_done target=" + appAsarPath);
            _logger?.Invoke($"[patch-repack] success=true files={fileResults.Count} path={appAsarPath} via=electron_asar_cli");
            // Backup trimming uses the same KeepBackups limit as the in-process path.
            _backups.TrimBackups(appAsarPath, opts.KeepBackups);

            // best-effort cleanup of temp output
            try { File.Delete(pack.OutputPath); } catch { }

            // The success message counts every file that passed, not only those changed on disk.
            return new PatchResult(true, $"installed {patched} file(s) via CLI ({failed} skipped)", backupPath, compat, fileResults, AutoRestored: false);
        }
        catch (Exception ex)
        {
            _logger?.Invoke("[patch-asar-cli] apply_threw err=" + ex.GetType().Name + ": " + ex.Message);
            var restore = _restore.RestoreFrom(appAsarPath, backupPath);
            return new PatchResult(false,
                $"failed mid-apply (CLI): {ex.Message} (restored={restore.Success})",
                backupPath, compat, fileResults, AutoRestored: restore.Success);
        }
        finally
        {
            cli.Cleanup(ext.ExtractDir);
        }
    }

    /// <summary>
    /// True when the live game exists AND app.asar is not currently locked
    /// (i.e., the user has closed the game).
    /// </summary>
    public bool IsAppAsarReplaceable(string appAsarPath)
    {
        // Empty paths and missing files return false without trying to open anything.
        if (string.IsNullOrWhiteSpace(appAsarPath)) return false;
        if (!File.Exists(appAsarPath)) return false;
        try
        {
            // An exclusive read/write open fails while any other process holds the file; every
            // exception, permission errors included, is treated as not replaceable.
            using var _ = new FileStream(appAsarPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return true;
        }
        catch { return false; }
    }

    // ---- internals ---------------------------------------------------

    private static CompatibilityReport CheckCompatibility(string liveHash, Models.TjpManifest manifest)
    {
        // Primary check: live app.asar hash matches the manifest's required
        // hash. This is the strongest signal — the user's game IS the exact
        // build the patch was authored against.
        if (string.Equals(liveHash, manifest.Game.SourceAppAsarHash, StringComparison.OrdinalIgnoreCase))
        {
            // Only an exact hash match can reach 100, so the exact-match flag and a score of 100
            // always go together.
            return new CompatibilityReport(
                ExactMatch: true,
                Score: 100,
                Reason: "exact app.asar hash match");
        }

        // No exact match. Fall back to declared compatibility score (≤ 99
        // unless hash matched).
        var score = Math.Clamp(manifest.Game.Compatibility?.Score ?? 0, 0, 99);
        // Example: a declared score of 150 becomes 99, a negative one becomes 0, and a missing
        // compatibility block becomes 0.
        return new CompatibilityReport(
            ExactMatch: false,
            Score: score,
            Reason: $"app.asar hash differs (live={liveHash[..10]}… expected={manifest.Game.SourceAppAsarHash[..10]}…); declared compat={score}");
    }

    private static void Report(Action<PatchProgress>? onProgress, string th, string en)
    {
        // Exceptions thrown by the progress callback are swallowed so that a UI fault cannot stop
        // an install or a restore halfway.
        try { onProgress?.Invoke(new PatchProgress(th, en)); } catch { }
    }

    /// <summary>
    /// Streams the file through SHA-256 instead of loading it, and allows other readers while
    /// hashing.
    /// </summary>
    private static string HashFile(string path)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var bytes = sha.ComputeHash(fs);
        var sb = new System.Text.StringBuilder(64);
        // Lowercase hex; every hash comparison in this class ignores case, so uppercase manifest
        // values still match.
        foreach (var b in bytes) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    /// <summary>
    /// Same hex format as HashFile, used for entries already held in memory.
    /// </summary>
    private static string Sha256Hex(byte[] bytes)
    {
        using var sha = SHA256.Create();
        var hash  = sha.ComputeHash(bytes);
        var sb = new System.Text.StringBuilder(64);
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }

    // ---- Public records ---------------------------------------------

    public sealed record PatchOptions(
        bool RequireExactCompatibility = false,
        int MinAcceptableCompatibility = 80,
        int KeepBackups = 5);

    /// <summary>
    /// BackupPath is null only when the install stopped before a backup existed; AutoRestored tells
    /// the caller whether the live archive was put back.
    /// </summary>
    public sealed record PatchResult(
        bool Success,
        string Message,
        string? BackupPath,
        CompatibilityReport Compatibility,
        IReadOnlyList<FileApplyDetail> FileResults,
        bool AutoRestored);

    /// <summary>
    /// SafetyFailure carries the skip reason and is null for files that patched successfully.
    /// </summary>
    public sealed record FileApplyDetail(string Path, bool Success, int OpsApplied, int OpsFailed, string? SafetyFailure);
    /// <summary>
    /// Score is 100 only for an exact match and otherwise ranges from 0 to 99.
    /// </summary>
    public sealed record CompatibilityReport(bool ExactMatch, int Score, string Reason);

    /// <summary>Lightweight phase marker for the UI progress view.</summary>
    public sealed record PatchProgress(string ThaiMessage, string EngMessage);
}
