using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace ThaiGameTranslator.Core.Services.GamePatch;

/// <summary>
/// Backup policy: allocate a free backup path first, then copy to it.
///
/// ``File.Copy`` is called with overwrite=false, so if a concurrent writer
/// slipped a file in between the allocation and the copy, the copy fails
/// instead of overwriting it.
/// </summary>
public sealed class BackupManager
{
    public const string BackupSuffixPrefix = ".obvirixthai-backup-";
    public const int DefaultKeepCount = 5;

    private readonly Action<string>? _logger;

    /// <summary>
    /// The logger is optional; with no logger, nothing is reported.
    /// </summary>
    public BackupManager(Action<string>? logger = null) => _logger = logger;

    /// <summary>
    /// Copies app.asar to a timestamped sibling and returns the backup's path. Throws if the source
    /// is missing.
    /// </summary>
    public string CreateBackup(
        string appAsarPath,
        DateTime? clock = null)
    {
        if (string.IsNullOrWhiteSpace(appAsarPath))
            throw new ArgumentException("appAsarPath required", nameof(appAsarPath));
        if (!File.Exists(appAsarPath))
            throw new FileNotFoundException("app.asar not found", appAsarPath);

        // The fixed-width timestamp makes names sort chronologically under ordinal ordering, which
        // ListBackups and TrimBackups depend on.
        var ts = (clock ?? DateTime.Now).ToString(
            "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        var parent = Path.GetDirectoryName(appAsarPath) ?? ".";
        var name = Path.GetFileName(appAsarPath);
        var candidate = Path.Combine(parent, name + BackupSuffixPrefix + ts);

        // Collision-safe allocation: loop until we find a free path.
        int suffix = 1;
        // Collisions get "-01" to "-99". The limit check runs after the suffix is incremented, so
        // only 98 suffixed names are tried before the exception.
        while (File.Exists(candidate))
        {
            candidate = Path.Combine(parent, $"{name}{BackupSuffixPrefix}{ts}-{suffix:D2}");
            suffix++;
            if (suffix > 99)
                throw new IOException("too many backup collisions");
        }

        File.Copy(appAsarPath, candidate, overwrite: false);
        _logger?.Invoke($"[patch-backup] source={appAsarPath} backup={candidate}");
        return candidate;
    }

    /// <summary>
    /// Returns this archive's backups, newest first by name, or an empty array if the folder is
    /// missing.
    /// </summary>
    public string[] ListBackups(string appAsarPath)
    {
        var parent = Path.GetDirectoryName(appAsarPath) ?? ".";
        var baseName = Path.GetFileName(appAsarPath) + BackupSuffixPrefix;
        if (!Directory.Exists(parent)) return Array.Empty<string>();
        return Directory.EnumerateFiles(parent, baseName + "*")
            .OrderByDescending(p => p, StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Deletes every backup past the newest keepCount. A keepCount of zero or less deletes them
    /// all.
    /// </summary>
    public void TrimBackups(string appAsarPath, int keepCount = DefaultKeepCount)
    {
        var backups = ListBackups(appAsarPath);
        for (int i = keepCount; i < backups.Length; i++)
        {
            try { File.Delete(backups[i]); }
            catch (Exception)
            {
                // Ignore — backup stays. We never raise out of trim.
            }
        }
    }
}
