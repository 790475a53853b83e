/*
 * Holds the outcome of installing game patch assets: a success flag, a message, installed and
 * skipped counts, backup and manifest paths, and one entry per asset with its paths, size, SHA-256
 * and skip flag. The static factories build the success and failure results.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using ThaiGameTranslator.App.Services.RenPyHook;

namespace ThaiGameTranslator.App.Services.GamePatch;

public sealed record BackendGamePatchAssetInstallResult(
    bool Success,
    string Message,
    int InstalledCount,
    int SkippedCount,
    string BackupRoot,
    string LocalManifestPath,
    IReadOnlyList<BackendGamePatchInstalledAsset> InstalledAssets)
{
    /// <summary>
    /// Success always carries the fixed message "ok".
    /// </summary>
    public static BackendGamePatchAssetInstallResult Ok(
        int installedCount,
        int skippedCount,
        string backupRoot,
        string localManifestPath,
        IReadOnlyList<BackendGamePatchInstalledAsset> installedAssets) =>
        new(true, "ok", installedCount, skippedCount, backupRoot, localManifestPath, installedAssets);

    /// <summary>
    /// Failure zeroes both counts and returns an empty asset list rather than null, so callers can
    /// iterate it. It may still report a backup root.
    /// </summary>
    public static BackendGamePatchAssetInstallResult Fail(string message, string? backupRoot = null) =>
        new(false, message, 0, 0, backupRoot, null, Array.Empty<BackendGamePatchInstalledAsset>());
}

public sealed record BackendGamePatchInstalledAsset(
    string Id,
    string InstallMode,
    string TargetPath,
    string Entry,
    string LocalFile,
    string BackupPath,
    long Bytes,
    string Sha256,
    bool Skipped);
