namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Restores game/app binaries that were patched by the translator.
/// Currently scoped to <c>resources/app.asar</c> restore, using the
/// <see cref="BackupManager"/> backups of the target file.
///
/// Restore errors are returned as a <see cref="RestoreResult"/>
/// and logged to the supplied callback.
/// </summary>
public sealed class PatchRestoreService
{
    /// <summary>
    /// Each backup list is indexed newest first here: RestoreLatest takes element zero as the most
    /// recent.
    /// </summary>
    private readonly BackupManager _backups;
    private readonly System.Action<string>? _logger;

    public PatchRestoreService(BackupManager? backups = null, System.Action<string>? logger = null)
    {
        _logger  = logger;
        // When no manager is supplied, one is built that writes to the same logger, so restore and
        // backup messages end up in one log.
        _backups = backups ?? new BackupManager(logger);
    }

    /// <summary>Restore the most recent backup of <paramref name="appAsarPath"/>.</summary>
    public RestoreResult RestoreLatest(string appAsarPath)
    {
        // Null, empty or blank paths are rejected before any file access; RestoredFromPath stays
        // null because no backup was chosen.
        if (string.IsNullOrWhiteSpace(appAsarPath))
            return new RestoreResult(false, "appAsarPath required", null);

        var backups = _backups.ListBackups(appAsarPath);
        if (backups.Length == 0)
            return new RestoreResult(false, "ไม่พบไฟล์สำรอง — no backup to restore", null);

        // Element zero is taken as the latest backup, so this relies on ListBackups returning
        // newest first.
        return RestoreFrom(appAsarPath, backups[0]);
    }

    /// <summary>Restore a specific named backup. Useful for "choose which version to roll back to".</summary>
    public RestoreResult RestoreFrom(string appAsarPath, string backupPath)
    {
        // A missing backup is reported as a result, not an exception, and the live file is left
        // untouched.
        if (!System.IO.File.Exists(backupPath))
            return new RestoreResult(false, $"backup not found: {backupPath}", backupPath);

        try
        {
            // Copying into a uniquely named sibling first means a copy that fails partway never
            // leaves a half-written file under the live name; the GUID stops two restores from
            // sharing one temp file.
            var tmp = appAsarPath + ".restore-" + System.Guid.NewGuid().ToString("N");
            System.IO.File.Copy(backupPath, tmp, overwrite: true);
            // Swap the copy in under the live name.
            System.IO.File.Move(tmp, appAsarPath, overwrite: true);

            _logger?.Invoke($"[patch-restore] backup={backupPath} target={appAsarPath} success=true");
            return new RestoreResult(true, $"กู้คืนไฟล์เดิมสำเร็จ", backupPath);
        }
        catch (System.Exception ex)
        {
            // Every exception is turned into a failed result so callers never need their own try
            // block; the type name and message are logged and returned.
            _logger?.Invoke($"[patch-restore] backup={backupPath} success=false error={ex.GetType().Name}: {ex.Message}");
            return new RestoreResult(false, $"restore failed: {ex.GetType().Name}: {ex.Message}", backupPath);
        }
    }

    /// <summary>
    /// Success is false for every rejected or failed restore; RestoredFromPath holds the backup
    /// that was tried, or null when none was chosen.
    /// </summary>
    public sealed record RestoreResult(bool Success, string Message, string? RestoredFromPath);
}
