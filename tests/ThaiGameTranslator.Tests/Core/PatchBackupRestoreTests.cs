/*
 * Checks BackupManager and PatchRestoreService on a temp app.asar: backups are listed newest
 * first, restore copies the newest backup back, trimming keeps a given count, and restore fails
 * without changing anything when there is no backup. Both backups are made with the same timestamp
 * to show their paths still differ.
 */
using ThaiGameTranslator.Core.Services.GamePatch;

namespace ThaiGameTranslator.Tests.Core;

public class PatchBackupRestoreTests
{
    [Fact]
    public void Restore_puts_back_the_newest_backup_and_trim_keeps_the_newest()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-backup-").FullName;
        var asar = Path.Combine(dir, "app.asar");
        File.WriteAllText(asar, "original");
        var backups = new BackupManager();
        // Both backups are given the same timestamp, but two distinct paths are still required.
        var first = backups.CreateBackup(asar, new DateTime(2026, 1, 1, 10, 0, 0));
        File.WriteAllText(asar, "second");
        var second = backups.CreateBackup(asar, new DateTime(2026, 1, 1, 10, 0, 0));
        Assert.NotEqual(first, second);
        // The newest backup is listed first even though the timestamps are equal.
        Assert.Equal(new[] { second, first }, backups.ListBackups(asar));

        File.WriteAllText(asar, "patched");
        // Restore brings back the content of the newest backup, "second", over the patched file.
        var result = new PatchRestoreService(backups).RestoreLatest(asar);
        Assert.True(result.Success);
        Assert.Equal(second, result.RestoredFromPath);
        Assert.Equal("second", File.ReadAllText(asar));

        // keepCount 1 keeps only the newest backup.
        backups.TrimBackups(asar, keepCount: 1);
        Assert.Equal(new[] { second }, backups.ListBackups(asar));
    }

    [Fact]
    public void Restore_without_backup_fails_and_leaves_the_file()
    {
        var dir = Directory.CreateTempSubdirectory("tgt-backup-").FullName;
        var asar = Path.Combine(dir, "app.asar");
        File.WriteAllText(asar, "live");
        // A service with no backups reports failure with no path and leaves the file as it was.
        var result = new PatchRestoreService().RestoreLatest(asar);
        Assert.False(result.Success);
        Assert.Null(result.RestoredFromPath);
        Assert.Equal("live", File.ReadAllText(asar));
    }
}
